/*
 * Drives simulated devices through registration, login, entitlement checks and record exchange
 * against a DORSANOR server hosted in-process under a temporary folder. DeviceAsync wires one
 * DorsanorServerSyncControl per AppPaths root, and every device sends through one shared
 * HttpClient. RegisterAsync has to run before any login, because it completes the code challenge
 * that the server keeps for the email. SyncAsync is the helper for any sync that a test expects to
 * finish with no error recorded in the state. xUnit builds a new instance for each test, so the
 * server, client and folder are created in InitializeAsync and removed in DisposeAsync for every
 * test.
 */
using System.Security.Cryptography;
using DORSANOR.Application;
using DORSANOR.Infrastructure;
using DORSANOR.Stubs.DorsanorServer;
using DORSANOR.Sync;
using Xunit;

namespace DORSANOR.Tests;

/// <summary>
/// The DORSANOR server client (DorsanorServerSyncControl) against the stand-in server started
/// in-process, behind the licence gate: each device is an AppPaths root composed as
/// ServiceRegistration composes it, with an HttpClient that trusts the stand-in's certificate.
/// </summary>
public sealed class DorsanorServerTests : IAsyncLifetime
{
    /// <summary>
    /// Both devices log into the same account, so the email and password are shared constants; the
    /// email is also the key used to read the registration code back from the server.
    /// </summary>
    private const string Email = "owner@example.test", Password = "correct horse";
    /// <summary>
    /// A fresh temporary folder for each test instance; the server and every device root live
    /// beneath it, so deleting it in DisposeAsync removes all of their files.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("dorsanor-server-").FullName;
    private DorsanorServerHost server = null!;
    private HttpClient http = null!;

    public async Task InitializeAsync()
    {
        // The server keeps its data in its own subfolder of root, apart from the device folders
        // that DeviceAsync creates.
        server = await DorsanorServerHost.StartAsync(Path.Combine(root, "server"));
        // Every device built by DeviceAsync sends through this one client, so it must exist before
        // the first DeviceAsync call.
        http = TestSupport.TrustingHttpClient(server);
    }

