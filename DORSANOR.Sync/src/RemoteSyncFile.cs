/*
 * Immutable record of a remote file's id, revision, size, modification time and optional version
 * data.
 */
namespace DORSANOR.Sync;

public sealed record RemoteSyncFile(
    string FileId,
    string Revision,
    long Size,
    DateTimeOffset ModifiedAt,
    string? ConcurrencyToken = null,
    long ServerVersion = 0);
