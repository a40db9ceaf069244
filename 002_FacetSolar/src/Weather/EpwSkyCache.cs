using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Facet.Solar.Sky;

namespace Facet.Solar.Weather
{
    /// <summary>Content-addressed disk cache for <see cref="SkyVectorSet"/>: one file per EPW content hash so a
    /// recompute (only the sensor grid changes) skips EPW parsing and sky build entirely.</summary>
    public static class EpwSkyCache
    {
        public static SkyVectorSet GetOrBuild(string epwPath, ISkyPatchScheme scheme, string cacheDir)
        {
            if (epwPath == null) throw new ArgumentNullException(nameof(epwPath));
            if (scheme == null) throw new ArgumentNullException(nameof(scheme));

            // The whole file is hashed, so any byte change, including whitespace, gives a new key.
            byte[] bytes = File.ReadAllBytes(epwPath);
            string key = CacheKey(bytes, scheme.SchemeId);
            // A null or empty cacheDir disables caching entirely; the set is always rebuilt.
            string file = string.IsNullOrEmpty(cacheDir) ? null : Path.Combine(cacheDir, key + ".fsky");

            if (file != null && File.Exists(file))
            {
                // Any load failure, including a partial or old-format file, falls back to a
                // rebuild.
                try { using (var fs = File.OpenRead(file)) return SkyVectorStore.Load(fs); }
                catch { /* corrupt cache entry: fall through and rebuild */ }
            }

            string content = new UTF8Encoding(false, false).GetString(bytes);
            var data = EpwParser.Parse(content);
            // The parsed data's warnings are not stored in the cached set.
            var set = SkyVectorBuilder.Build(data, scheme, null);

            if (file != null)
            {
                try
                {
                    Directory.CreateDirectory(cacheDir);
                    // Write to a temp file then move, so concurrent writers/crashes never leave a torn entry.
                    string tmp = file + ".tmp";
                    using (var fs = File.Create(tmp)) SkyVectorStore.Save(set, fs);
                    // Delete-then-move since File.Move in .NET Standard 2.0 cannot overwrite; a
                    // reader between the two steps simply rebuilds.
                    if (File.Exists(file)) File.Delete(file);
                    File.Move(tmp, file);
                }
                catch { /* cache is best-effort; never fail the compute over it */ }
            }
            return set;
        }

        /// <summary>
        /// Key is the scheme id plus the first 12 hash bytes as 24 hex chars, e.g. "id_0a1b...";
        /// the scheme id must be filename-safe.
        /// </summary>
        private static string CacheKey(byte[] fileBytes, string schemeId)
        {
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(fileBytes);
                var sb = new StringBuilder(schemeId).Append('_');
                for (int i = 0; i < 12; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
