// Stand-in for Grasshopper: the document (object table, wiring lookups, the solver) and the document server, written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public class GH_SolutionEventArgs : EventArgs
    {
        public GH_SolutionEventArgs(GH_Document document, double duration)
        {
            Document = document;
            Duration = duration;
        }

        public GH_Document Document { get; }

        /// <summary>Milliseconds the solution took (0 at the start).</summary>
        public double Duration { get; }
    }

    public class GH_DocumentProperties
    {
        public string Description { get; set; } = "";
    }

    /// <summary>
    /// A Grasshopper document. NewSolution computes every expired object (Phase Blank) in dependency order, sources
    /// before recipients. ScheduleSolution is plain: outside a solution it runs the callback and a new solution at
    /// once, on the calling thread; during a solution it queues both to run as soon as that solution ends.
    /// </summary>
    public class GH_Document
    {
        public delegate void GH_ScheduleDelegate(GH_Document doc);

        private readonly List<IGH_DocumentObject> m_objects = new List<IGH_DocumentObject>();
        private readonly List<GH_ScheduleDelegate> m_scheduled = new List<GH_ScheduleDelegate>();
        private readonly object m_solveLock = new object();
        private bool m_solving;
        private bool m_solveAgain;
        private bool m_scheduledPending;
        private bool m_isModified;

        public GH_Document()
        {
            DocumentID = Guid.NewGuid();
        }

        /// <summary>Process-wide switch: with false, no document solves.</summary>
        public static bool EnableSolutions { get; set; } = true;

        /// <summary>The id saved with the document (GH_DocumentIO restores it).</summary>
        public Guid DocumentID { get; internal set; }

        /// <summary>An id for this session only (never saved).</summary>
        public Guid RuntimeID { get; } = Guid.NewGuid();

        public IList<IGH_DocumentObject> Objects => m_objects.AsReadOnly();
        public string FilePath { get; set; }
        public string DisplayName => string.IsNullOrEmpty(FilePath) ? "unnamed" : Path.GetFileNameWithoutExtension(FilePath);
        public GH_DocumentProperties Properties { get; } = new GH_DocumentProperties();
        public GH_PreviewMode PreviewMode { get; set; } = GH_PreviewMode.Shaded;
        public Color PreviewColour { get; set; } = Color.FromArgb(150, 150, 0, 0);
        private MeshingParameters m_previewMeshParameters;

        /// <summary>The meshing settings the preview uses (Rhino's defaults until set).</summary>
        public MeshingParameters PreviewCurrentMeshParameters()
        {
            return m_previewMeshParameters ?? (m_previewMeshParameters = MeshingParameters.Default);
        }
        public IGH_DocumentOwner Owner { get; set; }
        public bool Enabled { get; set; } = true;
        public GH_ProcessStep SolutionState { get; private set; } = GH_ProcessStep.PostProcess;

        public event EventHandler<GH_SolutionEventArgs> SolutionStart;
        public event EventHandler<GH_SolutionEventArgs> SolutionEnd;

        public bool IsModified
        {
            get => m_isModified;
            set
            {
                m_isModified = value;
                if (value) Owner?.DocumentModified(this);
            }
        }

        public void Modified() => IsModified = true;

        // ---- object table ------------------------------------------------------------------------

        public bool AddObject(IGH_DocumentObject obj, bool update) => AddObject(obj, update, m_objects.Count);

        public bool AddObject(IGH_DocumentObject obj, bool update, int index)
        {
            if (obj == null || m_objects.Contains(obj)) return false;
            m_objects.Insert(Math.Max(0, Math.Min(index, m_objects.Count)), obj);
            (obj as GH_DocumentObject)?.SetDocument(this);
            obj.AddedToDocument(this);
            ResolvePendingSources();
            Modified();
            if (update) NewSolution(false);
            return true;
        }

        /// <summary>Removes an object and its wires; its recipients are expired.</summary>
        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (obj == null || !m_objects.Contains(obj)) return false;
            foreach (var param in ParamsOf(obj))
            {
                foreach (var recipient in param.Recipients.ToList())
                {
                    GH_ActiveObject.ExpireRecipient(recipient);
                    recipient.RemoveSource(param);
                }
                param.RemoveAllSources();
            }
            m_objects.Remove(obj);
            obj.RemovedFromDocument(this);
            (obj as GH_DocumentObject)?.SetDocument(null);
            Modified();
            if (update) NewSolution(false);
            return true;
        }

        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly)
        {
            foreach (var obj in m_objects)
            {
                if (obj.InstanceGuid == id) return obj;
                if (topLevelOnly) continue;
                foreach (var param in ParamsOf(obj))
                    if (param.InstanceGuid == id) return param;
            }
            return null;
        }

        public IGH_Component FindComponent(Guid id) => FindObject(id, true) as IGH_Component;

        /// <summary>The params an object shows to the outside: a component's inputs and outputs, or the param itself.</summary>
        internal static IEnumerable<IGH_Param> ParamsOf(IGH_DocumentObject obj)
        {
            if (obj is IGH_Component component)
                return component.Params.Input.Concat(component.Params.Output).ToList();
            if (obj is IGH_Param param) return new[] { param };
            return Enumerable.Empty<IGH_Param>();
        }

        /// <summary>The object in the document a param belongs to: its component, or the param itself.</summary>
        internal static IGH_DocumentObject TopLevelObject(IGH_Param param)
        {
            return (param as IGH_ParamKernel)?.Owner ?? (IGH_DocumentObject)param;
        }

        private void ResolvePendingSources()
        {
            foreach (var obj in m_objects)
                foreach (var param in ParamsOf(obj))
                    if (param is IGH_ParamKernel kernel && kernel.HasPendingSources) kernel.ResolvePendingSources(this);
        }

        // ---- solutions ---------------------------------------------------------------------------

        /// <summary>Expires every object (no solution follows).</summary>
        public void ExpireSolution()
        {
            foreach (var obj in m_objects.OfType<IGH_ActiveObject>()) obj.ClearData();
        }

        public void NewSolution(bool expireAllObjects) => NewSolution(expireAllObjects, GH_SolutionMode.Default);

        public void NewSolution(bool expireAllObjects, GH_SolutionMode mode)
        {
            lock (m_solveLock)
            {
                if (m_solving)
                {
                    if (expireAllObjects) ExpireSolution();
                    m_solveAgain = true;
                    return;
                }
                if (!EnableSolutions || !Enabled) return;
                m_solving = true;
            }
            bool expiredAtEnd = false;
            try
            {
                lock (m_solveLock)
                {
                    if (expireAllObjects) ExpireSolution();
                    var started = DateTime.UtcNow;
                    SolutionState = GH_ProcessStep.Process;
                    SolutionStart?.Invoke(this, new GH_SolutionEventArgs(this, 0));
                    int passes = 0;
                    do
                    {
                        m_solveAgain = false;
                        SolveExpiredObjects();
                    }
                    while (m_solveAgain && ++passes < 16);
                    SolutionState = GH_ProcessStep.PostProcess;
                    m_solveAgain = false;
                    SolutionEnd?.Invoke(this, new GH_SolutionEventArgs(this, (DateTime.UtcNow - started).TotalMilliseconds));
                    expiredAtEnd = m_solveAgain;
                }
            }
            finally
            {
                lock (m_solveLock)
                {
                    m_solving = false;
                    SolutionState = GH_ProcessStep.PostProcess;
                }
            }
            // What SolutionEnd expired is solved in a new solution after the one that ended.
            if (expiredAtEnd)
                NewSolution(false);
            else
                RunScheduled();
        }

        public void ScheduleSolution(int delay) => ScheduleSolution(delay, null);

        /// <summary>
        /// The delay argument is ignored in this stub, whereas Grasshopper waits that many
        /// milliseconds before it runs the callback and the new solution.
        /// </summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            lock (m_solveLock)
            {
                if (callback != null) m_scheduled.Add(callback);
                m_scheduledPending = true;
                if (m_solving) return;
            }
            RunScheduled();
        }

        private void RunScheduled()
        {
            List<GH_ScheduleDelegate> callbacks;
            lock (m_solveLock)
            {
                if (!m_scheduledPending || m_solving) return;
                m_scheduledPending = false;
                callbacks = m_scheduled.ToList();
                m_scheduled.Clear();
            }
            foreach (var callback in callbacks) callback(this);
            NewSolution(false);
        }

        private void SolveExpiredObjects()
        {
            var done = new HashSet<IGH_DocumentObject>();
            var visiting = new HashSet<IGH_DocumentObject>();
            foreach (var obj in m_objects.ToList())
                if (obj is IGH_ActiveObject active) Solve(active, done, visiting);
        }

        private void Solve(IGH_ActiveObject obj, HashSet<IGH_DocumentObject> done, HashSet<IGH_DocumentObject> visiting)
        {
            if (done.Contains(obj) || !visiting.Add(obj)) return;
            if (obj.Phase == GH_SolutionPhase.Blank)
            {
                foreach (var input in InputsOf(obj))
                {
                    foreach (var source in input.Sources.ToList())
                    {
                        if (TopLevelObject(source) is IGH_ActiveObject upstream && !ReferenceEquals(upstream, obj) && m_objects.Contains(upstream))
                            Solve(upstream, done, visiting);
                    }
                }
                try
                {
                    if (obj.Locked)
                    {
                        obj.ClearData();
                        obj.Phase = GH_SolutionPhase.Computed;
                    }
                    else
                    {
                        obj.CollectData();
                        obj.ComputeData();
                    }
                }
                catch (Exception ex)
                {
                    obj.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                    obj.Phase = GH_SolutionPhase.Failed;
                }
            }
            visiting.Remove(obj);
            done.Add(obj);
        }

        private static IEnumerable<IGH_Param> InputsOf(IGH_ActiveObject obj)
        {
            if (obj is IGH_Component component) return component.Params.Input;
            if (obj is IGH_Param param) return new[] { param };
            return Enumerable.Empty<IGH_Param>();
        }

        public override string ToString() => DisplayName;
    }

    /// <summary>The open documents, oldest first.</summary>
    public class GH_DocumentServer : IEnumerable<GH_Document>
    {
        public delegate void DocumentAddedEventHandler(GH_DocumentServer sender, GH_Document doc);
        public delegate void DocumentRemovedEventHandler(GH_DocumentServer sender, GH_Document doc);

        private readonly List<GH_Document> m_documents = new List<GH_Document>();

        public event DocumentAddedEventHandler DocumentAdded;
        public event DocumentRemovedEventHandler DocumentRemoved;

        public int DocumentCount => m_documents.Count;
        public GH_Document this[int index] => m_documents[index];

        public bool Contains(GH_Document document) => document != null && m_documents.Contains(document);

        public void AddDocument(GH_Document document)
        {
            if (document == null || m_documents.Contains(document)) return;
            m_documents.Add(document);
            DocumentAdded?.Invoke(this, document);
        }

        public void RemoveDocument(GH_Document document)
        {
            if (document == null || !m_documents.Remove(document)) return;
            var canvas = Instances.ActiveCanvas;
            if (canvas != null && ReferenceEquals(canvas.Document, document)) canvas.Document = null;
            DocumentRemoved?.Invoke(this, document);
        }

        public IEnumerator<GH_Document> GetEnumerator() => m_documents.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
