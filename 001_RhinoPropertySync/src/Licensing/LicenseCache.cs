/*
 * Keeps the license key and the UTC time of its last validation as two lines of a file in the
 * user's application data folder. Write stores both lines, ReadKey returns only the key,
 * TryReadWithinGrace accepts the key only while the stored time falls inside the given window, and
 * Clear deletes the file. File errors are swallowed and show up as null, false or a no-op.
 */
using System;
using System.IO;

namespace RhinoPropertySync.Licensing
{
    // Tiny offline cache: the license key + when it was last validated. On cold
    // start we silently validate this key; if the network is down we let the
    // user in for a grace window.
    internal static class LicenseCache
    {
        private static string FolderPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Facet");
        private static string FilePath => Path.Combine(FolderPath, "license.key");

        public static string ReadKey()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                var lines = File.ReadAllLines(FilePath);
                // An empty file gives null.
                return lines.Length > 0 ? lines[0].Trim() : null;
            }
            catch { return null; }
        }

        public static bool TryReadWithinGrace(TimeSpan grace, out string key)
        {
            key = null;
            try
            {
                if (!File.Exists(FilePath)) return false;
                var lines = File.ReadAllLines(FilePath);
                // A file holding only the key line has no timestamp, so it never counts as within
                // grace.
                if (lines.Length < 2) return false;
                if (!DateTime.TryParse(lines[1], null, System.Globalization.DateTimeStyles.RoundtripKind, out var validatedAt))
                    return false;
                // With a 7-day grace, for example, a key validated 8 days ago fails here.
                if (DateTime.UtcNow - validatedAt > grace) return false;
                key = lines[0].Trim();
                return !string.IsNullOrEmpty(key);
            }
            catch { return false; }
        }

        public static void Write(string key)
        {
            try
            {
                Directory.CreateDirectory(FolderPath);
                // The "o" format writes the UTC time with its Z marker, which RoundtripKind reads
                // back as UTC, so the grace subtraction compares UTC with UTC.
                File.WriteAllLines(FilePath, new[] { key, DateTime.UtcNow.ToString("o") });
            }
            catch { }
        }

        public static void Clear()
        {
            try { if (File.Exists(FilePath)) File.Delete(FilePath); }
            catch { }
        }
    }
}
