/*
 * Adds a licence gate to Grasshopper components. Each instance registers with the shared
 * LicenseManager when placed in a document and unregisters when removed, and subclasses call
 * EnsureLicensed from SolveInstance before doing work. Registration and the check both use the
 * top-level host document, found by walking owners upward, so components inside nested documents
 * are tied to their file tab. When the check passes, the root document's trimmed description is
 * reported as the product in use.
 */
using System;
using Grasshopper;
using Grasshopper.Kernel;

namespace RhinoPropertySync.Licensing
{
    /// <summary>
    /// Licence-protected base for Facet components.
    /// </summary>
    public abstract class FacadeComponentBase : FacetComponentBase
    {
        private const string NoDescriptionProductId = "No Description";

        protected FacadeComponentBase(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // The root document passed here may be null when the walk ends on a document the
            // document server does not hold.
            LicenseManager.Instance.RegisterComponent(this, GetRootDocument());
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // Unregisters before the base teardown, the reverse of the order used in
            // AddedToDocument.
            LicenseManager.Instance.UnregisterComponent(this);
            base.RemovedFromDocument(document);
        }

        /// <summary>Call at the top of SolveInstance. Returns false when the run must skip.</summary>
        protected bool EnsureLicensed()
        {
            // Whether a root document exists is passed to the manager and also decides whether a
            // warning is shown, so a component outside any served document fails quietly.
            bool hasDocument = GetRootDocument() != null;
            if (!LicenseManager.Instance.EnsureAuthorized(hasDocument))
            {
                if (hasDocument)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Facet license required. Click the canvas to re-run and enter or check your license key.");
                return false;
            }
            // Only reached on success, so product use is noted once per authorized solve.
            LicenseManager.Instance.NoteProductInUse(GetProductId());
            return true;
        }

        private string GetProductId()
        {
            try
            {
                var root = GetRootDocument();
                // Whitespace-only descriptions count as missing; for example "  Tower A " becomes
                // "Tower A", while "   " falls back to the constant.
                if (root != null && !string.IsNullOrWhiteSpace(root.Properties.Description))
                    return root.Properties.Description.Trim();
                return NoDescriptionProductId;
            }
            catch
            {
                // Any exception while reading the document properties also yields the fallback id,
                // so this lookup never throws into EnsureLicensed.
                return NoDescriptionProductId;
            }
        }

        /// <summary>Top host GH_Document (the file tab), not a camera document. Bounded ping walk.</summary>
        private GH_Document GetRootDocument()
        {
            var doc = OnPingDocument();
            // The walk climbs at most ten owner levels and stops early at a document with no
            // owning object or an owner that pings no document; a component two nested documents
            // deep takes two steps.
            const int guard = 10;
            for (int i = 0; doc?.Owner is IGH_DocumentObject owner && i < guard; i++)
            {
                var parent = owner.OnPingDocument();
                if (parent == null)
                    break;
                doc = parent;
            }
            // A document the DocumentServer does not list counts as no document at all.
            return doc != null && Instances.DocumentServer.Contains(doc) ? doc : null;
        }
    }
}
