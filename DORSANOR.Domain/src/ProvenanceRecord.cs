/*
 * Records one binary's origin, note, and observation and import times, without validation.
 */
namespace DORSANOR.Domain;

public sealed record ProvenanceRecord(
    Guid ProvenanceId,
    Guid BinaryId,
    string OriginalFilename,
    string Source,
    DateTimeOffset ObservedAt,
    DateTimeOffset ImportedAt,
    string Note);
