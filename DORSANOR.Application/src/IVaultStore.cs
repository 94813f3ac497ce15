/*
 * Declares vault payload operations: storing or restoring a stream checked against an expected
 * FileAnalysis, and checking, deleting or copying a BinaryObject's payload. Compressed and
 * migration members have defaults.
 */
using DORSANOR.Domain;

namespace DORSANOR.Application;

public interface IVaultStore
{
    Task<string> StoreAsync(Stream input, FileAnalysis expected, CancellationToken ct = default);
    Task RestoreAsync(
        Stream input,
        BinaryObject binary,
        FileAnalysis expected,
        CancellationToken ct = default);
    Task<bool> PayloadExistsAsync(
        BinaryObject binary, CancellationToken ct = default);
    Task DeletePayloadAsync(BinaryObject binary, CancellationToken ct = default);
    Task CopyVerifiedAsync(
        BinaryObject binary, Stream destination, CancellationToken ct = default);
    /// <summary>
    /// The default throws when called, before any task exists, not as a faulted task.
    /// </summary>
    Task<string> StoreCompressedAsync(
        Stream compressed, FileAnalysis expected, CancellationToken ct = default) =>
        throw new NotSupportedException();
    Task RestoreCompressedAsync(
        Stream compressed,
        BinaryObject binary,
        FileAnalysis expected,
        CancellationToken ct = default) =>
        throw new NotSupportedException();
    /// <summary>
    /// The default returns false instead of throwing.
    /// </summary>
    Task<bool> CopyVerifiedCompressedAsync(
        BinaryObject binary, Stream destination, CancellationToken ct = default) =>
        Task.FromResult(false);
    Task MigrateExistingAsync(CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// The default ignores waitForIdle and forwards to the single-argument overload.
    /// </summary>
    Task MigrateExistingAsync(
        Func<CancellationToken, Task>? waitForIdle,
        CancellationToken ct) => MigrateExistingAsync(ct);
}
