/*
 * Declares a backup contract for writing a password-protected backup, previewing a source and
 * importing it with per-entry conflict choices, plus a progress record. Default methods route the
 * selection-based overloads to the basic ones and ignore the selection. As a result, implementers
 * need only the three core calls.
 */
using DORSANOR.Application;

namespace DORSANOR.Sync;

public sealed record BackupProgress(int Completed, int Total, string Phase)
{
    /// <summary>
    /// The value is floored before clamping, so 2 of 3 gives 66, and a Total of zero or less gives
    /// 0.
    /// </summary>
    public int Percent => Total > 0 ? Math.Clamp((int)Math.Floor(Completed * 100d / Total), 0, 100) : 0;
}

public interface IBackupService
{
    Task CreateAsync(string destination, string password, CancellationToken ct = default);
    Task<BackupPreview> PreviewAsync(string source, string password, CancellationToken ct = default);
    Task<BackupImportResult> ImportAsync(
        string source,
        string password,
        IReadOnlyDictionary<string, BackupConflictChoice> resolutions,
        CancellationToken ct = default);

    void SetProgressReporter(Action<BackupProgress>? reporter) { }

    Task<DataExportPreview> PreviewCreateAsync(DataExportSelection selection, CancellationToken ct = default)
        => Task.FromResult(new DataExportPreview(0, 0, 0, 0, 0));

    Task CreateAsync(string destination, string password, DataExportSelection selection, CancellationToken ct = default)
        => CreateAsync(destination, password, ct);

    Task<BackupImportResult> ImportAsync(
        string source,
        string password,
        BackupImportSelections selections,
        CancellationToken ct = default)
        => ImportAsync(source, password, selections.ConflictResolutions, ct);
}
