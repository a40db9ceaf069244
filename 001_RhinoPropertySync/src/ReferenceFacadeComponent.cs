using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Grasshopper.Kernel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync;

/// <summary>
/// Pulls the facade surfaces the Facet panel links out of the Rhino document by object name (default
/// "GH_Facet Facade") and re-pulls them as they are linked, edited or unlinked. The panel reads NameFilter to
/// name the surfaces it links and MatchedCount to know when a surface has arrived.
/// </summary>
[Guid("3E6F0B52-8D1A-4C27-B9E4-5A0C7D2F1E83")]
public class ReferenceFacadeComponent : FacadeComponentBase
{
    /// <summary>
    /// The name filter of the latest solve (the stock link name before the first). Read by the panel.
    /// </summary>
    internal string NameFilter { get; private set; } = CustomUserTextPropertiesPage.LinkedObjectName;
    /// <summary>Surfaces the latest solve output.</summary>
    internal int MatchedCount { get; private set; }
    private HashSet<Guid> _watchedIds = new();

    public ReferenceFacadeComponent()
        : base(
            "Reference Facade",
            "RefFacade",
            "Looks up the facade surfaces in the Rhino document by object name (default \"GH_Facet Facade\", the name the Facet panel's Add Surface gives them) - surfaces, extrusions and open breps. Linking, editing or unlinking in Rhino recomputes automatically.",
            "Facet",
            "   Input")
    {
    }

    public override Guid ComponentGuid => new("3E6F0B52-8D1A-4C27-B9E4-5A0C7D2F1E83");
    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("RefFacade");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddTextParameter(
            "Name", "N",
            "Object name identifying the facade surfaces (default \"GH_Facet Facade\"); * and ? act as wildcards. The panel links new surfaces under the first plain name.",
            GH_ParamAccess.item, CustomUserTextPropertiesPage.LinkedObjectName);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Surfaces", "S", "The named facade surfaces as breps.", GH_ParamAccess.list);
    }

    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        RhinoDoc.AddRhinoObject += OnRhinoObjectEvent;
        RhinoDoc.ReplaceRhinoObject += OnReplaceRhinoObject;
        RhinoDoc.DeleteRhinoObject += OnRhinoObjectEvent;
        RhinoDoc.ModifyObjectAttributes += OnModifyObjectAttributes;
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        RhinoDoc.AddRhinoObject -= OnRhinoObjectEvent;
        RhinoDoc.ReplaceRhinoObject -= OnReplaceRhinoObject;
        RhinoDoc.DeleteRhinoObject -= OnRhinoObjectEvent;
        RhinoDoc.ModifyObjectAttributes -= OnModifyObjectAttributes;
        base.RemovedFromDocument(document);
    }

    // Added objects are matched by name, deleted ones by the watched ids.
    private void OnRhinoObjectEvent(object? sender, RhinoObjectEventArgs e)
    {
        if (_watchedIds.Contains(e.ObjectId) || RefAttractorComponent.NameMatchesFilter(e.TheObject?.Attributes?.Name, NameFilter))
            ScheduleRefresh();
    }

    private void OnReplaceRhinoObject(object? sender, RhinoReplaceObjectEventArgs e)
    {
        if (_watchedIds.Contains(e.ObjectId))
            ScheduleRefresh();
    }

    // A rename onto or away from the filter (linking and unlinking) changes the set.
    private void OnModifyObjectAttributes(object? sender, RhinoModifyObjectAttributesEventArgs e)
    {
        if (e.RhinoObject is null) return;
        if (_watchedIds.Contains(e.RhinoObject.Id) || RefAttractorComponent.NameMatchesFilter(e.NewAttributes?.Name, NameFilter))
            ScheduleRefresh();
    }

    private void ScheduleRefresh()
    {
        GH_Document? doc = OnPingDocument();
        if (doc is not null && doc.Enabled)
            doc.ScheduleSolution(1, _ => ExpireSolution(false));
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        if (!EnsureLicensed())
        {
            return;
        }

        string name = CustomUserTextPropertiesPage.LinkedObjectName;
        DA.GetData(0, ref name);
        if (string.IsNullOrWhiteSpace(name))
        {
            name = CustomUserTextPropertiesPage.LinkedObjectName;
        }
        // Trimmed as the panel trims the link name it gives a surface.
        name = name.Trim();
        NameFilter = name;

        List<Brep> surfaces = new();
        HashSet<Guid> watched = new();
        RhinoDoc? doc = RhinoDoc.ActiveDoc;
        if (doc is not null)
        {
            foreach (RhinoObject obj in doc.Objects)
            {
                if (obj?.Geometry is null || !obj.Visible || !RefAttractorComponent.NameMatchesFilter(obj.Attributes?.Name, name))
                {
                    continue;
                }

                Brep? brep = obj.Geometry switch
                {
                    Brep b => b.DuplicateBrep(),
                    Extrusion x => x.ToBrep(),
                    Surface s => s.ToBrep(),
                    _ => null,
                };
                if (brep is not null)
                {
                    surfaces.Add(brep);
                    watched.Add(obj.Id);
                }
            }
        }
        _watchedIds = watched;
        MatchedCount = surfaces.Count;

        DA.SetDataList(0, surfaces);
    }
}
