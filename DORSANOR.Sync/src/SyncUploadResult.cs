/*
 * Immutable record pairing a file id with a revision string.
 */
namespace DORSANOR.Sync;

public sealed record SyncUploadResult(
    string FileId,
    string Revision);
