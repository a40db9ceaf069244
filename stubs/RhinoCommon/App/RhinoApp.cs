// Stand-in for Rhino (RhinoCommon): the application — command line to standard output, the Idle and Closing events, running commands by name.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Commands;

namespace Rhino
{
    public enum UnitSystem
    {
        None = 0,
        Microns = 1,
        Millimeters = 2,
        Centimeters = 3,
        Meters = 4,
        Kilometers = 5,
        Microinches = 6,
        Mils = 7,
        Inches = 8,
        Feet = 9,
        Miles = 10,
        CustomUnits = 11,
        Angstroms = 12,
        Nanometers = 13,
        Decimeters = 14,
        Dekameters = 15,
        Hectometers = 16,
        Megameters = 17,
        Gigameters = 18,
        Yards = 19,
        PrinterPoints = 20,
        PrinterPicas = 21,
        NauticalMiles = 22,
        AstronomicalUnits = 23,
        LightYears = 24,
        Parsecs = 25,
        Unset = 255
    }

    public static class RhinoApp
    {
        static readonly Dictionary<string, object> s_plugInObjects = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        static readonly Rhino.UI.ToolbarFileCollection s_toolbarFiles = new Rhino.UI.ToolbarFileCollection();

        public static event EventHandler Idle;
        public static event EventHandler Closing;

        public static Rhino.UI.ToolbarFileCollection ToolbarFiles => s_toolbarFiles;

        public static void Write(string message)
        {
            Console.Out.Write(message);
            Console.Out.Flush();
        }

        public static void WriteLine(string message)
        {
            Console.Out.WriteLine(message);
            Console.Out.Flush();
        }

        // The stand-in host has one thread of its own: what is handed to the UI thread runs at once.
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            method?.DynamicInvoke(args);
        }

        public static void SetFocusToMainWindow()
        {
        }

        // Runs the registered command the script names ("_Name", "-_Name", "! _Name ..."): a lone '!' cancels and is passed
        // over, '_' and '-' before a name are prefixes; false when no such command ran.
        public static bool RunScript(string script, bool echo)
        {
            string word = (script ?? "").Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(w => w != "!");
            if (word == null)
                return false;
            bool scripted = word.TrimStart('!', '_').StartsWith("-") || word.Replace("_", "").Replace("!", "").StartsWith("-");
            string name = word.TrimStart('_', '-', '!');
            if (string.Equals(name, "ShowToolBar", StringComparison.OrdinalIgnoreCase))
                return s_toolbarFiles.ShowToolbarGroup(script.Substring(script.IndexOf(word, StringComparison.Ordinal) + word.Length).Trim().Trim('"'));
            var command = Command.Find(name);
            if (command == null)
            {
                if (echo) WriteLine("Unknown command: " + name);
                return false;
            }
            if (echo) WriteLine("Command: " + command.EnglishName);
            var result = command.Run(RhinoDoc.ActiveDoc, scripted ? RunMode.Scripted : RunMode.Interactive);
            return result == Result.Success || result == Result.Nothing;
        }

        public static object GetPlugInObject(string pluginName)
        {
            if (pluginName == null)
                return null;
            return s_plugInObjects.TryGetValue(pluginName, out var value) ? value : null;
        }

        internal static void SetPlugInObject(string pluginName, object value)
        {
            s_plugInObjects[pluginName] = value;
        }

        internal static void RaiseIdle()
        {
            Idle?.Invoke(null, EventArgs.Empty);
        }

        // Closing is the host's last event: afterwards nothing stays subscribed and no plug-in object is offered.
        internal static void RaiseClosing()
        {
            Closing?.Invoke(null, EventArgs.Empty);
            Closing = null;
            Idle = null;
            s_plugInObjects.Clear();
        }
    }
}
