// Stand-in for Rhino (RhinoCommon): plug-ins — load and shutdown hooks, the properties pages they add, and their persistent settings (kept in memory, saved to the user's application-data folder at shutdown).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode
    {
        Success = 1,
        ErrorShowDialog = 0,
        ErrorNoDialog = -1
    }

    public enum PlugInLoadTime
    {
        Disabled = 0,
        AtStartup = 1,
        WhenNeeded = 2
    }

    /// <summary>
    /// Only integer settings are offered by this stub, whereas Rhino's PersistentSettings also
    /// stores strings, doubles, booleans and other value types.
    /// </summary>
    public class PersistentSettings
    {
        readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal PersistentSettings()
        {
        }

        public int GetInteger(string key, int defaultValue) =>
            key != null && _values.TryGetValue(key, out var text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;

        public void SetInteger(string key, int value)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("A setting needs a key.", nameof(key));
            _values[key] = value.ToString(CultureInfo.InvariantCulture);
        }

        internal void Load(string path)
        {
            if (!File.Exists(path)) return;
            try
            {
                foreach (var entry in XDocument.Load(path).Root.Elements("entry"))
                {
                    var key = (string)entry.Attribute("key");
                    if (!string.IsNullOrEmpty(key)) _values[key] = entry.Value;
                }
            }
            catch
            {
                // An unreadable settings file is ignored: the plug-in starts from its defaults.
            }
        }

        internal void Save(string path)
        {
            if (_values.Count == 0) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            new XDocument(new XElement("settings", _values.Select(kv => new XElement("entry", new XAttribute("key", kv.Key), kv.Value)))).Save(path);
        }
    }

    public class PlugIn
    {
        static readonly List<PlugIn> s_loaded = new List<PlugIn>();
        PersistentSettings _settings;

        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        internal Guid Id
        {
            get
            {
                var attribute = GetType().Assembly.GetCustomAttribute<System.Runtime.InteropServices.GuidAttribute>();
                return attribute != null && Guid.TryParse(attribute.Value, out var id) ? id : GetType().GUID;
            }
        }

        internal string Name => GetType().Assembly.GetName().Name;

        // <application data>/McNeel/Rhinoceros/8.0/Plug-ins/<name> (<id>)/settings.xml
        string SettingsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "McNeel", "Rhinoceros", "8.0", "Plug-ins", Name + " (" + Id + ")", "settings.xml");

        public PersistentSettings Settings
        {
            get
            {
                if (_settings == null)
                {
                    _settings = new PersistentSettings();
                    _settings.Load(SettingsFile);
                }
                return _settings;
            }
        }

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        protected virtual void OnShutdown()
        {
        }

        protected virtual void ObjectPropertiesPages(Rhino.UI.ObjectPropertiesPageCollection collection)
        {
        }

        // Loading by id succeeds for a plug-in the host has loaded already; the stand-in installs nothing.
        public static bool LoadPlugIn(Guid pluginId) => s_loaded.Any(p => p.Id == pluginId);

        internal LoadReturnCode HostLoad(out string errorMessage)
        {
            errorMessage = "";
            var code = OnLoad(ref errorMessage);
            if (code == LoadReturnCode.Success)
            {
                s_loaded.Add(this);
                ObjectPropertiesPages(new Rhino.UI.ObjectPropertiesPageCollection());
            }
            return code;
        }

        internal void HostShutdown()
        {
            try
            {
                OnShutdown();
            }
            finally
            {
                _settings?.Save(SettingsFile);
                s_loaded.Remove(this);
            }
        }
    }
}
