/*
 * Identifies parameters for Get and Set; names are matched case-insensitively, and Unknown (zero)
 * marks an unrecognized name.
 */
namespace norlania.server.commands
{
    public enum CommandParams {
        Unknown = 0,
        ScanFolder,
        WorkFolder,
        RprPath,
        Decimation,
        MirrorSpeed,
        AzimuthSpeed,
        MinIntensity,
        Emulation,
        ScanName,
        VDens,
        HDens,
        ScannerId,
        configuration,
        ScanAreas,
        ParkingPosition,
    };

}
