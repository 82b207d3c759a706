/*
 * Description of one CBUS station: name, bus id, address, version, FIRMWARE_CSM, Diag and enable
 * flag, plus lookups for its block descriptions, ADC10 parameters and optional parameters.
 */
using System.Collections;
using melvania.sc.HWCore;

namespace melvania.sc.ScanLib
{
    public interface IStationDescription
    {
        string Name { get; }
        CBUS_ID ID { get; }
        int ADDR { get; }
        int Version { get; }
        int FIRMWARE_CSM { get; }
        int Diag { get; }
        bool Enabled { get; }
        IFBDescription GetFBDescription(string name);
        Hashtable ADC10Parameters();
        object OptionalParameters();
    }
}
