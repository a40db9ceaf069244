// Stand-in for Grasshopper: document objects, active (solvable) objects, runtime messages and the kernel's enums, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;

namespace Grasshopper.Kernel
{
    public enum GH_Exposure
    {
        hidden = -1,
        primary = 2,
        secondary = 4,
        tertiary = 8,
        quarternary = 16,
        quinary = 32,
        senary = 64,
        septenary = 128,
        obscure = 65536,
    }

    public enum GH_RuntimeMessageLevel
    {
        Blank = 0,
        Remark = 1,
        Warning = 10,
        Error = 20,
    }

    public enum GH_SolutionPhase
    {
        Blank,
        Collecting,
        Collected,
        Computing,
        Computed,
        Failed,
    }

    public enum GH_PreviewMode
    {
        Disabled,
        Wireframe,
        Shaded,
    }

    public enum GH_ParamAccess
    {
        item,
        list,
        tree,
    }

    internal enum GH_ParamKind
    {
        unknown,
        floating,
        input,
        output,
    }

    public enum GH_ParameterSide
    {
        Input,
        Output,
    }

    public enum GH_LoadingInstruction
    {
        Proceed,
        Abort,
    }

    public enum GH_ProcessStep
    {
        PreProcess,
        Process,
        PostProcess,
    }

    public enum GH_SolutionMode
    {
        Default,
        Silent,
        CommandLine,
    }

    public interface IGH_InstanceDescription
    {
        Guid InstanceGuid { get; }
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
    }

    public class GH_InstanceDescription : IGH_InstanceDescription
    {
        public GH_InstanceDescription()
        {
            InstanceGuid = Guid.NewGuid();
        }

        public GH_InstanceDescription(string name, string nickname, string description, string category, string subCategory)
            : this()
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
        }

        public GH_InstanceDescription(IGH_InstanceDescription other)
            : this(other?.Name, other?.NickName, other?.Description, other?.Category, other?.SubCategory)
        {
        }

