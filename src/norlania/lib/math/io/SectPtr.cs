/*
 * Groups a long offset with four int coil fields, assembly-internal.
 */
namespace norlania.lib.math.io
{
    struct SectPtr
    {
        internal long Offset;
        internal int StartCoil;
        internal int NCoils;
        internal int LCoil;
        internal int DCoil;
    }
}
