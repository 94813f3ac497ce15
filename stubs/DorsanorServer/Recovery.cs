// Stand-in for the DORSANOR server's password recovery area (it replaces the real server's
// recovery requests, their review by support and the signed credential that resets the local
// access password on the device that asked). It signs credentials with its own P-256 recovery
// key, kept in the data folder and written out as PEM (DORSANOR_RECOVERY_PUBLIC_KEY_PEM), in the
// form RecoveryCredentialVerifier checks. It has no support desk and sends no mail: a request for
// the address of an account is granted at once and its credential written to
// <data>/mail/<email>.recovery.txt; a request for any other address stays pending.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DORSANOR.Stubs.DorsanorServer;

public sealed record RecoveryRequest(string Email, string Locale, string Nonce, DeviceProof Proof);
public sealed record RecoveryRedemption(DeviceProof Proof, string Credential);
public sealed record StoredRecovery(string RequestId, string Email, string Locale, string Nonce, string Owner, string InstallationId,
    DateTimeOffset CreatedAt, string Status, string? Credential, DateTimeOffset? ExpiresAt);

internal sealed class Recovery
{
    private const string SupportEmail = "support@dorsanor.invalid";
    private static readonly TimeSpan CredentialLifetime = TimeSpan.FromHours(1);
    private readonly string data;
    private readonly Accounts accounts;
    private readonly ECDsa signingKey;

    public Recovery(string dataDirectory, Accounts accounts)
    {
        data = dataDirectory;
        this.accounts = accounts;
        Directory.CreateDirectory(Path.Combine(data, "recovery"));
        (signingKey, PublicKeyPemPath) = DorsanorServerHost.SigningKey(data, "recovery");
    }

    public string PublicKeyPemPath { get; }

    public string MailPath(string email) => Path.Combine(data, "mail", email.Trim().ToLowerInvariant() + ".recovery.txt");

    public void Map(IEndpointRouteBuilder app)
    {
        var recovery = app.MapGroup("/dorsanor/recovery");
        recovery.MapPost("", (RecoveryRequest body) => { lock (accounts.Gate) return Request(body); });
        recovery.MapPost("/{requestId}/status", (string requestId, DeviceProof body) =>
        {
            lock (accounts.Gate)
            {
                if (Find(requestId, body) is not { } stored) return Accounts.Error(404, "DORSANOR_RECOVERY_NOT_FOUND");
                var status = stored.Status == "ISSUED" && stored.ExpiresAt <= DateTimeOffset.UtcNow ? "EXPIRED" : stored.Status;
                return Results.Json(new { Status = status, stored.ExpiresAt }, JsonSerializerOptions.Web);
            }
        });
        recovery.MapPost("/{requestId}/redeem", (string requestId, RecoveryRedemption body) =>
        {
            lock (accounts.Gate)
            {
                if (Find(requestId, body.Proof) is not { } stored) return Accounts.Error(404, "DORSANOR_RECOVERY_NOT_FOUND");
                if (stored.Status == "REDEEMED") return Accounts.Error(409, "DORSANOR_RECOVERY_ALREADY_REDEEMED");
                if (stored.Status != "ISSUED" || stored.Credential != body.Credential || stored.ExpiresAt <= DateTimeOffset.UtcNow)
                    return Accounts.Error(400, "DORSANOR_RECOVERY_CREDENTIAL_INVALID");
                Save(stored with { Status = "REDEEMED" });
                return Results.NoContent();
            }
        });
    }

    private IResult Request(RecoveryRequest body)
    {
        if (!Accounts.Verify(body.Proof, "recovery")) return Accounts.Error(400, "DORSANOR_DEVICE_PROOF_INVALID");
        if (string.IsNullOrWhiteSpace(body.Nonce)) return Accounts.Error(400, "DORSANOR_INVALID_REQUEST");
        var now = DateTimeOffset.UtcNow;
        var stored = new StoredRecovery(Guid.NewGuid().ToString("N"), body.Email.Trim(), body.Locale, body.Nonce, body.Proof.Owner,
            body.Proof.InstallationId, now, "PENDING", null, null);
        // Only the address of an account receives a credential; the answer is the same either way.
        if (accounts.FindByEmail(stored.Email) is { } account)
        {
            stored = stored with { Status = "ISSUED", ExpiresAt = now + CredentialLifetime };
            stored = stored with { Credential = Sign(stored) };
            File.WriteAllText(MailPath(account.Email), stored.Credential + "\n");
        }
        Save(stored);
        return Results.Json(new { Accepted = true, stored.RequestId, SupportEmail, Subject = "DORSANOR password recovery " + stored.RequestId, AutomatedDelivery = true },
            JsonSerializerOptions.Web);
    }

    /// <summary>
    /// base64url of the JSON claims, a dot, and base64url of the DER signature (P-256, SHA-256)
    /// over the first part's text.
    /// </summary>
    private string Sign(StoredRecovery stored)
    {
        var claims = Accounts.Base64Url(JsonSerializer.SerializeToUtf8Bytes(new
        {
            purpose = "PasswordRecovery", deviceId = stored.InstallationId, requestId = stored.RequestId, nonce = stored.Nonce,
            exp = stored.ExpiresAt!.Value.ToUnixTimeSeconds()
        }));
        return claims + "." + Accounts.Base64Url(signingKey.SignData(Encoding.UTF8.GetBytes(claims), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    }

    /// <summary>
    /// The request, when the proof comes from the device key that made it.
    /// </summary>
    private StoredRecovery? Find(string requestId, DeviceProof proof)
    {
        if (!Guid.TryParseExact(requestId, "N", out _) || !File.Exists(RequestPath(requestId)) || !Accounts.Verify(proof, "recovery")) return null;
        var stored = JsonSerializer.Deserialize<StoredRecovery>(File.ReadAllText(RequestPath(requestId)), JsonSerializerOptions.Web)!;
        return stored.Owner == proof.Owner ? stored : null;
    }

    private void Save(StoredRecovery stored) => File.WriteAllText(RequestPath(stored.RequestId), JsonSerializer.Serialize(stored, JsonSerializerOptions.Web));

    private string RequestPath(string requestId) => Path.Combine(data, "recovery", requestId + ".json");
}
