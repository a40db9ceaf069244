using Grasshopper.Kernel;
using GH_IO.Serialization;
using RhinoPropertySync.Versioning;

namespace RhinoPropertySync
{
    /// <summary>
    /// Shared base for every Facet component. Every component in this library must
    /// derive from this instead of <see cref="GH_Component"/> directly, so each
    /// definition serializes its FacetVersion (read from the running assembly) and,
    /// on load, is reported back to <see cref="VersionGuard"/> - which is what lets
    /// Facet detect and report version mismatches across any number of definitions
    /// and component types.
    /// </summary>
    public abstract class FacetComponentBase : GH_Component
    {
        protected FacetComponentBase(
            string name,
            string nickname,
            string description,
            string category,
            string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }

        /// <summary>
        /// The FacetVersion this component instance last serialized, or null when it
        /// was placed fresh in the current session (never deserialized from a file).
        /// </summary>
        internal string SavedWithVersion { get; private set; }

        /// <summary>
        /// True once this component instance has been deserialized from a .gh/.3dm
        /// file at least once.
        /// </summary>
        internal bool WasDeserialized { get; private set; }

        /// <summary>
        /// base.Write runs first so the Grasshopper state is written in full before the version key
        /// is added.
        /// </summary>
        public override bool Write(GH_IWriter writer)
        {
            bool result = base.Write(writer);
            try
            {
                // The stamp is always the running assembly's version, so re-saving an older file
                // overwrites its recorded version.
                writer.SetString("FacetSavedVersion", FacetVersion.Full);
            }
            catch
            {
                // Never let version stamping break normal component serialization.
            }

            // The result reflects only the base serialization; a failed version stamp never turns
            // a successful write into a failure.
            return result;
        }

        public override bool Read(GH_IReader reader)
        {
            // Base state is restored before the version is read, so the component is complete when
            // VersionGuard sees it.
            bool result = base.Read(reader);
            try
            {
                // Files saved without the key leave SavedWithVersion null, the same value a
                // freshly placed component has; WasDeserialized is what tells the two apart.
                SavedWithVersion = reader.ItemExists("FacetSavedVersion")
                    ? reader.GetString("FacetSavedVersion")
                    : null;
                WasDeserialized = true;
                // This call comes after both properties are set, so the guard sees this instance's
                // final values.
                VersionGuard.NoteDeserialized(this);
            }
            catch
            {
                // Never let version stamping break normal component deserialization.
            }

            return result;
        }
    }
}
