// Stand-in for the DORSANOR server's record sync area (it replaces the real server's sync
// enablement, change records per device and recipient, and payloads by SHA-256). Change records
// and payloads arrive encrypted under the devices' sync key, which the server never sees; it
// stores them as JSON and files in its data folder, numbers the changes, refuses a change made
// against an older version of a record another device has changed since, and hands each device
// the changes addressed to it (and a delete where a record was taken from it). With no
// administrator to approve a sync request, it enables sync for the number of devices asked; a
// device whose sync the primary refused (Devices.cs) is refused here.
using System.Text.Json;

namespace DORSANOR.Stubs.DorsanorServer;

/// <summary>A change as a device pushes it (DORSANOR.Infrastructure.ServerQueuedChange).</summary>
public sealed record QueuedChange(string ChangeId, string EntityType, string EntityId, string Operation, long BaseVersion, string Ciphertext,
    string[]? RecipientDeviceIds, string[]? RevokedDeviceIds, bool RevokeUnlisted);
public sealed record PushBody(QueuedChange[] Changes);
/// <summary>A change as a device pulls it (DORSANOR.Infrastructure.ServerChange).</summary>
public sealed record PulledChange(string EntityType, string EntityId, string Operation, string Version, string Ciphertext, string DeviceId, string BaseVersion);
public sealed record StoredChange(long Version, string DeviceId, QueuedChange Change);
public sealed record SyncRequest(int RequestedDeviceCount);
public sealed record SyncAccess(bool SyncEnabled, int DeviceLimit, int ActiveDevices, int AwaitingDevices);

