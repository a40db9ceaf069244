using System;
using System.Text;
using Eto.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using Command = Rhino.Commands.Command;

namespace RhinoPropertySync;

/// <summary>
/// <c>FacetQuantities</c> — reads the active Grasshopper script's facade data and shows the
/// facade quantities window.
/// </summary>
public class FacetQuantitiesCommand : Command
{
    /// <summary>Registers the singleton instance.</summary>
    public FacetQuantitiesCommand()
    {
        // The most recently constructed instance replaces any earlier one.
        Instance = this;
    }

    /// <summary>The singleton command instance.</summary>
    public static FacetQuantitiesCommand Instance { get; private set; }

    /// <summary>The command's registered name (the string used to invoke it).</summary>
    public override string EnglishName => "FacetQuantities";

    /// <summary>Reads the active script's facade data and shows (or activates) the quantities window.</summary>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        GH_Document gh = null;
        try
        {
            gh = Instances.ActiveDocument;
        }
        catch
        {
            // Treat any failure as no script open.
        }

        if (gh == null)
        {
            RhinoApp.WriteLine("Facet: no active Grasshopper script - launch a facade script first.");
            return Result.Nothing;
        }

        var builder = new StringBuilder();
        MainDockablePanel.CollectFacadeData(gh, builder, 0);
        // The scale converts model units to meters so parsed quantities are metric; with no
        // document it falls back to meters, giving a factor of 1. A model in millimeters gives
        // 0.001.
        var data = FacadeDataModel.Parse(builder.ToString(),
            RhinoMath.UnitScale(doc?.ModelUnitSystem ?? UnitSystem.Meters, UnitSystem.Meters));
        // Rates are applied after parsing and before the emptiness check, so the window sees
        // priced data.
        FacadeRateLibrary.ApplyTo(data);

        // Data counts as present if either elements or quantities exist; only when both are empty
        // does the command stop.
        if (data.Elements.Count == 0 && data.Quantities.Count == 0)
        {
            RhinoApp.WriteLine("Facet: the active script publishes no facade data " +
                               "(no Facet Element / Facet Quantity components found).");
            return Result.Nothing;
        }

        FacadeQuantitiesWindow.ShowOrActivate(data);
        return Result.Success;
    }
}

/// <summary>
/// <c>FacetReport</c> — generate the facade thermal sheet on demand.
/// </summary>
public class FacetReportCommand : Command
{
    /// <summary>Registers the singleton instance.</summary>
    public FacetReportCommand()
    {
        Instance = this;
    }

    /// <summary>The singleton command instance.</summary>
    public static FacetReportCommand Instance { get; private set; }

    /// <summary>The command's registered name (the string used to invoke it).</summary>
    public override string EnglishName => "FacetReport";

    /// <summary>Reads the active script's facade data and writes the sheet to a chosen PDF.</summary>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        GH_Document gh = null;
        try
        {
            gh = Instances.ActiveDocument;
        }
        catch
        {
            // Treat any failure as no script open.
        }

        if (gh == null)
        {
            RhinoApp.WriteLine("Facet: no active Grasshopper script - launch a facade script first.");
            return Result.Nothing;
        }

        var builder = new StringBuilder();
        MainDockablePanel.CollectFacadeData(gh, builder, 0);
        var data = FacadeDataModel.Parse(builder.ToString(),
            RhinoMath.UnitScale(doc?.ModelUnitSystem ?? UnitSystem.Meters, UnitSystem.Meters));
        FacadeRateLibrary.ApplyTo(data);

        if (data.Elements.Count == 0 && data.Quantities.Count == 0)
        {
            RhinoApp.WriteLine("Facet: the active script publishes no facade data - nothing to report.");
            return Result.Nothing;
        }

        var title = (gh.Properties?.Description ?? "").Trim();
        // Strips the "Facet - " prefix so the sheet title is the bare facade name; 8 is the prefix
        // length, e.g. "Facet - North Wing" becomes "North Wing".
        if (title.StartsWith("Facet - ", StringComparison.OrdinalIgnoreCase)) title = title.Substring(8).Trim();
        // A blank or prefix-only description still gives a non-empty title for the file name and
        // the sheet.
        if (title.Length == 0) title = "Facade";

        var dialog = new SaveFileDialog
        {
            Title = "Save facade thermal sheet",
            FileName = "Facet Thermal Sheet - " + SanitizeFileName(title) + ".pdf"
        };
        dialog.Filters.Add(new FileFilter("PDF (*.pdf)", ".pdf"));
        // Dismissing the dialog returns Cancel and writes nothing.
        if (dialog.ShowDialog(RhinoEtoApp.MainWindow) != DialogResult.Ok) return Result.Cancel;

        try
        {
            new FacetReportBuilder(data, title).Generate(dialog.FileName);
            RhinoApp.WriteLine("Facet: thermal sheet saved to " + dialog.FileName + ".");
            try
            {
                // UseShellExecute is required to open a document path with its associated viewer
                // rather than treat it as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName)
                    { UseShellExecute = true });
            }
            catch
            {
                // Opening the file is a convenience; the sheet is already written.
            }
            return Result.Success;
        }
        catch (Exception ex)
        {
            // Any generation failure is reported with its message and ends as Failure instead of
            // propagating out of the command.
            RhinoApp.WriteLine("Facet: the thermal sheet could not be generated (" + ex.Message + ").");
            return Result.Failure;
        }
    }

    private static string SanitizeFileName(string name)
    {
        // Every character the file system rejects becomes a hyphen, so a title such as "A/B" still
        // yields a usable default file name.
        foreach (var c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '-');
        return name;
    }
}
