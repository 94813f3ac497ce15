/*
 * Immutable record pairing a Sha256 string with a LogicalVariantId string.
 */
namespace DORSANOR.Sync;

public sealed record SyncFirmwareDatabaseHiddenVariant(string Sha256, string LogicalVariantId);
