using System;

namespace DORSANOR.Domain;

// Represents a modification to the software or hardware (e.g., ECMconfig files, hardware upgrades).
public sealed record FirmwareVariant(Guid VariantId, Guid FirmwareId, Guid BinaryId, FirmwareState State, string Label, bool PracticallyVerified = false)
{
    // Validation marker for canonical file/metadata rows. Rows without it stay staged until companion
    // metadata/source-file references are exact enough for sync to carry them safely.
    public bool SyncEnabled { get; init; } = true;
    /// <summary>
    /// Record equality compares this array by reference, so two variants whose recipient lists hold
    /// the same IDs still compare unequal unless they share one array instance. A `with` copy keeps
    /// the same array, so changing its elements affects both records. Null and an empty array
    /// remain distinct values.
    /// </summary>
    public string[]? SyncRecipientDeviceIds { get; init; }
    /// <summary>
    /// This is init-only and optional, and it is not part of the positional constructor. Set it in
    /// an object initializer or a `with` expression, or it stays null.
    /// </summary>
    public string? SyncOwnerDeviceId { get; init; }
}

// A record defining the real-life usefulness/bundle of a solution (e.g., a writeup detailing the entire car mod).
// To create a writeup: Solution <- (set) SolutionVariant.
public sealed record SolutionVariant(
    Guid SolutionId,
    Guid VariantId,
    string ModificationName);

// Tracks the structural lineage of a specific modification (e.g., Modification B was built on-top of Modification A).
public sealed record FirmwareRelationship(Guid RelationshipId, Guid FromVariantId, Guid ToVariantId, RelationshipKind Kind);

// Assigns a master mapping a smaller file (e.g. an DORSANOR header or a specific map strip) to a global source artifact.
public sealed record FirmwareBundleFile(Guid ComponentId, Guid OwnerVariantId, Guid BinaryId, Guid ProvenanceId, string Role, int SortOrder);

// Identification details of a source binary (ECU family, hardware/software numbers, calibration, project, engine).
public sealed record SourceArtifactMetadata(
    string EcuFamily = "",
    string Hw = "",
    string Sw = "",
    string FullSoftware = "",
    string SoftwareVersion = "",
    string CalibrationId = "",
    string Project = "",
    string Engine = "");
