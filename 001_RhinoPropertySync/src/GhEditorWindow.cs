/*
 * Shows, hides, fades, minimizes and restores the Grasshopper document editor by reaching its form
 * through reflection on Grasshopper.Instances.DocumentEditor. Every member reads the editor again
 * on each call and swallows failures, returning false or doing nothing when the editor or a member
 * is missing. InstallCloseGuard attaches a FormClosing handler once, so a user close hides the
 * editor and keeps it alive for later Restore calls.
 */
using System;
using System.Reflection;

namespace RhinoPropertySync
{
    /// <summary>
    /// Drives the Grasshopper editor window through reflection; members that don't resolve
    /// on a given Rhino version degrade to no-ops.
    /// </summary>
    internal static class GhEditorWindow
    {
        /// <summary>
        /// Set only after the handler is attached, so a call made before the editor exists can
        /// still install it later.
        /// </summary>
        private static bool _closeGuardInstalled;

        private static object Editor
            => typeof(Grasshopper.Instances).GetProperty("DocumentEditor")?.GetValue(null);

        public static bool IsVisible()
        {
            try { return (Editor?.GetType().GetProperty("Visible")?.GetValue(Editor) as bool?) ?? false; }
            catch { return false; }
        }

        public static bool IsMinimized()
        {
            try
            {
                var editor = Editor;
                object state = editor?.GetType().GetProperty("WindowState")?.GetValue(editor);
                // The state is compared by name, so no compile-time reference to the form's enum
                // type is needed.
                return state != null && state.ToString() == "Minimized";
            }
            catch { return false; }
        }

        public static void SetOpacity(double value)
        {
            try
            {
                var editor = Editor;
                editor?.GetType().GetProperty("Opacity")?.SetValue(editor, value);
            }
            catch { }
        }

        public static void Minimize() => SetWindowState("Minimized");

        public static void Restore()
        {
            SetWindowState("Normal");
            try
            {
                var editor = Editor;
                editor?.GetType().GetMethod("BringToFront", Type.EmptyTypes)?.Invoke(editor, null);
            }
            catch { }
        }

        // A user-initiated close of the editor is turned into a hide; closes for any other
        // reason go through.
        public static void InstallCloseGuard()
        {
            if (_closeGuardInstalled)
                return;
            try
            {
                var editor = Editor;
                if (editor == null)
                    return;
                var ev = editor.GetType().GetEvent("FormClosing");
                if (ev == null)
                    return;
                var handler = typeof(GhEditorWindow).GetMethod(
                    nameof(OnEditorFormClosing), BindingFlags.NonPublic | BindingFlags.Static);
                ev.AddEventHandler(editor, Delegate.CreateDelegate(ev.EventHandlerType, handler));
                _closeGuardInstalled = true;
            }
            catch { }
        }

        private static void OnEditorFormClosing(object sender, object e)
        {
            try
            {
                object reason = e.GetType().GetProperty("CloseReason")?.GetValue(e);
                // A missing CloseReason counts as a user close, so the close is still turned into
                // a hide.
                if (reason != null && reason.ToString() != "UserClosing")
                    return; // not closed by the user - let it close for real
                e.GetType().GetProperty("Cancel")?.SetValue(e, true);
                sender.GetType().GetMethod("Hide", Type.EmptyTypes)?.Invoke(sender, null);
            }
            catch { }
        }

        private static void SetWindowState(string stateName)
        {
            try
            {
                var editor = Editor;
                var prop = editor?.GetType().GetProperty("WindowState");
                if (prop == null)
                    return;
                // Enum.Parse converts the name into the property's own enum type; an unknown name
                // throws and is absorbed by the catch.
                prop.SetValue(editor, Enum.Parse(prop.PropertyType, stateName));
            }
            catch { }
        }
    }
}
