/*
 * Creates, previews and imports password-protected backup packages built from the sync dataset
 * store, checking feature access first on the create, preview and import paths. Creation exports
 * and filters the dataset, writes a package to a temporary file beside the destination, reads it
 * back with the same password, and only then moves it into place. Preview and import hold an
 * optional restore-coordination lease while they read, then plan a merge of the incoming dataset
 * against a fresh local export. Import stages binary payloads as they stream in, keyed by SHA-256,
 * and discards every staged payload that fails or ends up unused.
 */
using DORSANOR.Application;
using DORSANOR.Sync;

namespace DORSANOR.Infrastructure;

public sealed class ManualBackupService : IBackupService
{
    private readonly ISyncDatasetStore datasets; private readonly AppPaths paths; private readonly IAuditLog log;
    private readonly ISyncRestoreCoordinator? restoreCoordinator;
    /// <summary>
    /// The progress reporter is one instance-wide callback that every later preview and import on
    /// this service reports to; null turns reporting off.
    /// </summary>
    private readonly IPersistentChangeNotifier? changes; private readonly IDorsanorFeatureAccess? featureAccess; private Action<BackupProgress>? progress;
    public ManualBackupService(ISyncDatasetStore datasets,AppPaths paths,IAuditLog log,ISyncRestoreCoordinator? restoreCoordinator=null,IPersistentChangeNotifier? changes=null,IDorsanorFeatureAccess? featureAccess=null)
    {this.datasets=datasets;this.paths=paths;this.log=log;this.restoreCoordinator=restoreCoordinator;this.changes=changes;this.featureAccess=featureAccess;}
    public void SetProgressReporter(Action<BackupProgress>? reporter)=>progress=reporter;
    /// <summary>
    /// Uses the full-backup selection, so the whole exported dataset is written.
    /// </summary>
    public Task CreateAsync(string destination,string password,CancellationToken ct=default)=>CreateAsync(destination,password,DataExportSelection.FullBackup,ct);
    /// <summary>
    /// Only builds a preview of what the selection keeps; nothing is written to disk.
    /// </summary>
    public async Task<DataExportPreview> PreviewCreateAsync(DataExportSelection selection,CancellationToken ct=default)=>
        DataExportSelectionFilter.Preview(await datasets.ExportBackupAsync(ct),selection);
    public async Task CreateAsync(string destination,string password,DataExportSelection selection,CancellationToken ct=default)
    {
        await RequireAccessAsync(ct);
        // An existing destination is refused, and the later move passes overwrite false, so a file
        // that appears in between is not replaced either.
        paths.ValidateExternal(destination);var final=Path.GetFullPath(destination);if(File.Exists(final))throw new OperationFailure(ErrorCode.LocationUnavailable);
        var d=Path.GetDirectoryName(final)??throw new OperationFailure(ErrorCode.InvalidInput);
        // The temporary file sits in the destination's own directory, so the final File.Move is a
        // rename on the same volume.
        var temporary=Path.Combine(d,".dorsanor-backup-"+Guid.NewGuid().ToString("N")+".tmp");
        try
        {
            var selected=DataExportSelectionFilter.Apply(await datasets.ExportBackupAsync(ct),selection);
            // CreateNew fails rather than reuse an existing name, and ReadWrite is needed because
            // the same stream is read back for verification.
            await using(var file=new FileStream(temporary,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None,65536,FileOptions.SequentialScan|FileOptions.Asynchronous))
            {
                await BackupPackage.WriteAsync(file,password,selected,
                    (binary,output,token)=>datasets.CopyBackupBinaryAsync(binary,output,token),ct,
                    (binary,output,token)=>datasets.CopyBackupCompressedBinaryAsync(binary,output,token));
                // Flush(true) pushes the bytes to disk before the read-back and the rename.
                await file.FlushAsync(ct);file.Flush(true);
                file.Position=0;
                // The read-back stages nothing and reports every binary as already present, so it
                // only proves the package parses and authenticates; a throw here logs failure and
                // deletes the temporary file.
                await BackupPackage.ReadAsync(file,password,(_,_,_)=>Task.CompletedTask,ct,
                    (_,_)=>Task.FromResult(true));
            }
            // Cancellation is checked one last time before the move, which cannot be undone; after
            // a successful move, TryDelete finds no file and does nothing.
            ct.ThrowIfCancellationRequested();File.Move(temporary,final,false);log.Write("BackupCreate","Succeeded");
        }catch{log.Write("BackupCreate","Failed");throw;}
        finally{TryDelete(temporary);}
    }
    public async Task<BackupPreview> PreviewAsync(string source,string password,CancellationToken ct=default)
    {
        await RequireAccessAsync(ct);
        IAsyncDisposable? coordinationLease=null;
        try
        {
            progress?.Invoke(new BackupProgress(0,1,"waiting-sync"));
            if(restoreCoordinator is not null)coordinationLease=await restoreCoordinator.EnterRestoreAsync(ct);
            progress?.Invoke(new BackupProgress(0,1,"reading"));
            // The total is clamped to at least 1, so a reporter that divides done by total never
            // divides by zero.
            var incoming=await ReadAuthenticatedAsync(source,password,ct,(done,total)=>progress?.Invoke(new BackupProgress(done,Math.Max(1,total),"reading")));
            var local=await datasets.ExportBackupAsync(ct);
            // Planning with null resolutions yields every conflict that still needs a choice, and
            // the preview lists those conflicts.
            var merge=BackupMerge.Plan(local,incoming,null);
            progress?.Invoke(new BackupProgress(1,1,"preview-complete"));
            return BackupMerge.Preview(local,incoming,merge.Conflicts);
        }
        finally{if(coordinationLease is not null)await coordinationLease.DisposeAsync();}
    }
    public async Task<BackupImportResult> ImportAsync(string source,string password,IReadOnlyDictionary<string,BackupConflictChoice> resolutions,CancellationToken ct=default)
    {
        var preview=await PreviewAsync(source,password,ct);
        // The package is read twice: once here for the preview and again by the main overload.
        // Every duplicate defaults to RestoreRetired, and ToDictionary throws if two duplicates
        // share an IncomingVariantId.
        var duplicateSelections=preview.DuplicateItems.ToDictionary(x=>x.IncomingVariantId,_=>new BackupDuplicateDecision(BackupDuplicateChoice.RestoreRetired));
        return await ImportAsync(source,password,new BackupImportSelections(resolutions,duplicateSelections),ct);
    }
    public async Task<BackupImportResult> ImportAsync(string source,string password,BackupImportSelections selections,CancellationToken ct=default)
    {
        await RequireAccessAsync(ct);
        IAsyncDisposable? coordinationLease=null;
        // TryAdd keeps the first staged path for each hash, compared case-insensitively, so
        // descriptors that repeat a hash share one staged file.
        var stagedBySha=new Dictionary<string,(SyncBinaryDescriptor Descriptor,string Path)>(StringComparer.OrdinalIgnoreCase);
        var applied=false;
        try
        {
            progress?.Invoke(new BackupProgress(0,1,"waiting-sync"));
            if(restoreCoordinator is not null)coordinationLease=await restoreCoordinator.EnterRestoreAsync(ct);
            progress?.Invoke(new BackupProgress(0,1,"restoring"));
            await using var input=Open(source);
            // A null path from staging records nothing, so that binary gets no entry in the staged
            // map later.
            var incoming=await BackupPackage.ReadAsync(input,password,async(remoteBinary,plaintext,token)=>
            {
                var path=await datasets.StageBackupBinaryAsync(remoteBinary,plaintext,token);
                if(path is not null)stagedBySha.TryAdd(remoteBinary.Sha256,(remoteBinary,path));
            },ct,(binary,token)=>datasets.HasBinaryPayloadAsync(binary,token),
                (done,total)=>progress?.Invoke(new BackupProgress(done,Math.Max(1,total),"restoring")),
                datasets.SupportsCompressedBackupStaging
                    ? async(remoteBinary,compressed,token)=>
                    {
                        var path=await datasets.StageCompressedBackupBinaryAsync(remoteBinary,compressed,token);
                        if(path is not null)stagedBySha.TryAdd(remoteBinary.Sha256,(remoteBinary,path));
                    }
                    : null);
            // Kept because incoming is replaced below, and AppliedCounts needs the package exactly
            // as read.
            var originalIncoming=incoming;
            var local=await datasets.ExportBackupAsync(ct);var initial=BackupMerge.Plan(local,incoming,null);
            var preview=BackupMerge.Preview(local,incoming,initial.Conflicts);
            // The metadata merges replace local as the base of the final plan, while the duplicate
            // choices rewrite the incoming side.
            var metadataMerged=BackupMerge.ApplyExactDuplicateMetadataMerges(local,incoming,selections.ExactDuplicates);
            incoming=BackupMerge.ApplyExactDuplicateChoices(local,incoming,selections.ExactDuplicates);
            var merge=BackupMerge.Plan(metadataMerged,incoming,selections.ConflictResolutions);
            // Clearing after the discard stops the catch block from discarding the same files a
            // second time if anything throws later.
            if(!merge.Succeeded)
            {
                await DiscardStagedAsync(stagedBySha);
                stagedBySha.Clear();
                return new BackupImportResult(preview with{Conflicts=merge.Conflicts},false);
            }
            var staged=new Dictionary<Guid,string>();
            // Maps each binary id in the merged dataset to a staged file with the same hash.
            foreach(var binary in merge.Dataset.Binaries)if(stagedBySha.TryGetValue(binary.Sha256,out var stagedBinary))staged.TryAdd(binary.BinaryId,stagedBinary.Path);
            // The capacity check compares active firmware before and after the merge, before
            // anything is applied.
            if(featureAccess is not null)await featureAccess.EnsureFirmwareCapacityAsync(FirmwareHashes(local),FirmwareHashes(merge.Dataset),ct);
            progress?.Invoke(new BackupProgress(0,1,"applying"));
            // Once ApplyBackupAsync returns, the files it was given belong to the store, and
            // stagedBySha is cleared next so the catch block can never delete them.
            await datasets.ApplyBackupAsync(merge.Dataset,staged,ct);applied=true;
            // Staged binaries that the merge dropped have no row to keep their payload.
            var dropped=stagedBySha.Where(x=>!staged.ContainsValue(x.Value.Path)).ToDictionary();stagedBySha.Clear();
            await DiscardStagedAsync(dropped);
            progress?.Invoke(new BackupProgress(1,1,"complete"));
            log.Write("BackupImport","Succeeded");
            // The counts are computed against the original incoming data and the initial
            // conflicts, not the rewritten ones.
            return new BackupImportResult(preview,true,BackupMerge.AppliedCounts(local,originalIncoming,merge.Dataset,initial.Conflicts,selections));
        }
        catch{await DiscardStagedAsync(stagedBySha);log.Write("BackupImport","Failed");throw;}
        finally
        {
            if(coordinationLease is not null)await coordinationLease.DisposeAsync();
            // Because applied stays true, the commit notification also fires when a later step
            // throws after the apply succeeded.
            if(applied)changes?.Committed("BackupRestore");
        }
    }
    /// <summary>
    /// Authenticates the package and returns its dataset without staging or compressed handling,
    /// since every payload is reported as present.
    /// </summary>
    private async Task<SyncDataset> ReadAuthenticatedAsync(string source,string password,CancellationToken ct,Action<int,int>? payloadProgress=null)
    {await using var input=Open(source);return await BackupPackage.ReadAsync(input,password,(_,_,_)=>Task.CompletedTask,ct,
        (_,_)=>Task.FromResult(true),payloadProgress,null);}
    private FileStream Open(string source)
    {paths.ValidateExternal(source);return new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read,65536,FileOptions.SequentialScan|FileOptions.Asynchronous);}
    private async Task RequireAccessAsync(CancellationToken ct)
    {
        // With no feature access service, every operation is allowed.
        if(featureAccess is null)return;
        var access=await featureAccess.CheckAsync(DorsanorFeature.ManualBackupRestore,ct);
        if(!access.Allowed)throw new OperationFailure(access.Error);
    }
    /// <summary>
    /// Collects hashes for binaries used by unarchived variants, unarchived source artifacts, and
    /// bundle files owned by those active variants. For example, two active variants sharing one
    /// binary yield a single hash.
    /// </summary>
    private static string[] FirmwareHashes(SyncDataset dataset)
    {
        var active=dataset.Variants.Where(x=>!x.ArchivedAt.HasValue).ToArray();
        var owners=active.Select(x=>x.VariantId).ToHashSet();
        var binaries=active.Select(x=>x.BinaryId).Concat(dataset.SourceArtifacts.Where(x=>!x.Archived).Select(x=>x.BinaryId))
            .Concat(dataset.BundleFiles.Where(x=>owners.Contains(x.OwnerVariantId)).Select(x=>x.BinaryId)).ToHashSet();
        return dataset.Binaries.Where(x=>binaries.Contains(x.BinaryId)).Select(x=>x.Sha256)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
    /// <summary>
    /// IO and permission errors are ignored, which can leave the temporary file on disk.
    /// </summary>
    private static void TryDelete(string path){try{if(File.Exists(path))File.Delete(path);}catch(IOException){}catch(UnauthorizedAccessException){}}
    /// <summary>
    /// CancellationToken.None lets cleanup run even after the operation was cancelled; IO and
    /// permission errors skip only that one file, and any other exception propagates.
    /// </summary>
    private async Task DiscardStagedAsync(IReadOnlyDictionary<string,(SyncBinaryDescriptor Descriptor,string Path)> staged)
    {
        foreach(var binary in staged.Values)
        {
            try{await datasets.DiscardBackupBinaryAsync(binary.Descriptor,binary.Path,CancellationToken.None);}
            catch(Exception error)when(error is IOException or UnauthorizedAccessException){}
        }
    }
}
