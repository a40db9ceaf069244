using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Eto.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;
using Rhino.UI;

namespace RhinoPropertySync
{
    public partial class MainDockablePanel : Panel, IPanel
    {
        private void SyncWithGrasshopper()
        {
            var activeDoc = Grasshopper.Instances.ActiveDocument;

            // The open script documents. A change in any of them re-syncs the active one,
            // so a script document opening or closing swaps straight into its own controls.
            var openSig = string.Join(",", FacetScriptManager.OpenDocuments()
                .Select(d => $"{d.RuntimeID}:{(FacetScriptManager.IsModified(d) ? 1 : 0)}"));

            if (activeDoc == null)
            {
                // The recent-script count is part of the empty signature so the launcher shell
                // re-renders when that list grows or shrinks while no document is active.
                var emptySig = $"empty|{openSig}|R{FacetSettings.RecentScripts.Count}";
                // The empty branch resets state and renders only once per distinct empty
                // signature, so idle ticks without a document cost just the string compare.
                if (_lastSignature != emptySig)
                {
                    _currentGhDoc = null;
                    _cachedDocId = Guid.Empty;
                    _currentBakeButton = null;
                    _awaitingSurface = false;
                    _creatingFacade = false;
                    _surfaceHint = null;
                    RenderLauncherShell(null);
                    _lastSignature = emptySig;
                }
                return;
            }

            // Controls are the dot- or hash-named objects; groups are handled apart.
            var controlScope = activeDoc.Objects.Where(o =>
                !(o is GH_Group) &&
                o.NickName != null && (o.NickName.StartsWith(".") || o.NickName.StartsWith("#")))
                .ToList();

            // GH_Panel description boxes carry text, not values; they stay out of the
            // control scope.
            var descriptionPanels = controlScope.OfType<GH_Panel>()
                .Where(p => NormalizeKey(CleanDotName(p.NickName)).EndsWith("description"))
                .ToList();
            var descriptionPanelIds = new HashSet<Guid>(descriptionPanels.Select(p => p.InstanceGuid));

            // Bake (the button), FacetData and the description panels are not render controls.
            var scope = controlScope
                .Where(o => !descriptionPanelIds.Contains(o.InstanceGuid) &&
                            !o.NickName.Trim().Equals(".Bake", StringComparison.OrdinalIgnoreCase))
                .Where(o => !IsFacadeDataName(o.NickName))
                // An unwired param is plumbing, not a control.
                .Where(o => !(o is IGH_Param p && p.Recipients.Count == 0))
                .OrderBy(o => o.Attributes.Pivot.Y)
                .ToList();

            // The plugin's own components join the scope even without a control name;
            // a frame sweep only while it is not in backfill mode.
            var profileComponents = activeDoc.Objects.OfType<FacetProfileComponent>().ToList();
            bool added = false;
            var hostedComponents = profileComponents.Cast<IGH_DocumentObject>()
                .Concat(activeDoc.Objects.OfType<FrameSweepComponent>().Where(fs => !fs.IsBackfillMode))
                .Concat(activeDoc.Objects.OfType<ProfileFinComponent>())
                .Concat(activeDoc.Objects.OfType<ApplyGradientComponent>())
                .Concat(activeDoc.Objects.OfType<ColorPaletteComponentBase>())
                .Concat(activeDoc.Objects.OfType<PanelOpeningComponent>())
                .Concat(activeDoc.Objects.OfType<PanelZoneComponent>())
                .Concat(activeDoc.Objects.OfType<HorizontalDivisionSetsComponent>());
            foreach (var hosted in hostedComponents)
            {
                // List.Contains keeps a plugin component that already carries a control name from
                // being added twice.
                if (!scope.Contains(hosted))
                {
                    scope.Add(hosted);
                    added = true;
                }
            }

            // Locked objects leave the scope; re-sort by Y only when the set changed.
            int countBeforeLockFilter = scope.Count;
            scope = scope.Where(o => !(o is IGH_ActiveObject ao && ao.Locked)).ToList();
            if (added || scope.Count != countBeforeLockFilter)
            {
                scope = scope
                    .OrderBy(o => o.Attributes.Pivot.Y)
                    .ToList();
            }

            // Toggle candidates, sorted by Y.
            var toggleCandidates = activeDoc.Objects.Where(IsToggleCandidate)
                .OrderBy(o => o.Attributes.Pivot.Y).ToList();

            // Section groups are the dot-named groups; preview groups are kept apart.
            var allGroups = activeDoc.Objects.OfType<GH_Group>()
                .Where(g => g.NickName != null && g.NickName.Trim().StartsWith("."))
                .ToList();
            var previewGroups = allGroups.Where(g =>
                NormalizeKey(CleanDotName(g.NickName)).EndsWith("preview")).ToList();
            var runtimeGroups = OrderSectionGroups(allGroups.Except(previewGroups).ToList());
            // One resolution per group, shared by the section build and the structure key.
            var resolvedPaths = ResolveGroupPaths(runtimeGroups);

            var bakeButton = activeDoc.Objects.OfType<GH_ButtonObject>()
                .FirstOrDefault(b => b.NickName != null && b.NickName.Trim().Equals(".Bake", StringComparison.OrdinalIgnoreCase));

            var bakeLayers = GetBakeLayers(activeDoc);
            var mainLayerPanel = FindMainLayerPanel(activeDoc);

            // The script's reference facades; until one matches a surface, the panel
            // hints at what to draw instead of going silent.
            var referenceFacades = new List<ReferenceFacadeComponent>();
            CollectReferenceFacades(activeDoc, referenceFacades, 0);
            int referenceSurfaces = referenceFacades.Sum(r => r.MatchedCount);
            bool awaitingSurface = referenceFacades.Count > 0 && referenceSurfaces == 0;
            // The creating flag ends either when any reference facade matches a surface or after
            // CreatingFacadeTimeout; the hint is set only on timeout.
            if (_creatingFacade)
            {
                if (referenceSurfaces > 0)
                {
                    _creatingFacade = false;
                    _surfaceHint = null;
                }
                else if (DateTime.UtcNow - _creatingSinceUtc > CreatingFacadeTimeout)
                {
                    // Nothing matched within the timeout: stop spinning and say where
                    // to aim instead.
                    _creatingFacade = false;
                    _surfaceHint = "The linked surfaces were not picked up by this script. " +
                        "Check the name tag on its Reference Facade component, then try again.";
                }
                // The sticky edited-values text still owns the header once done.
                if (!_creatingFacade && _previewStatusText == CreatingFacadeStatus)
                {
                    SetPreviewStatus(null);
                }
            }

            // Claims are computed once and used both for the fingerprint below and for
            // BuildSections, so both see the same membership.
            var controlClaims = ClaimObjectsByGroupRect(scope, runtimeGroups);
            var toggleClaims = ClaimObjectsByGroupRect(toggleCandidates, runtimeGroups);

            var currentSig =
                $"Doc:{activeDoc.RuntimeID}_{activeDoc.Enabled}|" +
                $"Open:{openSig}|Surf:{(!awaitingSurface ? 1 : 0)}|Creating:{(_creatingFacade ? 1 : 0)}|Hint:{(_surfaceHint != null ? 1 : 0)}|" +
                $"Sun:{FacetPreview.SunModeActive}|Hud:{FacetHud.Enabled}|Solver:{GH_Document.EnableSolutions}|Preview:{activeDoc.PreviewMode}|" +
                $"Bake:{bakeButton?.InstanceGuid}|Desc:{activeDoc.Properties.Description}|" +
                $"MainLayer:{mainLayerPanel?.InstanceGuid}_{mainLayerPanel?.UserText}|";
            currentSig += string.Join("|", bakeLayers.Select(l =>
                $"Layer:{l.Cluster.InstanceGuid}_{l.NamePanel.InstanceGuid}_{l.ColorSwatch.InstanceGuid}_{l.MaterialList?.InstanceGuid}"));

            currentSig += "|" + string.Join("|", scope.Select(s => $"{s.InstanceGuid}_{s.NickName}"));

            // Each section group with its claimed controls, toggles, material controls
            // and the toggles' locked / hidden / empty-cluster state.
            currentSig += "|SG:" + string.Join("|", runtimeGroups.Select(g =>
            {
                // A group that claims nothing falls back to EmptyClaims, keeping its fingerprint
                // entry stable rather than failing on null.
                controlClaims.TryGetValue(g.InstanceGuid, out var claimedControls);
                var wired = claimedControls ?? EmptyClaims;
                toggleClaims.TryGetValue(g.InstanceGuid, out var claimedToggles);
                var toggleStates = claimedToggles ?? EmptyClaims;
                FindSectionMaterialControls(
                    toggleStates, out var generatedRich, out var generatedLinked);
                var toggleShape = string.Concat(toggleStates.Select(t =>
                {
                    // The base 48 is the character '0', so the three state bits map to '0'..'7'
                    // and each toggle adds one printable character; for example a locked, hidden
                    // toggle gives 48 | 1 | 2 = 51, which is '3'.
                    int bits = 48 +
                        (((t as IGH_ActiveObject)?.Locked == true) ? 1 : 0) |
                        (((t as IGH_PreviewObject)?.Hidden == true) ? 2 : 0) |
                        (((t as GH_Cluster) != null && !ClusterHasGeometryData((GH_Cluster)t))
                            ? 4 : 0);
                    return (char)bits;
                }));
                return $"{g.InstanceGuid}_{g.NickName}_" +
                    $"M{string.Join(",", wired.Select(o => o.InstanceGuid))}_" +
                    $"T{string.Join(",", toggleStates.Select(o => o.InstanceGuid))}_" +
                    $"{generatedRich?.InstanceGuid}_{generatedLinked?.InstanceGuid}_L{toggleShape}";
            }));

            currentSig += "|PE:" + string.Join(",", profileComponents.Select(p =>
                $"{p.InstanceGuid}_{(p.IsEditing ? 1 : 0)}{(p.HasProfile ? 1 : 0)}"));
            currentSig += "|PF:" + string.Join(",", activeDoc.Objects.OfType<ProfileFinComponent>().Select(p =>
                $"{p.InstanceGuid}_{(p.IsEditing ? 1 : 0)}{(p.HasProfile ? 1 : 0)}"));
            currentSig += "|FS:" + string.Join(",", activeDoc.Objects.OfType<FrameSweepComponent>().Select(f =>
                $"{f.InstanceGuid}_{(f.IsEditing ? 1 : 0)}{(f.HasSection ? 1 : 0)}"));
            currentSig += "|GR:" + string.Join(",", activeDoc.Objects.OfType<ApplyGradientComponent>().Select(g =>
                $"{g.InstanceGuid}_{(g.GradientEnabled ? 1 : 0)}{(int)g.Mode}{(int)g.Mapping}{(g.PreviewOn ? 1 : 0)}_{g.ImageName}"));
            currentSig += "|CS:" + string.Join(",", activeDoc.Objects.OfType<ColorPaletteComponentBase>().Select(c =>
                $"{c.InstanceGuid}_{(c is ColorSetComponent cs ? cs.LastStyle : -1)}_" +
                string.Join(".", c.DisplayColors.Select((col, i) => $"{col.ToArgb():X8}{(c.IsOverridden(i) ? "o" : "")}"))));
            // A FromBottom flip must re-render the shell.
            currentSig += "|PZ:" + string.Join(",", activeDoc.Objects.OfType<PanelZoneComponent>().Select(z =>
                $"{z.InstanceGuid}_{(z.FromBottom ? 1 : 0)}"));
            // Coverage and the last solid / glass division sets.
            currentSig += "|RCD:" + string.Join(",", activeDoc.Objects.OfType<HorizontalDivisionSetsComponent>().Select(r =>
                $"{r.InstanceGuid}_{r.LastCoverage:0.###}_{string.Join(".", r.LastSolidSet.Select(w => w.ToString("0.###")))}_{string.Join(".", r.LastGlassSet.Select(w => w.ToString("0.###")))}"));
            currentSig += "|PG:" + string.Join("|", previewGroups.Select(g => $"{g.InstanceGuid}_{g.NickName}"));
            currentSig += "|DP:" + string.Join("|", descriptionPanels.Select(p => $"{p.InstanceGuid}_{p.NickName}_{p.UserText}"));
            // Containment reparenting (a dragged span onto or off a standalone
            // group) changes no nickname and no member set: fold the resolved chain
            // in so it still refreshes the hosted controls.
            currentSig += "|HP:" + string.Join(",", runtimeGroups.Select(g =>
                g.InstanceGuid + "=" + (resolvedPaths.TryGetValue(g.InstanceGuid, out var p) ? string.Join("/", p) : "")));

            // These fields are updated on every pass, rebuild or not, so they always point at the
            // current document.
            _currentGhDoc = activeDoc;
            _cachedDocId = activeDoc.RuntimeID;
            _currentBakeButton = bakeButton;
            _awaitingSurface = awaitingSurface;

            // REBUILD only when the fingerprinted structure above changes, and otherwise
            // just resynchronise the displayed values to the document's current inputs.
            bool structureChanged = _lastSignature != currentSig;
            if (structureChanged)
            {
                _currentSections = BuildSections(scope, runtimeGroups, previewGroups, descriptionPanels,
                    bakeLayers, mainLayerPanel,
                    controlClaims, toggleClaims, resolvedPaths);
                RenderShell();

                // Track last signature for idle tick early-exit detection
                _lastSignature = currentSig;
            }
            else
            {
                // Data can change while structure remains identical (for example
                // after a host runs).
                RefreshSelectedSectionValues();
            }

            // Reading the facade data re-walks the document on this thread, so only
            // pay it when something can have changed the answer: a structural rebuild
            // above, or this document's own change via _facadeDirty.
            if (structureChanged || _facadeDirty)
            {
                _facadeDirty = false;
                SyncFacadeData(activeDoc);
            }
        }

        // ───────────────────────────────────────────────────────── Facade→GH data ──
        internal static void CollectFacadeData(GH_Document doc, StringBuilder into, int depth)
        {
            // Recursion into nested clusters stops past depth 5; deeper content is not read.
            if (doc == null || depth > 5) { return; }
            foreach (var o in doc.Objects)
            {
                // Locked objects contribute no records, matching their removal from the control
                // scope.
                if (o is IGH_ActiveObject ao && ao.Locked) { continue; }
                // The element components carry their records directly -- one CSV line each.
                if (o is FacetElementComponent e)
                {
                    foreach (var rec in e.Records) { into.AppendLine(rec); }
                    continue;
                }
                if (o is FacetQuantityComponent q)
                {
                    foreach (var rec in q.Records) { into.AppendLine(rec); }
                    continue;
                }
                // A cluster's components live on the cluster's own sub-document.
                if (o is GH_Cluster cl)
                {
                    // A cluster whose sub-document cannot be read is skipped without ending the
                    // walk.
                    try { CollectFacadeData(cl.Document(""), into, depth + 1); } catch { }
                    continue;
                }
                // Fallback for params named as the facade data.
                if (!(o is IGH_Param p) || !IsFacadeDataName(p.NickName)) { continue; }
                AppendFacadeDataLines(p, into);
            }
        }

        // Both "Facet Data" and "Facade Data" name the facade data.
        private static bool IsFacadeDataName(string name)
        {
            var norm = NormalizeKey(CleanDotName(name));
            return norm == "facadedata" || norm == "facetdata";
        }

        private static void AppendFacadeDataLines(IGH_Param source, StringBuilder into)
        {
            foreach (var g in source.VolatileData.AllData(true))
            {
                // Null items and blank strings are skipped, so empty branches add no empty lines.
                if (g?.ScriptVariable() is string csv && !string.IsNullOrWhiteSpace(csv))
                {
                    into.AppendLine(csv);
                }
            }
        }

        /// <summary>
        /// Re-reads the active script's facade data and re-parses it when the data or
        /// the rate library changed since the last pass.
        /// </summary>
        private void SyncFacadeData(GH_Document ghDoc)
        {
            try
            {
                // A null document yields an empty string, which compares against the cached raw
                // text and clears the model.
                var raw = "";
                if (ghDoc != null)
                {
                    var sb = new StringBuilder();
                    CollectFacadeData(ghDoc, sb, 0);
                    raw = sb.ToString();
                }

                // Rates are the one fingerprint the raw records can't carry, so the
                // library stamp is compared alongside the raw text.
                var stamp = FacadeRateLibrary.LibraryStamp;
                // Nothing is reparsed when both the raw text and the rate library stamp are
                // unchanged.
                if (raw == _facadeDataRaw && stamp == _appliedRatesStamp) { return; }
                _facadeDataRaw = raw;
                _appliedRatesStamp = stamp;

                // Absent data leaves no model.
                var unitScale = RhinoMath.UnitScale(
                    RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.Meters, UnitSystem.Meters);
                // Empty raw text gives a null model, so the rate application and warnings below
                // are skipped.
                _facadeData = raw.Length == 0 ? null : FacadeDataModel.Parse(raw, unitScale);
                if (_facadeData != null)
                {
                    FacadeRateLibrary.ApplyTo(_facadeData);

                    // Surface evaluation warnings on the command line.
                    foreach (var diagnosed in _facadeData.Evaluate())
                    {
                        if (diagnosed.Warning != null)
                        {
                            RhinoApp.WriteLine("Facet: " + diagnosed.Warning);
                        }
                    }
                }

                // Tiles are refreshed whether or not a model exists, so they also clear when data
                // disappears.
                UpdateInsightTiles();
            }
            catch
            {
                // A failed pass forgets the cached raw text so the next pass parses again.
                _facadeDataRaw = null;
            }
        }
    }
}
