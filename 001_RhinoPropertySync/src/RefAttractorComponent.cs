using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Attributes;
using GH_IO.Serialization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using RhinoPropertySync.Licensing;

namespace RhinoPropertySync;

/// <summary>
/// Pulls attractor geometry out of a Rhino document by object name tag - points, curves, surfaces, breps, extrusions
/// and meshes - and re-pulls it as the attractors move. Tag a set of attractors with a tag, point this component at
/// that tag, and edits in Rhino recompute the gradient on the next pass.
/// </summary>
[Guid("D4A7B1E9-2F63-48C0-9B5E-71A3C8D2F604")]
public class RefAttractorComponent : FacadeComponentBase
{
    /// <summary>The implicit name tag the GUI buttons and a default-tag RefAttractor use.</summary>
    internal const string DefaultTag = "GH_Facet Attractor";
    /// <summary>
    /// Ids of the objects the last solve output. The Replace and Delete handlers react only to
    /// these ids. The set is swapped whole at the end of SolveInstance and never changed in place.
    /// </summary>
    private HashSet<Guid> _watchedIds = new();
    /// <summary>
    /// Every event restarts this 400 ms wait. A burst of events less than 400 ms apart leads to one
    /// solve, 400 ms after the last event.
    /// </summary>
    private static readonly TimeSpan RefreshQuietWindow = TimeSpan.FromMilliseconds(400);
    private Timer? _refreshDebounceTimer;
    /// <summary>
    /// Rhino event handlers read this while SolveInstance writes it. It starts as DefaultTag, so
    /// the Add and Remove buttons have a tag before the first solve.
    /// </summary>
    private volatile string _currentTag = DefaultTag;
    internal string CurrentTag => _currentTag;
    private const ObjectType AttractorPickFilter =
        ObjectType.Point | ObjectType.PointSet | ObjectType.Curve | ObjectType.Surface |
        ObjectType.Brep | ObjectType.Mesh | ObjectType.Extrusion;

    public RefAttractorComponent()
        : base(
            "Reference Gradient",
            "RefAttractor",
            "Looks up gradient attractor geometry in the Rhino document by name tag (default \"GH_Facet Attractor\") - any geometry type; ApplyGradient's mode decides how it reads (radial attractors or ramp planes). Tag objects with the Add button or by naming them yourself; edits in Rhino recompute automatically.",
            "Facet",
            "   Input")
    {
    }

