/*
 * Derives a stable, opaque machine identifier. On macOS it reads the platform UUID from ioreg,
 * elsewhere the registry MachineGuid, each falling back to the machine name. The raw string is
 * tagged with a platform prefix, hashed with SHA-256 and encoded as URL-safe Base64 without
 * padding, and the result is cached in a static field for the rest of the process.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RhinoPropertySync.Licensing
{
    internal static class HardwareId
    {
        /// <summary>
        /// Set once by Get and never cleared, so hardware or name changes during the process are
        /// not picked up.
        /// </summary>
        private static string _cached;

        public static string Get()
        {
            if (_cached != null)
                return _cached;

            string raw;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                raw = GetMacIdentifier();
            else
                raw = GetWindowsIdentifier();

            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                // SHA-256 gives 32 bytes, which encode to 44 Base64 characters with one '=' pad;
                // trimming it and swapping '+' and '/' leaves a 43-character URL-safe id.
                _cached = Convert.ToBase64String(hash)
                    .TrimEnd('=')
                    .Replace('+', '-')
                    .Replace('/', '_');
            }
            return _cached;
        }

        private static string GetWindowsIdentifier()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    string guid = key?.GetValue("MachineGuid") as string;
                    if (!string.IsNullOrEmpty(guid))
                        return "win:" + guid;
                }
            }
            catch
            {
            }
            // Reached when the key or value is missing or reading it throws; this value changes if
            // the computer is renamed.
            return "win:" + Environment.MachineName;
        }

        private static string GetMacIdentifier()
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "ioreg",
                    Arguments = "-rd1 -c IOPlatformExpertDevice",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var p = Process.Start(psi))
                {
                    string output = p.StandardOutput.ReadToEnd();
                    // ReadToEnd already waits for the output stream to close; the two-second wait
                    // only bounds how long the process exit is awaited afterward.
                    p.WaitForExit(2000);
                    // Captures the quoted value after "IOPlatformUUID" =, tolerating spaces around
                    // the equals sign.
                    var match = Regex.Match(output, "\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"");
                    if (match.Success)
                        return "mac:" + match.Groups[1].Value;
                }
            }
            catch
            {
            }
            return "mac:" + Environment.MachineName;
        }
    }
}
