/*
 * Keeps a bounded, timestamped log shared across threads and shows it in a single non-modal Eto
 * window opened by the FacetDebug command. Log appends a line under a lock and then raises
 * LinesChanged. The window handles that event by queuing one refresh on the UI thread, which
 * replaces its text with a full Snapshot. When the window closes it unsubscribes and clears its
 * static slot, so the next ShowOrActivate builds a new window.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace RhinoPropertySync
{
    /// <summary>
    /// DIAG. Ring buffer behind the Facet Debug window.
    /// </summary>
    internal static class FacetDebugLog
    {
        /// <summary>
        /// Every read and write of _lines goes through this lock.
        /// </summary>
        private static readonly object    _gate  = new object();
        private static readonly Queue<string> _lines = new Queue<string>(Capacity);
        /// <summary>
        /// With 4000 lines kept, logging the 4001st line drops the oldest, so the queue acts as a
        /// ring buffer.
        /// </summary>
        private const int Capacity = 4000;

        internal static event Action LinesChanged;

        internal static void Log(string category, string message)
        {
            string line =
                $"{DateTime.Now:HH:mm:ss.fff} [{category}] {message}";
            lock (_gate)
            {
                _lines.Enqueue(line);
                while (_lines.Count > Capacity)
                    _lines.Dequeue();
            }
            // The event is raised after the lock is released, so a handler that calls Snapshot
            // never runs while the lock is held. Handler exceptions are swallowed, so Log never
            // throws to its caller.
            try
            {
                var h = LinesChanged;
                if (h != null)
                    h();
            }
            catch { }
        }

        internal static string Snapshot()
        {
            lock (_gate)
            {
                // Each line is followed by a newline, and an empty log yields an empty string.
                var sb = new StringBuilder();
                foreach (string s in _lines)
                    sb.AppendLine(s);
                return sb.ToString();
            }
        }

        internal static void Clear()
        {
            lock (_gate)
                _lines.Clear();
            try
            {
                var h = LinesChanged;
                if (h != null)
                    h();
            }
            catch { }
        }
    }

    /// <summary>
    /// DIAG. A persistent window that shows the debug log, with buttons to copy
    /// or clear it.
    /// </summary>
    internal class FacetDebugWindow : Form
    {
        private static FacetDebugWindow _instance;

        private readonly TextArea _text;
        private bool _refreshQueued;

        internal static void ShowOrActivate()
        {
            if (_instance == null)
                _instance = new FacetDebugWindow();
            _instance.Show();
            _instance.BringToFront();
        }

        private FacetDebugWindow()
        {
            Title = "Facet Debug";
            ClientSize = new Size(760, 480);
            Owner = RhinoEtoApp.MainWindow;
            Resizable = true;

            _text = new TextArea
            {
                ReadOnly = true,
                Wrap = false,
                Font = new Font(FontFamilies.Monospace, 8.5f)
            };

            var copy = new Button { Text = "Copy All" };
            copy.Click += (s, e) =>
            {
                try { new Clipboard().Text = FacetDebugLog.Snapshot(); }
                catch { }
            };

            var clear = new Button { Text = "Clear" };
            clear.Click += (s, e) => FacetDebugLog.Clear();

            var bar = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Padding = new Padding(8),
                Items = { copy, clear }
            };

            var layout = new TableLayout();
            layout.Rows.Add(new TableRow(
                new TableCell(_text, true)) { ScaleHeight = true });
            layout.Rows.Add(new TableRow(new TableCell(bar, true)));
            Content = layout;

            // The static event holds a reference to this window, so the Closed handler must remove
            // it; otherwise the closed form would stay reachable and keep receiving events.
            FacetDebugLog.LinesChanged += OnLinesChanged;
            Closed += (s, e) =>
            {
                FacetDebugLog.LinesChanged -= OnLinesChanged;
                // The shared slot is cleared only if it still points at this window.
                if (ReferenceEquals(_instance, this))
                    _instance = null;
            };

            // Fills the text area with lines that were logged before the window existed.
            Refresh();
        }

        private void OnLinesChanged()
        {
            // LinesChanged may fire off the UI thread, so marshal the refresh
            // and coalesce bursts into one pass.
            if (_refreshQueued)
                return;
            // The flag is set before queuing, so the rest of a burst returns early. Refresh clears
            // it first, so lines that arrive during a refresh queue another pass.
            _refreshQueued = true;
            try
            {
                Application.Instance.AsyncInvoke(Refresh);
            }
            catch
            {
                // If queuing fails, the flag is reset so that a later event can schedule a refresh
                // again.
                _refreshQueued = false;
            }
        }

        private void Refresh()
        {
            _refreshQueued = false;
            try
            {
                _text.Text = FacetDebugLog.Snapshot();
                // Moves the caret to the end so the newest lines are in view; Math.Max turns an
                // empty text's -1 into 0.
                _text.CaretIndex = Math.Max(0, _text.Text.Length - 1);
            }
            catch { }
        }
    }

    /// <summary>
    /// DIAG. Open the Facet Debug window. Pair with FacetCanvasDiag.
    /// </summary>
    public class FacetDebugCommand : Rhino.Commands.Command
    {
        public override string EnglishName => "FacetDebug";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            FacetDebugWindow.ShowOrActivate();
            return Result.Success;
        }
    }
}
