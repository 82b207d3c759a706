/*
 * Two-value enum naming the Direct and Heuristic1D resolve choices.
 */
namespace BsStructScanApi
{
    public enum RU_Algorithm
    {
        Direct,
        Heuristic1D
    }
}
