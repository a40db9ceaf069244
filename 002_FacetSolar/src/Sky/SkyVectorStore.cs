/*
 * Serializes a SkyVectorSet to a binary stream and reads it back: a header with magic, format
 * version, scheme id, patch count, location and degree days, then twelve monthly patch vectors,
 * twelve GHI values and twelve mean temperatures. Load must read fields in exactly the order Save
 * writes them, so any layout change needs a new format version.
 */
using System;
using System.IO;
using System.Text;

namespace Facet.Solar.Sky
{
    /// <summary>
    /// The versioned <c>.sky.bin</c> payload: the per-month patch-energy vectors, GHI and temperature plus the location,
    /// degree days and scheme identity, so a sky can be cached instead of rebuilt from the EPW.
    /// </summary>
    public static class SkyVectorStore
    {
        private const uint Magic = 0x594B5346; // "FSKY" as little-endian bytes
        private const int FormatVersion = 1;

        public static void Save(SkyVectorSet set, Stream stream)
        {
            if (set == null) throw new ArgumentNullException(nameof(set));
            // The final true leaves the caller's stream open after the writer is disposed.
            using var w = new BinaryWriter(stream, Encoding.UTF8, true);
            w.Write(Magic);
            w.Write(FormatVersion);
            // A null scheme id is stored as an empty string, so it loads back as "" rather than
            // null.
            w.Write(set.SchemeId ?? "");
            w.Write(set.PatchCount);
            w.Write(set.LatitudeDeg);
            w.Write(set.LongitudeDeg);
            w.Write(set.HeatingDegreeDays);
            w.Write(set.CoolingDegreeDays);
            for (int mo = 0; mo < 12; mo++)
            {
                var v = set.PatchEnergyByMonth[mo];
                // Energies are narrowed to float, 12 × PatchCount values in all, e.g. 1740 for 145
                // patches; a loaded set differs from the built one by float rounding.
                for (int i = 0; i < set.PatchCount; i++) w.Write((float)v[i]);
            }
            for (int mo = 0; mo < 12; mo++) w.Write((float)set.GhiByMonth[mo]);
            // A NaN monthly mean survives the float cast and reloads as NaN.
            for (int mo = 0; mo < 12; mo++) w.Write((float)set.MeanTempByMonth[mo]);
        }

        public static SkyVectorSet Load(Stream stream)
        {
            using var r = new BinaryReader(stream, Encoding.UTF8, true);
            if (r.ReadUInt32() != Magic) throw new InvalidDataException("Not a Facet sky-vector file (bad magic).");
            int version = r.ReadInt32();
            // Any other version is rejected; no older layout is read.
            if (version != FormatVersion) throw new InvalidDataException($"Unsupported sky-vector format version {version} (this build reads {FormatVersion}). Rebuild from the EPW.");
            string schemeId = r.ReadString();
            int patchCount = r.ReadInt32();
            double lat = r.ReadDouble(), lon = r.ReadDouble();
            double hdd = r.ReadDouble(), cdd = r.ReadDouble();
            var energy = new double[12][];
            for (int mo = 0; mo < 12; mo++)
            {
                energy[mo] = new double[patchCount];
                // ReadSingle widens back to double, but precision lost on save is not recovered.
                for (int i = 0; i < patchCount; i++) energy[mo][i] = r.ReadSingle();
            }
            var ghi = new double[12];
            for (int mo = 0; mo < 12; mo++) ghi[mo] = r.ReadSingle();
            var temp = new double[12];
            for (int mo = 0; mo < 12; mo++) temp[mo] = r.ReadSingle();
            return new SkyVectorSet(schemeId, patchCount, lat, lon, energy, ghi, temp, hdd, cdd);
        }
    }
}
