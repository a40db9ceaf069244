/*
 * Gathers a plain-text diagnostic report about the Grasshopper component server: the executing
 * assembly, every loaded library, any object proxies whose names look like a surface-matching
 * component, and any loading exceptions. Each section is appended to one StringBuilder inside
 * nested try blocks, so a failure is written into the report as text instead of ending the
 * command. The report always goes to the shared ReportPath file, replacing what was there, and the
 * command returns success in every case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Rhino;
using Rhino.Commands;
using Grasshopper;
using Grasshopper.Kernel;

namespace Facet
{
    /// <summary>
    /// Diagnostic command: FacetGhDiag
    /// Dumps diagnostics about the libraries and object proxies known to the
    /// Grasshopper component server and writes a report to a text file.
    /// </summary>
    public class FacetGhDiagCommand : Rhino.Commands.Command
    {
        public FacetGhDiagCommand()
        {
            Instance = this;
        }

        public static FacetGhDiagCommand Instance { get; private set; }

        public override string EnglishName => "FacetGhDiag";

        /// <summary>The report file in the user's profile folder; FacetStockDefaults writes the same file.</summary>
        internal static string ReportPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "facet_gh_diag.txt");

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // The builder is created outside the try so that whatever was appended before an
            // exception still reaches the file.
            var sb = new StringBuilder();
            try
            {
                sb.AppendLine("FacetGhDiag command run - " + DateTime.Now);
                var asm = Assembly.GetExecutingAssembly();
                sb.AppendLine("Executing assembly location: " + asm.Location);
                sb.AppendLine("Executing assembly full name: " + asm.FullName);

                var server = Grasshopper.Instances.ComponentServer;
                // A null server is only reported here; the next line would then throw, and the
                // outer catch records that exception.
                sb.AppendLine("ComponentServer obtained: " + (server != null));

                sb.AppendLine("Total libraries known to ComponentServer: " + server.Libraries.Count());
                sb.AppendLine("Total object proxies known to ComponentServer: " + server.ObjectProxies.Count());

                sb.AppendLine("--- All libraries ---");
                foreach (var lib in server.Libraries)
                {
                    sb.AppendLine("LIB: " + lib.Name + " | " + lib.Location + " | Id=" + lib.Id + " | IsCoreLibrary=" + lib.IsCoreLibrary);
                }

                bool foundObj = false;
                foreach (var proxy in server.ObjectProxies)
                {
                    // Both words must appear, in any order and case, so "MatchSurfaceDirection"
                    // and "Surface match" both count; a null name is treated as empty and never
                    // matches.
                    if ((proxy.Desc.Name ?? "").IndexOf("Match", StringComparison.OrdinalIgnoreCase) >= 0 &&
                        (proxy.Desc.Name ?? "").IndexOf("Surface", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        foundObj = true;
                        sb.AppendLine("FOUND OBJ: " + proxy.Desc.Name + " Guid=" + proxy.Guid + " Category=" + proxy.Desc.Category + "/" + proxy.Desc.SubCategory);
                    }
                }
                if (!foundObj)
                {
                    sb.AppendLine("MatchSurfaceDirection object proxy NOT found in ComponentServer.ObjectProxies.");
                }

                // Also check the LoadingExceptions collection if present
                sb.AppendLine("--- LoadingExceptions (if any) ---");
                try
                {
                    // The property is read by reflection because it may be absent; GetProperty
                    // then returns null and the else branch notes that.
                    var prop = server.GetType().GetProperty("LoadingExceptions");
                    if (prop != null)
                    {
                        // If the value is null or not enumerable, the as-cast gives null and no
                        // entries are listed.
                        var exObj = prop.GetValue(server) as System.Collections.IEnumerable;
                        if (exObj != null)
                        {
                            foreach (var e in exObj)
                            {
                                // A null entry still produces an "EXC: " line with nothing after
                                // it.
                                sb.AppendLine("EXC: " + (e != null ? e.ToString() : null));
                            }
                        }
                    }
                    else
                    {
                        sb.AppendLine("(no LoadingExceptions property on GH_ComponentServer in this SDK version)");
                    }
                }
                catch (Exception ex)
                {
                    sb.AppendLine("Error reading LoadingExceptions: " + ex);
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("TOP-LEVEL EXCEPTION: " + ex);
            }

            try
            {
                // WriteAllText replaces the whole file, so this run overwrites any earlier report,
                // including one from FacetStockDefaults; a failed write is ignored.
                File.WriteAllText(ReportPath, sb.ToString());
            }
            catch {}

            // This message is printed even when the write above failed.
            RhinoApp.WriteLine("FacetGhDiag: report written to " + ReportPath);
            return Rhino.Commands.Result.Success;
        }
    }
}
