// Stand-in for Grasshopper: GH_DocumentIO saves a whole document (every object by its ComponentGuid with its own Write) into a GH_IO archive and opens it again.
using System;
using System.IO;
using System.Linq;
using GH_IO.Serialization;

namespace Grasshopper.Kernel
{
    public sealed class GH_DocumentIO
    {
        public GH_DocumentIO()
        {
        }

        public GH_DocumentIO(GH_Document internal_doc)
        {
            Document = internal_doc;
        }

        public GH_Document Document { get; set; }

        // Reads the file into a new document; its objects are expired, nothing is solved.
        public bool Open(string filename)
        {
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename)) return false;
            var archive = new GH_Archive();
            if (!archive.ReadFromFile(filename)) return false;
            GH_IReader root = archive.GetRootNode;
            GH_IReader definition = root?.FindChunk("Definition");
            if (definition == null) return false;
            var document = new GH_Document();
            if (!ReadDocument(definition, document)) return false;
            document.FilePath = filename;
            document.IsModified = false;
            Document = document;
            return true;
        }

        // Saves to the document's own path; a document without one needs Save As.
        public bool Save()
        {
            if (Document == null) return false;
            return string.IsNullOrEmpty(Document.FilePath) ? SaveAs() : SaveQuiet(Document.FilePath);
        }

        // Save As asks for a path with a modal dialog (the host's Eto file dialog; unanswered, it is cancelled).
        public bool SaveAs()
        {
            if (Document == null || Eto.Forms.Application.Instance == null) return false;
            var dialog = new Eto.Forms.SaveFileDialog { Title = "Save Grasshopper File" };
            dialog.Filters.Add(new Eto.Forms.FileFilter("Grasshopper files", ".gh"));
            if (dialog.ShowDialog((Eto.Forms.Control)null) != Eto.Forms.DialogResult.Ok || string.IsNullOrEmpty(dialog.FileName)) return false;
            return SaveQuiet(dialog.FileName);
        }

        public bool SaveQuiet()
        {
            return Document != null && !string.IsNullOrEmpty(Document.FilePath) && SaveQuiet(Document.FilePath);
        }

        public bool SaveQuiet(string filename)
        {
            if (Document == null || string.IsNullOrEmpty(filename)) return false;
            var archive = new GH_Archive();
            GH_IWriter root = archive.CreateTopLevelNode("Grasshopper");
            if (!WriteDocument(root.CreateChunk("Definition"), Document)) return false;
            string folder = Path.GetDirectoryName(Path.GetFullPath(filename));
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            if (!archive.WriteToFile(filename, true, false)) return false;
            Document.FilePath = filename;
            Document.IsModified = false;
            return true;
        }

        // One chunk per top-level object: its ComponentGuid, its type, and what its Write puts in.
        internal static bool WriteDocument(GH_IWriter writer, GH_Document document)
        {
            writer.SetGuid("DocumentID", document.DocumentID);
            writer.SetString("Description", document.Properties.Description ?? "");
            var objects = document.Objects.ToList();
            writer.SetInt32("ObjectCount", objects.Count);
            for (int i = 0; i < objects.Count; i++)
            {
                IGH_DocumentObject obj = objects[i];
                GH_IWriter chunk = writer.CreateChunk("Object", i);
                chunk.SetGuid("GUID", obj.ComponentGuid);
                chunk.SetString("Name", obj.Name ?? "");
                chunk.SetString("Type", obj.GetType().FullName);
                chunk.SetString("Assembly", obj.GetType().Assembly.GetName().Name);
                if (!obj.Write(chunk.CreateChunk("Container"))) return false;
            }
            return true;
        }

        // Objects are made by the component server from their ComponentGuid (else by their type name), read,
        // then added; the document wires each param to its sources as they arrive.
        internal static bool ReadDocument(GH_IReader reader, GH_Document document)
        {
            string description = null;
            if (reader.TryGetString("Description", ref description)) document.Properties.Description = description;
            int count = 0;
            if (!reader.TryGetInt32("ObjectCount", ref count)) return false;
            for (int i = 0; i < count; i++)
            {
                GH_IReader chunk = reader.FindChunk("Object", i);
                if (chunk == null) continue;
                IGH_DocumentObject obj = CreateObject(chunk);
                GH_IReader container = chunk.FindChunk("Container");
                if (obj == null || container == null) continue;
                if (!obj.Read(container)) continue;
                document.AddObject(obj, false);
            }
            return true;
        }

        private static IGH_DocumentObject CreateObject(GH_IReader chunk)
        {
            Guid id = Guid.Empty;
            if (chunk.TryGetGuid("GUID", ref id))
            {
                IGH_DocumentObject made = Instances.ComponentServer.EmitObject(id);
                if (made != null) return made;
            }
            string typeName = null, assemblyName = null;
            chunk.TryGetString("Type", ref typeName);
            chunk.TryGetString("Assembly", ref assemblyName);
            if (string.IsNullOrEmpty(typeName)) return null;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assemblyName != null && assembly.GetName().Name != assemblyName) continue;
                Type type = assembly.GetType(typeName, false);
                if (type == null || type.IsAbstract || !typeof(IGH_DocumentObject).IsAssignableFrom(type)) continue;
                if (type.GetConstructor(Type.EmptyTypes) == null) return null;
                return (IGH_DocumentObject)Activator.CreateInstance(type);
            }
            return null;
        }
    }
}
