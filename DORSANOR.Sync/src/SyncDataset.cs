/*
 * Holds a sync snapshot as one serializable record: a device id, a base revision, a creation time
 * and the domain records grouped by kind, each in its own read-only list.
 */
namespace DORSANOR.Sync;

using System.Text.Json.Serialization;
using DORSANOR.Domain;

/// <summary>
/// These positional parameters are the required constructor arguments, and record equality compares
/// the lists by reference rather than by their contents.
/// </summary>
public sealed record SyncDataset(
    string DeviceId,
    long BaseRevision,
    DateTimeOffset CreatedAt,
    IReadOnlyList<SyncBinaryDescriptor> Binaries,
    IReadOnlyList<ProvenanceRecord> Provenance,
    IReadOnlyList<FirmwareRecord> Firmware,
    IReadOnlyList<SyncVariant> Variants,
    IReadOnlyList<SolutionVariant> Solutions,
    IReadOnlyList<FirmwareRelationship> Relationships,
    IReadOnlyList<Customer> Customers,
    IReadOnlyList<CustomerVehicle> Vehicles,
    IReadOnlyList<CustomerComment> Comments,
    IReadOnlyList<SyncAssociation> Associations)
{
    /// <summary>
    /// Init-only lists default to empty, so a dataset that is built or deserialized without them
    /// carries empty collections instead of null.
    /// </summary>
    public IReadOnlyList<FirmwareBundleFile> BundleFiles { get; init; } = [];
    public IReadOnlyList<SyncRelationshipAnnotation> RelationshipAnnotations { get; init; } = [];
    public IReadOnlyList<SyncLibraryLogo> LibraryLogos { get; init; } = [];
    public IReadOnlyList<SyncFirmwareDatabaseHiddenVariant> FirmwareDatabaseHiddenVariants { get; init; } = [];
    public IReadOnlyList<SourceArtifact> SourceArtifacts { get; init; } = [];
    public IReadOnlyList<SourceArtifactSolution> SourceArtifactSolutions { get; init; } = [];
    public IReadOnlyList<SourceArtifactEvidence> SourceArtifactEvidence { get; init; } = [];
    public IReadOnlyList<SourceFirmwareRelation> SourceFirmwareRelations { get; init; } = [];
    public IReadOnlyList<GeneratedSolutionLineage> GeneratedSolutionLineage { get; init; } = [];
    /// <summary>
    /// Unlike the lists, this stays null when it is not set.
    /// </summary>
    public SyncAccountSettings? AccountSettings { get; init; }
    /// <summary>
    /// This flag is left out of written JSON while false, so only true appears in the output.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool BackupSelectivePayloads { get; init; }
}
