/*
 * Declares immutable data records for firmware file imports, bundle file details, library entries
 * and their customer and vehicle associations; they hold values only and contain no logic.
 */
using DORSANOR.Domain;

namespace DORSANOR.Application;

public sealed record FirmwareFileImport(
    string ExternalPath,
    FileAnalysis Expected,
    string Role);

public sealed record FirmwareBundleFileDetail(
    FirmwareBundleFile Component,
    BinaryObject Binary,
    ProvenanceRecord Provenance);

/// <summary>
/// Only the first five values are required; ParentOriginalId, Associations and DuplicateOfId
/// default to null when omitted, so readers must handle a null Associations list.
/// </summary>
public sealed record LibraryEntry(
    BinaryObject Binary,
    FirmwareRecord Firmware,
    FirmwareVariant Variant,
    string ModificationName,
    ProvenanceRecord Provenance,
    Guid? ParentOriginalId = null,
    IReadOnlyList<LibraryAssociation>? Associations = null,
    Guid? DuplicateOfId = null)
{
    /// <summary>
    /// Unlike Associations, this defaults to an empty list rather than null when not set by an
    /// initializer.
    /// </summary>
    public IReadOnlyList<string> ModificationNames { get; init; } = [];
    public string AutomaticVersionLabel { get; init; } = "";
    public bool IsExactFileDuplicate { get; init; }
    public FirmwareRelationshipDisplayKind? ContextRelationship { get; init; }
}

public sealed record LibraryAssociation(
    string Customer,
    string Vehicle,
    Guid? CustomerId = null,
    Guid? VehicleId = null);
