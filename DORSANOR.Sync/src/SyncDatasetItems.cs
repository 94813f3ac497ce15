/*
 * Immutable positional records for sync data: a binary identified by SHA-256 and size, a
 * vehicle–provenance link, a relationship annotation and a library logo.
 */
namespace DORSANOR.Sync;

public sealed record SyncBinaryDescriptor(Guid BinaryId, string Sha256, long Size, DateTimeOffset CreatedAt);
public sealed record SyncAssociation(Guid VehicleId, Guid ProvenanceId, DateTimeOffset CreatedAt);
public sealed record SyncRelationshipAnnotation(Guid RelationshipId, int Purpose, string? Note);
public sealed record SyncLibraryLogo(string Kind, string Name, Guid AssetId, string Sha256, long Size, string? Extension);