    public async Task DisposeAsync()
    {
        // Teardown runs in reverse order of creation: the client first, then the server, and the
        // folder only once the server has stopped.
        http.Dispose();
        await server.DisposeAsync();
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Holds the parts a test reaches directly: the repository and vault to write and read records,
    /// the session store to inspect the persisted login, and the control for server calls.
    /// </summary>
    private sealed record Device(AppPaths Paths, SqliteMetadataRepository Repository, EncryptedVaultStore Vault, DorsanorAccountSessionStore Sessions, DorsanorServerSyncControl Control);

    /// <summary>
    /// Initialize must run before any store is built on these paths, and the repository's
    /// InitializeAsync is awaited before the control receives the repository.
    /// </summary>
    private async Task<Device> DeviceAsync(string name)
    {
        var paths = new AppPaths(Path.Combine(root, name));
        paths.Initialize();
        var log = new JsonAuditLog(paths);
        var repository = new SqliteMetadataRepository(paths, log);
        await repository.InitializeAsync();
        var states = new JsonSyncStateStore(paths);
        var sessions = new DorsanorAccountSessionStore(paths);
        var vault = new EncryptedVaultStore(paths, new WindowsProtectedKeyProvider(paths, log), log);
        // The HttpClient and the server address are shared by all devices, while the session,
        // device-key, sync-key, state and recovery-request stores are each rooted in this device's
        // own paths.
        var control = new DorsanorServerSyncControl(http, new DorsanorServerConfiguration(server.BaseUri, ""), paths, sessions,
            new DorsanorDeviceKeyStore(paths), states, new WindowsSyncKeyStore(paths), new SqliteSyncDatasetStore(paths, vault, states),
            new SyncRestoreCoordinator(), new LibraryLogoSyncStore(paths), new SyncAppliedNotifier(), log, new DorsanorRecoveryRequestStore(paths), repository);
        return new Device(paths, repository, vault, sessions, control);
    }

    private async Task RegisterAsync(Device device)
    {
        // Registration is a two-step challenge: the start call returns a challenge id, and
        // verification needs the code the server generated for this email.
        var challenge = await device.Control.StartRegistrationAsync(Email, Password, "en-US");
        // A wrong code is tried first; the same challenge id then succeeds, which shows that a
        // rejected attempt leaves the challenge usable.
        var wrong = await Assert.ThrowsAsync<DorsanorServerException>(() => device.Control.VerifyRegistrationAsync(challenge.ChallengeId, "x"));
        Assert.Equal("DORSANOR_REGISTRATION_CODE_INVALID", wrong.Code);
        var account = await device.Control.VerifyRegistrationAsync(challenge.ChallengeId, server.ReadRegistrationCode(Email));
        Assert.Equal("ACTIVE", account.Status);
    }

    private static async Task<SyncState> SyncAsync(Device device)
    {
        // Success is judged from the state after the call, so a failure that is recorded in
        // LastError rather than thrown still fails the test.
        await device.Control.SyncNowAsync();
        var state = await device.Control.StateAsync();
        Assert.Null(state.LastError);
        return state;
    }

    [Fact]
    public async Task RegistrationAndLoginGiveAnAccountAndASessionButNoLease()
    {
        var device = await DeviceAsync("a");
        await RegisterAsync(device);
        // Registering the same address in upper case is refused, which shows the server compares
        // emails without regard to case.
        var taken = await Assert.ThrowsAsync<DorsanorServerException>(() => device.Control.StartRegistrationAsync(Email.ToUpperInvariant(), Password, "en-US"));
        Assert.Equal("DORSANOR_EMAIL_TAKEN", taken.Code);
        var refused = await Assert.ThrowsAsync<DorsanorServerException>(() => device.Control.LoginAsync(Email, "wrong", "Workshop"));
        Assert.Equal("DORSANOR_INVALID_CREDENTIALS", refused.Code);

        var account = await device.Control.LoginAsync(Email, Password, "Workshop");
        // The first device to log into an account is its primary; the second test shows that a
        // later device is not.
        Assert.True(account.IsPrimary);
        var session = await device.Sessions.LoadAsync();
        Assert.Equal(account.AccountId, session!.AccountId);
        Assert.True(session.DeviceKeyBound);
        // The account is unpaid: no paid feature, and the entitlements are kept in the session.
        var entitlements = await device.Control.GetEntitlementsAsync();
        Assert.False(entitlements!.Sync || entitlements.Export || entitlements.Backup);
        Assert.Equal(entitlements, (await device.Sessions.LoadAsync())!.Entitlements);
        // As the licence server it never issues the local-access lease.
        var lease = await Assert.ThrowsAsync<DorsanorServerException>(() => device.Control.GetLocalAccessLeaseAsync());
        Assert.Equal("DORSANOR_LOCAL_ACCESS_DENIED", lease.Code);

        // Logging out removes the stored session, and the cached entitlements go with it, so
        // GetEntitlementsAsync then gives null.
        await device.Control.LogoutAsync();
        Assert.Null(await device.Sessions.LoadAsync());
        Assert.Null(await device.Control.GetEntitlementsAsync());
    }

    [Fact]
    public async Task TwoDevicesOfOneAccountExchangeChangeRecords()
    {
        var a = await DeviceAsync("a");
        var b = await DeviceAsync("b");
        await RegisterAsync(a);
        await a.Control.LoginAsync(Email, Password, "Workshop");
        Assert.False((await b.Control.LoginAsync(Email, Password, "Laptop")).IsPrimary);
        // Sync stays off for the account until RequestSyncAsync is called, so this first connect
        // fails and no sync key is stored.
        var notEnabled = await Assert.ThrowsAsync<DorsanorServerException>(() => a.Control.ConnectAsync("shared passphrase"));
        Assert.Equal("DORSANOR_SYNC_NOT_ENABLED", notEnabled.Code);
        Assert.False(await a.Control.IsSyncKeyConfiguredAsync());
        // Enabling sync for the account is what lets the ConnectAsync calls below succeed.
        await a.Control.RequestSyncAsync(2);

        var customer = await a.Repository.SaveCustomerAsync(new CustomerEdit(null, "Alice"));
        // A random payload of 100 000 bytes checks that the firmware binary reaches b byte for
        // byte, not only its metadata.
        var payload = RandomNumberGenerator.GetBytes(100_000);
        await TestSupport.StoreFirmwareAsync(a.Vault, a.Repository, payload);
        // Addressed to another device only, so it does not reach b.
        await TestSupport.StoreFirmwareAsync(a.Vault, a.Repository, RandomNumberGenerator.GetBytes(1000), ["another-device"]);
        await a.Control.ConnectAsync("shared passphrase");
        Assert.Equal(2, (await a.Control.StateAsync()).ActiveDevices);
        // Another passphrase cannot read the records, and the key it gave is not kept.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => b.Control.ConnectAsync("other passphrase"));
        Assert.False(await b.Control.IsSyncKeyConfiguredAsync());
        await b.Control.ConnectAsync("shared passphrase");
        // Single shows that b received exactly one customer, and the single ListAsync entry below
        // shows that the firmware addressed to another device was left out.
        Assert.Equal("Alice", Assert.Single(await b.Repository.CustomersAsync()).DisplayName);
        var received = new MemoryStream();
        await b.Vault.CopyVerifiedAsync(Assert.Single(await b.Repository.ListAsync()).Binary, received);
        Assert.Equal(payload, received.ToArray());

        // The way back, and nothing left to send once both have the same records.
        await b.Repository.SaveCustomerAsync(new CustomerEdit(customer, "Alice Smith"));
        await SyncAsync(b);
        await SyncAsync(a);
        Assert.Equal("Alice Smith", Assert.Single(await a.Repository.CustomersAsync()).DisplayName);
        // A third sync on b leaves Pending false, because both sides already hold the same
        // records.
        Assert.False((await SyncAsync(b)).Pending);

        // Both change the record: the second to sync finds the conflict and sends nothing.
        await a.Repository.SaveCustomerAsync(new CustomerEdit(customer, "A"));
        await b.Repository.SaveCustomerAsync(new CustomerEdit(customer, "B"));
        await SyncAsync(a);
        // The sync is checked by hand here because the expected outcome is a conflict, not the
        // clean state that SyncAsync requires.
        await b.Control.SyncNowAsync();
        var state = await b.Control.StateAsync();
        Assert.True(state.Conflict && state.Pending);
        Assert.Equal("Customer", Assert.Single(state.Conflicts!).EntityType);
        // When a syncs again it keeps its own value, so b's conflicting edit never reached the
        // server.
        await SyncAsync(a);
        Assert.Equal("A", Assert.Single(await a.Repository.CustomersAsync()).DisplayName);
    }
}
