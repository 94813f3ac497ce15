/*
 * Descriptive vehicle and ECU fields where every string defaults to empty and checksum status to
 * NotDetermined, so any field may be omitted.
 */
namespace DORSANOR.Domain;

public sealed record UserMetadata(
    string Make = "",
    string Model = "",
    string Engine = "",
    string EcuManufacturer = "",
    string EcuFamily = "",
    string Hw = "",
    string Sw = "",
    string MemoryReadType = "",
    string SoftwareVersion = "",
    string VehicleGroup = "",
    ChecksumStatus ChecksumStatus = ChecksumStatus.NotDetermined,
    string CalibrationId = ""
);
