/*
 * Derives a key from a passphrase, stores it, connects the provider and runs a first sync through
 * the coordinator. Disconnecting clears the key and the remote-related fields of the saved state.
 */
using System.Security.Cryptography;
using System.Text;
namespace DORSANOR.Sync;
public sealed class SyncControl:ISyncControl{
/// <summary>
/// The salt is fixed rather than random: it is the first 16 bytes of a SHA-256 of a constant, so
/// one passphrase yields the same key on every install.
/// </summary>
private static readonly byte[]ProductSalt=SHA256.HashData(Encoding.UTF8.GetBytes("SelviRia Firmware Vault portable sync key v1"))[..16];
private readonly ISyncProvider provider;
private readonly SyncCoordinator coordinator;
private readonly ISyncStateStore states;
private readonly ISyncKeyStore keys;
private readonly GoogleOAuthConfiguration? configuration;
public SyncControl(ISyncProvider provider,SyncCoordinator coordinator,ISyncStateStore states,ISyncKeyStore keys,GoogleOAuthConfiguration? configuration=null){this.provider=provider;this.coordinator=coordinator;this.states=states;this.keys=keys;this.configuration=configuration;}
public bool IsConfigured=>configuration is null||!string.IsNullOrWhiteSpace(configuration.ClientId);
public Task<SyncState> StateAsync(CancellationToken ct=default)=>states.LoadAsync(ct);
public Task AuthorizeAsync(CancellationToken ct=default)=>provider.ConnectAsync(ct);
/// <summary>
/// The key buffer is zeroed even if saving throws. If connecting or the first sync fails, the
/// stored key is cleared and the error rethrown; the uncancellable token keeps cancellation from
/// skipping that cleanup.
/// </summary>
public async Task ConnectAsync(string passphrase,CancellationToken ct=default){byte[] key=PortableSyncKey.Derive(passphrase,ProductSalt,600000);try{await keys.SaveAsync(key,ct);}finally{CryptographicOperations.ZeroMemory(key);}try{await provider.ConnectAsync(ct);await coordinator.MarkPendingAsync("SyncConnected",ct);await coordinator.SyncNowAsync(ct);}catch{await keys.ClearAsync(CancellationToken.None);throw;}}
public Task SyncNowAsync(CancellationToken ct=default)=>coordinator.SyncNowAsync(ct);
/// <summary>
/// The with-expression keeps the other saved fields and resets only the remote revision, flags,
/// error and size.
/// </summary>
public async Task DisconnectAsync(CancellationToken ct=default){await provider.DisconnectAsync(ct);await keys.ClearAsync(ct);var current=await states.LoadAsync(ct);await states.SaveAsync(current with{RemoteRevision=null,Pending=false,Conflict=false,LastError=null,Offline=false,RemoteSize=0},ct);}
}
