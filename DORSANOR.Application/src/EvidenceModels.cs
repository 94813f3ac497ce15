namespace DORSANOR.Application;
public enum EvidenceType { Text, BinaryField, PatternSignature, StructuredRecord }
public enum FindingType { ControllerManufacturer, ControllerFamily, ControllerType, HardwareIdentifier, SoftwareIdentifier, CalibrationIdentifier, OemPartNumber, VehicleIdentifier, EngineIdentifier, GenericIdentifier }
/// <summary>
/// FamilyRelated (kind 0), SourceSolution (purpose 0) and PatchedCopy (purpose 1) are the names the
/// store uses; Replaced / BaseReplaced those of the unindexed fallback (kind 0 / any other kind).
/// </summary>
public enum FirmwareRelationshipDisplayKind { ParentOriginal, SameSoftware, RelatedFirmware,
    FamilyRelated = ParentOriginal, SourceSolution = SameSoftware, PatchedCopy = RelatedFirmware,
    Replaced = ParentOriginal, BaseReplaced = RelatedFirmware }
/// <summary>
/// A const is copied into calling assemblies at compile time, so changing it needs them rebuilt.
/// </summary>
public static class InputLimits { public const int MaximumMetadataLength = 4096; }
/// <summary>
/// ReadAsync returns a ValueTask, which must be awaited only once.
/// </summary>
public interface IReadOnlyBinarySource { long Length { get; } ValueTask<int> ReadAsync(long offset, Memory<byte> destination, CancellationToken ct = default); }
public interface ISafeFileSource { Stream OpenRead(string externalPath); }
public interface IPersistentChangeNotifier { void Committed(string mutation); }
