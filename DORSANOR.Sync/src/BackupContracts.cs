/*
 * Immutable records describe the choices for a backup import: an exact duplicate pairs an incoming
 * and an existing variant with a SHA-256, size, filename and metadata, and the selections map
 * string keys to conflict choices and Guids to duplicate decisions.
 */
namespace DORSANOR.Sync;

/// <summary>
/// CustomerVehicleId is the only member with a default, which is null.
/// </summary>
public sealed record BackupDuplicateEdit(
    DORSANOR.Domain.UserMetadata Metadata,
    DORSANOR.Domain.FirmwareState State,
    string Label,
    string ModificationName,
    Guid? ParentOriginalId,
    string Source,
    DateTimeOffset ObservedAt,
    string Note,
    Guid? CustomerVehicleId = null);

public sealed record BackupExactDuplicate(
    Guid IncomingVariantId,
    Guid ExistingVariantId,
    string Sha256,
    long Size,
    string Filename,
    DORSANOR.Domain.UserMetadata Metadata,
    DORSANOR.Domain.FirmwareState State,
    string Label,
    string ModificationName,
    Guid? ParentOriginalId,
    string Source,
    DateTimeOffset ObservedAt,
    string Note,
    Guid? CustomerVehicleId);

/// <summary>
/// Edit defaults to null, so a decision can carry a choice with no edited fields.
/// </summary>
public sealed record BackupDuplicateDecision(
    BackupDuplicateChoice Choice,
    BackupDuplicateEdit? Edit = null);

public sealed record BackupImportSelections(
    IReadOnlyDictionary<string, BackupConflictChoice> ConflictResolutions,
    IReadOnlyDictionary<Guid, BackupDuplicateDecision> ExactDuplicates);
