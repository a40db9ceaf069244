using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eto.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;

namespace RhinoPropertySync
{
    /// <summary>
    /// Owns Facet's script lifecycle: which Grasshopper documents are
    /// "scripts" (they carry a .- or #-prefixed trigger on the
    /// canvas), opening .gh files, saving, and closing with the
    /// familiar prompts.
    /// </summary>
    static class FacetScriptManager
    {
        /// <summary>Grasshopper's current document.</summary>
        public static GH_Document ActiveDocument => Grasshopper.Instances.ActiveDocument;

        /// <summary>All open Grasshopper documents (scripts and plain
        /// definitions alike), oldest first.</summary>
        public static List<GH_Document> OpenDocuments()
        {
            var list = new List<GH_Document>();
            try
            {
                foreach (var d in Grasshopper.Instances.DocumentServer)
                    if (d != null) list.Add(d);
            }
            catch { }
            return list;
        }

        /// <summary>
        /// A document is a Facet script if it carries one of
        /// Facet's visible trigger components on the canvas: any
        /// .- or #-prefixed nickname (groups excluded), or the
        /// Bake Preview cluster. Other components keep their own
        /// nicknames, so a plain definition matches neither test.
        /// </summary>
        public static bool IsFacetScript(GH_Document doc)
        {
            if (doc == null) return false;
            try
            {
                // Any exception while walking the objects counts as "not a script" instead of
                // propagating.
                foreach (var obj in doc.Objects)
                {
                    var nick = obj.NickName?.Trim();
                    if (string.IsNullOrEmpty(nick)) continue;
                    // Groups are left out of the prefix test only. A group nicknamed ".x" does not
                    // mark a script, but the cluster test below still runs for every object.
                    if (!(obj is GH_Group))
                    {
                        if (nick.StartsWith(".") || nick.StartsWith("#"))
                            return true;
                    }
                    // The Bake Preview cluster carries no prefix, so it needs its own
                    // case-insensitive name test.
                    if (obj is GH_Cluster &&
                        nick.Equals("Bake Preview", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>Title used in tabs and the list: the document's
        /// description, falling back to the file name.</summary>
        public static string DisplayName(GH_Document doc)
        {
            if (doc == null) return "No script";
            var desc = doc.Properties?.Description;
            if (!string.IsNullOrWhiteSpace(desc))
            {
                desc = desc.Trim();
                if (desc.StartsWith("Facet - ", StringComparison.OrdinalIgnoreCase))
                    desc = desc.Substring("Facet - ".Length).Trim();
                if (desc.Length > 0) return desc;
            }
            var path = doc.FilePath;
            if (!string.IsNullOrEmpty(path))
            {
                var name = Path.GetFileNameWithoutExtension(path);
                // The file name gets the same prefix stripping as the description, so "Facet -
                // Fins.gh" is shown as "Fins".
                if (name.StartsWith("Facet - ", StringComparison.OrdinalIgnoreCase))
                    name = name.Substring("Facet - ".Length).Trim();
                if (name.Length > 0) return name;
            }
            return "Untitled";
        }

        public static bool IsModified(GH_Document doc)
        {
            // A document that throws while reporting its state is treated as unmodified, so
            // closing it will not prompt.
            try { return doc != null && doc.IsModified; }
            catch { return false; }
        }

        /// <summary>Makes the document current on the canvas and
        /// redraws the canvas and the Rhino views.</summary>
        public static void MakeActive(GH_Document doc)
        {
            if (doc == null) return;
            GalleryLaunchHandler.ActivateOnCanvas(doc);
            Grasshopper.Instances.RedrawCanvas();
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        // ---- Open / Save / Close ----------------------------------------

        /// <summary>Picker for .gh/.ghx files; an already-open file
        /// is just activated instead of opened twice.</summary>
        public static void OpenWithDialog(Control owner)
        {
            var dialog = new OpenFileDialog { Title = "Open Facade Script" };
            dialog.Filters.Add(new FileFilter("Grasshopper files", ".gh", ".ghx"));
            // Cancelling the picker opens nothing and logs nothing.
            if (dialog.ShowDialog(owner) != DialogResult.Ok) return;
            OpenPath(dialog.FileName);
        }

        /// <summary>
        /// Opens a script - or activates it if that file is already
        /// open. Returns true on success.
        /// </summary>
        public static bool OpenPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                RhinoApp.WriteLine("Facet: file not found - " + path);
                return false;
            }
            // Paths are matched case-insensitively, so "C:\A.gh" and "c:\a.gh" count as the same
            // open file. Unsaved documents with no path never match.
            var existing = OpenDocuments().FirstOrDefault(d =>
                !string.IsNullOrEmpty(d.FilePath) &&
                string.Equals(d.FilePath, path, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                MakeActive(existing);
                // Re-activating an already-open file still refreshes its Recent entry, or removes
                // it if the document is a plain definition.
                RememberIfFacet(existing, path);
                return true;
            }
            var ok = GalleryLaunchHandler.OpenInGrasshopper(
                path, Path.GetFileNameWithoutExtension(path));
            // The new document is looked up again by path. If it cannot be found, RememberIfFacet
            // receives null and leaves the Recent list unchanged, yet true is still returned.
            if (ok)
                RememberIfFacet(OpenDocuments().FirstOrDefault(d =>
                    !string.IsNullOrEmpty(d.FilePath) &&
                    string.Equals(d.FilePath, path, StringComparison.OrdinalIgnoreCase)), path);
            return ok;
        }

        /// <summary>
        /// Keeps the Recent list as a list of Facet scripts only: a
        /// Facet script is added (and stays refreshed); a plain
        /// definition is removed, so one cannot end up listed.
        /// </summary>
        private static void RememberIfFacet(GH_Document doc, string path)
        {
            // Untitled documents have no path to record, so they never touch the Recent list.
            if (doc == null || string.IsNullOrEmpty(path)) return;
            if (IsFacetScript(doc))
                FacetSettings.AddRecentScript(path);
            else
                FacetSettings.RemoveRecentScript(path);
        }

        /// <summary>Saves the document (prompting for a path the
        /// first time). Returns true if the file was written.</summary>
        public static bool Save(GH_Document doc)
        {
            if (doc == null) return false;
            try
            {
                var io = new GH_DocumentIO(doc);
                // FilePath is read before saving, so a document without a path goes through the
                // Save As prompt. A cancelled prompt returns false.
                var saved = string.IsNullOrEmpty(doc.FilePath) ? io.SaveAs() : io.Save();
                // A plain definition saved anywhere must not linger
                // in the Recent list under that path.
                if (saved) RememberIfFacet(doc, doc.FilePath);
                return saved;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Facet: saving failed - " + ex.Message);
                return false;
            }
        }

        public static bool SaveAs(GH_Document doc)
        {
            if (doc == null) return false;
            try
            {
                var saved = new GH_DocumentIO(doc).SaveAs();
                // After Save As, the document's new path is recorded. The old path's Recent entry
                // is left as it was.
                if (saved) RememberIfFacet(doc, doc.FilePath);
                return saved;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Facet: saving failed - " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Closes the script: confirms on unsaved changes (offering
        /// Save). Returns true if closed.
        /// </summary>
        public static bool CloseWithPrompt(GH_Document doc, Control owner)
        {
            if (doc == null) return false;
            if (IsModified(doc))
            {
                var answer = MessageBox.Show(owner,
                    "Save changes to \"" + DisplayName(doc) + "\"?",
                    "Facet", MessageBoxButtons.YesNoCancel, MessageBoxType.Question,
                    MessageBoxDefaultButton.Default);
                // Cancel keeps the document open and unchanged.
                if (answer == DialogResult.Cancel) return false;
                // If the user chose Yes but the save failed or its dialog was cancelled, the
                // document stays open so no work is lost. Choosing No closes it and discards the
                // changes.
                if (answer == DialogResult.Yes && !Save(doc)) return false;
            }
            try
            {
                // Whether the document was active must be captured before removal, because removal
                // changes the active document.
                var wasActive = ReferenceEquals(ActiveDocument, doc);
                Grasshopper.Instances.DocumentServer.RemoveDocument(doc);
                if (wasActive)
                {
                    var remaining = OpenDocuments();
                    // Documents are listed oldest first, so the most recently opened remaining
                    // document becomes active. If none remain, nothing is activated.
                    if (remaining.Count > 0) MakeActive(remaining[remaining.Count - 1]);
                }
                // The canvas and views are redrawn even when the closed document was not active,
                // because the removed document may still be drawn.
                Grasshopper.Instances.RedrawCanvas();
                RhinoDoc.ActiveDoc?.Views.Redraw();
                return true;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Facet: closing the script failed - " + ex.Message);
                return false;
            }
        }
    }
}
