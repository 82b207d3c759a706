/*
 * Holds an array of SphericalArea scan regions, stored exactly as given.
 */
namespace norlania.lib.math
{
    public class ScanAreas
    {
        public SphericalArea[] Areas;

        public ScanAreas(SphericalArea[] areas)
        {
            Areas = areas;
        }
    }
}
