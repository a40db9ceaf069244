// Stand-in for Rhino (RhinoCommon): Rhino.UI — dockable panels (registered, created by reflection, opened and closed), the object properties pages, the Eto main window, mouse callbacks, dialogs and toolbar files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public enum ShowPanelReason
    {
        Show = 0,
        ShowOnDeactivate = 1,
        Hide = 2,
        HideOnDeactivate = 3
    }

    public interface IPanel
    {
        void PanelShown(uint documentSerialNumber, ShowPanelReason reason);

        void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);

        void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
    }

    public static class Panels
    {
        class Registration
        {
            public PlugIn PlugIn;
            public Type Type;
            public string Caption;
            public Icon Icon;
            public object Instance;
            public bool Visible;
        }

        static readonly Dictionary<Guid, Registration> s_panels = new Dictionary<Guid, Registration>();

        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, Icon icon)
        {
            if (panelType == null) throw new ArgumentNullException(nameof(panelType));
            s_panels[panelType.GUID] = new Registration { PlugIn = plugin, Type = panelType, Caption = caption, Icon = icon };
        }

        public static bool IsPanelVisible(Guid panelId) => s_panels.TryGetValue(panelId, out var r) && r.Visible;

        // Opening creates the panel the first time (as Rhino does, by its parameterless or document-serial constructor) and tells it it is shown.
        public static void OpenPanel(Guid panelId)
        {
            if (!s_panels.TryGetValue(panelId, out var r))
                return;
            uint serial = RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0;
            if (r.Instance == null)
            {
                var withSerial = r.Type.GetConstructor(new[] { typeof(uint) });
                r.Instance = withSerial != null ? withSerial.Invoke(new object[] { serial }) : Activator.CreateInstance(r.Type);
            }
            if (!r.Visible)
            {
                r.Visible = true;
                (r.Instance as IPanel)?.PanelShown(serial, ShowPanelReason.Show);
            }
        }

        public static void ClosePanel(Guid panelId)
        {
            if (!s_panels.TryGetValue(panelId, out var r) || !r.Visible)
                return;
            r.Visible = false;
            (r.Instance as IPanel)?.PanelClosing(RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0, false);
        }

        // At shutdown every open panel is told it closes, and the registrations end.
        internal static void CloseAll()
        {
            foreach (var r in s_panels.Values.Where(r => r.Visible))
            {
                r.Visible = false;
                (r.Instance as IPanel)?.PanelClosing(RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0, false);
            }
            s_panels.Clear();
        }
    }

    public class ObjectPropertiesPageEventArgs : EventArgs
    {
        internal ObjectPropertiesPageEventArgs(RhinoObject[] objects)
        {
            Objects = objects ?? new RhinoObject[0];
        }

        public RhinoObject[] Objects { get; }
    }

    public abstract class ObjectPropertiesPage
    {
        RhinoObject[] _selected = new RhinoObject[0];

        public abstract string EnglishPageTitle { get; }

        public abstract object PageControl { get; }

        public virtual int Index => 0;

        public virtual Icon PageIcon(Size sizeInPixels) => null;

        public RhinoObject[] SelectedObjects => _selected;

        internal void SetSelection(RhinoObject[] selected) => _selected = selected;

        public virtual bool ShouldDisplay(ObjectPropertiesPageEventArgs e) => true;

        public virtual void UpdatePage(ObjectPropertiesPageEventArgs e)
        {
        }
    }

    public class ObjectPropertiesPageCollection
    {
        static readonly List<ObjectPropertiesPage> s_pages = new List<ObjectPropertiesPage>();

        internal ObjectPropertiesPageCollection()
        {
        }

        internal static ObjectPropertiesPage[] Pages => s_pages.ToArray();

        public void Add(ObjectPropertiesPage page)
        {
            if (page != null) s_pages.Add(page);
        }

        internal static void Clear() => s_pages.Clear();
    }

    public static class RhinoEtoApp
    {
        static Eto.Forms.Form s_main;

        /// <summary>
        /// Rhino returns its own main window here, but this stub builds a bare Eto form titled
        /// "Rhino" on first use and gives null while no Eto application exists.
        /// </summary>
        public static Eto.Forms.Window MainWindow
        {
            get
            {
                if (s_main == null && Eto.Forms.Application.Instance != null)
                    s_main = new Eto.Forms.Form { Title = "Rhino" };
                return s_main;
            }
        }
    }

    public static class EtoExtensions
    {
        /// <summary>
        /// The body is empty here, so the window keeps its plain Eto look; in Rhino this call
        /// applies Rhino's own styling to the window.
        /// </summary>
        public static void UseRhinoStyle(this Eto.Forms.Window window)
        {
        }

    }

    public static class Localization
    {
        static readonly string[,] s_names =
        {
            { "None", "None", "" }, { "Micron", "Microns", "um" }, { "Millimeter", "Millimeters", "mm" }, { "Centimeter", "Centimeters", "cm" },
            { "Meter", "Meters", "m" }, { "Kilometer", "Kilometers", "km" }, { "Microinch", "Microinches", "uin" }, { "Mil", "Mils", "mil" },
            { "Inch", "Inches", "in" }, { "Foot", "Feet", "ft" }, { "Mile", "Miles", "mi" }
        };

        /// <summary>
        /// Names come from a fixed English table indexed by the enum's number, with the enum
        /// member's name used past the table's end; Rhino gives localized names instead.
        /// </summary>
        public static string UnitSystemName(UnitSystem units, bool capitalize, bool singular, bool abbreviate)
        {
            int i = (int)units;
            string name = i >= 0 && i < s_names.GetLength(0) ? s_names[i, abbreviate ? 2 : singular ? 0 : 1] : units.ToString();
            return capitalize || abbreviate ? name : name.ToLowerInvariant();
        }
    }

    public static class Dialogs
    {
        // A modal Eto colour dialog: answered like every modal dialog of the stand-in (cancel unless a test answers it).
        public static bool ShowColorDialog(ref Color color)
        {
            var dialog = new Eto.Forms.ColorDialog { Color = Eto.Drawing.Color.FromArgb(color.ToArgb()) };
            if (dialog.ShowDialog((Eto.Forms.Control)null) != Eto.Forms.DialogResult.Ok)
                return false;
            color = Color.FromArgb(dialog.Color.ToArgb());
            return true;
        }
    }

    public class MouseCallbackEventArgs : EventArgs
    {
        internal MouseCallbackEventArgs(Rhino.Display.RhinoView view, Point viewportPoint)
        {
            View = view;
            ViewportPoint = viewportPoint;
        }

        public Rhino.Display.RhinoView View { get; }

        public Point ViewportPoint { get; }

        public bool Cancel { get; set; }
    }

    // Mouse hooks in views: the enabled state is kept; the stand-in host has no mouse, so the hooks are not called.
    public class MouseCallback
    {
        public bool Enabled { get; set; }

        protected virtual void OnMouseDown(MouseCallbackEventArgs e)
        {
        }

        protected virtual void OnMouseMove(MouseCallbackEventArgs e)
        {
        }
    }

    internal class ToolbarGroup
    {
        internal ToolbarGroup(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public bool Visible { get; set; }
    }

    public class ToolbarFile
    {
        readonly List<ToolbarGroup> _groups;

        internal ToolbarFile(string path, Guid id, ToolbarFileCollection owner, IEnumerable<string> groupNames)
        {
            Path = path;
            Id = id;
            Owner = owner;
            _groups = groupNames.Select(n => new ToolbarGroup(n)).ToList();
        }

        internal ToolbarGroup GetGroup(string name) => _groups.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));

        internal ToolbarFileCollection Owner { get; }

        public string Path { get; }

        public Guid Id { get; }

        public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);

        /// <summary>
        /// The prompt flag is ignored and the file is only dropped from the collection; in Rhino a
        /// true prompt lets the user save changes before the file closes.
        /// </summary>
        public bool Close(bool prompt) => Owner.Remove(this);
    }

    // Toolbar (.rui) files: opening reads the collection id from the file's root element.
    public class ToolbarFileCollection : IEnumerable<ToolbarFile>
    {
        readonly List<ToolbarFile> _files = new List<ToolbarFile>();

        internal ToolbarFileCollection()
        {
        }

        public ToolbarFile Open(string path)
        {
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
                return null;
            Guid id;
            List<string> groups;
            try
            {
                var root = System.Xml.Linq.XDocument.Load(path).Root;
                var attribute = root?.Attribute("guid") ?? root?.Attribute("id");
                if (attribute == null || !Guid.TryParse(attribute.Value, out id))
                    return null;
                groups = root.Descendants("tool_bar_group").Select(g => g.Element("text")?.Elements().FirstOrDefault()?.Value ?? g.Element("text")?.Value)
                    .Where(n => !string.IsNullOrEmpty(n)).ToList();
            }
            catch
            {
                return null;
            }
            var file = new ToolbarFile(path, id, this, groups);
            _files.Add(file);
            return file;
        }

        public ToolbarFile FindByPath(string path) => _files.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));

        internal bool Remove(ToolbarFile file) => _files.Remove(file);

        // What the ShowToolBar command does: "File.Group" or "Group" of an open toolbar file is made visible.
        internal bool ShowToolbarGroup(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            foreach (var file in _files)
            {
                string group = name.StartsWith(file.Name + ".", StringComparison.OrdinalIgnoreCase) ? name.Substring(file.Name.Length + 1) : name;
                var found = file.GetGroup(group);
                if (found == null)
                    continue;
                found.Visible = true;
                return true;
            }
            return false;
        }

        public IEnumerator<ToolbarFile> GetEnumerator() => _files.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.UI.Controls
{
    // A thin separator line: a plain Eto drawable.
    public class Divider : Eto.Forms.Drawable
    {
    }
}

namespace Rhino.UI.Gumball
{
    public enum GumballMode
    {
        None = 0,
        Menu = 1,
        TranslateFree = 2
    }
}
