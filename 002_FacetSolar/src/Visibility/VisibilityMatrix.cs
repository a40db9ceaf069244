namespace Facet.Solar.Visibility
{
    /// <summary>Bitset of visible patch directions per sensor: row = sensor, columns = combined up/down direction
    /// index (0..N-1 up, N..2N-1 down). Each row is stored in WordsPerSensor 64-bit words.</summary>
    public sealed class VisibilityMatrix
    {
        private readonly ulong[] _bits;

        public int SensorCount { get; }
        public int DirectionCount { get; }
        public int WordsPerSensor { get; }

        public VisibilityMatrix(int sensorCount, int directionCount)
        {
            SensorCount = sensorCount;
            DirectionCount = directionCount;
            // Rounded up to whole words, e.g. 290 directions take 5 words per sensor.
            WordsPerSensor = (directionCount + 63) / 64;
            // sensorCount * WordsPerSensor is int arithmetic and must fit in an int.
            _bits = new ulong[sensorCount * WordsPerSensor];
        }

        /// <summary>Rows are word-aligned, so distinct sensors write distinct words. Bits within a word are only
        /// set by the single writer of that sensor, so a plain OR is race-free.</summary>
        public void SetVisible(int sensor, int direction)
        {
            // Each row starts at a word boundary; direction must stay below DirectionCount or it
            // spills into the next row.
            long flat = (long)sensor * WordsPerSensor * 64L + direction;
            _bits[flat >> 6] |= 1UL << (int)(flat & 63);
        }

        public bool IsVisible(int sensor, int direction)
        {
            long flat = (long)sensor * WordsPerSensor * 64L + direction;
            return (_bits[flat >> 6] & (1UL << (int)(flat & 63))) != 0;
        }
    }
}
