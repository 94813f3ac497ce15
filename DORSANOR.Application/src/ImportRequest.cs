/*
 * Bundles the inputs for one import call (positional core data plus optional init-only settings)
 * and merges the single and list forms of modification names into one list.
 */
namespace DORSANOR.Application;

using DORSANOR.Domain;

public sealed record ImportRequest(
    string ExternalPath,
    FileAnalysis Expected,
    UserMetadata Metadata,
    FirmwareState State,
    string VariantLabel,
    string ModificationName,
    string Source,
    DateTimeOffset ObservedAt,
    string Note,
    Guid? ParentOriginalId = null,
    Guid? CustomerVehicleId = null,
    bool AcceptSeparateMetadata = false,
    Guid? ReactivateVariantId = null,
    Guid? SameSoftwareVariantId = null)
{
    public bool SyncEnabled { get; init; }
    public string[] SyncRecipientDeviceIds { get; init; }
    public string SyncOwnerDeviceId { get; init; }
    public bool PracticallyVerified { get; init; }
    /// <summary>
    /// Defaults to an empty array so that EffectiveModificationNames can read Count without a null
    /// check, unless a caller sets it to null explicitly.
    /// </summary>
    public IReadOnlyList<string> ModificationNames { get; init; } = Array.Empty<string>();
    public IReadOnlyList<FirmwareFileImport> AdditionalFiles { get; init; } = Array.Empty<FirmwareFileImport>();
    public Guid? RelatedFirmwareVariantId { get; init; }
    public string FirmwareDatabaseLogicalVariantId { get; init; } = "";

    /// <summary>
    /// A non-empty list wins; otherwise a non-blank ModificationName "X" yields ["X"], and a blank
    /// or whitespace name yields an empty list.
    /// </summary>
    public IReadOnlyList<string> EffectiveModificationNames => ModificationNames.Count > 0
        ? ModificationNames
        : string.IsNullOrWhiteSpace(ModificationName) ? Array.Empty<string>() : new[] { ModificationName };
}

public sealed record ImportResult(Guid BinaryId, bool Reused, Guid VariantId);
