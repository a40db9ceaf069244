using System;
using System.IO;
using Rhino;
using Rhino.Commands;
using RhinoPropertySync.Versioning;

namespace RhinoPropertySync
{
    /// <summary>
    /// Writes the live component signature snapshot as a pending file for the
    /// release build to pick up. Inside a repo checkout it goes to
    /// ReleaseSnapshots\pending.json; otherwise it falls back to the Desktop.
    /// </summary>
    public class FacetDumpSignaturesCommand : Command
    {
        public override string EnglishName => "FacetDumpSignatures";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                string pluginDir = Path.GetDirectoryName(typeof(SignatureDump).Assembly.Location);
                // Four levels up from the plugin folder is taken as the repo root; build-yak.ps1
                // being present there confirms it is a checkout.
                string repoRoot = Path.GetFullPath(Path.Combine(pluginDir, "..", "..", "..", ".."));
                string pending = File.Exists(Path.Combine(repoRoot, "build-yak.ps1"))
                    ? Path.Combine(repoRoot, "ReleaseSnapshots", "pending.json")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                        "facet-signatures-pending.json");

                // The path printed is the one WriteJson returns, which is used in case it differs
                // from the requested path.
                string written = SignatureDump.WriteJson(pending);
                RhinoApp.WriteLine("Facet: component signatures written to " + written);
                RhinoApp.WriteLine("Facet: now rerun build-yak.ps1 - it consumes this pending snapshot.");
                return Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Facet: signature dump failed - " + ex.Message);
                return Result.Failure;
            }
        }
    }
}
