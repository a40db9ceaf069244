/*
 * Builds the panel's white top bar and its left navigation rail, opens the file and script popup
 * menus, and runs the toolbar, sun-check and solar actions against the current Grasshopper
 * document. The lightbulb controls set the lock and hidden flags of the Grasshopper objects behind
 * rail sections. State is shared through fields: `_currentGhDoc`, `_currentBakeButton`,
 * `_selectedSectionKey`, `_collapsedBlocks`, `_currentSections` and `_focusSink`. Clicks call
 * `CommitPendingField` before acting, so a half-typed value is applied first. Actions that change
 * documents or objects then call `SyncWithGrasshopper`, and the sun and solar actions call
 * `RenderShell`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;
using Rhino.UI;
using Rhino.UI.Controls;

namespace RhinoPropertySync
{
    public partial class MainDockablePanel : Panel, IPanel
    {
        /// <summary>
        /// With `showActions` false the bar holds only the title and the focus sink. The title is
        /// empty when no document is current.
        /// </summary>
        private Control BuildTopBar(bool showActions = true)
        {
            var titleLabel = FacetUiStyle.TruncatingLabel(
                _currentGhDoc == null ? "" : FacetScriptManager.DisplayName(_currentGhDoc),
                new Font(FontFamilies.Sans, 11f, FontStyle.Bold),
                Color.FromArgb(32, 32, 32, 255));

            // The solver flag is read once here, so the lock icon, its highlight and its tooltip
            // show the state at the moment the bar is built.
            bool isEnabled = GH_Document.EnableSolutions;
            
            // `onBeforeClick: CommitPendingField` commits any pending field edit before the
            // recompute runs, so the solve uses the typed value.
            var recomputeButton = FacetUiStyle.SmallIconButton("▶", RecomputeNow,
                false, "Recompute now", onBeforeClick: CommitPendingField);
                    
            var lockButton = FacetUiStyle.SmallIconButton(isEnabled ? "🔓" : "🔒", ToggleSolverLock,
                !isEnabled, isEnabled ? "Lock solver (pause automatic recompute)" : "Unlock solver",
                onBeforeClick: CommitPendingField);
                    
            var openCanvasButton = FacetUiStyle.SmallIconButton("⧉", OpenCanvasInGrasshopper,
                false, "Open canvas in Grasshopper", onBeforeClick: CommitPendingField);

            // Bake is enabled only while a bake button component is tracked; `TriggerBake` also
            // returns early when there is none.
            var bakeButton = new RoundedButton
            {
                Text = "Bake",
                Width = 104,
                Height = 34,
                CornerRadius = 8f,
                FillColor = FacetUiStyle.BakeButtonColor,
                TextColor = Colors.White,
                Enabled = _currentBakeButton != null
            };
            // Committing on MouseDown runs before Click fires, so the bake sees the committed
            // field value rather than the stale one.
            bakeButton.MouseDown += (s, e) => { CommitPendingField(); };
            bakeButton.Click += (s, e) => { TriggerBake(); };

            // Focus sink - a pixel invisible + enabled button.
            _focusSink = new Button { Size = new Size(1, 1), TabIndex = -1 };

            // The actions sit in a fixed left-to-right order: canvas, lock, recompute, a spacer,
            // then Bake.
            var row = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            if (showActions)
            {
                row.Items.Add(openCanvasButton);
                row.Items.Add(lockButton);
                row.Items.Add(recomputeButton);
                // A 10-pixel empty panel separates the Bake button from the three icon buttons.
                row.Items.Add(new Panel { Width = 10 });
                row.Items.Add(bakeButton);
            }
            // The focus sink is added even when the actions are hidden, so the field is always
            // assigned.
            row.Items.Add(_focusSink);

            // The title cell scales to take spare width and truncates, while the button row keeps
            // its natural width on the right.
            var layout = new TableLayout
            {
                Padding = new Padding(16, 0, 12, 0),
                Height = 48, 
                Spacing = new Size(8, 0)
            };

            layout.Rows.Add(new TableRow(
                new TableCell(titleLabel) { ScaleWidth = true },
                new TableCell(FacetUiStyle.CenterVertically(row)) { ScaleWidth = false }
            ));

            // Clicks on empty parts of the bar also commit the pending field, both on the table
            // and on its white wrapper.
            layout.MouseDown += (s, e) => { CommitPendingField(); };
            
            var wrapper = new Panel { BackgroundColor = Colors.White, Content = layout };
            wrapper.MouseDown += (s, e) => { CommitPendingField(); };

            return wrapper;
        }

        /// <summary>
        /// `doc` is captured when the menu opens, so Save, Save As and Close act on that document
        /// even if the active one changes before a click.
        /// </summary>
        private void ShowFileMenu(Control anchor)
        {
            CommitPendingField();
            var doc = _currentGhDoc;
            var items = new List<FacetMenuPopup.Item>
            {
                new FacetMenuPopup.Item
                {
                    Text = "Open Document…",
                    OnClick = () => { FacetScriptManager.OpenWithDialog(this); SyncWithGrasshopper(); },
                },
            };
            // The recent-files section appears only when the list is non-empty. Its heading is a
            // disabled item, which serves as a label.
            var recent = FacetSettings.RecentScripts;
            if (recent.Count > 0)
            {
                items.Add(new FacetMenuPopup.Item { Separator = true });
                items.Add(new FacetMenuPopup.Item { Text = "Recent Files", Enabled = false });
                foreach (var path in recent)
                {
                    // Captured per iteration - the lambda must not share the loop variable.
                    var recentPath = path;
                    // The item shows the file name without folder or extension, while the click
                    // opens the full path.
                    items.Add(new FacetMenuPopup.Item
                    {
                        Text = System.IO.Path.GetFileNameWithoutExtension(path),
                        Indented = true,
                        OnClick = () =>
                        {
                            FacetScriptManager.OpenPath(recentPath);
                            SyncWithGrasshopper();
                        },
                    });
                }
            }
            items.Add(new FacetMenuPopup.Item { Separator = true });
            // Save, Save As and Close are disabled when no document is current; their lambdas
            // would otherwise receive null.
            items.Add(new FacetMenuPopup.Item
            {
                Text = "Save Document",
                Enabled = doc != null,
                OnClick = () => { FacetScriptManager.Save(doc); SyncWithGrasshopper(); },
            });
            items.Add(new FacetMenuPopup.Item
            {
                Text = "Save Document As…",
                Enabled = doc != null,
                OnClick = () => { FacetScriptManager.SaveAs(doc); SyncWithGrasshopper(); },
            });
            items.Add(new FacetMenuPopup.Item { Separator = true });
            items.Add(new FacetMenuPopup.Item()
            {
                Text = "Preferences…",
                OnClick = FacetSettingsWindow.ShowOrActivate
            });
            items.Add(new FacetMenuPopup.Item { Separator = true });
            // The label names the document being closed, e.g. "Close Tower", and reads just
            // "Close" when there is none.
            items.Add(new FacetMenuPopup.Item
            {
                Text = doc != null ? "Close " + FacetScriptManager.DisplayName(doc) : "Close",
                Enabled = doc != null,
                OnClick = () => { FacetScriptManager.CloseWithPrompt(doc, this); SyncWithGrasshopper(); },
            });
            FacetMenuPopup.Show(anchor, items);
        }
        
        /// <summary>
        /// Lists every open document with a check on the active one. A modified document gets "*",
        /// and a plain Grasshopper document gets a suffix, so a modified Facet script "Tower" reads
        /// "Tower*".
        /// </summary>
        private void ShowScriptMenu(Control anchor)
        {
            CommitPendingField();
            var items = new List<FacetMenuPopup.Item>();
            var open = FacetScriptManager.OpenDocuments();
            var active = FacetScriptManager.ActiveDocument;
            foreach (var d in open)
            {
                // Copied per iteration so each item's click and close lambdas keep their own
                // document.
                var gd = d;
                bool isFacet = FacetScriptManager.IsFacetScript(d);
                items.Add(new FacetMenuPopup.Item
                {
                    Text = FacetScriptManager.DisplayName(d) +
                           (FacetScriptManager.IsModified(d) ? "*" : "") +
                           (isFacet ? "" : "   (Grasshopper)"),
                    Checked = ReferenceEquals(d, active),
                    OnClick = () =>
                    {
                        FacetScriptManager.MakeActive(gd);
                        // Switching to a plain Grasshopper document also brings up the Grasshopper
                        // editor.
                        if (!FacetScriptManager.IsFacetScript(gd))
                            OpenCanvasInGrasshopper();
                        SyncWithGrasshopper();
                    },
                    OnClose = () => { FacetScriptManager.CloseWithPrompt(gd, this); SyncWithGrasshopper(); },
                });
            }
            // The separator is added only when documents were listed above it.
            if (open.Count > 0)
                items.Add(new FacetMenuPopup.Item { Separator = true });
            items.Add(new FacetMenuPopup.Item
            {
                Text = "Open Document…",
                OnClick = () => { FacetScriptManager.OpenWithDialog(this); SyncWithGrasshopper(); },
            });
            items.Add(new FacetMenuPopup.Item
            {
                Text = "Browse Gallery…",
                OnClick = GalleryWindow.ShowOrActivate,
            });
            FacetMenuPopup.Show(anchor, items);
        }
        
        private void SunCheckClick(bool detailed)
        {
            // The preview switches into sun mode first, then the shell is re-rendered to show it.
            FacetPreview.ActivateSunMode(detailed);
            RenderShell();
        }
        
        /// <summary>
        /// Works as a toggle. A visible solar panel is closed without a license check, and only
        /// opening requires authorization.
        /// </summary>
        private void OpenSolarPanel()
        {
            Guid solarId = RhinoPropertySync.Solar.SolarPanel.PanelId;
            if (Panels.IsPanelVisible(solarId))
            {
                Panels.ClosePanel(solarId);
                RenderShell();
                return;
            }
            if (!RhinoPropertySync.Licensing.LicenseManager.Instance.EnsureAuthorized(true))
            {
                // On a failed check a message is written to the command line and the panel stays
                // closed.
                RhinoApp.WriteLine("Facet license required.");
                return;
            }
            Panels.OpenPanel(solarId);
            RenderShell();
        }
        
        private void AddSunContext()
        {
            // Without an active Rhino document there is nothing to tag.
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;
            using (var go = new Rhino.Input.Custom.GetObject())
            {
                go.SetCommandPrompt("Select context buildings (rough massing) for the sun exposure check");
                go.GeometryFilter = Rhino.DocObjects.ObjectType.Surface | Rhino.DocObjects.ObjectType.Brep
                    | Rhino.DocObjects.ObjectType.Mesh | Rhino.DocObjects.ObjectType.Extrusion;
                go.SubObjectSelect = false;
                // `GetMultiple(1, 0)` requires at least one object and sets no upper limit.
                go.GetMultiple(1, 0);
                // A cancelled or failed selection returns before anything is tagged.
                if (go.CommandResult() != Rhino.Commands.Result.Success) return;
                int tagged = 0;
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var obj = go.Object(i).Object();
                    if (obj == null) continue;
                    // The attributes are duplicated, given the context user string, then written
                    // back through `ModifyAttributes`. `tagged` counts only the objects that
                    // resolved to a document object.
                    var attr = obj.Attributes.Duplicate();
                    attr.SetUserString("facet:context", "1");
                    doc.Objects.ModifyAttributes(obj.Id, attr, false);
                    tagged++;
                }
                doc.Objects.UnselectAll();
                doc.Views.Redraw();
                RhinoApp.WriteLine($"Facet: tagged {tagged} object(s) as sun-check context.");
                // An active sun overlay is refreshed so the newly tagged context is included in
                // the check.
                FacetPreview.RefreshSunOverlayIfActive();
            }
        }

        private void OpenCanvasInGrasshopper()
        {
            // The script interface to Grasshopper's editor window 
            if (RhinoApp.GetPlugInObject("Grasshopper") is Grasshopper.Plugin.GH_RhinoScriptInterface script)
            {
                script.ShowEditor();
                GhEditorWindow.Restore();
            }
        }
        
        private void ToggleSolverLock()
        {
            // `EnableSolutions` is a static flag, so the lock pauses automatic solving for every
            // Grasshopper document, not just the current one.
            GH_Document.EnableSolutions = !GH_Document.EnableSolutions;
            Grasshopper.Instances.RedrawCanvas();
            SyncWithGrasshopper();
        }
        
        /// <summary>
        /// Forces a solve even while the solver is locked. When locked, solving is switched on just
        /// for `NewSolution(true)` and switched back off afterwards, so the lock state is
        /// unchanged. For example, locked → enable, solve, disable → still locked.
        /// </summary>
        private void RecomputeNow()
        {
            if (_currentGhDoc == null) return;
            bool wasLocked = !GH_Document.EnableSolutions;
            if (wasLocked) GH_Document.EnableSolutions = true;
            _currentGhDoc.NewSolution(true);
            if (wasLocked) GH_Document.EnableSolutions = false;
            Grasshopper.Instances.RedrawCanvas();
            RhinoDoc.ActiveDoc.Views.Redraw();
            SyncWithGrasshopper();
        }
        
        /// The mouse down from the Eto button does a visual press the same way Grasshopper's is handling a mouse down.
        private void TriggerBake()
        {
            // Simulates a press and release of the Grasshopper button component. `ButtonDown =
            // true` with `ExpireSolution(true)` solves with the button pressed. The release handed
            // to `RhinoApp.InvokeOnUiThread` then clears the flag and solves again, so the
            // component doesn't stay pressed.
            if (_currentBakeButton == null) return;
            _currentBakeButton.ButtonDown = true;
            _currentBakeButton.ExpireSolution(true);
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                _currentBakeButton.ButtonDown = false;
                _currentBakeButton.ExpireSolution(true);
            }));
        }
        
        /// <summary>
        /// Builds the rail from top to bottom in this order: an optional Global group, script
        /// sections grouped into blocks, the Bake section last, then a filler. The rail is wrapped
        /// in a scroll view of fixed width.
        /// </summary>
        private Control BuildLeftRail(
            List<PanelSection> globalSections,
            List<PanelSection> scriptSections,
            PanelSection bakeSection)
        {
            var rail = new DynamicLayout
            {
                Spacing = new Size(0, 2),
                Padding = new Padding(0, 16, 0, 16)
            };

            if (globalSections.Count > 0)
            {
                rail.AddRow(new Panel
                {
                    Padding = new Padding(16, 0, 16, 6),
                    Content = FacetUiStyle.RailSectionLabel("Global")
                });
                foreach (var s in globalSections)
                    rail.AddRow(BuildTabRow(s, 0));

                rail.AddRow(new Panel
                {
                    Padding = new Padding(16, 10, 16, 10),
                    Content = new Divider { Height = 1 }
                });
            }
            
            // A list of pairs keeps blocks in the order their first section appears.
            // `FirstOrDefault` on a missing key returns a default pair whose `Value` is null,
            // which is the "not found" test. Keys match case-insensitively, so "facade" and
            // "Facade" merge under the first spelling seen.
            var blocks = new List<KeyValuePair<string, List<PanelSection>>>();
            foreach (var s in scriptSections)
            {
                var blockName = s.Subsystem ?? "";
                var group = blocks.FirstOrDefault(b =>
                    string.Equals(b.Key, blockName, StringComparison.OrdinalIgnoreCase));
                if (group.Value == null)
                {
                    group = new KeyValuePair<string, List<PanelSection>>(blockName, new List<PanelSection>());
                    blocks.Add(group);
                }
                group.Value.Add(s);
            }
            
            // Facade block floats to the front of the vertical stack.
            // It is usually the highest level and it seems to make more sense to have it be the first thing people see. 
            int facadeIdx = blocks.FindIndex(b =>
                b.Key.Equals("Facade", StringComparison.OrdinalIgnoreCase));
            // Nothing moves when the Facade block is missing (-1) or already first (0).
            if (facadeIdx > 0)
            {
                var facade = blocks[facadeIdx];
                blocks.RemoveAt(facadeIdx);
                blocks.Insert(0, facade);
            }

            bool firstBlock = true;
            foreach (var block in blocks)
            {
                // Breathing room between blocks.
                if (!firstBlock)
                    rail.AddRow(new Panel { Height = 6 });
                firstBlock = false;

                // The block's top-level "Main" element first, the rest by order rank.
                var blockSorted = block.Value
                    .OrderBy(s => s.PathSegments.Length <= 2 &&
                                  s.Title.Equals("Main", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    .ThenBy(s => s.OrderRank).ToList();
                
                // Toggleables come from the whole block, so the header bulb covers every
                // toggleable section in it.
                var toggleables = block.Value.Where(s => s.CanToggle).ToList();

                // Design Parameters (no block) has no collapse.
                if (block.Key.Length == 0)
                {
                    rail.AddRow(new Panel
                    {
                        Padding = new Padding(16, 0, 10, 6),
                        Content = FacetUiStyle.RailSectionLabel("Design Parameters")
                    });
                    foreach (var s in blockSorted)
                        rail.AddRow(BuildTabRow(s, 0, toggleables));
                    continue;
                }

                // `allOff` needs at least one toggleable section, so a block with none shows no
                // bulb rather than an "off" bulb.
                bool allOff = toggleables.Count > 0 && toggleables.All(s => s.IsOff);
                // `_collapsedBlocks` holds both block keys and "block.sub" keys, so a block and
                // its subgroups collapse independently.
                bool isCollapsed = _collapsedBlocks.Contains(block.Key);

                // Collapsible block header
                string blockKey = block.Key;
                // A top-level "Main" element makes the block header itself selectable.
                PanelSection mainSection = blockSorted.FirstOrDefault(s =>
                    s.PathSegments.Length <= 2 &&
                    s.Title.Equals("Main", StringComparison.OrdinalIgnoreCase));
                // A block's "Main" section is not given its own row. The header shows as selected
                // when that section is selected, and clicking the header selects it.
                rail.AddRow(FacetUiStyle.SubsystemHeaderRow(
                    block.Key, isCollapsed,
                    () => ToggleBlockCollapsed(blockKey),
                    onBeforeClick: CommitPendingField,
                    showBulb: toggleables.Count > 0, isOff: allOff,
                    onBulbClick: toggleables.Count > 0 ? () => OnHeaderBulb(toggleables) : (Action)null,
                    width: 190,
                    selected: mainSection != null && mainSection.Key == _selectedSectionKey,
                    onSelect: mainSection != null ? () => SelectSection(mainSection.Key) : (Action)null));

                // A collapsed block shows only its header.
                if (isCollapsed)
                    continue;
                
                // Top-level elements are listed directly.
                // Deeper elements are grouped under a collapsible header per subsystem.
                var ordered = new List<(string subName, PanelSection direct, List<PanelSection> subItems)>();
                // Sections with two or fewer path segments are listed directly. Deeper ones are
                // grouped by their second segment, in order of first appearance. For example,
                // ["Facade","Glass"] is listed directly, while ["Facade","Panels","Frame"] joins
                // the "Panels" group.
                foreach (var s in blockSorted)
                {
                    if (s == mainSection) 
                        continue;
                    
                    if (s.PathSegments.Length <= 2)
                    {
                        ordered.Add((null, s, null));
                        continue;
                    }
                    
                    var subName = s.PathSegments[1];
                    int subIdx = ordered.FindIndex(e =>
                        e.subName != null && string.Equals(e.subName, subName, StringComparison.OrdinalIgnoreCase));
                    if (subIdx < 0)
                        ordered.Add((subName, null, new List<PanelSection> { s }));
                    else
                        ordered[subIdx].subItems.Add(s);
                }

                foreach (var entry in ordered)
                {
                    if (entry.direct != null)
                    {
                        rail.AddRow(BuildTabRow(entry.direct, indent: 12, blockToggleables: toggleables));
                        continue;
                    }

                    // Each subgroup has its own toggleables, so its bulb and its rows' sibling
                    // checks cover only that subgroup.
                    var subToggleables = entry.subItems.Where(s => s.CanToggle).ToList();
                    bool subAllOff = subToggleables.Count > 0 && subToggleables.All(s => s.IsOff);
                    
                    // E.g. block "Facade" with subgroup "Panels" gives the collapse key
                    // "Facade.Panels".
                    string subKey = blockKey + "." + entry.subName;
                    bool subCollapsed = _collapsedBlocks.Contains(subKey);
                    
                    // Here any section titled "Main" in the subgroup, at any depth, becomes the
                    // subgroup's selectable header and gets no row of its own.
                    var subMain = entry.subItems.FirstOrDefault(s =>
                        s.Title.Equals("Main", StringComparison.OrdinalIgnoreCase));
                    
                    // The 12-pixel left padding plus the 178 width adds up to the 190-pixel rail
                    // width.
                    rail.AddRow(new Panel
                    {
                        Padding = new Padding(12, 0, 0, 0),
                        Content = FacetUiStyle.SubsystemHeaderRow(
                            entry.subName, subCollapsed,
                            () => ToggleBlockCollapsed(subKey),
                            onBeforeClick: CommitPendingField,
                            showBulb: subToggleables.Count > 0, isOff: subAllOff,
                            onBulbClick: subToggleables.Count > 0 ? () => OnHeaderBulb(subToggleables) : (Action)null,
                            width: 178,
                            selected: subMain != null && subMain.Key == _selectedSectionKey,
                            onSelect: subMain != null ? () => SelectSection(subMain.Key) : (Action)null)
                    });
                    if (subCollapsed) continue;

                    foreach (var s in entry.subItems)
                    {
                        if (s == subMain) continue; 
                        // Subgroup rows are indented 24, deeper than the 12 used for direct block
                        // rows.
                        rail.AddRow(BuildTabRow(s, indent: 24, blockToggleables: subToggleables));
                    }
                }
            }

            // Bake block is at the bottom of the rail.
            if (bakeSection != null)
            {
                // A divider separates the Bake section from the blocks above it.
                rail.AddRow(new Panel
                {
                    Padding = new Padding(16, 10, 16, 10),
                    Content = new Divider { Height = 1 }
                });
                rail.AddRow(BuildTabRow(bakeSection, 0));
            }

            // Extra material inside to push the shorter rail contents to the top of the rail.
            rail.Add(null);

            // Clicks on empty rail space commit the pending field, both on the layout and on its
            // wrapper.
            rail.MouseDown += (s, e) => { CommitPendingField(); };
            
            var scrollableRail = new Scrollable
            {
                Border = BorderType.None,
                ExpandContentWidth = true,
                Content = rail
            };

            // The fixed 190 width matches the width passed to every header and tab row.
            var wrapper = new Panel { BackgroundColor = FacetUiStyle.RailBackgroundColor, Width = 190, Content = scrollableRail };
            wrapper.MouseDown += (s, e) => { CommitPendingField(); };
            return wrapper;
        }

        private Control BuildTabRow(PanelSection section,
            int indent = 0, List<PanelSection> blockToggleables = null)
        {
            // The bulb and its click handler exist only for toggleable sections. An idle section
            // is drawn muted, and clicking a row commits the pending field before selecting.
            return FacetUiStyle.TabRow(
                section.Title,
                section.Key == _selectedSectionKey,
                () => SelectSection(section.Key), CommitPendingField,
                section.CanToggle, section.State,
                section.CanToggle ? () => OnElementBulb(section, blockToggleables) : (Action)null,
                190, indent,
                muted: section.IsIdle);
        }

        // Apply the item's lock / hidden states to its GH objects, recording an undo only when a state actually changes.
        private static bool SetElementState(PanelSection section, bool locked, bool hidden)
        {
            // Returns true if at least one object changed. Objects that are not
            // `GH_DocumentObject` are skipped, and an object already in the wanted state records
            // no undo.
            bool anyChanged = false;
            foreach (var obj in section.ToggleObjects)
            {
                if (!(obj is GH_DocumentObject docObj)) continue;
                // Each flag is compared only when the object supports it: lock needs
                // `IGH_ActiveObject`, hidden needs `IGH_PreviewObject`.
                bool lockNeeded = obj is IGH_ActiveObject active && active.Locked != locked;
                bool hideNeeded = obj is IGH_PreviewObject prev && prev.Hidden != hidden;
                if (!lockNeeded && !hideNeeded) continue;
                docObj.RecordUndoEvent("Facet Element Visibility");
                // Locking only expires the object with `ExpireSolution(false)` and doesn't solve;
                // `ApplyBulbChange` starts the new solution afterwards.
                if (lockNeeded) { ((IGH_ActiveObject)obj).Locked = locked; docObj.ExpireSolution(false); }
                if (hideNeeded) ((IGH_PreviewObject)obj).Hidden = hidden;
                anyChanged = true;
            }
            return anyChanged;
        }

        /// The element's bulb: on -> off; a suppressed element -> off;
        /// off -> idle while a sibling is suppressed, otherwise off -> on.
        /// Off = locked, showing its canvas preview. 
        /// Idle = locked & hidden. 
        private void OnElementBulb(PanelSection section, List<PanelSection> blockSections)
        {
            bool changed;
            if (!section.IsOff)
                changed = SetElementState(section, locked: true, hidden: false); // on -> off
            else if (section.SubsystemSuppressed)
                changed = SetElementState(section, locked: true, hidden: false); // suppressed -> off
            else
            {
                // off -> idle only while a sibling is suppressed,
                // otherwise the element goes fully on.
                bool siblingSuppressed = blockSections != null &&
                    blockSections.Any(s => !ReferenceEquals(s, section) && s.SubsystemSuppressed);
                // E.g. an off section with one suppressed sibling goes idle (locked and hidden).
                // With no suppressed sibling, or a null list, it unlocks and shows.
                changed = siblingSuppressed
                    ? SetElementState(section, locked: true, hidden: true) // off -> idle
                    : SetElementState(section, locked: false, hidden: false); // off -> fully on
            }
            ApplyBulbChange(changed);
        }

        /// The lightbulb in a block or subsystem header.
        /// Turns the whole group off (locked and hidden), or back on when all of it is off.
        private void OnHeaderBulb(List<PanelSection> toggleables)
        {
            bool changed = false;
            // A mixed group counts as "on". For example, with three toggleables of which one is
            // on, only that one is locked and hidden, and the two already off are left untouched.
            if (!toggleables.All(s => s.IsOff))
            {
                // Any on -> every element that is on goes off and hidden.
                foreach (var s in toggleables)
                    if (!s.IsOff)
                        changed |= SetElementState(s, locked: true, hidden: true);
            }
            else
            {
                // All off -> back on: the suppressed elements if there are any,
                // otherwise every element.
                var suppressed = toggleables.Where(s => s.SubsystemSuppressed).ToList();
                // For example, with all four off and two suppressed, only those two are turned
                // back on. With none suppressed, all four are.
                foreach (var s in suppressed.Count > 0 ? suppressed : toggleables)
                    changed |= SetElementState(s, locked: false, hidden: false);
            }
            ApplyBulbChange(changed);
        }

        private void ApplyBulbChange(bool changed)
        {
            // Nothing is refreshed when no object actually changed.
            if (!changed) return;
            // Maps each toggle object to its section's `IsOff` as read after the change. If an
            // object belongs to several sections, the last one in `_currentSections` sets its
            // entry.
            var states = new Dictionary<Guid, bool>();
            foreach (var s in _currentSections)
                foreach (var obj in s.ToggleObjects)
                    states[obj.InstanceGuid] = s.IsOff;
            FacetPreview.ApplyVisibilityOnlyChange(states);
            // The solve starts after the preview update. `_currentGhDoc` is null-checked because a
            // bulb click may arrive with no document.
            _currentGhDoc?.NewSolution(false);
            Grasshopper.Instances.RedrawCanvas();
            RhinoDoc.ActiveDoc?.Views.Redraw();
            SyncWithGrasshopper();
        }
    }
}