internal sealed class Sync(string dataDirectory, Accounts accounts)
{
    public void Map(IEndpointRouteBuilder app)
    {
        var sync = app.MapGroup("/dorsanor/sync");
        sync.MapPost("/request", (HttpRequest request, SyncRequest body) => accounts.SignedIn(request, (account, _) =>
        {
            if (body.RequestedDeviceCount < 1) return Accounts.Error(400, "DORSANOR_INVALID_REQUEST");
            account.SyncEnabled = true;
            account.SyncDeviceLimit = body.RequestedDeviceCount;
            accounts.Save(account);
            return Results.Json(Access(account));
        }));
        sync.MapGet("/changes", (HttpRequest request, long after) => Authorized(request, (account, device) =>
        {
            var changes = Load(account).Where(x => x.Version > after && x.DeviceId != device.DeviceId)
                .Select(x => Deliver(x, device.DeviceId)).OfType<PulledChange>().ToArray();
            var access = Access(account);
            return Results.Json(new { Changes = changes, access.ActiveDevices, access.AwaitingDevices }, JsonSerializerOptions.Web);
        }));
        sync.MapPost("/changes", (HttpRequest request, PushBody body) => Authorized(request, (account, device) =>
        {
            var stored = Load(account);
            var known = stored.Select(x => x.Change.ChangeId).ToHashSet();
            // A change id already stored is a repeat of a push whose answer was lost.
            var fresh = body.Changes.Where(x => !known.Contains(x.ChangeId)).ToArray();
            if (fresh.Any(change => stored.Any(x => x.Change.EntityType == change.EntityType && x.Change.EntityId == change.EntityId
                    && x.Version > change.BaseVersion && x.DeviceId != device.DeviceId && Deliver(x, device.DeviceId) is not null)))
                return Accounts.Error(409, "DORSANOR_SYNC_CONFLICT");
            var version = stored.Count == 0 ? 0 : stored[^1].Version;
            stored.AddRange(fresh.Select(x => new StoredChange(++version, device.DeviceId, x)));
            File.WriteAllText(ChangesPath(account), JsonSerializer.Serialize(stored, JsonSerializerOptions.Web));
            return Results.Json(new { Revision = version }, JsonSerializerOptions.Web);
        }));
        sync.MapPut("/binaries/{sha256}", async (HttpRequest request, string sha256, string? recipients) =>
        {
            using var payload = new MemoryStream();
            await request.Body.CopyToAsync(payload);
            return Authorized(request, (account, _) =>
            {
                if (!IsSha256(sha256)) return Accounts.Error(400, "DORSANOR_INVALID_REQUEST");
                var path = BinaryPath(account, sha256);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, payload.ToArray());
                // A payload several devices send reaches the devices any of them named; one sent to
                // every device stays open to every device.
                string[]? allowed = recipients?.Split(',', StringSplitOptions.RemoveEmptyEntries);
                string[]? previous = File.Exists(path + ".recipients.json") ? JsonSerializer.Deserialize<string[]?>(File.ReadAllText(path + ".recipients.json")) : [];
                allowed = allowed is null || previous is null ? null : [.. previous.Union(allowed)];
                File.WriteAllText(path + ".recipients.json", JsonSerializer.Serialize(allowed));
                return Results.NoContent();
            });
        });
        sync.MapGet("/binaries/{sha256}", (HttpRequest request, string sha256) => Authorized(request, (account, device) =>
        {
            var path = IsSha256(sha256) ? BinaryPath(account, sha256) : null;
            if (path is null || !File.Exists(path)) return Accounts.Error(404, "DORSANOR_BINARY_NOT_FOUND");
            var allowed = JsonSerializer.Deserialize<string[]?>(File.ReadAllText(path + ".recipients.json"));
            if (allowed is not null && !allowed.Contains(device.DeviceId)) return Accounts.Error(404, "DORSANOR_BINARY_NOT_FOUND");
            return Results.Bytes(File.ReadAllBytes(path), "application/octet-stream");
        }));
    }

    /// <summary>
    /// The devices within the limit, in the order they joined, sync; the others wait.
    /// </summary>
    private static SyncAccess Access(Account account)
    {
        var active = account.SyncEnabled ? Math.Min(account.Devices.Count, account.SyncDeviceLimit) : 0;
        return new SyncAccess(account.SyncEnabled, account.SyncDeviceLimit, active, account.SyncEnabled ? account.Devices.Count - active : 0);
    }

    /// <summary>
    /// Runs an action for a signed-in device that may sync, or answers the refusal.
    /// </summary>
    private IResult Authorized(HttpRequest request, Func<Account, Device, IResult> action) => accounts.SignedIn(request, (account, device) =>
        !account.SyncEnabled ? Accounts.Error(403, "DORSANOR_SYNC_NOT_ENABLED")
        : !device.SyncAllowed ? Accounts.Error(403, "DORSANOR_SYNC_DEVICE_NOT_ALLOWED")
        : device.Number > account.SyncDeviceLimit ? Accounts.Error(403, "DORSANOR_SYNC_DEVICE_LIMIT")
        : action(account, device));

    /// <summary>
    /// A change reaches every device when it names no recipients, else the devices it names; a
    /// device it takes the record from (revoked, or any unlisted one when it revokes the unlisted)
    /// gets a delete instead; any other device gets nothing.
    /// </summary>
    private static PulledChange? Deliver(StoredChange stored, string deviceId)
    {
        var change = stored.Change;
        var version = stored.Version.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var baseVersion = change.BaseVersion.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (change.RecipientDeviceIds is null || change.RecipientDeviceIds.Contains(deviceId))
            return new PulledChange(change.EntityType, change.EntityId, change.Operation, version, change.Ciphertext, stored.DeviceId, baseVersion);
        if (change.RevokeUnlisted || change.RevokedDeviceIds?.Contains(deviceId) == true)
            return new PulledChange(change.EntityType, change.EntityId, "delete", version, "", stored.DeviceId, baseVersion);
        return null;
    }

    private List<StoredChange> Load(Account account)
        => File.Exists(ChangesPath(account)) ? JsonSerializer.Deserialize<List<StoredChange>>(File.ReadAllText(ChangesPath(account)), JsonSerializerOptions.Web)! : [];

    private string ChangesPath(Account account)
    {
        var folder = Path.Combine(dataDirectory, "sync", account.AccountId);
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, "changes.json");
    }

    private string BinaryPath(Account account, string sha256) => Path.Combine(dataDirectory, "sync", account.AccountId, "binaries", sha256.ToUpperInvariant());

    private static bool IsSha256(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);
}
