// Stand-in for Grasshopper (GH_IO): archives of named chunks holding typed items, kept as plain XML of the stand-in's own.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace GH_IO.Serialization
{
    public interface GH_IChunk
    {
        string Name { get; }
        int Index { get; }
        int ItemCount { get; }
        int ChunkCount { get; }
        bool ItemExists(string name);
        bool ItemExists(string name, int index);
    }

    public interface GH_IWriter : GH_IChunk
    {
        void SetString(string item_name, string item_value);
        void SetString(string item_name, int item_index, string item_value);
        void SetInt32(string item_name, int item_value);
        void SetInt32(string item_name, int item_index, int item_value);
        void SetDouble(string item_name, double item_value);
        void SetDouble(string item_name, int item_index, double item_value);
        void SetDecimal(string item_name, decimal item_value);
        void SetBoolean(string item_name, bool item_value);
        void SetBoolean(string item_name, int item_index, bool item_value);
        void SetGuid(string item_name, Guid item_value);
        void SetGuid(string item_name, int item_index, Guid item_value);
        void SetDrawingColor(string item_name, Color item_value);
        void SetDrawingColor(string item_name, int item_index, Color item_value);
        void SetByteArray(string item_name, byte[] item_value);
        void SetDoubleArray(string item_name, double[] item_value);
        void SetDoubleArray(string item_name, int item_index, double[] item_value);
        GH_IWriter CreateChunk(string chunk_name);
        GH_IWriter CreateChunk(string chunk_name, int chunk_index);
    }

    public interface GH_IReader : GH_IChunk
    {
        List<GH_IReader> Chunks { get; }
        string GetString(string item_name);
        string GetString(string item_name, int item_index);
        int GetInt32(string item_name);
        int GetInt32(string item_name, int item_index);
        double GetDouble(string item_name);
        double GetDouble(string item_name, int item_index);
        decimal GetDecimal(string item_name);
        bool GetBoolean(string item_name);
        bool GetBoolean(string item_name, int item_index);
        Guid GetGuid(string item_name);
        Guid GetGuid(string item_name, int item_index);
        Color GetDrawingColor(string item_name);
        Color GetDrawingColor(string item_name, int item_index);
        byte[] GetByteArray(string item_name);
        double[] GetDoubleArray(string item_name);
        double[] GetDoubleArray(string item_name, int item_index);
        bool TryGetString(string item_name, ref string value);
        bool TryGetInt32(string item_name, ref int value);
        bool TryGetDouble(string item_name, ref double value);
        bool TryGetBoolean(string item_name, ref bool value);
        bool TryGetGuid(string item_name, ref Guid value);
        bool TryGetDrawingColor(string item_name, ref Color value);
        GH_IReader FindChunk(string chunk_name);
        GH_IReader FindChunk(string chunk_name, int chunk_index);
    }

    // One stored value: its type tag and its invariant text.
    internal sealed class GH_Item
    {
        public GH_Item(string name, int index, string type, string text)
        {
            Name = name;
            Index = index;
            Type = type;
            Text = text;
        }

        public string Name { get; }
        public int Index { get; }
        public string Type { get; }
        public string Text { get; }
    }

    // A chunk is both the writer and the reader of its own items and sub-chunks.
    public class GH_Chunk : GH_IWriter, GH_IReader
    {
        private readonly List<GH_Item> _items = new List<GH_Item>();
        private readonly List<GH_Chunk> _chunks = new List<GH_Chunk>();

        public GH_Chunk(string name) : this(name, -1)
        {
        }

        public GH_Chunk(string name, int index)
        {
            Name = name ?? "";
            Index = index;
        }

        public string Name { get; }
        public int Index { get; }
        public int ItemCount => _items.Count;
        public int ChunkCount => _chunks.Count;
        public List<GH_IReader> Chunks => _chunks.Cast<GH_IReader>().ToList();

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private GH_Item Find(string name, int index) => _items.FirstOrDefault(i => i.Index == index && Same(i.Name, name));

        public bool ItemExists(string name) => Find(name, -1) != null;
        public bool ItemExists(string name, int index) => Find(name, index) != null;

        private void Set(string name, int index, string type, string text)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException(nameof(name));
            _items.RemoveAll(i => i.Index == index && Same(i.Name, name));
            _items.Add(new GH_Item(name, index, type, text));
        }

        private string Get(string name, int index, string type)
        {
            GH_Item item = Find(name, index);
            if (item == null) throw new KeyError(name, index, Name);
            if (item.Type != type) throw new InvalidCastException($"Item '{name}' holds {item.Type}, not {type}.");
            return item.Text;
        }

        private bool TryGet(string name, string type, out string text)
        {
            GH_Item item = Find(name, -1);
            text = item != null && item.Type == type ? item.Text : null;
            return text != null;
        }

        private sealed class KeyError : KeyNotFoundException
        {
            public KeyError(string name, int index, string chunk)
                : base(index < 0 ? $"Item '{name}' not found in chunk '{chunk}'." : $"Item '{name}'({index}) not found in chunk '{chunk}'.")
            {
            }
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static string D(double v) => v.ToString("R", Inv);
        private static double PD(string s) => double.Parse(s, NumberStyles.Float, Inv);
        private static string Doubles(double[] v) => v == null ? "" : string.Join(" ", v.Select(D));
        private static double[] ParseDoubles(string s) => s.Length == 0 ? new double[0] : s.Split(' ').Select(PD).ToArray();

        public void SetString(string item_name, string item_value) => Set(item_name, -1, "string", item_value ?? "");
        public void SetString(string item_name, int item_index, string item_value) => Set(item_name, item_index, "string", item_value ?? "");
        public void SetInt32(string item_name, int item_value) => Set(item_name, -1, "int", item_value.ToString(Inv));
        public void SetInt32(string item_name, int item_index, int item_value) => Set(item_name, item_index, "int", item_value.ToString(Inv));
        public void SetDouble(string item_name, double item_value) => Set(item_name, -1, "double", D(item_value));
        public void SetDouble(string item_name, int item_index, double item_value) => Set(item_name, item_index, "double", D(item_value));
        public void SetDecimal(string item_name, decimal item_value) => Set(item_name, -1, "decimal", item_value.ToString(Inv));
        public void SetBoolean(string item_name, bool item_value) => Set(item_name, -1, "bool", item_value ? "true" : "false");
        public void SetBoolean(string item_name, int item_index, bool item_value) => Set(item_name, item_index, "bool", item_value ? "true" : "false");
        public void SetGuid(string item_name, Guid item_value) => Set(item_name, -1, "guid", item_value.ToString("D"));
        public void SetGuid(string item_name, int item_index, Guid item_value) => Set(item_name, item_index, "guid", item_value.ToString("D"));
        public void SetDrawingColor(string item_name, Color item_value) => Set(item_name, -1, "color", item_value.ToArgb().ToString(Inv));
        public void SetDrawingColor(string item_name, int item_index, Color item_value) => Set(item_name, item_index, "color", item_value.ToArgb().ToString(Inv));
        public void SetByteArray(string item_name, byte[] item_value) => Set(item_name, -1, "bytes", Convert.ToBase64String(item_value ?? new byte[0]));
        public void SetDoubleArray(string item_name, double[] item_value) => Set(item_name, -1, "doubles", Doubles(item_value));
        public void SetDoubleArray(string item_name, int item_index, double[] item_value) => Set(item_name, item_index, "doubles", Doubles(item_value));

        public GH_IWriter CreateChunk(string chunk_name) => CreateChunk(chunk_name, -1);

        public GH_IWriter CreateChunk(string chunk_name, int chunk_index)
        {
            var chunk = new GH_Chunk(chunk_name, chunk_index);
            _chunks.RemoveAll(c => c.Index == chunk_index && Same(c.Name, chunk_name));
            _chunks.Add(chunk);
            return chunk;
        }

        public string GetString(string item_name) => Get(item_name, -1, "string");
        public string GetString(string item_name, int item_index) => Get(item_name, item_index, "string");
        public int GetInt32(string item_name) => int.Parse(Get(item_name, -1, "int"), Inv);
        public int GetInt32(string item_name, int item_index) => int.Parse(Get(item_name, item_index, "int"), Inv);
        public double GetDouble(string item_name) => PD(Get(item_name, -1, "double"));
        public double GetDouble(string item_name, int item_index) => PD(Get(item_name, item_index, "double"));
        public decimal GetDecimal(string item_name) => decimal.Parse(Get(item_name, -1, "decimal"), NumberStyles.Float, Inv);
        public bool GetBoolean(string item_name) => Get(item_name, -1, "bool") == "true";
        public bool GetBoolean(string item_name, int item_index) => Get(item_name, item_index, "bool") == "true";
        public Guid GetGuid(string item_name) => Guid.Parse(Get(item_name, -1, "guid"));
        public Guid GetGuid(string item_name, int item_index) => Guid.Parse(Get(item_name, item_index, "guid"));
        public Color GetDrawingColor(string item_name) => Color.FromArgb(int.Parse(Get(item_name, -1, "color"), Inv));
        public Color GetDrawingColor(string item_name, int item_index) => Color.FromArgb(int.Parse(Get(item_name, item_index, "color"), Inv));
        public byte[] GetByteArray(string item_name) => Convert.FromBase64String(Get(item_name, -1, "bytes"));
        public double[] GetDoubleArray(string item_name) => ParseDoubles(Get(item_name, -1, "doubles"));
        public double[] GetDoubleArray(string item_name, int item_index) => ParseDoubles(Get(item_name, item_index, "doubles"));

        public bool TryGetString(string item_name, ref string value)
        {
            if (!TryGet(item_name, "string", out string t)) return false;
            value = t;
            return true;
        }

        public bool TryGetInt32(string item_name, ref int value)
        {
            if (!TryGet(item_name, "int", out string t)) return false;
            value = int.Parse(t, Inv);
            return true;
        }

        public bool TryGetDouble(string item_name, ref double value)
        {
            if (!TryGet(item_name, "double", out string t)) return false;
            value = PD(t);
            return true;
        }

        public bool TryGetBoolean(string item_name, ref bool value)
        {
            if (!TryGet(item_name, "bool", out string t)) return false;
            value = t == "true";
            return true;
        }

        public bool TryGetGuid(string item_name, ref Guid value)
        {
            if (!TryGet(item_name, "guid", out string t)) return false;
            value = Guid.Parse(t);
            return true;
        }

        public bool TryGetDrawingColor(string item_name, ref Color value)
        {
            if (!TryGet(item_name, "color", out string t)) return false;
            value = Color.FromArgb(int.Parse(t, Inv));
            return true;
        }

        public GH_IReader FindChunk(string chunk_name) => FindChunk(chunk_name, -1);

        public GH_IReader FindChunk(string chunk_name, int chunk_index)
        {
            return _chunks.FirstOrDefault(c => c.Index == chunk_index && Same(c.Name, chunk_name));
        }

        internal XElement ToXml()
        {
            var e = new XElement("chunk", new XAttribute("name", Name), new XAttribute("index", Index));
            foreach (GH_Item i in _items)
            {
                var item = new XElement("item", new XAttribute("name", i.Name), new XAttribute("index", i.Index), new XAttribute("type", i.Type));
                // Text XML cannot carry as it is (carriage returns, control characters) is kept as base64.
                if (i.Text.IndexOf('\r') >= 0 || !IsXmlText(i.Text))
                {
                    item.Add(new XAttribute("base64", "true"), Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(i.Text)));
                }
                else item.Add(i.Text);
                e.Add(item);
            }
            foreach (GH_Chunk c in _chunks) e.Add(c.ToXml());
            return e;
        }

        private static bool IsXmlText(string text)
        {
            try
            {
                System.Xml.XmlConvert.VerifyXmlChars(text);
                return true;
            }
            catch (System.Xml.XmlException)
            {
                return false;
            }
        }

        internal static GH_Chunk FromXml(XElement e)
        {
            var chunk = new GH_Chunk((string)e.Attribute("name"), (int)e.Attribute("index"));
            foreach (XElement i in e.Elements("item"))
            {
                string text = (string)i.Attribute("base64") == "true" ? System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(i.Value)) : i.Value;
                chunk._items.Add(new GH_Item((string)i.Attribute("name"), (int)i.Attribute("index"), (string)i.Attribute("type"), text));
            }
            foreach (XElement c in e.Elements("chunk")) chunk._chunks.Add(FromXml(c));
            return chunk;
        }
    }

    // A whole archive: one root chunk, written to and read from the stand-in's XML text.
    public class GH_Archive
    {
        public const string FormatTag = "GH_StandIn_Archive";
        private GH_Chunk _root;

        public GH_IWriter CreateTopLevelNode(string name)
        {
            _root = new GH_Chunk(name);
            return _root;
        }

        public GH_IReader GetRootNode => _root;

        /// <summary>
        /// Writes a layout of this stub's own: the root is FormatTag, with nested chunk and item
        /// elements. GH_IO's Serialize_Xml instead emits the GHX schema, whose top element is
        /// Archive, so GHX text made by Grasshopper fails the root-name check in Deserialize_Xml
        /// here.
        /// </summary>
        public string Serialize_Xml()
        {
            var doc = new XDocument(new XElement(FormatTag, new XAttribute("version", 1), _root?.ToXml()));
            return doc.ToString();
        }

        public bool Deserialize_Xml(string xml)
        {
            try
            {
                XElement top = XDocument.Parse(xml, LoadOptions.PreserveWhitespace).Root;
                if (top == null || top.Name.LocalName != FormatTag) return false;
                XElement first = top.Element("chunk");
                if (first == null) return false;
                _root = GH_Chunk.FromXml(first);
                return true;
            }
            catch (System.Xml.XmlException)
            {
                return false;
            }
        }

        public bool WriteToFile(string path, bool overwrite, bool createBackup)
        {
            if (File.Exists(path))
            {
                if (!overwrite) return false;
                if (createBackup) File.Copy(path, path + "_bak", true);
            }
            // Always writes the XML text whatever the extension, where GH_IO's WriteToFile writes
            // the compressed binary format for a .gh path and only uses XML for .ghx.
            File.WriteAllText(path, Serialize_Xml());
            return true;
        }

        public bool ReadFromFile(string path)
        {
            // Reads the file only as this stub's XML, so a binary .gh file saved by Grasshopper
            // makes XDocument.Parse throw an XmlException and the method returns false.
            if (!File.Exists(path)) return false;
            string text;
            try
            {
                text = File.ReadAllText(path);
            }
            catch (IOException)
            {
                return false;
            }
            return Deserialize_Xml(text);
        }
    }
}