    public override Guid ComponentGuid => new("D4A7B1E9-2F63-48C0-9B5E-71A3C8D2F604");
    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override System.Drawing.Bitmap Icon => FacetComponentIcons.Get("RefAttractor");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddTextParameter(
            "Name", "N",
            "Name tag identifying this gradient's attractors (default \"GH_Facet Attractor\") - attractor objects carry it as their object name. Use different tags to run several independent gradients.",
            GH_ParamAccess.item, DefaultTag);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddGeometryParameter(
            "Geometry", "G",
            "The tagged attractor geometry (points, curves, surfaces, breps, extrusions, meshes) - wire to ApplyGradient, whose mode decides how it reads.",
            GH_ParamAccess.list);
    }

    public override void CreateAttributes()
    {
        m_attributes = new RefAttractorAttributes(this);
    }

    /// <summary>
    /// These are static RhinoDoc events, so each subscription must be removed in
    /// RemovedFromDocument, or the handlers keep firing for this component.
    /// </summary>
    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        RhinoDoc.AddRhinoObject += OnAddRhinoObject;
        RhinoDoc.ReplaceRhinoObject += OnReplaceRhinoObject;
        RhinoDoc.DeleteRhinoObject += OnDeleteRhinoObject;
        RhinoDoc.ModifyObjectAttributes += OnModifyObjectAttributes;
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        RhinoDoc.AddRhinoObject -= OnAddRhinoObject;
        RhinoDoc.ReplaceRhinoObject -= OnReplaceRhinoObject;
        RhinoDoc.DeleteRhinoObject -= OnDeleteRhinoObject;
        RhinoDoc.ModifyObjectAttributes -= OnModifyObjectAttributes;
        // Disposing the timer stops a pending refresh from expiring a component that has already
        // been removed.
        _refreshDebounceTimer?.Dispose();
        _refreshDebounceTimer = null;
        base.RemovedFromDocument(document);
    }

    /// <summary>
    /// True when this component's canvas document is still alive and enabled. Grasshopper can keep dead components
    /// attached to RhinoDoc's static events when a document closes without teardown, so every event handler checks
    /// OnPingDocument() and ignores the call if the result is null or disabled.
    /// </summary>
    private bool DocumentIsLive()
    {
        try
        {
            // Any exception while pinging the document counts as a dead document.
            GH_Document? doc = OnPingDocument();
            return doc is not null && doc.Enabled;
        }
        catch
        {
            return false;
        }
    }

    private bool NameIsOurs(string? objectName)
    {
        return NameMatchesFilter(objectName, _currentTag);
    }

    /// <summary>
    /// Case-insensitive tag match allowing * and ? wildcards (* also matches empty - *Mass* covers any
    /// tagged object naming Mass, Massing, or Mass-1). Plain tags, including the default, match exactly.
    /// </summary>
    internal static bool NameMatchesFilter(string? objectName, string? filter)
    {
        // A null or empty name never matches, so unnamed objects are never pulled or watched.
        if (string.IsNullOrEmpty(objectName) || string.IsNullOrEmpty(filter))
        {
            return false;
        }

        // Without a wildcard the match is exact apart from case, so "Mass" does not match
        // "Mass-1".
        if (filter.IndexOf('*') < 0 && filter.IndexOf('?') < 0)
        {
            return string.Equals(objectName, filter, StringComparison.OrdinalIgnoreCase);
        }

        try
        {
            // Escape turns * into \* and ? into \?, and these are then turned back into regex
            // wildcards. For example, "Fin*" becomes ^Fin.*$.
            string pattern = "^" + System.Text.RegularExpressions.Regex.Escape(filter)
                .Replace("\\*", ".*")
                .Replace("\\?", ".") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(
                objectName, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        catch
        {
            return true;
        }
    }

    private void OnAddRhinoObject(object? sender, RhinoObjectEventArgs e)
    {
        // Add is checked by name, not by id, because a new object cannot be in the watched set
        // yet.
        if (!NameIsOurs(e.TheObject?.Attributes?.Name))
        {
            return;
        }

        if (!DocumentIsLive())
        {
            return;
        }

        ScheduleRefresh();
    }

    private void OnReplaceRhinoObject(object? sender, RhinoReplaceObjectEventArgs e)
    {
        if (!_watchedIds.Contains(e.ObjectId))
        {
            return;
        }

        if (!DocumentIsLive())
        {
            return;
        }

        ScheduleRefresh();
    }

    private void OnDeleteRhinoObject(object? sender, RhinoObjectEventArgs e)
    {
        if (!_watchedIds.Contains(e.ObjectId))
        {
            return;
        }

        if (!DocumentIsLive())
        {
            return;
        }

        ScheduleRefresh();
    }

    /// <summary>
    /// Catches a rename in place (watched <-> unwatched transition) that Add/Delete/Replace never fire for.
    /// </summary>
    private void OnModifyObjectAttributes(object? sender, RhinoModifyObjectAttributesEventArgs e)
    {
        if (e.RhinoObject is null || !DocumentIsLive())
        {
            return;
        }

        // A refresh is needed when a watched object is renamed away from the tag, or when an
        // unwatched object is renamed onto it. If neither applies, the object never concerned this
        // component.
        bool watchedBefore = _watchedIds.Contains(e.RhinoObject.Id);
        bool watchedAfter = NameIsOurs(e.NewAttributes?.Name);
        if (!watchedBefore && !watchedAfter)
        {
            return;
        }

        // A watched object whose name, layer and visibility are all unchanged needs no re-pull.
        if (watchedBefore &&
            string.Equals(e.OldAttributes?.Name ?? "", e.NewAttributes?.Name ?? "", StringComparison.Ordinal) &&
            e.OldAttributes?.LayerIndex == e.NewAttributes?.LayerIndex &&
            e.OldAttributes?.Visible == e.NewAttributes?.Visible)
        {
            return;
        }

        ScheduleRefresh();
    }

    /// <summary>
    /// Coalesce event storms into one re-pull: boolean and transform tools fire a Delete+Add (and Replace) sequence
    /// per result object, so each new event restarts the quiet window and only the last one triggers a solve.
    /// </summary>
    private void ScheduleRefresh()
    {
        // The first event creates a one-shot timer. Later events only push its due time back with
        // Change.
        if (_refreshDebounceTimer is null)
        {
            _refreshDebounceTimer = new Timer(OnRefreshDebounceElapsed, null, RefreshQuietWindow, Timeout.InfiniteTimeSpan);
            return;
        }

        _refreshDebounceTimer.Change(RefreshQuietWindow, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// This runs on a thread-pool thread. ScheduleSolution passes the expiry to Grasshopper with a
    /// 1 ms delay instead of solving from the timer thread.
    /// </summary>
    private void OnRefreshDebounceElapsed(object? state)
    {
        GH_Document? doc = OnPingDocument();
        doc?.ScheduleSolution(1, _ => ExpireSolution(true));
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        if (!EnsureLicensed())
        {
            return;
        }

        string tag = DefaultTag;
        DA.GetData(0, ref tag);
        // A blank or whitespace-only input falls back to the default tag.
        if (string.IsNullOrWhiteSpace(tag))
        {
            tag = DefaultTag;
        }
        // The tag is stored before the scan, so event handlers filter by the tag of the latest
        // solve.
        _currentTag = tag;

        List<IGH_GeometricGoo> refs = new();
        HashSet<Guid> watched = new();
        RhinoDoc? doc = RhinoDoc.ActiveDoc;
        if (doc is not null)
        {
            foreach (RhinoObject obj in doc.Objects)
            {
                // Hidden objects are skipped and so are not watched. When one is shown again, the
                // attribute handler still catches it through its name.
                if (obj?.Geometry is null || !obj.Visible)
                {
                    continue;
                }
                if (!NameMatchesFilter(obj.Attributes?.Name, tag))
                {
                    continue;
                }

                // ToGeometricGoo(GeometryBase) maps points, curves, surfaces, breps, extrusions, meshes alike.
                var goo = GH_Convert.ToGeometricGoo(obj.Geometry.Duplicate());
                if (goo is not null)
                {
                    refs.Add(goo);
                    watched.Add(obj.Id);
                }
            }
        }
        // The set is assigned only after the full scan, so handlers see either the old set or the
        // new one, never a half-built set.
        _watchedIds = watched;

        DA.SetDataList(0, refs);
    }

    /// <summary>
    /// Pick Rhino objects and tag them with the current tag as their name - the gradient's attractors.
    /// Points, curves, surfaces, breps, extrusions and meshes are accepted.
    /// </summary>
    internal void TagAttractors()
    {
        RhinoDoc? doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            return;
        }

        // The tag is captured before the pick prompt, which waits for the user.
        string tag = _currentTag;
        RhinoApp.SetFocusToMainWindow();
        using GetObject go = new();
        go.SetCommandPrompt("Select attractor geometry (points, curves, surfaces, breps, meshes)");
        go.GeometryFilter = AttractorPickFilter;
        go.SubObjectSelect = false;
        go.EnablePreSelect(true, true);
        // GetMultiple(1, 0) requires at least one object and sets no upper limit.
        go.GetMultiple(1, 0);
        if (go.CommandResult() != Rhino.Commands.Result.Success)
        {
            return;
        }

        // All renames go into one undo record, so a single undo reverts the whole tagging.
        uint undo = doc.BeginUndoRecord("Tag Facet Attractors");
        int tagged = 0;
        for (int i = 0; i < go.ObjectCount; i++)
        {
            RhinoObject? obj = go.Object(i).Object();
            if (obj is null)
            {
                continue;
            }

            ObjectAttributes attrs = obj.Attributes.Duplicate();
            attrs.Name = tag;
            // Each successful rename fires ModifyObjectAttributes, and the debounce folds these
            // into one re-pull.
            if (doc.Objects.ModifyAttributes(obj.Id, attrs, true))
            {
                tagged++;
            }
        }

        doc.EndUndoRecord(undo);
        if (tagged > 0)
        {
            RhinoApp.WriteLine($"Facet: {tagged} object(s) tagged \"{tag}\".");
        }
    }

    /// <summary>
    /// Pick tagged objects and clear their tag - picks carrying some other name are skipped.
    /// </summary>
    internal void UntagAttractors()
    {
        RhinoDoc? doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            return;
        }

        RhinoApp.SetFocusToMainWindow();
        using GetObject go = new();
        go.SetCommandPrompt("Select tagged attractors to remove the tag from");
        go.GeometryFilter = AttractorPickFilter;
        go.SubObjectSelect = false;
        go.EnablePreSelect(true, true);
        go.GetMultiple(1, 0);
        if (go.CommandResult() != Rhino.Commands.Result.Success)
        {
            return;
        }

        uint undo = doc.BeginUndoRecord("Untag Facet Attractors");
        int untagged = 0;
        for (int i = 0; i < go.ObjectCount; i++)
        {
            RhinoObject? obj = go.Object(i).Object();
            // Only names matching the current tag are cleared, wildcard patterns included. Any
            // other name is left as it is.
            if (obj is null || !NameIsOurs(obj.Attributes?.Name))
            {
                continue;
            }

            ObjectAttributes attrs = obj.Attributes.Duplicate();
            // An empty name never matches any filter, so the object drops out of the next pull.
            attrs.Name = string.Empty;
            if (doc.Objects.ModifyAttributes(obj.Id, attrs, true))
            {
                untagged++;
            }
        }

        doc.EndUndoRecord(undo);
        RhinoApp.WriteLine(untagged > 0
            ? $"Facet: tag removed from {untagged} object(s)."
            : "Facet: none of the picked objects carried this component's tag.");
    }
}
