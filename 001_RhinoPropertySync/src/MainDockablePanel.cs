/*
 * Hosts the Facet facade controls in a dockable Eto panel and keeps them in step with the active
 * Grasshopper document. Static helpers link or unlink selected Rhino surfaces by writing a shared
 * object name, wireframe display and user-text keys, then reselect them so property views refresh.
 * Each open panel hooks RhinoApp.Idle, which throttles to one check per 250 ms, backs off while
 * the user is busy and calls SyncWithGrasshopper when marked dirty, when the editor is visible, or
 * every 2 seconds. Static state (_statusInstance, _openPanelCount, the dirty flags) is shared by
 * all panels.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;
using Rhino.UI;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Display;
using Eto.Drawing;
using Eto.Forms;

namespace RhinoPropertySync
{
    [Guid("A3F68C22-2E6D-4D3E-94A1-2F1626A89B0C")]
    public partial class MainDockablePanel : Panel, IPanel
    {
        /// <summary>
        /// While true, the idle handler returns at once, so no sync runs in the middle of a value
        /// update.
        /// </summary>
        private bool _isUpdatingValues = false;
        private bool _isIdleHooked = false;

        // Deferred text-field commit, fired before focus moves to the panel's hidden focus sink.
        private Action _pendingFieldCommit;
        private Button _focusSink;
        private GH_Document _currentGhDoc;
        // The runtime id of _currentGhDoc, which the recompute after a material pick solves.
        private Guid _cachedDocId;
        private GH_ButtonObject _currentBakeButton;
        private string _selectedSectionKey;
        private bool _awaitingSurface;
        private bool _creatingFacade;
        private DateTime _creatingSinceUtc;
        private string _surfaceHint;
        private const string CreatingFacadeStatus = "…creating facade (time depends on surface size)";
        /// <summary>
        /// Shared by all panels: raised in HookIdle and lowered in UnhookIdle, and read through
        /// IsAnyPanelOpen.
        /// </summary>
        private static int _openPanelCount;
        private bool _lastEditorVisible;
        private FacadeDataModel _facadeData;
        private const int HeroWidth = 300;
        /// <summary>
        /// Points at the most recently constructed panel, which LinkObjects uses to show the
        /// creating-facade state.
        /// </summary>
        private static MainDockablePanel _statusInstance;
        private static string _previewStatusText;
        private Label _previewStatusLabel;
        private Panel _previewStatusRow;
        private Label _glazingValueLabel;
        private Label _glazingUnitLabel;
        private Label _glazingDotLabel;
        private Label _co2ValueLabel;
        private Label _co2UnitLabel;
        private Label _co2DotLabel;
        private Label _uValueLabel;
        private Label _uValueUnitLabel;
        private Label _uValueDotLabel;
        private Control _glazingTile;
        private Control _co2Tile;
        private Control _uValueTile;

        [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// The value of the Guid attribute on this class.
        /// </summary>
        public static Guid PanelId => typeof(MainDockablePanel).GUID;

        // Runs any queued text-field commit, then moves focus to the hidden focus sink.
        private void CommitPendingField()
        {
            if (_pendingFieldCommit == null) return;
            // The field is cleared before the commit runs, so a commit that leads back here does
            // not run a second time.
            var commit = _pendingFieldCommit;
            _pendingFieldCommit = null;
            commit();
            _focusSink?.Focus();
        }

        // ---------------- FACET PANEL UI STATE & MAPPING ----------------
        private void ToggleBlockCollapsed(string blockName)
        {
            // Remove returns false when the name is absent, so a single call flips the state. The
            // set ignores case, so "Roof" and "roof" are the same block.
            if (!_collapsedBlocks.Remove(blockName))
                _collapsedBlocks.Add(blockName);
            RenderShell();
        }

        // True when the cluster has an input with data beyond the layer/color/material
        // inputs. Uninspectable inputs count as data — never skip a block we cannot verify.
        internal static bool ClusterHasGeometryData(GH_Cluster cluster)
        {
            try
            {
                foreach (var p in cluster.Params.Input)
                {
                    // A null nickname becomes "", and surrounding spaces are trimmed before the
                    // case-insensitive match.
                    var nick = (((IGH_InstanceDescription)p).NickName ?? "").Trim();
                    if (nick.Equals("Layer", StringComparison.OrdinalIgnoreCase) ||
                        nick.Equals("SubLayer", StringComparison.OrdinalIgnoreCase) ||
                        nick.Equals("ObjectColor", StringComparison.OrdinalIgnoreCase) ||
                        nick.Equals("Color", StringComparison.OrdinalIgnoreCase) ||
                        nick.Equals("Material", StringComparison.OrdinalIgnoreCase)) continue;
                    // Any input other than the five skipped names that holds data decides the
                    // result. A cluster with no such input returns false.
                    if (p.VolatileDataCount > 0) return true;
                }
            }
            catch { return true; }
            return false;
        }

        private readonly Dictionary<Guid, Control> _controlMap = new Dictionary<Guid, Control>();
        private readonly SectionHighlightConduit _highlightConduit = new SectionHighlightConduit();
        /// <summary>
        /// After a failed sync this holds "error:" plus the message, so OnRhinoIdle logs each
        /// distinct error only once.
        /// </summary>
        private string _lastSignature = "";
        private List<PanelSection> _currentSections = new List<PanelSection>();
        private readonly HashSet<string> _collapsedBlocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // ---------------- REAL-TIME FUNCTIONALITY ----------------
        private DateTime _lastIdleSyncUtc = DateTime.MinValue;
        // Last full sync with Grasshopper. Idle syncs run at least every 2 seconds even when
        // nothing is marked dirty, so structural changes are picked up.
        private DateTime _lastFullSyncUtc = DateTime.MinValue;
        private string _facadeDataRaw = "";
        private DateTime _appliedRatesStamp = DateTime.MinValue;

        private readonly List<ThicknessWatch> _thicknessWatches = new List<ThicknessWatch>();

        public MainDockablePanel()
        {
            var workingArea = Screen.PrimaryScreen?.WorkingArea;
            // The panel is half the working-area height but never under 500. A 1080-pixel area
            // gives 540; with no primary screen, 1000 / 2 gives 500.
            int height = Math.Max(500, (int)((workingArea.HasValue ? workingArea.Value.Height : 1000f) / 2f));
            Size = new Size(560, height);

            if (Instances.ActiveDocument != null)
            {
                RenderLoadingShell();
                // The sync is deferred so the loading shell can show first. Its errors are
                // swallowed, and later idle syncs run again.
                Application.Instance.AsyncInvoke(() =>
                {
                    try
                    {
                        SyncWithGrasshopper();
                    }
                    catch
                    {
                    }
                });
            }
            else
            {
                RenderLauncherShell(null);
            }

            _statusInstance = this;
            HookIdle();

            KeyDown += (s, e) =>
            {
                // Only plain Ctrl+O matches; adding Shift or Alt changes Modifiers and the key
                // passes through.
                if (e.Modifiers != Keys.Control || e.Key != Keys.O)
                    return;
                e.Handled = true;
                FacetScriptManager.OpenWithDialog(this);
                // After the open dialog the panel resyncs at once rather than waiting for the next
                // idle tick.
                SyncWithGrasshopper();
            };
        }

        private void RenderLoadingShell()
        {
            var shell = new Panel
            {
                BackgroundColor = Colors.White,
                Padding = new Padding(24, 24, 24, 20)
            };
            shell.Content = new Label
            {
                Text = "…loading facade controls",
                Font = new Eto.Drawing.Font(FontFamilies.Sans, 10f, FontStyle.None, FontDecoration.None),
                TextColor = HeroMutedColor
            };
            Content = shell;
        }

        public static int LinkSelectedSurfaces(RhinoDoc doc)
        {
            if (doc == null)
                return 0;
            // GetSelectedObjects(false, false) leaves out lights and grips.
            return LinkObjects(doc, doc.Objects.GetSelectedObjects(false, false), ResolveLinkName());
        }

        internal static int LinkObjects(RhinoDoc doc, IEnumerable<RhinoObject> objects, string linkName)
        {
            if (doc == null || objects == null)
                return 0;
            if (string.IsNullOrWhiteSpace(linkName))
                linkName = "GH_Facet Facade";

            var linkedIds = new List<Guid>();
            int horizontalCount = 0;
            var wireframe = DisplayModeDescription.FindByName("Wireframe");

            foreach (var obj in objects)
            {
                var type = obj.Geometry.ObjectType;
                // Surfaces and extrusions always qualify. Other objects qualify only as open
                // Breps, so curves, meshes and closed solids are skipped.
                if (type != ObjectType.Surface && type != ObjectType.Extrusion)
                {
                    var brep = obj.Geometry as Brep;
                    if (brep == null || brep.IsSolid)
                        continue;
                }

                // The attributes are copied, edited and written back with ModifyAttributes,
                // because the object's own attributes cannot be changed in place.
                var attributes = obj.Attributes.Duplicate();
                // The object name is what marks the object as linked; UnlinkSelectedSurfaces
                // matches on it.
                attributes.Name = linkName;
                if (LooksHorizontal(obj.Geometry))
                    horizontalCount++;
                if (wireframe != null)
                    attributes.SetDisplayModeOverride(wireframe);
                attributes.WireDensity = 0;
                foreach (string key in LinkedUserTextKeys)
                {
                    // Keys that already exist keep their values, so linking an object again does
                    // not erase its data.
                    if (attributes.GetUserString(key) == null)
                        attributes.SetUserString(key, "");
                }
                doc.Objects.ModifyAttributes(obj.Id, attributes, false);
                linkedIds.Add(obj.Id);
            }

            if (linkedIds.Count > 0)
            {
                RhinoApp.WriteLine($"Successfully linked {linkedIds.Count} surface/extrusion(s).");
                if (horizontalCount > 0)
                    RhinoApp.WriteLine($"Facet: {horizontalCount} of the linked surface(s) face up or down. Facet expects vertical facade surfaces - roofs and floors will not panelize as intended.");
                // Deselecting and reselecting the linked objects makes selection-driven views such
                // as the properties panel read the new attributes.
                RefreshSelectionToUpdatePropertiesPanel(doc, linkedIds);
                try
                {
                    // A failure here must not undo the link, which has already been written to the
                    // document.
                    _statusInstance?.EnterCreatingState();
                }
                catch
                {
                }
            }
            doc.Views.Redraw();
            return linkedIds.Count;
        }

        public static int UnlinkSelectedSurfaces(RhinoDoc doc)
        {
            if (doc == null)
                return 0;

            var selected = doc.Objects.GetSelectedObjects(false, false);
            var unlinkedIds = new List<Guid>();
            string linkName = ResolveLinkName();
            foreach (var obj in selected)
            {
                string name = obj.Attributes.Name;
                // Both the default name and the resolved link name count as linked, so objects
                // linked under either name are released.
                if (name == "GH_Facet Facade" || name == linkName)
                {
                    var attributes = obj.Attributes.Duplicate();
                    attributes.Name = "";
                    attributes.RemoveDisplayModeOverride();
                    // This replaces the WireDensity of 0 that LinkObjects sets.
                    attributes.WireDensity = -1;
                    doc.Objects.ModifyAttributes(obj.Id, attributes, false);
                    unlinkedIds.Add(obj.Id);
                }
            }

            if (unlinkedIds.Count > 0)
            {
                RhinoApp.WriteLine($"Successfully unlinked {unlinkedIds.Count} surface(s).");
                RefreshSelectionToUpdatePropertiesPanel(doc, unlinkedIds);
            }
            doc.Views.Redraw();
            return unlinkedIds.Count;
        }

        private static void RefreshSelectionToUpdatePropertiesPanel(RhinoDoc doc, List<Guid> ids)
        {
            doc.Objects.UnselectAll();
            doc.Objects.Select(ids);
        }

        internal static bool IsAnyPanelOpen => _openPanelCount > 0;

        private void HookIdle()
        {
            // The flag keeps the handler from being added twice, and keeps _openPanelCount in step
            // with the number of hooked panels.
            if (_isIdleHooked) return;
            RhinoApp.Idle += OnRhinoIdle;
            _isIdleHooked = true;
            _openPanelCount++;
        }

        private void UnhookIdle()
        {
            if (!_isIdleHooked) return;
            RhinoApp.Idle -= OnRhinoIdle;
            _isIdleHooked = false;
            _openPanelCount--;
        }

        internal static void MarkGhDirty()
        {
            // Both flags are static, so a single call marks every open panel, and its next idle
            // check syncs.
            _ghDirty = true;
            _facadeDirty = true;
        }

        // True while a command runs or the left, right or middle mouse button is held.
        internal static bool IsUserEngaged()
        {
            try
            {
                if (Rhino.Commands.Command.InCommand())
                    return true;
                // GetAsyncKeyState sets bit 0x8000 while a key is down; codes 0x01, 0x02 and 0x04
                // are the left, right and middle mouse buttons.
                if ((GetAsyncKeyState(0x01) & 0x8000) != 0)
                    return true;
                if ((GetAsyncKeyState(0x02) & 0x8000) != 0)
                    return true;
                if ((GetAsyncKeyState(0x04) & 0x8000) != 0)
                    return true;
            }
            catch
            {
            }
            return false;
        }

        private void OnRhinoIdle(object sender, EventArgs e)
        {
            if (_isUpdatingValues)
                return;

            var now = DateTime.UtcNow;
            // Idle fires often. Checks closer than 250 ms apart are dropped before any other work.
            if ((now - _lastIdleSyncUtc).TotalMilliseconds < 250d)
                return;
            _lastIdleSyncUtc = now;

            // While a button is held or a command runs, the tick is skipped without updating
            // _lastFullSyncUtc, so the sync runs on the first free tick.
            if (IsUserEngaged())
                return;

            bool editorVisible = GhEditorWindow.IsVisible();
            // Opening or closing the editor forces one sync even if nothing else changed.
            if (editorVisible != _lastEditorVisible)
            {
                _lastEditorVisible = editorVisible;
                _ghDirty = true;
            }
            // With the editor open, every 250 ms tick syncs. With it closed, a tick syncs only
            // when the panel is dirty or 2000 ms have passed; for example, 1500 ms after the last
            // sync with no dirty flag it returns.
            if (!editorVisible && !_ghDirty && (now - _lastFullSyncUtc).TotalMilliseconds < 2000d)
                return;

            // The flag is cleared before the sync, so a MarkGhDirty call during the sync leaves it
            // set and causes one more sync.
            _ghDirty = false;
            _lastFullSyncUtc = now;
            try
            {
                SyncWithGrasshopper();
            }
            catch (Exception ex)
            {
                string signature = "error:" + ex.Message;
                // A repeat of the same message is not logged again. A different message is logged
                // and replaces the stored one.
                if (_lastSignature != signature)
                {
                    RhinoApp.WriteLine("Facet: paused syncing with Grasshopper after an error in the active document - " + ex.Message);
                    _lastSignature = signature;
                }
            }
        }
    }
}
