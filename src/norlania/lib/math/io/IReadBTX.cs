/*
 * Declares a reader interface: write-only properties configure reading, read-only properties
 * report the data's extents, spacing, point count and matrix, and methods return sections or
 * segments through out parameters.
 */
namespace norlania.lib.math.io
{
    public interface IReadBTX
    {
        /// <summary>
        /// Configuration properties have setters only, so callers cannot read back the values they
        /// assigned.
        /// </summary>
        bool UseSections { set; }
        bool ApplyMatrix { set; }
        bool ApplyUnits { set; }
        int GapWidth { set; }
        int ReadMode { set; }
        // Information for Callers
        bool HaveRGB { get; }
        int NColumns { get; } // Number of columns
        int MaxHSect { get; }
        int NSections { get; }
        int YMin { get; }
        int YMax { get; }
        double DX { get; }
        double DY { get; }
        long NPoints { get; }
        double[,] Matr { get; }
        int Units { get; }
        int NSegments { get; }
        // Methods
        // Sections
        bool StartNewSection(out int startcolumn, out int ystart, out int ncolumns, out int height);
        // Segments
        bool ReadNextSegment(out int[] buffer);
        bool ReadNextSegmentFloat(out BTXPoint[] buffer);
        bool ReadNextSegment(out int[] buffer, out int column, out int ystart, out int length);
        bool ReadNextSegmentFloat(out BTXPoint[] buffer, out int column, out int ystart, out int length);
        // Random access
        bool Seek(int column);
        void Reset();
        void Close();
    }
}
