/*
 * Pairs a firmware identifier with a UserMetadata set of descriptive fields.
 */
namespace DORSANOR.Domain;

public sealed record FirmwareRecord(
    Guid FirmwareId,
    UserMetadata UserMetadata);
