/*
 * Defines plain data records for the library: a per-folder count keyed by group, brand and model,
 * a folder path with the same three keys, and an edit request for an imported variant. The edit
 * record takes its core fields through its constructor and its optional extras through init
 * properties, and it resolves which modification names apply.
 */
using DORSANOR.Domain;

namespace DORSANOR.Application;

public sealed record LibraryFolderCount(string Group, string Brand, string Model, int Count);

public sealed record LibraryFolderPath(string Group, string Brand, string Model);

/// <summary>
/// A user-initiated edit of an already-imported variant — fingerprint, synthetic name,
/// an optional alt modification, an optional original/variant parent override, an optional
/// source/observation label, and a free note.
/// </summary>
public sealed record LibraryEdit(
    Guid VariantId,
    UserMetadata Metadata,
    FirmwareState State,
    string VariantLabel,
    string ModificationName,
    Guid? ParentOriginalId = null,
    string Source = "",
    DateTimeOffset? ObservedAt = null,
    string Note = "",
    Guid? CustomerVehicleId = null,
    bool CustomerAssociationSpecified = false,
    Guid? SameSoftwareVariantId = null,
    bool SameSoftwareSpecified = false)
{
    public bool? SyncEnabled { get; init; }
    /// <summary>
    /// Has no default, unlike the list properties below, so it stays null unless set in an
    /// initializer.
    /// </summary>
    public string[] SyncRecipientDeviceIds { get; init; }
    public string SyncOwnerDeviceId { get; init; }
    public Guid? PreviousSameSoftwareVariantId { get; init; }
    public bool PracticallyVerified { get; init; }
    public IReadOnlyList<string> ModificationNames { get; init; } = [];
    public IReadOnlyList<FirmwareFileImport> AdditionalFiles { get; init; } = [];
    public IReadOnlyList<Guid> RemovedBundleFileIds { get; init; } = [];
    public Guid? RelatedFirmwareVariantId { get; init; }
    public bool RelatedFirmwareSpecified { get; init; }
    public Guid? PreviousRelatedFirmwareVariantId { get; init; }
    /// <summary>
    /// Uses ModificationNames when it has entries, and otherwise falls back to the single
    /// ModificationName, or to an empty list if that name is blank or whitespace. For example,
    /// ["A","B"] gives those two names whatever ModificationName holds, while an empty list with
    /// "Stage1" gives ["Stage1"].
    /// </summary>
    public IReadOnlyList<string> EffectiveModificationNames =>
        ModificationNames.Count > 0
            ? ModificationNames
            : string.IsNullOrWhiteSpace(ModificationName) ? [] : [ModificationName];
}
