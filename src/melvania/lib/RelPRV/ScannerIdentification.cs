/*
 * Names the deflection system; RelPrvContent parses it from the root attribute by member name.
 */
namespace melvania.lib.RelPRV
{
    public enum DEFLECTIONSYSTEM
    {
        Newport,
        OEM
    }

    public class ScannerIdentification
    {
        public DEFLECTIONSYSTEM DeflectionSystem;
    }
}