        public Guid InstanceGuid { get; private set; }
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public void NewInstanceGuid(Guid uuid) => InstanceGuid = uuid;
    }

    public enum GH_ObjectEventType
    {
        Custom,
        NickName,
        Layout,
        Enabled,
        Preview,
        PersistentData,
        Sources,
    }

    public class GH_ObjectChangedEventArgs : EventArgs
    {
        public GH_ObjectChangedEventArgs(IGH_DocumentObject sender, GH_ObjectEventType type)
        {
            Sender = sender;
            Type = type;
        }

        public IGH_DocumentObject Sender { get; }
        public GH_ObjectEventType Type { get; }
    }

    public interface IGH_DocumentObject : IGH_InstanceDescription
    {
        Guid ComponentGuid { get; }
        GH_Exposure Exposure { get; }
        IGH_Attributes Attributes { get; set; }
        void CreateAttributes();
        GH_Document OnPingDocument();
        void AddedToDocument(GH_Document document);
        void RemovedFromDocument(GH_Document document);
        void ExpireSolution(bool recompute);
        void RecordUndoEvent(string name);
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }

    /// <summary>Anything that holds a document of its own (clusters hold their inner document).</summary>
    public interface IGH_DocumentOwner
    {
        void DocumentModified(GH_Document document);
        void DocumentClosed(GH_Document document);
        GH_Document OwnerDocument();
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        private readonly GH_InstanceDescription m_description;
        protected IGH_Attributes m_attributes;
        private GH_Document m_document;

        protected GH_DocumentObject(IGH_InstanceDescription tag)
        {
            m_description = new GH_InstanceDescription(tag);
        }

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            m_description = new GH_InstanceDescription(name, nickname, description, category, subCategory);
        }

        public Guid InstanceGuid => m_description.InstanceGuid;
        public virtual string Name { get => m_description.Name; set => m_description.Name = value; }

        public virtual string NickName
        {
            get => m_description.NickName;
            set => m_description.NickName = value;
        }

        public virtual string Description { get => m_description.Description; set => m_description.Description = value; }
        public virtual string Category { get => m_description.Category; set => m_description.Category = value; }
        public virtual string SubCategory { get => m_description.SubCategory; set => m_description.SubCategory = value; }
        public void NewInstanceGuid(Guid uuid) => m_description.NewInstanceGuid(uuid);

        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;

        public IGH_Attributes Attributes
        {
            get
            {
                if (m_attributes == null) CreateAttributes();
                return m_attributes;
            }
            set => m_attributes = value;
        }

        /// <summary>Gives the object plain attributes; components and params override this.</summary>
        public virtual void CreateAttributes()
        {
            m_attributes = new GH_PlainObjectAttributes(this);
        }

        public event EventHandler<GH_ObjectChangedEventArgs> ObjectChanged;

        /// <summary>Tells listeners the object changed; the document is marked modified.</summary>
        public virtual void OnObjectChanged(GH_ObjectEventType eventType)
        {
            ObjectChanged?.Invoke(this, new GH_ObjectChangedEventArgs(this, eventType));
            OnPingDocument()?.Modified();
        }

        /// <summary>The document holding this object, or the document of the object this one belongs to (a component's param).</summary>
        public virtual GH_Document OnPingDocument()
        {
            if (m_document != null) return m_document;
            var parent = m_attributes?.Parent?.DocObject;
            if (parent != null && !ReferenceEquals(parent, this)) return parent.OnPingDocument();
            return null;
        }

        internal void SetDocument(GH_Document document)
        {
            m_document = document;
        }

        public virtual void AddedToDocument(GH_Document document)
        {
        }

        public virtual void RemovedFromDocument(GH_Document document)
        {
        }

        public virtual void ExpireSolution(bool recompute)
        {
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        public void OnDisplayExpired(bool redraw)
        {
            if (redraw) Instances.RedrawCanvas();
        }

        /// <summary>Undo is not kept by the stand-in: the record is a no-op that marks the document modified.</summary>
        public void RecordUndoEvent(string name)
        {
            OnPingDocument()?.Modified();
        }

        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetGuid("InstanceGuid", InstanceGuid);
            writer.SetString("Name", Name ?? "");
            writer.SetString("NickName", NickName ?? "");
            var attributes = Attributes;
            if (attributes != null)
            {
                writer.SetDouble("PivotX", attributes.Pivot.X);
                writer.SetDouble("PivotY", attributes.Pivot.Y);
                writer.SetBoolean("Selected", attributes.Selected);
            }
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            Guid id = Guid.Empty;
            if (reader.TryGetGuid("InstanceGuid", ref id) && id != Guid.Empty) NewInstanceGuid(id);
            string text = null;
            if (reader.TryGetString("NickName", ref text)) m_description.NickName = text;
            double x = 0, y = 0;
            bool selected = false;
            var attributes = Attributes;
            if (attributes != null)
            {
                if (reader.TryGetDouble("PivotX", ref x) && reader.TryGetDouble("PivotY", ref y))
                    attributes.Pivot = new PointF((float)x, (float)y);
                if (reader.TryGetBoolean("Selected", ref selected)) attributes.Selected = selected;
            }
            return true;
        }

        public virtual bool AppendMenuItems(ToolStripDropDown menu)
        {
            return true;
        }

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text)
        {
            return Menu_AppendItem(menu, text, null, null, true, false);
        }

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click)
        {
            return Menu_AppendItem(menu, text, click, null, true, false);
        }

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled)
        {
            return Menu_AppendItem(menu, text, click, null, enabled, false);
        }

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled, bool @checked)
        {
            return Menu_AppendItem(menu, text, click, null, enabled, @checked);
        }

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, Image icon, bool enabled, bool @checked)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled, Checked = @checked };
            if (icon != null) item.Image = icon;
            if (click != null) item.Click += click;
            menu?.Items.Add(item);
            return item;
        }

        public static ToolStripSeparator Menu_AppendSeparator(ToolStrip menu)
        {
            var separator = new ToolStripSeparator();
            menu?.Items.Add(separator);
            return separator;
        }

        public override string ToString() => Name ?? GetType().Name;
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        bool Locked { get; set; }
        GH_SolutionPhase Phase { get; set; }
        GH_RuntimeMessageLevel RuntimeMessageLevel { get; }
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
        void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text);
        void ClearRuntimeMessages();
        void ClearData();
        void CollectData();
        void ComputeData();
    }

    /// <summary>An object the solver runs: it keeps its phase, runtime messages and lock state.</summary>
    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        private readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> m_messages = new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();
        private bool m_expiring;

        protected GH_ActiveObject(IGH_InstanceDescription tag)
            : base(tag)
        {
        }

        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }

        public GH_SolutionPhase Phase { get; set; } = GH_SolutionPhase.Blank;

        public virtual bool Locked { get; set; }

        public GH_RuntimeMessageLevel RuntimeMessageLevel
        {
            get
            {
                var level = GH_RuntimeMessageLevel.Blank;
                foreach (var pair in m_messages)
                    if (pair.Key > level) level = pair.Key;
                return level;
            }
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            return m_messages.Where(pair => pair.Key == level).Select(pair => pair.Value).ToList();
        }

        public virtual void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            if (m_messages.Any(pair => pair.Key == level && pair.Value == text)) return;
            m_messages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));
        }

        public virtual void ClearRuntimeMessages()
        {
            m_messages.Clear();
        }

        /// <summary>Drops the computed data and messages; the object is expired until the next solution computes it.</summary>
        public virtual void ClearData()
        {
            ClearRuntimeMessages();
            Phase = GH_SolutionPhase.Blank;
        }

        public virtual void CollectData()
        {
        }

        public abstract void ComputeData();

        /// <summary>Clears this object, expires everything downstream, and with recompute runs a new solution.</summary>
        public override void ExpireSolution(bool recompute)
        {
            if (!m_expiring)
            {
                m_expiring = true;
                try
                {
                    ClearData();
                    ExpireDownStreamObjects();
                }
                finally
                {
                    m_expiring = false;
                }
            }
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        protected virtual void ExpireDownStreamObjects()
        {
        }

        /// <summary>Expires the object a recipient param belongs to (the param itself, or its component).</summary>
        internal static void ExpireRecipient(IGH_Param recipient)
        {
            if (recipient == null) return;
            var owner = GH_Document.TopLevelObject(recipient) as IGH_ActiveObject;
            if (owner != null && owner.Phase != GH_SolutionPhase.Blank) owner.ExpireSolution(false);
        }
    }

    public interface IGH_PreviewObject
    {
        bool Hidden { get; set; }
        bool IsPreviewCapable { get; }
    }

    /// <summary>What a goo needs to draw its wires into a viewport; the stand-in keeps the values and draws nothing.</summary>
    public class GH_PreviewWireArgs
    {
        public GH_PreviewWireArgs(Rhino.Display.RhinoViewport viewport, Rhino.Display.DisplayPipeline pipeline, Color colour, int thickness)
        {
            Viewport = viewport;
            Pipeline = pipeline;
            Color = colour;
            Thickness = thickness;
        }

        public Rhino.Display.RhinoViewport Viewport { get; }
        public Rhino.Display.DisplayPipeline Pipeline { get; }
        public Color Color { get; }
        public int Thickness { get; }
    }

    /// <summary>The canvas fonts (plain System.Drawing fonts; nothing is drawn).</summary>
    public static class GH_FontServer
    {
        private static Font s_standard;
        private static Font s_small;

        public static Font Standard => s_standard ?? (s_standard = new Font(FontFamily.GenericSansSerif, 8f));
        public static Font Small => s_small ?? (s_small = new Font(FontFamily.GenericSansSerif, 6f));
    }
}
