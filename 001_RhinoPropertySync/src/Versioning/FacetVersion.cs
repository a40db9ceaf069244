using System;
using System.Reflection;

namespace RhinoPropertySync.Versioning
{
    /// <summary>
    /// The version of the installed Facet this process is running, read from the
    /// assembly's informational version (falling back to the numeric assembly version).
    /// </summary>
    internal static class FacetVersion
    {
        /// <summary>
        /// Runs once per process, so Full and Numeric stay fixed for the whole session.
        /// </summary>
        static FacetVersion()
        {
            string informational = null;
            try
            {
                var attribute = typeof(FacetVersion).Assembly
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                informational = attribute?.InformationalVersion;
            }
            catch { /* reflection over another assembly's attributes can refuse; fall back below */ }

            if (string.IsNullOrWhiteSpace(informational))
                informational = typeof(FacetVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

            // A build-metadata suffix ("+sha") never changes the release; drop it so the
            // value matches the package tag exactly (e.g. "1.2.0-beta.1").
            var plus = informational.IndexOf('+');
            Full = plus >= 0 ? informational.Substring(0, plus) : informational;
            // An unparseable Full still yields 0.0.0 rather than null.
            Numeric = ParseNumeric(Full) ?? new Version(0, 0, 0);
        }

        /// <summary>The full semantic version, exactly as shipped (e.g. 1.2.0-beta.1).</summary>
        public static string Full { get; }

        /// <summary>The numeric <see cref="Version"/> backing breaking-changes.json comparisons.</summary>
        public static Version Numeric { get; }

        /// <summary>
        /// Parses a semantic-version string down to a comparable <see cref="Version"/>,
        /// ignoring any pre-release/build suffix. Returns null when unparseable.
        /// </summary>
        public static Version ParseNumeric(string semver)
        {
            if (string.IsNullOrWhiteSpace(semver)) return null;

            var trimmed = semver.Trim();
            // The suffix is dropped, so "1.2.0-beta.1" and "1.2.0" both parse to 1.2.0 and compare
            // equal.
            var cut = trimmed.IndexOfAny(new[] { '-', '+' });
            if (cut >= 0)
                trimmed = trimmed.Substring(0, cut);

            var parts = trimmed.Split('.');
            // Major and minor are required. A missing patch becomes 0 ("1.2" → 1.2.0), and parts
            // after the third are ignored.
            if (parts.Length < 2) return null;

            if (!int.TryParse(parts[0], out var major) || !int.TryParse(parts[1], out var minor))
                return null;

            var patch = 0;
            if (parts.Length >= 3 && !int.TryParse(parts[2], out patch))
                return null;

            try { return new Version(major, minor, patch); }
            catch { return null; }
        }
    }
}
