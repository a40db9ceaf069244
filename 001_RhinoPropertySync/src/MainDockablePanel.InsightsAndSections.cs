/*
 * Fills the facade insight tiles and their detail popups from the current facade data, and groups
 * Grasshopper document objects into the panel's sections. UpdateInsightTiles reads _facadeData and
 * the FacadeRateLibrary thresholds, then writes a value, a unit and a status dot for each of the
 * glazing, CO2 and U-value tiles. The three popup builders turn the same data into three-column
 * rows and hand them to PopupCard. BuildSections takes group paths keyed by group InstanceGuid,
 * the shape ResolveGroupPaths returns, plus the claim dictionaries, and emits Main, one section
 * per distinct group path, and Bake Layers, in that order. OrderSectionGroups sorts groups using
 * canvas bounds, the same geometry ResolveGroupPaths uses to infer nesting.
 */
using Eto.Drawing;
using Eto.Forms;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace RhinoPropertySync
{
    public partial class MainDockablePanel : Panel, IPanel
    {
        // ── Facade insight tiles ───────────────────────────────────────────────

        // Status: 0 = green, 1 = yellow, 2 = red — "●" hidden when unknown (-1).
        private static void SetTileStatus(Label dot, int status)
        {
            // A null label is ignored, so a tile whose dot was never created is skipped quietly.
            if (dot == null) return;
            dot.Text = status < 0 ? "" : "●";
            // The colour is set even for -1, which falls through to red, but the empty text means
            // no dot is drawn; any status other than 0 or 1 shows red.
            dot.TextColor = status == 0 ? StatusGreen : status == 1 ? StatusYellow : StatusRed;
        }

        // Updates the three insight tiles from the latest facade data.
        private void UpdateInsightTiles()
        {
            // Only the glazing value label is checked here; the other value and unit labels are
            // used without null checks, so they must exist whenever this one does.
            if (_glazingValueLabel == null) return;
            // The field is read once so all three tiles in this call describe the same data
            // object.
            var data = _facadeData;
            var t = FacadeRateLibrary.Thresholds;

            double glazing;
            if (data != null && data.TryGetGlazingPercent(out glazing))
            {
                _glazingValueLabel.Text = glazing.ToString("0");
                _glazingUnitLabel.Text = "%";
                // Green is tested before yellow and both bands are inclusive. For example, with a
                // green band of 30–50 and a yellow band of 20–60, 55 gives yellow and 65 gives
                // red.
                SetTileStatus(_glazingDotLabel,
                    glazing >= t.GlazingGreenLow && glazing <= t.GlazingGreenHigh ? 0 :
                    glazing >= t.GlazingYellowLow && glazing <= t.GlazingYellowHigh ? 1 : 2);
            }
            else
            {
                _glazingValueLabel.Text = "—"; _glazingUnitLabel.Text = "";
                SetTileStatus(_glazingDotLabel, -1);
            }

            double co2; bool co2PerArea;
            if (data != null && data.TryGetCo2(out co2, out co2PerArea))
            {
                // "#,0" groups thousands and drops decimals, so 12345.6 shows as 12,346 in an
                // invariant-style culture.
                _co2ValueLabel.Text = co2.ToString("#,0");
                _co2UnitLabel.Text = co2PerArea ? "kg/m²" : "kg";
                // Only a per-area figure is rated; a total in kg hides the dot. Lower is better:
                // at or below Co2Green is green, at or above Co2Red is red, anything between is
                // yellow.
                SetTileStatus(_co2DotLabel,
                    !co2PerArea ? -1 : co2 <= t.Co2Green ? 0 : co2 >= t.Co2Red ? 2 : 1);
            }
            else
            {
                _co2ValueLabel.Text = "—"; _co2UnitLabel.Text = "";
                SetTileStatus(_co2DotLabel, -1);
            }

            double u;
            if (data != null && data.TryGetUValue(out u))
            {
                _uValueLabel.Text = u.ToString("0.00");
                _uValueUnitLabel.Text = "W/m²K";
                // Same lower-is-better rule as CO2. For example, with UGreen 1.0 and URed 2.0, a U
                // of 1.4 gives yellow.
                SetTileStatus(_uValueDotLabel, u <= t.UGreen ? 0 : u >= t.URed ? 2 : 1);
            }
            else
            {
                _uValueLabel.Text = "—"; _uValueUnitLabel.Text = "";
                SetTileStatus(_uValueDotLabel, -1);
            }
        }

        // ── Insight tile popup helpers ────────────────────────────────────────

        /// <summary>
        /// Builds a popup: a white rounded card with a title and a three-column
        /// table of rows.
        /// </summary>
        private static Control PopupCard(string title, List<string[]> rows)
        {
            // The Eto padding order is left, top, right, bottom. The vertical spacing of 7
            // separates the title from the table.
            var inner = new DynamicLayout
            {
                Padding = new Eto.Drawing.Padding(14, 10, 16, 12),
                Spacing = new Size(0, 7)
            };
            inner.AddRow(new Label
            {
                Text = title,
                Font = new Font(FontFamilies.Sans, 8, FontStyle.Bold),
                TextColor = Eto.Drawing.Color.FromArgb(32, 32, 32, 255)
            });
            var grid = new TableLayout { Spacing = new Size(16, 4) };
            // Each row must hold at least three strings, because indexes 0 to 2 are read
            // unconditionally. The columns are a grey label, a dark value and a light share
            // column. Passing false to TableCell keeps the columns from stretching.
            foreach (var cols in rows)
            {
                grid.Rows.Add(new TableRow(
                    new TableCell(new Label
                    {
                        Text = cols[0],
                        TextColor = Eto.Drawing.Color.FromArgb(119, 112, 106, 255),
                        Font = new Font(FontFamilies.Sans, 8, FontStyle.None)
                    }, false),
                    new TableCell(new Label
                    {
                        Text = cols[1],
                        TextColor = Eto.Drawing.Color.FromArgb(32, 32, 32, 255),
                        Font = new Font(FontFamilies.Sans, 8, FontStyle.None)
                    }, false),
                    new TableCell(new Label
                    {
                        Text = cols[2],
                        TextColor = Eto.Drawing.Color.FromArgb(154, 146, 140, 255),
                        Font = new Font(FontFamilies.Sans, 8, FontStyle.None)
                    }, false)));
            }
            inner.AddRow(grid);
            // The layout is wrapped in a rounded white card with a 1px border, so every popup
            // looks the same.
            return new RoundedPanel
            {
                FillColor = Eto.Drawing.Colors.White,
                BorderColor = FacetUiStyle.CardBorderColor,
                BorderWidth = 1,
                CornerRadius = 6,
                Content = inner
            };
        }

        private Control BuildGlazingPopup()
        {
            var data = _facadeData;
            var rowsG = new List<string[]>();
            if (data == null)
            {
                rowsG.Add(new[] { "No facade data yet", "", "" });
            }
            else
            {
                double glassArea; bool glassMeasured;
                // glassMeasured only switches the row label; when haveGlass is false the value
                // shows "—".
                bool haveGlass = data.TryGetGlassArea(out glassArea, out glassMeasured);
                double facadeArea;
                // The reference area is shown as returned, even when the lookup fails.
                data.Quantities.TryGetValue("ReferenceArea", out facadeArea);
                rowsG.Add(new[]
                {
                    glassMeasured ? "Glass Area (from glazing elements)" : "Glass Area",
                    haveGlass ? glassArea.ToString("#,0") + " m²" : "—", ""
                });
                rowsG.Add(new[] { "Facade Area", facadeArea.ToString("#,0") + " m²", "" });
                double glazing;
                // The ratio row appears only when a percentage can be computed. It keeps one
                // decimal, while the tile rounds to a whole number.
                if (data.TryGetGlazingPercent(out glazing))
                    rowsG.Add(new[] { "Ratio", glazing.ToString("0.#") + " %", "" });
            }
            return PopupCard("Glazing", rowsG);
        }

        private Control BuildCo2Popup()
        {
            var data = _facadeData;
            var rowsC = new List<string[]>();
            if (data == null)
            {
                rowsC.Add(new[] { "No facade data yet", "", "" });
            }
            else
            {
                double facadeArea;
                data.Quantities.TryGetValue("ReferenceArea", out facadeArea);
                var evalsC = new List<FacadeElementEvaluation>();
                double totalC = 0;
                // Elements without a CO2 value are skipped entirely, so they neither get a row nor
                // count toward the total or the percentages.
                foreach (var ev in data.Evaluate())
                {
                    if (!ev.Co2.HasValue) continue;
                    evalsC.Add(ev);
                    totalC += ev.Co2.Value;
                }
                // Largest emitters are listed first.
                evalsC.Sort((a, b) => b.Co2.Value.CompareTo(a.Co2.Value));
                foreach (var ev in evalsC)
                {
                    // The share is taken from the summed total, with zero guarded. For example,
                    // 300 kg and 100 kg give 75% and 25%; with a 200 m² facade area the values
                    // read 1.5 and 0.5 kg/m², and the total 2 kg/m².
                    double pct = totalC > 0 ? ev.Co2.Value / totalC * 100 : 0;
                    // Without a positive facade area, values fall back to absolute kg, so rows and
                    // total stay in the same unit.
                    string val = facadeArea > 0
                        ? (ev.Co2.Value / facadeArea).ToString("#,0.#") + " kg/m²"
                        : ev.Co2.Value.ToString("#,0") + " kg";
                    rowsC.Add(new[] { ev.Element.Name + " (" + ev.Element.Material + ")", val, pct.ToString("0") + "%" });
                }
                // The list can only be empty here when no element had a CO2 value, because rows
                // are added only in the loop above.
                if (rowsC.Count == 0)
                    rowsC.Add(new[] { "No elements with CO2 rates yet", "", "" });
                else
                    rowsC.Add(new[]
                    {
                        "Total",
                        facadeArea > 0 ? (totalC / facadeArea).ToString("#,0.#") + " kg/m²" : totalC.ToString("#,0") + " kg", ""
                    });
            }
            return PopupCard("CO₂ · cradle-to-gate (A1–A3), per m² Facade Area", rowsC);
        }

        private Control BuildUValuePopup()
        {
            var data = _facadeData;
            var rowsU = new List<string[]>();
            if (data == null)
            {
                rowsU.Add(new[] { "No facade data yet", "", "" });
            }
            else
            {
                // The evaluation result is walked three times below: once for coverage, once for
                // the second-skin check and once for the rows.
                var evals = data.Evaluate();
                double covered = 0;
                // Coverage counts only elements that have both a U value and a quantity, the same
                // filter the row loop uses, so the row percentages add up to about 100.
                foreach (var ev in evals)
                    if (ev.UValue.HasValue && ev.Quantity.HasValue) covered += ev.Quantity.Value;
                double facadeArea;
                data.Quantities.TryGetValue("ReferenceArea", out facadeArea);
                // For example, 150 m² of covered elements on a 200 m² facade reads 75%. The row is
                // omitted when the area is zero or missing.
                if (facadeArea > 0)
                    rowsU.Add(new[] { "Coverage of Facade Area", (covered / facadeArea * 100).ToString("0") + " %", "" });

                // Glazing in front of a second skin reads as a cavity — the
                // element is annotated so the "lower" U value isn't a surprise.
                bool hasSecondSkin = evals.Any(e => e.Material != null && e.Material.SecondSkin);
                foreach (var ev in evals)
                {
                    if (!ev.UValue.HasValue || !ev.Quantity.HasValue) continue;
                    // The share is relative to covered quantity, not to facade area.
                    double pct = covered > 0 ? ev.Quantity.Value / covered * 100 : 0;
                    string name = ev.Element.Name + " (" + ev.Element.Material + ")";
                    // The label is added only when the document contains some second-skin material
                    // and this element is non-second-skin glazing with a transparency above zero;
                    // a missing transparency counts as zero.
                    if (hasSecondSkin && ev.Material != null && !ev.Material.SecondSkin
                        && string.Equals(ev.Material.ResolvedCategory(), "glazing",
                            StringComparison.OrdinalIgnoreCase)
                        && ev.Material.Transparency.GetValueOrDefault() > 0)
                        name += " + double-skin benefit";
                    rowsU.Add(new[] { name, ev.UValue.Value.ToString("0.00") + " W/m²K", pct.ToString("0") + "%" });
                }
                double weighted;
                // The weighted mean comes from the data object itself, not from the rows listed
                // above.
                if (data.TryGetUValue(out weighted))
                    rowsU.Add(new[] { "Weighted mean", weighted.ToString("0.00") + " W/m²K", "" });
                // The list is empty only when there was no coverage row, no qualifying element and
                // no weighted mean.
                if (rowsU.Count == 0)
                    rowsU.Add(new[] { "No thermal elements yet", "only materials with a uValue count", "" });
            }
            return PopupCard("U-Value · thermal elements", rowsU);
        }

        // ── Definition sections ───────────────────────────────────────────────

        /// <summary>
        /// Groups every solution object by its owning section group. A label's
        /// full dot-path (e.g. "North.Wall.Structure") declares where a global
        /// component bucket lives: the first segment is the parent tab, the
        /// rest is a nested sub-section path. Objects outside every label group
        /// (including global components) go into the Main section.
        /// </summary>
        private List<PanelSection> BuildSections(
            List<IGH_DocumentObject> allValidObjects,
            List<GH_Group> sectionGroups,
            List<GH_Group> previewGroups,
            List<GH_Panel> descriptionPanels,
            List<BakeLayer> bakeLayers,
            GH_Panel mainLayerPanel,
            Dictionary<Guid, List<IGH_DocumentObject>> controlClaims,
            Dictionary<Guid, List<IGH_DocumentObject>> toggleClaims,
            Dictionary<Guid, string[]> resolvedPaths)
        {
            var sections = new List<PanelSection>();
            // IDs of every object in any preview group are gathered once and handed to the closure
            // for the section helpers.
            var previewMemberIds = new HashSet<Guid>(previewGroups.SelectMany(g => g.ObjectIDs));

            // Every control a section claims (including remote filler objects)
            // renders in that section only — claimed objects never leak into
            // Main or into another panel's Other.
            var claimedIds = new HashSet<Guid>(controlClaims.Values.SelectMany(l => l).Select(o => o.InstanceGuid));

            // The section helpers read the lists this build receives.
            var scope = new SectionClosure
            {
                descriptionPanels = descriptionPanels, previewGroups = previewGroups, previewMemberIds = previewMemberIds,
                claimedIds = claimedIds, controlClaims = controlClaims, toggleClaims = toggleClaims, resolvedPaths = resolvedPaths
            };
            string FindSectionDescription(string[] path) => scope.FindDescription(path);
            List<GH_Group> FindPreviewGroupsForSection(string[] path) => scope.FindPreviewGroups(path);
            bool IsActiveStatusGroup(GH_Group group) => scope.IsRenderable(group);
            string[] PrimaryPathOf(GH_Group group) => scope.PathOf(group);
            bool IsSectionRenderable(IGH_DocumentObject member) => scope.IsNotPreviewMember(member);

            // Main takes every valid object that no group claims, and it is added only if at least
            // one such object exists.
            var mainMembers = allValidObjects.Where(o => !claimedIds.Contains(o.InstanceGuid)).ToList();
            if (mainMembers.Count > 0)
                sections.Add(new PanelSection
                {
                    Key = "main",
                    Title = "Main",
                    PathSegments = new[] { "Main" },
                    IsGlobal = true,
                    Description = FindSectionDescription(new[] { "Main" }),
                    Members = mainMembers,
                    PreviewGroups = FindPreviewGroupsForSection(new[] { "Main" })
                });

            // Active paths are stored on the closure before the group loop, which calls
            // scope.HasActiveChild.
            var activePaths = sectionGroups.Where(IsActiveStatusGroup).Select(PrimaryPathOf).ToList();
            scope.activePaths = activePaths;

            // Keys compare case-insensitively, so groups named "North.Wall" and "north.wall" land
            // in one section.
            var panelsByKey = new Dictionary<string, PanelSection>(StringComparer.OrdinalIgnoreCase);
            var groupsByPanel = new Dictionary<PanelSection, List<GH_Group>>();
            foreach (var group in sectionGroups)
            {
                string[] nameSegments;
                // A missing or empty path falls back to "Group", so every such group merges into
                // one section titled "Group".
                if (!resolvedPaths.TryGetValue(group.InstanceGuid, out nameSegments) || nameSegments.Length == 0)
                    nameSegments = new[] { "Group" };
                var claims = controlClaims.TryGetValue(group.InstanceGuid, out var cl) ? cl : EmptyClaims;
                var members = claims.Where(IsSectionRenderable).ToList();
                var toggles = toggleClaims.TryGetValue(group.InstanceGuid, out var tg) ? tg : EmptyClaims;
                FindSectionMaterialControls(toggles, out var flList, out var flSwatch);
                // A group with no renderable claims, no toggles and no material list or swatch
                // produces no section at all.
                if (members.Count == 0 && toggles.Count == 0 && flList == null && flSwatch == null) continue;

                var path = nameSegments;
                var companionPath = false;
                // A group with active children gets a companion "Main" sub-section for its own
                // controls. For example, "North" with an active child under it becomes the key
                // "North.Main" and the title "Main".
                if (!path[path.Length - 1].Equals("Main", StringComparison.OrdinalIgnoreCase) && scope.HasActiveChild(path))
                {
                    path = path.Concat(new[] { "Main" }).ToArray();
                    companionPath = true;
                }

                var key = string.Join(".", path);
                // The first group to reach a key fixes the title, order rank, description and
                // previews; later groups with the same key are only queued for the member pass
                // below.
                if (!panelsByKey.TryGetValue(key, out var section))
                {
                    // For a companion path, the description and preview groups fall back to the
                    // group's own path when the "…Main" path has none.
                    section = new PanelSection
                    {
                        Key = "group:" + key.ToLowerInvariant(),
                        Title = path[path.Length - 1],
                        PathSegments = path,
                        OrderRank = OrderRankOf(group.NickName),
                        Description = FindSectionDescription(path) ?? (companionPath ? FindSectionDescription(nameSegments) : null),
                        PreviewGroups = FindPreviewGroupsForSection(path).Count > 0
                            ? FindPreviewGroupsForSection(path)
                            : (companionPath ? FindPreviewGroupsForSection(nameSegments) : FindPreviewGroupsForSection(path))
                    };
                    panelsByKey[key] = section;
                    sections.Add(section);
                    groupsByPanel[section] = new List<GH_Group>();
                }
                groupsByPanel[section].Add(group);
            }

            foreach (var pair in groupsByPanel)
            {
                var section = pair.Key;
                // Members are filled in a second pass, ordered by the canvas position of each
                // group, so merged groups contribute controls in canvas order rather than in list
                // order.
                foreach (var group in pair.Value.OrderBy(GroupCanvasCenterX).ThenBy(GroupCanvasCenter))
                {
                    // Only claimed controls are rendered; unclaimed cluster
                    // members and other panels' claims are filtered out.
                    var drawable = controlClaims.TryGetValue(group.InstanceGuid, out var cc)
                        ? cc.Where(IsSectionRenderable) : Enumerable.Empty<IGH_DocumentObject>();
                    foreach (var member in drawable)
                    {
                        // Deduplicating by InstanceGuid keeps a control claimed by several merged
                        // groups to a single entry.
                        if (!section.Members.Any(m => m.InstanceGuid == member.InstanceGuid))
                            section.Members.Add(member);
                    }
                    // Claimed toggles render inside this section; clusters
                    // among them are also baked with it.
                    var toggles = toggleClaims.TryGetValue(group.InstanceGuid, out var tgs) ? tgs : EmptyClaims;
                    foreach (var toggle in toggles)
                    {
                        if (!section.ToggleObjects.Any(t => t.InstanceGuid == toggle.InstanceGuid))
                        {
                            section.ToggleObjects.Add(toggle);
                            // A cluster toggle is also recorded for baking with the section, and
                            // only on its first appearance.
                            if (toggle is GH_Cluster clusterToggle)
                                section.BakeClusters.Add(clusterToggle);
                        }
                    }
                    FindSectionMaterialControls(toggles, out var toggleList, out var toggleSwatch);
                    // The first non-null material list and swatch, in canvas order, win; later
                    // groups cannot replace them.
                    if (section.MaterialList == null) section.MaterialList = toggleList;
                    if (section.SectionColorSwatch == null) section.SectionColorSwatch = toggleSwatch;
                }
            }

            // Bake Layers is appended last and only when there are rows, so the order is always
            // Main, then group sections, then Bake Layers.
            if (bakeLayers.Count > 0)
            {
                sections.Add(new PanelSection
                {
                    Key = "bake",
                    Title = "Bake Layers",
                    PathSegments = new[] { "Bake Layers" },
                    IsBakeLayers = true,
                    Description = FindSectionDescription(new[] { "Bake Layers" }),
                    MainLayerPanel = mainLayerPanel,
                    BakeLayerRows = bakeLayers
                });
            }

            

            return sections;
        }

        /// <summary>
        /// Resolves the dot-path of every active status group by nesting
        /// containment — the same rule used for controls. A group's own nick
        /// name is one path segment; any group sitting inside another group in
        /// the canvas is a child sub-section (e.g. "Wall" nested in "South").
        /// Returns full depth-first paths keyed by group InstanceGuid, so a
        /// control claimed by a nested group keeps its full path.
        /// </summary>
        private static Dictionary<Guid, string[]> ResolveGroupPaths(List<GH_Group> sectionGroups)
        {
            // Groups whose bounds are zero-sized or throw are left out. Such a group can never be
            // a parent, and its own path comes from its nick name alone.
            var rects = new Dictionary<GH_Group, System.Drawing.RectangleF>();
            foreach (var group in sectionGroups)
            {
                try
                {
                    var b = group.Attributes.Bounds;
                    if (b.Width > 0f && b.Height > 0f) rects[group] = b;
                }
                catch { }
            }

            var resolved = new Dictionary<Guid, string[]>();

            // Smallest OTHER status group whose bounds fully contain `group`.
            GH_Group ParentOf(GH_Group group)
            {
                // For example, "South" at 1000 units² containing "Wall" at 200 units², which
                // contains a 50-unit² group, makes "Wall" the parent of the small group, because
                // it is the smallest strictly larger container.
                if (!rects.TryGetValue(group, out var r)) return null;
                var rArea = r.Width * r.Height;
                GH_Group best = null;
                var bestArea = float.MaxValue;
                foreach (var candidate in sectionGroups)
                {
                    if (ReferenceEquals(candidate, group)) continue;
                    if (!rects.TryGetValue(candidate, out var c)) continue;
                    var cArea = c.Width * c.Height;
                    if (cArea <= rArea) continue;               // parent must be strictly larger
                    if (!c.Contains(r)) continue;               // fully containing
                    if (cArea < bestArea) { bestArea = cArea; best = candidate; }
                }
                return best;
            }

            string[] Resolve(GH_Group group, int depth)
            {
                // Results are memoised by InstanceGuid, so a parent shared by many children is
                // resolved once.
                if (resolved.TryGetValue(group.InstanceGuid, out var cached)) return cached;

                // The nick name is split on dots, then each segment is trimmed and empty ones are
                // dropped, so "North..Wall " yields ["North", "Wall"].
                var segs = CleanDotName(group.NickName)
                    .Split(new[] { '.' }, StringSplitOptions.None)
                    .Select(s => s.Trim())
                    .Where(s => s.Length > 0)
                    .ToArray();
                if (segs.Length == 0) segs = new[] { "Group" };

                // An explicit multi-segment nick name already is the full path.
                string[] path;
                // A nick name with two or more segments is taken as the full path and ignores
                // canvas nesting. Once depth passes 8, the parent is no longer looked up.
                if (segs.Length >= 2 || depth > 8)
                {
                    path = segs;
                }
                else
                {
                    // A single-segment name is prefixed with its parent's resolved path, so "Wall"
                    // inside "South" becomes ["South", "Wall"].
                    var parent = ParentOf(group);
                    path = parent == null
                        ? segs
                        : Resolve(parent, depth + 1).Concat(segs).ToArray();
                }

                // Paths deeper than three segments fold everything past the
                // second segment into a single label.
                if (path.Length > 3)
                    path = path.Take(2).Concat(new[] { string.Join(" · ", path.Skip(2)) }).ToArray();

                resolved[group.InstanceGuid] = path;
                return path;
            }

            // Every group gets an entry, including groups with no usable bounds.
            foreach (var group in sectionGroups) Resolve(group, 0);
            return resolved;
        }

        /// <summary>
        /// Orders section groups by the canvas centre of their top-level section, parents before
        /// the groups nested in them, so a section's sub-sections stay together.
        /// </summary>
        private static List<GH_Group> OrderSectionGroups(List<GH_Group> groups)
        {
            // The rectangle filter matches the one in ResolveGroupPaths, so both methods work from
            // the same geometry.
            var rects = new Dictionary<GH_Group, System.Drawing.RectangleF>();
            foreach (var group in groups)
            {
                try
                {
                    var b = group.Attributes.Bounds;
                    if (b.Width > 0f && b.Height > 0f) rects[group] = b;
                }
                catch { }
            }
            var chain = new SectionChainClosure { chains = new Dictionary<GH_Group, KeyValuePair<GH_Group, int>>(), rects = rects, groups = groups };
            // LINQ OrderBy is stable, so groups with equal centre and depth keep their input
            // order.
            return groups.OrderBy(chain.ChainCenter).ThenBy(chain.ChainDepth).ToList();
        }

        /// <summary>
        /// Yields the section path's suffix keys from the full path down to its
        /// first segment. Lets "Summary.Main" claim a preview cluster dragged
        /// into the "Summary" tab: try "summary.main.preview" first, then the
        /// "main.preview" suffix.
        /// </summary>
        private static IEnumerable<string> CompanionKeys(IReadOnlyList<string> segments, string suffix)
        {
            // One key is yielded per segment, so an empty path yields nothing. For
            // ["Summary","Main"] and the suffix ".preview", the keys are the normalised
            // "Summary.Main" plus the suffix, then the normalised "Main" plus the suffix. Keys are
            // produced lazily as they are enumerated.
            for (int start = 0; start < segments.Count; start++)
                yield return NormalizeKey(string.Join(".", segments.Skip(start))) + suffix;
        }

        private static bool IsToggleCandidate(IGH_DocumentObject obj)
        {
            // The cluster's nick name is trimmed and compared case-insensitively, so " bake
            // preview " also matches.
            if (obj is GH_Cluster cluster && cluster.NickName != null &&
                cluster.NickName.Trim().Equals("Bake Preview", StringComparison.OrdinalIgnoreCase))
                return true;
            // The element and quantity components always qualify; every other object type returns
            // false.
            if (obj is FacetElementComponent || obj is FacetQuantityComponent)
                return true;
            return false;
        }
    }
}
