/*
 * Builds a diagnostic report on the default input values of three stock Grasshopper components.
 * For each target name it finds every object proxy with exactly that name, instantiates each one,
 * and for each component input reads the persistent data through reflection, listing its count and
 * values. Errors are caught at three levels (per input, per proxy and overall) and written into
 * the report, so one failure does not hide the rest. The text is written to the same file
 * FacetGhDiag uses, replacing its contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Rhino;
using Rhino.Commands;
using Grasshopper;
using Grasshopper.Kernel;

namespace Facet
{
    /// <summary>
    /// Diagnostic command: FacetStockDefaults
    /// Creates the stock Grasshopper components "Evaluate Curve", "Line SDL" and "Unit Z"
    /// from the ComponentServer and lists the persistent data of their input params,
    /// writing the result to a text file.
    /// </summary>
    public class FacetStockDefaultsCommand : Rhino.Commands.Command
    {
        public FacetStockDefaultsCommand()
        {
            Instance = this;
        }

        public static FacetStockDefaultsCommand Instance { get; private set; }

        public override string EnglishName => "FacetStockDefaults";

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            var sb = new StringBuilder();
            try
            {
                var server = Grasshopper.Instances.ComponentServer;
                // Names are compared with ordinal, case-sensitive equality against each proxy's
                // display name, so spelling and case must match exactly.
                string[] targets = new string[] { "Evaluate Curve", "Line SDL", "Unit Z" };

                foreach (var name in targets)
                {
                    sb.AppendLine("=== " + name + " ===");
                    var proxies = server.ObjectProxies
                        .Where(p => (p.Desc.Name ?? "") == name)
                        .ToList();
                    // A count of zero leaves the section with just its header and this line;
                    // several proxies with the same name are each reported separately.
                    sb.AppendLine("  Matching proxies: " + proxies.Count);

                    foreach (var proxy in proxies)
                    {
                        sb.AppendLine("  --- proxy Guid=" + proxy.Guid + " Location=" + proxy.Location + " ---");
                        try
                        {
                            // Each proxy creates a fresh object that is not added to any document
                            // here; it exists only to be inspected.
                            var doc2 = proxy.CreateInstance();
                            sb.AppendLine("    clrType: " + doc2.GetType().FullName);
                            // Proxies can create non-component objects such as parameters, which
                            // have no Params collection and are only named.
                            var comp = doc2 as IGH_Component;
                            if (comp != null)
                            {
                                foreach (var param in comp.Params.Input)
                                {
                                    sb.AppendLine("    Input: " + param.NickName + " (" + param.TypeName + ")");
                                    try
                                    {
                                        // PersistentData is read through reflection.
                                        var pd = param.GetType()
                                            .GetProperty("PersistentData")?.GetValue(param);
                                        if (pd == null) { sb.AppendLine("      (no PersistentData property)"); }
                                        else {
                                            var pdT = pd.GetType();
                                            // If DataCount or AllData is absent, the reflection
                                            // call yields null and throws; the inner catch records
                                            // it and moves on to the next input.
                                            int dataCount = (int)pdT.GetProperty("DataCount").GetValue(pd);
                                            sb.AppendLine("      PersistentData.DataCount = " + dataCount);
                                            if (dataCount > 0) {
                                                // AllData flattens every branch of the data tree
                                                // into one sequence, so values from all paths are
                                                // listed together.
                                                var all = (System.Collections.IEnumerable)pdT.GetMethod("AllData", new[] { typeof(bool) })
                                                    .Invoke(pd, new object[] { true });
                                                foreach (var g in all)
                                                    sb.AppendLine("      Value: " + g.ToString());
                                            }
                                        }
                                    }
                                    catch (Exception ex) { sb.AppendLine("      (no PersistentData / error: " + ex.Message + ")"); }
                                }
                            }
                            else
                            {
                                sb.AppendLine("    (not an IGH_Component: " + doc2.GetType().FullName + ")");
                            }
                        }
                        catch (Exception ex)
                        {
                            sb.AppendLine("    CreateInstance/read EXCEPTION: " + ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("TOP-LEVEL EXCEPTION: " + ex);
            }

            // Replaces the whole FacetGhDiag report file; write errors are ignored and the console
            // message below still names the path.
            try { File.WriteAllText(FacetGhDiagCommand.ReportPath, sb.ToString()); } catch {}
            RhinoApp.WriteLine("FacetStockDefaults: report written to " + FacetGhDiagCommand.ReportPath);
            return Rhino.Commands.Result.Success;
        }
    }
}
