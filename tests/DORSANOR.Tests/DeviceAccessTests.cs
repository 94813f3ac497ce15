/*
 * Tests the local access lease and the anonymous quotas against a settable clock and an in-memory
 * ISyncControl, under a temporary root that Dispose deletes. The lease store is configured with
 * the PEM of a P-256 key's public half, and LeaseAsync signs claims with that key, or with another
 * key to test rejection. Most tests resolve once while the server answers. They then set Failure
 * to show what the store still grants from its own saved state. The server's call counter shows
 * whether a resolve reached the server at all.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DORSANOR.Application;
using DORSANOR.Infrastructure;
using DORSANOR.Sync;
using Xunit;

namespace DORSANOR.Tests;

/// <summary>
/// The licence gate: the local access lease (LocalDeviceAccessStore) and the anonymous quotas of
/// DorsanorFeatureAccess, each under its own temporary AppPaths root.
/// </summary>
public sealed class DeviceAccessTests : IDisposable
{
    /// <summary>
    /// A GUID in "N" form makes each root unique, and xUnit builds a new instance for every test,
    /// so no test sees another's lease or usage files.
    /// </summary>
    private readonly AppPaths paths = new(Path.Combine(Path.GetTempPath(), "dorsanor-access-" + Guid.NewGuid().ToString("N")));
    /// <summary>
    /// Signs the leases that LeaseAsync builds; only its public half goes to the store's
    /// configuration.
    /// </summary>
    private readonly ECDsa signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Tests move Now forward or back to make the cached lease expire or to simulate a clock set
    /// back.
    /// </summary>
    private readonly Clock clock = new() { Now = new DateTimeOffset(2026, 1, 10, 12, 0, 0, TimeSpan.Zero) };
    /// <summary>
    /// Shared by the store calls and DorsanorFeatureAccess; tests set Lease or Failure and read
    /// Calls.
    /// </summary>
    private readonly Server server = new();
    private readonly JsonAuditLog log;
    private readonly DorsanorDeviceKeyStore keys;
    private readonly JsonSyncStateStore states;
    private readonly LocalDeviceAccessStore store;

    public DeviceAccessTests()
    {
        // Runs before any store is built, since every store below receives these paths.
        paths.Initialize();
        log = new JsonAuditLog(paths);
        keys = new DorsanorDeviceKeyStore(paths);
        states = new JsonSyncStateStore(paths);
        // The third configuration argument is the signer's public key; the "foreign signature"
        // case relies on a lease from another key not verifying against it.
        store = new LocalDeviceAccessStore(paths, new DorsanorServerConfiguration(null, "", signer.ExportSubjectPublicKeyInfoPem()),
            keys, states, new DorsanorAccountSessionStore(paths), log, clock);
    }

    /// <summary>
    /// Recursive delete removes everything the stores wrote under the root.
    /// </summary>
    public void Dispose() { signer.Dispose(); Directory.Delete(paths.Root, true); }

    /// <summary>
    /// Both wall time and timestamps come from Now. Timestamps are counted in ticks, so
    /// TimestampFrequency must be TicksPerSecond (10,000,000); one hour forward then advances
    /// GetTimestamp by 36,000,000,000.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now;
        public override DateTimeOffset GetUtcNow() => Now;
        public override long GetTimestamp() => Now.UtcTicks;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
    }

    /// <summary>
    /// The lease call answers with Lease, or throws Failure; with neither it is not supported.
    /// </summary>
    private sealed class Server : ISyncControl
    {
        public DorsanorLocalAccessLease? Lease;
        public Exception? Failure;
        public int Calls;
        // No server for accounts and quotas: the anonymous counters are the local ones.
        public bool IsConfigured => false;
        public Task<DorsanorLocalAccessLease> GetLocalAccessLeaseAsync(CancellationToken ct = default)
        {
            // Counted before the outcome is chosen, so failing calls are counted too.
            Calls++;
            // Failure is checked before Lease, so setting Failure after a lease was handed out
            // makes every later call fail without clearing Lease.
            return Failure is not null ? Task.FromException<DorsanorLocalAccessLease>(Failure)
                : Lease is not null ? Task.FromResult(Lease) : Task.FromException<DorsanorLocalAccessLease>(new NotSupportedException());
        }
        /// <summary>
        /// The tests here only use the lease call; the rest throw if reached.
        /// </summary>
        public Task<SyncState> StateAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task ConnectAsync(string passphrase, CancellationToken ct = default) => throw new NotSupportedException();
        public Task SyncNowAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task DisconnectAsync(CancellationToken ct = default) => throw new NotSupportedException();
    }

    private static DorsanorEntitlements Entitlements() => new(false, false, true, false, true, false, true, 1000, null, null, 0, 0, DateTimeOffset.UnixEpoch);

    /// <summary>
    /// A lease as the server signs it, bound to this device unless installation is given.
    /// </summary>
    private async Task<DorsanorLocalAccessLease> LeaseAsync(TimeSpan lifetime, string? installation = null, ECDsa? key = null)
    {
        // Binds the lease to this device's key thumbprint and to the DeviceId in the sync state,
        // unless a different installation is passed. Validity runs from the clock's current time
        // to that time plus lifetime.
        var claims = new LocalAccessClaims("DORSANOR-LOCAL-ACCESS-V1", (await keys.GetOrCreateAsync()).Thumbprint,
            installation ?? (await states.LoadAsync()).DeviceId, AnonymousDeviceIdentity.GetSubjectId(), "",
            clock.Now, clock.Now + lifetime, true, "", Entitlements());
        // Web defaults give camelCase JSON, which is then base64-encoded as the payload text.
        var payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(claims, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        // The signed bytes are the format tag, a newline and the base64 payload text, not the raw
        // JSON. The signature is DER-encoded rather than fixed-width.
        var signature = (key ?? signer).SignData(Encoding.UTF8.GetBytes("DORSANOR-LOCAL-ACCESS-V1\n" + payload), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return new DorsanorLocalAccessLease(payload, Convert.ToBase64String(signature));
    }

    [Fact]
    public async Task SignedLeaseIsGrantedAndThenServesWithoutTheServer()
    {
        // A four-day lease, far longer than the test runs on the unchanged clock.
        server.Lease = await LeaseAsync(TimeSpan.FromDays(4));

        // This first resolve has to reach the server, since nothing is cached yet.
        Assert.True((await store.ResolveAsync(server, false))!.Allowed);
        // From now on every server call fails as a network error would.
        server.Failure = new HttpRequestException();
        Assert.True((await store.ResolveAsync(server, false))!.Allowed);
        // One call in total shows that the second resolve never reached the server and was served
        // from the lease saved by the first.
        Assert.Equal(1, server.Calls);
    }

    [Theory]
    [InlineData("unsupported")]
    [InlineData("refused")]
    [InlineData("foreign signature")]
    [InlineData("other installation")]
    public async Task WithoutAValidLeaseAccessIsRefused(string fault)
    {
        // Created in every case but only used for the foreign signature.
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // "unsupported" has no case: with neither Lease nor Failure set, the lease call throws
        // NotSupportedException.
        switch (fault)
        {
            case "refused": server.Failure = new DorsanorServerException("DORSANOR_LOCAL_ACCESS_DENIED"); break;
            case "foreign signature": server.Lease = await LeaseAsync(TimeSpan.FromDays(1), key: foreign); break;
            case "other installation": server.Lease = await LeaseAsync(TimeSpan.FromDays(1), installation: "elsewhere"); break;
        }

        // Null means no access lease was granted.
        Assert.Null(await store.ResolveAsync(server, false));
        // The store is passed in, so the LocalUse check depends on the lease result just seen as
        // null.
        var access = new DorsanorFeatureAccess(paths, new DorsanorAccountSessionStore(paths), server, log, null, store);
        var decision = await access.CheckAsync(DorsanorFeature.LocalUse);
        Assert.False(decision.Allowed);
        Assert.Equal(ErrorCode.ConnectionRequired, decision.Error);
    }

    [Theory]
    [InlineData(2)]
    [InlineData(-2)]
    public async Task ExpiredLeaseOrAClockSetBackEndsTheCachedLease(int hours)
    {
        // One-hour lease issued at the fixed start time, then cached by the next resolve.
        server.Lease = await LeaseAsync(TimeSpan.FromHours(1));
        Assert.NotNull(await store.ResolveAsync(server, false));
        server.Failure = new HttpRequestException();

        // With 2 the clock reads one hour past expiry; with -2 it reads two hours before the lease
        // was issued. Both cases must end the cached lease.
        clock.Now += TimeSpan.FromHours(hours);
        Assert.Null(await store.ResolveAsync(server, false));
        // Once ended, the lease stays ended when the clock is put right again.
        clock.Now -= TimeSpan.FromHours(hours);
        Assert.Null(await store.ResolveAsync(server, true));
    }

    [Fact]
    public async Task DenialEndsTheCachedLeaseUntilANewLeaseOutlivesIt()
    {
        server.Lease = await LeaseAsync(TimeSpan.FromDays(4));
        await store.ResolveAsync(server, false);
        // Records a revocation for this device's thumbprint directly in the local files, without
        // the server.
        await LocalDeviceAccessStore.MarkDeniedAsync(paths, (await keys.GetOrCreateAsync()).Thumbprint, "", "DORSANOR_DEVICE_REVOKED", default);
        server.Failure = new HttpRequestException();
        // The lease cached before the denial is no longer served while the server is unreachable.
        Assert.Null(await store.ResolveAsync(server, false));

        server.Failure = null;
        // With the server answering again, resolving grants access once more.
        Assert.NotNull(await store.ResolveAsync(server, true));
        server.Failure = new HttpRequestException();
        // After that grant, access is again served from the cache with the server failing.
        Assert.NotNull(await store.ResolveAsync(server, false));
    }

    [Fact]
    public async Task RevokedDeviceLosesItsCachedLease()
    {
        server.Lease = await LeaseAsync(TimeSpan.FromDays(4));
        await store.ResolveAsync(server, false);
        // Here the server itself answers with the revocation code instead of a network error.
        server.Failure = new DorsanorServerException("DORSANOR_DEVICE_REVOKED");

        Assert.Null(await store.ResolveAsync(server, true));
        server.Failure = new HttpRequestException();
        // Even after the server only fails with a network error, the lease cached before the
        // revocation stays unused.
        Assert.Null(await store.ResolveAsync(server, true));
    }

    [Fact]
    public async Task AnonymousConfigurationRunsAreCountedLocallyAndTheCounterCannotBeReset()
    {
        // No lease store is passed; only the anonymous configuration counters are tested.
        var access = new DorsanorFeatureAccess(paths, new DorsanorAccountSessionStore(paths), server, log);

        // Two runs pass and the third is refused, so the daily allowance here is two.
        Assert.True((await access.ConsumeConfigurationAsync()).Allowed);
        Assert.True((await access.ConsumeConfigurationAsync()).Allowed);
        var third = await access.ConsumeConfigurationAsync();
        Assert.False(third.Allowed);
        Assert.Equal(ErrorCode.ConfigurationDailyQuotaExhausted, third.Error);

        // Flipping the lowest bit of the usage file's last byte must not hand out fresh runs: the
        // next consumption throws instead of starting a new count.
        var bytes = await File.ReadAllBytesAsync(paths.DorsanorAnonymousUsage);
        bytes[^1] ^= 1;
        await File.WriteAllBytesAsync(paths.DorsanorAnonymousUsage, bytes);
        var failure = await Assert.ThrowsAsync<OperationFailure>(() => access.ConsumeConfigurationAsync());
        Assert.Equal(ErrorCode.ConfigurationQuotaExhausted, failure.Code);
    }

    [Fact]
    public async Task FirmwarePastTheLimitIsRefusedButStoredFirmwarePasses()
    {
        var access = new DorsanorFeatureAccess(paths, new DorsanorAccountSessionStore(paths), server, log);
        // 1000 distinct hashes, each the index as 64 uppercase hex digits; 255 becomes 62 zeros
        // followed by "FF".
        var stored = Enumerable.Range(0, 1000).Select(x => x.ToString("X64")).ToArray();

        // A lowercase copy of a held hash passes, so hashes match regardless of case and an
        // already held one adds nothing.
        await access.EnsureFirmwareCapacityAsync(stored, [stored[0].ToLowerInvariant()]);
        // All F's lies outside the 1000 held values, so it would be a new one and is refused.
        var failure = await Assert.ThrowsAsync<OperationFailure>(() => access.EnsureFirmwareCapacityAsync(stored, [new string('F', 64)]));
        Assert.Equal(ErrorCode.FirmwareLimitReached, failure.Code);
    }
}
