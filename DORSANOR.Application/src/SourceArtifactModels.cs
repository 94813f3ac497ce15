/*
 * Immutable records carry source artifacts with their binary, provenance, solutions, evidence and
 * firmware relations, plus save and generation requests.
 */
using System;
using System.Collections.Generic;
using DORSANOR.Domain;

namespace DORSANOR.Application;

public sealed record SourceArtifactDetail(
    SourceArtifact Artifact,
    BinaryObject Binary,
    ProvenanceRecord Provenance,
    IReadOnlyList<SourceArtifactSolution> Solutions,
    IReadOnlyList<SourceArtifactEvidence> Evidence,
    IReadOnlyList<SourceFirmwareRelation> Relations);

public sealed record SourceArtifactSaveRequest(
    string ExternalPath,
    FileAnalysis Expected,
    SourceArtifactMetadata Metadata,
    string Source,
    DateTimeOffset ObservedAt,
    string? Note = null)
{
    /// <summary>
    /// The sync settings are init-only properties outside the positional parameters, so callers set
    /// them with an object initializer; if unset, sync is off and both ids are null.
    /// </summary>
    public bool SyncEnabled { get; init; }
    public string[]? SyncRecipientDeviceIds { get; init; }
    public string? SyncOwnerDeviceId { get; init; }
}

public sealed record SourceFirmwareCandidate(
    SourceArtifactDetail Source,
    SourceArtifactSolution Solution,
    SourceFirmwareRelation Relation,
    SourceGenerationReadiness Readiness,
    string Uncertainty);

public sealed record SourceGenerationRequest(
    Guid SourceArtifactId,
    Guid SourceSolutionId,
    Guid? TargetVariantId,
    bool AcknowledgeExperimental)
{
    /// <summary>
    /// Only an object initializer can set this, because the positional constructor leaves it empty.
    /// </summary>
    public string TargetSha256 { get; init; } = "";
}
