/*
 * Warns when a Grasshopper document holds Facet components whose behaviour changed after the Facet
 * version that saved them. FacetVersioningLoader installs the guard while Grasshopper loads, and
 * each added document is queued by weak reference and scanned later on Rhino's idle event. The
 * scan takes the document's Facet objects plus components recorded by NoteDeserialized whose root
 * document is this one. It keeps those that were deserialized and whose BreakingChanges entries
 * are newer than their saved version, or whose saved version cannot be parsed, then counts them by
 * name and shows a modal notice. One lock guards the shared collections, while the scan itself and
 * the dialog run outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;
using Rhino.UI;

namespace RhinoPropertySync.Versioning
{
    /// <summary>
    /// A post-read pass that flags every breaking-change component loaded from a
    /// document saved by an OLDER Facet (breaking-changes.json), without ever
    /// writing to the file.
    /// </summary>
    public class FacetVersioningLoader : GH_AssemblyPriority
    {
        /// <summary>
        /// Installs the guard during Grasshopper's priority-load step and lets loading continue
        /// whether or not installation succeeded.
        /// </summary>
        public override GH_LoadingInstruction PriorityLoad()
        {
            VersionGuard.Install();
            return GH_LoadingInstruction.Proceed;
        }
    }

    internal static class VersionGuard
    {
        // The post-read scan and the dialog run on Rhino's idle loop, never inside
        // the synchronous read, so no guard work ever delays document open.
        private static readonly object _gate = new object();
        /// <summary>
        /// IDs of documents already scanned, so a document added a second time is not checked again
        /// until the set is cleared.
        /// </summary>
        private static readonly HashSet<Guid> _checkedDocs = new HashSet<Guid>();
        private static readonly Queue<WeakReference<GH_Document>> _pendingDocs = new Queue<WeakReference<GH_Document>>();

        // Weak references to every FacetComponentBase deserialized this session
        // (the Archive path starts with no document to put on the doc list).
        private static readonly List<WeakReference<FacetComponentBase>> _recentlyRead = new List<WeakReference<FacetComponentBase>>();
        /// <summary>
        /// Limit on tracked reads. At the cap, dead references are compacted first; if the list is
        /// still full, new components are simply not tracked.
        /// </summary>
        private const int RecentlyReadCap = 4096;

        /// <summary>
        /// _installed makes Install idempotent, and _idleHooked keeps at most one Idle subscription
        /// pending at a time.
        /// </summary>
        private static bool _installed;
        private static bool _idleHooked;

        public static void Install()
        {
            lock (_gate)
            {
                if (_installed) return;
                try
                {
                    // _installed is set only after the subscription succeeds, so a later Install
                    // call can retry after a failure.
                    Instances.DocumentServer.DocumentAdded += OnDocumentAdded;
                    _installed = true;
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Facet: version guard not installed - " + ex.Message);
                }
            }
        }

        /// <summary>Called by FacetComponentBase.Read for every deserialized instance.</summary>
        public static void NoteDeserialized(FacetComponentBase component)
        {
            if (component == null) return;
            lock (_gate)
            {
                // Example: at 4096 entries with 100 collected targets, compaction leaves 3996 and
                // the new reference is added. If none were collected, this component goes
                // unrecorded.
                if (_recentlyRead.Count >= RecentlyReadCap)
                    _recentlyRead.RemoveAll(wr => !wr.TryGetTarget(out _)); // compact dead refs

                if (_recentlyRead.Count < RecentlyReadCap)
                    _recentlyRead.Add(new WeakReference<FacetComponentBase>(component));
            }
        }

        private static void OnDocumentAdded(GH_DocumentServer sender, GH_Document doc)
        {
            // A null document is ignored and never queued.
            if (doc == null) return;
            lock (_gate)
            {
                // Weak: the completed scan holds no reference to `doc`, so a tab the
                // user opens and closes mid-check is collected instead of pinning
                // its components and timeline log in memory.
                _pendingDocs.Enqueue(new WeakReference<GH_Document>(doc));
                // Only the first document queued since the last idle pass subscribes; later ones
                // are handled by that same pass. The subscription itself happens after the lock is
                // released.
                if (_idleHooked) return;
                _idleHooked = true;
            }
            RhinoApp.Idle += OnIdle;
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            // Unsubscribing first makes the handler run once per batch.
            RhinoApp.Idle -= OnIdle;

            var docs = new List<GH_Document>();
            lock (_gate)
            {
                // Cleared under the same lock as the drain, so a document queued after this point
                // subscribes Idle again instead of being stranded in the queue.
                _idleHooked = false;
                while (_pendingDocs.Count > 0)
                    if (_pendingDocs.Dequeue().TryGetTarget(out var d)) docs.Add(d);
            }

            foreach (var doc in docs)
            {
                // Documents are checked one by one; an exception is logged and does not stop the
                // remaining documents.
                try { CheckDocument(doc); }
                catch (Exception ex) { RhinoApp.WriteLine("Facet: version check failed - " + ex.Message); }
            }
        }

        private static void CheckDocument(GH_Document doc)
        {
            lock (_gate)
            {
                // HashSet.Add returns false for an ID already seen, which ends the check for that
                // document.
                if (!_checkedDocs.Add(doc.DocumentID)) return;
                // Past 512 IDs the whole set is emptied, after which any earlier document would be
                // scanned again if it were added again.
                if (_checkedDocs.Count > 512) _checkedDocs.Clear();
            }

            // Document may have closed while the dialog of an earlier doc was up.
            if (!Instances.DocumentServer.Contains(doc)) return;

            // With an empty or unreadable journal no component can be affected, so the scan stops
            // before touching the read list.
            if (!BreakingChanges.AnyRecorded) return;

            // Which instances of THIS document's components came off disk this
            // session? Walk the weak list once, keeping only the live ones that
            // belong to the document being checked (nested documents count too).
            var candidates = new HashSet<FacetComponentBase>(doc.Objects.OfType<FacetComponentBase>());
            lock (_gate)
            {
                // Dead references are dropped. Live components whose root document resolves are
                // removed whichever document they belong to, and are added as candidates only when
                // that root is this document. Components with no root document yet stay in the
                // list for a later check.
                _recentlyRead.RemoveAll(wr =>
                {
                    if (!wr.TryGetTarget(out var c)) return true;
                    var owner = RootDocumentOf(c);
                    if (owner == null) return false;
                    if (ReferenceEquals(owner, doc)) candidates.Add(c);
                    return true;
                });
            }

            var affectedCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            string savedDisplay = null;
            bool unknownSaver = false;
            foreach (var component in candidates)
            {
                if (!component.WasDeserialized) continue;

                // A missing or unparseable saved version makes every journal entry count, so any
                // component with entries is reported. Otherwise an entry counts only if its
                // ChangedIn is strictly newer. Example: saved 1.2.0 with entries at 1.2.0 and
                // 1.3.0 is affected through 1.3.0 only.
                var saved = FacetVersion.ParseNumeric(component.SavedWithVersion);
                var entries = BreakingChanges.For(component.ComponentGuid);
                var affected = entries.Any(entry => saved == null || entry.ChangedInNumeric > saved);
                if (!affected) continue;

                // Counts are keyed by display name, so several instances of one component become a
                // single line with a multiplier.
                affectedCounts.TryGetValue(component.Name, out var n);
                affectedCounts[component.Name] = n + 1;

                // Only the first non-null saved version met is kept for the message, while a null
                // version just marks the saver as unknown.
                if (component.SavedWithVersion == null) unknownSaver = true;
                else if (savedDisplay == null) savedDisplay = component.SavedWithVersion;
            }

            // The dialog is shown only when at least one component is affected.
            if (affectedCounts.Count == 0) return;

            if (savedDisplay == null && unknownSaver)
                savedDisplay = "an earlier version"; // pre-guard files carry no version stamp

            ShowDialog(doc, savedDisplay, affectedCounts);
        }

        /// <summary>
        /// Follows owner documents upward from the component's own document, at most 10 levels, so
        /// a component inside a nested document maps to its top-level document. Returns null when
        /// the component is in no document.
        /// </summary>
        private static GH_Document RootDocumentOf(GH_Component component)
        {
            var doc = component.OnPingDocument();
            // The loop stops at a document whose Owner is not an IGH_DocumentObject, or whose
            // owner has no document; that document is treated as the root.
            for (var guard = 0; doc != null && doc.Owner is IGH_DocumentObject owner && guard < 10; guard++)
            {
                var parent = owner.OnPingDocument();
                if (parent == null) break;
                doc = parent;
            }
            return doc;
        }

        private static void ShowDialog(GH_Document doc, string savedDisplay, Dictionary<string, int> affectedCounts)
        {
            // A document that was never saved has no FilePath, which gives an empty name and the
            // "This script" fallback.
            var fileName = System.IO.Path.GetFileNameWithoutExtension(doc.FilePath ?? "");
            if (string.IsNullOrEmpty(fileName)) fileName = "This script";

            var lines = new System.Text.StringBuilder();
            // Names are listed in ordinal order, with a count only above one. Example: {B:1, A:3}
            // gives "A (×3)" and then "B".
            foreach (var pair in affectedCounts.OrderBy(p => p.Key, StringComparer.Ordinal))
                lines.AppendLine(pair.Value > 1 ? $"    •  {pair.Key}  (×{pair.Value})" : $"    •  {pair.Key}");

            var message =
                $"\"{fileName}\" was saved with Facet {savedDisplay}. You have Facet {FacetVersion.Full} installed.\n\n" +
                "These components changed between the two versions, so the script may not work as saved:\n\n" +
                $"{lines}\n" +
                "To run the file exactly as you saved it: install the older Facet version via Rhino's Package Manager " +
                "(all versions stay available; Rhino restarts), then reopen this file.\n\n" +
                "To work with the current version: download a fresh copy of this framework from the Facet gallery - it " +
                "is built for your installed version, but edits you made to this file won't carry over.\n\n" +
                "Until then, avoid saving this file - saving with the current version makes its changes permanent.";

            // The command-line summary totals all instances, so counts of 3 and 1 report 4
            // component(s).
            RhinoApp.WriteLine($"Facet: \"{fileName}\" was saved with Facet {savedDisplay}; " +
                               $"{affectedCounts.Values.Sum()} component(s) changed since. See the version notice dialog.");

            try
            {
                var dialog = new VersionNoticeDialog(message);
                dialog.ShowModal(RhinoEtoApp.MainWindow);

                // The follow-up action is posted asynchronously so it runs after the modal has
                // returned, and any failure inside it is swallowed.
                if (dialog.OpenPackageManager)
                    Application.Instance.AsyncInvoke(() =>
                    {
                        try { RhinoApp.RunScript("_PackageManager", false); } catch { }
                    });
                else if (dialog.OpenGallery)
                    Application.Instance.AsyncInvoke(() =>
                    {
                        try { GalleryWindow.ShowOrActivate(); } catch { }
                    });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Facet: could not show the version notice dialog - " + ex.Message);
            }
        }

        /// <summary>
        /// A modal notice whose two action buttons each set one flag before closing. OK, and the
        /// default and abort keys mapped to it, close with neither flag set.
        /// </summary>
        private sealed class VersionNoticeDialog : Dialog
        {
            public bool OpenPackageManager { get; private set; }
            public bool OpenGallery { get; private set; }

            public VersionNoticeDialog(string message)
            {
                Title = "Facet - Older Script Detected";
                Padding = new Eto.Drawing.Padding(16);
                Resizable = false;

                // The fixed label width with word wrapping keeps the long message at a readable
                // width in a dialog that cannot be resized.
                var label = new Label { Text = message, Wrap = WrapMode.Word, Width = 480 };

                var pmButton = new Button { Text = "Open Package Manager…" };
                pmButton.Click += (s, e) => { OpenPackageManager = true; Close(); };

                var galleryButton = new Button { Text = "Open Facet Gallery…" };
                galleryButton.Click += (s, e) => { OpenGallery = true; Close(); };

                var okButton = new Button { Text = "OK" };
                okButton.Click += (s, e) => Close();
                DefaultButton = okButton;
                AbortButton = okButton;

                Content = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    Spacing = 14,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Items =
                    {
                        label,
                        new StackLayout
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Items = { pmButton, galleryButton, null, okButton }
                        }
                    }
                };
            }
        }
    }
}
