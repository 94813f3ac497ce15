/*
 * Keeps local data in step with a remote copy held by a provider, and records progress in a stored
 * sync state. Committed marks that state pending and schedules a debounced automatic sync;
 * ResumePendingAsync starts one at once if a saved state is still pending. Marking and syncing
 * both hold one semaphore, so their loads and saves of the state do not interleave. A sync first
 * merges a newer remote package, then uploads the local package and commits it as the new
 * baseline. Failures are saved as pending, with a conflict or offline flag.
 */
using System.Net.Http; using System.Net.Sockets;
using DORSANOR.Application;
namespace DORSANOR.Sync;
public sealed class SyncCoordinator:IPersistentChangeNotifier,IDisposable{
 private ISyncProvider provider; private ISyncStateStore store; private ISyncPackageTransport packages;
 private readonly SemaphoreSlim gate=new(1,1);
 private readonly TimeSpan retryDelay; private readonly TimeSpan debounceDelay; private CancellationTokenSource? debounce;
 public event EventHandler<SyncState>? StateChanged;
 public SyncCoordinator(ISyncProvider provider,ISyncStateStore stateStore,ISyncPackageTransport packages,TimeSpan? automaticRetryDelay=null,TimeSpan? automaticDebounce=null){this.provider=provider;store=stateStore;this.packages=packages;retryDelay=automaticRetryDelay??TimeSpan.FromSeconds(30);debounceDelay=automaticDebounce??TimeSpan.FromSeconds(2);}
 /// <summary>
 /// The mark is not awaited, so any exception from it is not observed here.
 /// </summary>
 public void Committed(string mutation){_=MarkPendingAsync(mutation);ScheduleAutomaticSync(debounceDelay);}
 public async Task ResumePendingAsync(CancellationToken ct=default){ if((await store.LoadAsync(ct)).Pending)ScheduleAutomaticSync(TimeSpan.Zero); }
 /// <summary>
 /// Takes the sync gate, so a running sync cannot save over the mark with the state it loaded before.
 /// </summary>
 public async Task MarkPendingAsync(string mutation,CancellationToken ct=default){await gate.WaitAsync(ct);try{var state=await store.LoadAsync(ct);await SaveAsync(state with{Pending=true,LocalChangesPending=true,LastError=null},ct);}finally{gate.Release();}}
 public async Task SyncNowAsync(CancellationToken ct=default){
  await gate.WaitAsync(ct);
  try{
   var state=await store.LoadAsync(ct);
   var remote=await provider.GetAsync(ct);
   // A merge happens only when the remote revision differs from the recorded one; a null remote
   // goes straight to the upload.
   if(remote is not null&&remote.Revision!=state.RemoteRevision){
    await using var download=TemporaryEncryptedPackage();
    await provider.DownloadAsync(remote,download,ct);
    // Rewinds so the merge reads the package from its start.
    download.Position=0;
    var merged=await packages.MergeRemotePackageAsync(download,ct);
    // After a failed merge the sync stops before uploading, so the local changes stay pending.
    if(!merged.Succeeded){await SaveAsync(state with{Pending=true,Conflict=true,Conflicts=merged.Conflicts,LastError=string.Join("; ",merged.Conflicts.Select(x=>x.Reason))},ct);return;}
    state=state with{RemoteRevision=remote.Revision,RemoteSize=remote.Size,Conflict=false,Conflicts=null,Offline=false};
   }
   await using var upload=TemporaryEncryptedPackage();
   await packages.WriteLocalPackageAsync(upload,ct);upload.Position=0;
   // The size is taken before the upload, so RemoteSize records the package that was sent.
   var uploadedSize=upload.Length;
   var uploaded=await provider.UploadAsync(upload,state.RemoteRevision,ct);
   // Rewinds so the same bytes become the baseline, and only after the upload has returned.
   upload.Position=0;
   await packages.CommitBaselineAsync(upload,ct);
   await SaveAsync(state with{RemoteRevision=uploaded.Revision,Pending=false,LocalChangesPending=false,Conflict=false,Conflicts=null,LastError=null,LastSuccessfulSync=DateTimeOffset.UtcNow,Offline=false,RemoteSize=uploadedSize},ct);
  }catch(OperationCanceledException) when(ct.IsCancellationRequested){throw;}
  catch(SyncRevisionConflictException error){
   // Reloads the stored state rather than using the partly updated local copy, and passes no token
   // so the failure is still recorded.
   var current=await store.LoadAsync(CancellationToken.None);
   await SaveAsync(current with{Pending=true,Conflict=true,LastError=error.Message,Offline=false},CancellationToken.None);
  }
  catch(Exception error){
   var current=await store.LoadAsync(CancellationToken.None);
   // For example, a TaskCanceledException raised while ct is not cancelled counts as offline.
   var offline=error is HttpRequestException or TimeoutException or TaskCanceledException;
   await SaveAsync(current with{Pending=true,LastError=error.Message,Offline=offline},CancellationToken.None);
  }
  finally{gate.Release();}
 }
 private void ScheduleAutomaticSync(TimeSpan initialDelay){
  var source=new CancellationTokenSource();
  // Only the newest loop survives: with a 2s debounce, two commits 1s apart give one sync 2s after
  // the second.
  var previous=Interlocked.Exchange(ref debounce,source);
  previous?.Cancel();previous?.Dispose();
  _=AutomaticSyncLoopAsync(initialDelay,source.Token);
 }
 private async Task AutomaticSyncLoopAsync(TimeSpan initialDelay,CancellationToken ct){
  try{
   await Task.Delay(initialDelay,ct);
   while(true){
    await SyncNowAsync(ct);
    var state=await store.LoadAsync(ct);
    // Retries only while the state is pending, free of conflict and offline; a non-network error
    // leaves Offline false and ends the loop.
    if(!state.Pending||state.Conflict||!state.Offline)return;
    await Task.Delay(retryDelay,ct);
   }
  }catch(OperationCanceledException)when(ct.IsCancellationRequested){}
 }
 private async Task SaveAsync(SyncState state,CancellationToken ct){await store.SaveAsync(state,ct);StateChanged?.Invoke(this,state);}
 /// <summary>
 /// DeleteOnClose removes the temporary file when the stream is disposed.
 /// </summary>
 private static FileStream TemporaryEncryptedPackage()=>new(Path.Combine(Path.GetTempPath(),"DORSANOR-"+Guid.NewGuid().ToString("N")+".lfvsync"),FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None,65536,FileOptions.Asynchronous|FileOptions.DeleteOnClose);
 public void Dispose(){var source=Interlocked.Exchange(ref debounce,null);source?.Cancel();source?.Dispose();}
}
