// Stand-in for the DORSANOR server's account area (it replaces the real server's registration by
// e-mail code, login with device binding, logout, entitlements and quotas of accounts and of
// anonymous devices, and the local-access lease). It keeps accounts, devices, sessions and
// counters as JSON files in its data folder and answers from them. It sends no mail: the
// registration code is written to <data>/mail/<email>.txt for a run or a test to read. Its
// entitlements are those of an unpaid account, and as the licence server it never issues a
// local-access lease: every lease request is refused.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DORSANOR.Stubs.DorsanorServer;

/// <summary>The entitlements as the client reads them (DORSANOR.Sync.DorsanorEntitlements).</summary>
public sealed record Entitlements(bool Chat, bool Workshop, bool Export, bool Sync, bool Backup, bool Print, bool Configuration,
    int? FirmwareLimit, int? ConfigurationLimitTotal, int? ConfigurationLimit24h, int ConfigurationUsedTotal, int ConfigurationUsed24h,
    DateTimeOffset ConfigurationWindowStartedAt);

public sealed record AnonymousQuota(int FirmwareUsed, int? FirmwareLimit, int ConfigurationUsedTotal, int ConfigurationUsed24h,
    int? ConfigurationLimitTotal, int? ConfigurationLimit24h);

public sealed record DeviceProof(string Owner, string PublicKey, string InstallationId, string SubjectId, long Timestamp, string Signature);
public sealed record RegistrationRequest(string Email, string Password, string Locale, bool AdministratorApproval);
public sealed record VerificationRequest(string Code);
public sealed record LoginRequest(string Email, string Password, string DeviceName, string ComputerName, DeviceProof Proof);
public sealed record FirmwareReservation(string[] CurrentSha256s, string[] CandidateSha256s);
public sealed record AnonymousFirmwareRequest(DeviceProof Proof, string[] CurrentSha256s, string[] CandidateSha256s);
public sealed record AnonymousConfigurationRequest(DeviceProof Proof, int LocalConfigurationTotal, int LocalConfigurationRecent);
public sealed record ErrorBody(string Code);

/// <summary>Usage counted against the unpaid allowance, per account or per anonymous device.</summary>
public class Usage
{
    public List<string> ReservedFirmware { get; set; } = [];
    public int ConfigurationTotal { get; set; }
    public List<DateTimeOffset> ConfigurationEvents { get; set; } = [];
}

public sealed class Account : Usage
{
    public string AccountId { get; set; } = "";
    public string Email { get; set; } = "";
    public string PasswordSalt { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string Locale { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public bool SyncEnabled { get; set; }
    public int SyncDeviceLimit { get; set; } = 1;
    public List<Device> Devices { get; set; } = [];
}

public sealed class Device
{
    public string DeviceId { get; set; } = "";
    public int Number { get; set; }
    public string DisplayName { get; set; } = "";
    public string ComputerName { get; set; } = "";
    public string Thumbprint { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public string InstallationId { get; set; } = "";
    public string SubjectId { get; set; } = "";
    public bool IsPrimary { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }
    public bool SyncAllowed { get; set; } = true;
    /// <summary>Set while the primary has this device blocked.</summary>
    public DateTimeOffset? BlockedAt { get; set; }
    /// <summary>The name this device's user goes by in the chat.</summary>
    public string MasterName { get; set; } = "";
}

public sealed record Registration(string ChallengeId, string Email, string PasswordSalt, string PasswordHash, string Locale,
    bool AdministratorApproval, string Code, DateTimeOffset ExpiresAt, DateTimeOffset ResendAvailableAt);

internal sealed record Session(string AccountId, string DeviceId);

internal sealed class Accounts
{
    /// <summary>
    /// The unpaid allowance: the same 1000 firmware, 400 configuration runs and 2 per 24 hours
    /// that the client keeps for anonymous use offline; every paid feature is off.
    /// </summary>
    internal const int FirmwareLimit = 1000, ConfigurationLimitTotal = 400, ConfigurationLimit24h = 2;
    internal const int OfflineGraceHours = 72;
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(15), ResendDelay = TimeSpan.FromMinutes(1);
    private readonly string data;

    public Accounts(string dataDirectory)
    {
        data = dataDirectory;
        foreach (var folder in new[] { "accounts", "registrations", "mail", "sessions", "anonymous" })
            Directory.CreateDirectory(Path.Combine(data, folder));
    }

    /// <summary>One lock for every file of the server, taken by each request around its reads and writes.</summary>
    public object Gate { get; } = new();

    public string MailPath(string email) => Path.Combine(data, "mail", email.Trim().ToLowerInvariant() + ".txt");

    public void Map(IEndpointRouteBuilder app)
    {
        var accounts = app.MapGroup("/dorsanor/accounts");
        accounts.MapPost("/register", (RegistrationRequest body) => { lock (Gate) return Register(body); });
        accounts.MapPost("/register/{challengeId}/resend", (string challengeId) => { lock (Gate) return Resend(challengeId); });
        accounts.MapPost("/register/{challengeId}/verify", (string challengeId, VerificationRequest body) => { lock (Gate) return Verify(challengeId, body.Code); });
        accounts.MapPost("/login", (LoginRequest body) => { lock (Gate) return Login(body); });
        accounts.MapPost("/logout", (HttpRequest request) => SignedIn(request, (_, _) =>
        {
            File.Delete(SessionPath(Token(request)!));
            return Results.NoContent();
        }));
        var entitlements = app.MapGroup("/dorsanor/entitlements");
        entitlements.MapGet("", (HttpRequest request) => SignedIn(request, (account, _) => Results.Json(EntitlementsOf(account))));
        entitlements.MapPost("/configuration", (HttpRequest request) => SignedIn(request, (account, _) =>
        {
            var (total, recent) = CountConfiguration(account, 0, 0);
            Save(account);
            return Results.Json(EntitlementsOf(account) with { ConfigurationUsedTotal = total, ConfigurationUsed24h = recent });
        }));
        entitlements.MapPost("/firmware", (HttpRequest request, FirmwareReservation body) => SignedIn(request, (account, _) =>
        {
            if (Reserve(account, body.CurrentSha256s, body.CandidateSha256s) > FirmwareLimit) return Error(403, "DORSANOR_FIRMWARE_LIMIT");
            Save(account);
            return Results.NoContent();
        }));
        var anonymous = app.MapGroup("/dorsanor/anonymous");
        anonymous.MapPost("/entitlements", (DeviceProof body) =>
        {
            lock (Gate) return !Verify(body, "anonymous") ? Error(400, "DORSANOR_DEVICE_PROOF_INVALID") : Results.Json(EntitlementsOf(LoadAnonymous(body.Owner)));
        });
        anonymous.MapPost("/firmware", (AnonymousFirmwareRequest body) =>
        {
            lock (Gate)
            {
                if (!Verify(body.Proof, "anonymous")) return Error(400, "DORSANOR_DEVICE_PROOF_INVALID");
                var usage = LoadAnonymous(body.Proof.Owner);
                var used = Reserve(usage, body.CurrentSha256s, body.CandidateSha256s);
                SaveAnonymous(body.Proof.Owner, usage);
                return Results.Json(QuotaOf(usage, used));
            }
        });
        anonymous.MapPost("/configuration", (AnonymousConfigurationRequest body) =>
        {
            lock (Gate)
            {
                if (!Verify(body.Proof, "anonymous")) return Error(400, "DORSANOR_DEVICE_PROOF_INVALID");
                var usage = LoadAnonymous(body.Proof.Owner);
                var (total, recent) = CountConfiguration(usage, body.LocalConfigurationTotal, body.LocalConfigurationRecent);
                SaveAnonymous(body.Proof.Owner, usage);
                return Results.Json(QuotaOf(usage, usage.ReservedFirmware.Count) with { ConfigurationUsedTotal = total, ConfigurationUsed24h = recent });
            }
        });
        // The licence server's answer to every lease request: refused.
        app.MapPost("/dorsanor/devices/local-access", () => Error(403, "DORSANOR_LOCAL_ACCESS_DENIED"));
    }

    public static IResult Error(int status, string code) => Results.Json(new ErrorBody(code), statusCode: status);

    /// <summary>
    /// A file sent as multipart form data ("file", and "text" when given), or null when none came.
    /// </summary>
    public static async Task<(string Name, byte[] Bytes, string Text)?> ReadUploadAsync(HttpRequest request)
    {
        if (!request.HasFormContentType) return null;
        var form = await request.ReadFormAsync();
        if (form.Files.GetFile("file") is not { } file) return null;
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        return (Path.GetFileName(file.FileName), buffer.ToArray(), form["text"].ToString());
    }

    /// <summary>
    /// The account and device of the request's bearer token, or the refusal to answer with.
    /// </summary>
    public IResult? Authenticate(HttpRequest request, out Account account, out Device device)
    {
        account = null!;
        device = null!;
        var token = Token(request);
        if (token is null || !File.Exists(SessionPath(token))) return Error(401, "DORSANOR_AUTH_REQUIRED");
        var session = JsonSerializer.Deserialize<Session>(File.ReadAllText(SessionPath(token)), JsonSerializerOptions.Web)!;
        account = Load(session.AccountId)!;
        device = account.Devices.Single(x => x.DeviceId == session.DeviceId);
        device.LastSeenAt = DateTimeOffset.UtcNow;
        Save(account);
        // A blocked device is refused until the primary restores it.
        return device.BlockedAt is null ? null : Error(403, "DORSANOR_DEVICE_REVOKED");
    }

    /// <summary>
    /// Runs an action for the account and device of the request's bearer token under the lock, or
    /// answers the refusal.
    /// </summary>
    public IResult SignedIn(HttpRequest request, Func<Account, Device, IResult> action)
    {
        lock (Gate) return Authenticate(request, out var account, out var device) ?? action(account, device);
    }

    public void Save(Account account) => File.WriteAllText(Path.Combine(data, "accounts", account.AccountId + ".json"), JsonSerializer.Serialize(account, JsonSerializerOptions.Web));

    private Account? Load(string accountId)
    {
        var path = Path.Combine(data, "accounts", accountId + ".json");
        return File.Exists(path) ? JsonSerializer.Deserialize<Account>(File.ReadAllText(path), JsonSerializerOptions.Web) : null;
    }

    public Account? FindByEmail(string email) => Directory.EnumerateFiles(Path.Combine(data, "accounts"), "*.json")
        .Select(path => JsonSerializer.Deserialize<Account>(File.ReadAllText(path), JsonSerializerOptions.Web)!)
        .FirstOrDefault(x => x.Email.Equals(email.Trim(), StringComparison.OrdinalIgnoreCase));

    private IResult Register(RegistrationRequest body)
    {
        var email = body.Email.Trim();
        // The address names the mail file, so it may hold no path characters.
        if (email.Length is < 3 or > 254 || !email.Contains('@') || email.IndexOfAny(['/', '\\', ':', '\0']) >= 0 || email.StartsWith('.'))
            return Error(400, "DORSANOR_INVALID_EMAIL");
        if (string.IsNullOrEmpty(body.Password)) return Error(400, "DORSANOR_INVALID_PASSWORD");
        if (FindByEmail(email) is not null) return Error(409, "DORSANOR_EMAIL_TAKEN");
        var (salt, hash) = HashPassword(body.Password);
        var registration = Issue(new Registration(Guid.NewGuid().ToString("N"), email, salt, hash, body.Locale, body.AdministratorApproval, "", default, default));
        return Results.Json(Challenge(registration));
    }

    private IResult Resend(string challengeId)
    {
        if (LoadRegistration(challengeId) is not { } registration) return Error(404, "DORSANOR_REGISTRATION_NOT_FOUND");
        if (DateTimeOffset.UtcNow < registration.ResendAvailableAt) return Error(429, "DORSANOR_RESEND_TOO_EARLY");
        return Results.Json(Challenge(Issue(registration)));
    }

    private IResult Verify(string challengeId, string code)
    {
        if (LoadRegistration(challengeId) is not { } registration) return Error(404, "DORSANOR_REGISTRATION_NOT_FOUND");
        if (DateTimeOffset.UtcNow >= registration.ExpiresAt) return Error(410, "DORSANOR_REGISTRATION_EXPIRED");
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(code.Trim()), Encoding.UTF8.GetBytes(registration.Code)))
            return Error(400, "DORSANOR_REGISTRATION_CODE_INVALID");
        if (FindByEmail(registration.Email) is not null) return Error(409, "DORSANOR_EMAIL_TAKEN");
        var account = new Account
        {
            AccountId = Guid.NewGuid().ToString("N"), Email = registration.Email, PasswordSalt = registration.PasswordSalt,
            PasswordHash = registration.PasswordHash, Locale = registration.Locale, CreatedAt = DateTimeOffset.UtcNow,
            // An account asking for an administrator's approval waits for it; the stand-in has no
            // administrator, so it stays waiting.
            Status = registration.AdministratorApproval ? "PENDING_APPROVAL" : "ACTIVE"
        };
        Save(account);
        File.Delete(RegistrationPath(challengeId));
        return Results.Json(AccountResult(account, false));
    }

    private IResult Login(LoginRequest body)
    {
        var account = FindByEmail(body.Email);
        if (account is null || !PasswordMatches(account, body.Password)) return Error(401, "DORSANOR_INVALID_CREDENTIALS");
        if (account.Status != "ACTIVE") return Error(403, account.Status == "PENDING_APPROVAL" ? "DORSANOR_ACCOUNT_PENDING_APPROVAL" : "DORSANOR_ACCOUNT_SUSPENDED");
        if (!Verify(body.Proof, "login")) return Error(400, "DORSANOR_DEVICE_PROOF_INVALID");
        // A device is its key: the same key signs in as the same device, a new key is a new device.
        var now = DateTimeOffset.UtcNow;
        var device = account.Devices.FirstOrDefault(x => x.Thumbprint == body.Proof.Owner);
        if (device?.BlockedAt is not null) return Error(403, "DORSANOR_DEVICE_REVOKED");
        if (device is null)
        {
            device = new Device
            {
                DeviceId = Guid.NewGuid().ToString("N"), Number = account.Devices.Count + 1, IsPrimary = account.Devices.Count == 0,
                Thumbprint = body.Proof.Owner, PublicKey = body.Proof.PublicKey, CreatedAt = now
            };
            account.Devices.Add(device);
        }
        device.DisplayName = body.DeviceName;
        device.ComputerName = body.ComputerName;
        device.InstallationId = body.Proof.InstallationId;
        device.SubjectId = body.Proof.SubjectId;
        device.LastSeenAt = now;
        Save(account);
        var token = Base64Url(RandomNumberGenerator.GetBytes(32));
        File.WriteAllText(SessionPath(token), JsonSerializer.Serialize(new Session(account.AccountId, device.DeviceId), JsonSerializerOptions.Web));
        var result = AccountResult(account, device.IsPrimary);
        return Results.Json(new
        {
            AccessToken = token, account.AccountId, device.DeviceId, account.Email, result.Status, result.SyncEnabled, result.PermanentActivation,
            result.ActivationExpiresAt, result.OfflineGraceHours, result.IsPrimary, result.Entitlements,
            DeviceKeyBound = true, DeviceSubjectBound = device.SubjectId.Length > 0
        }, JsonSerializerOptions.Web);
    }

    private sealed record AccountResultBody(string AccountId, string Status, bool SyncEnabled, bool PermanentActivation,
        DateTimeOffset? ActivationExpiresAt, int OfflineGraceHours, bool IsPrimary, Entitlements Entitlements);

    private AccountResultBody AccountResult(Account account, bool isPrimary)
        => new(account.AccountId, account.Status, account.SyncEnabled, false, null, OfflineGraceHours, isPrimary, EntitlementsOf(account));

    private Registration Issue(Registration registration)
    {
        var now = DateTimeOffset.UtcNow;
        registration = registration with
        {
            Code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6"), ExpiresAt = now + CodeLifetime, ResendAvailableAt = now + ResendDelay
        };
        File.WriteAllText(RegistrationPath(registration.ChallengeId), JsonSerializer.Serialize(registration, JsonSerializerOptions.Web));
        File.WriteAllText(MailPath(registration.Email), registration.Code + "\n");
        return registration;
    }

    private static object Challenge(Registration registration) => new { registration.ChallengeId, registration.ExpiresAt, registration.ResendAvailableAt };

    private Registration? LoadRegistration(string challengeId)
        => Guid.TryParseExact(challengeId, "N", out _) && File.Exists(RegistrationPath(challengeId))
            ? JsonSerializer.Deserialize<Registration>(File.ReadAllText(RegistrationPath(challengeId)), JsonSerializerOptions.Web)
            : null;

    private string RegistrationPath(string challengeId) => Path.Combine(data, "registrations", challengeId + ".json");

    private string SessionPath(string token) => Path.Combine(data, "sessions", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))) + ".json");

    private static string? Token(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && header.Length > 7 ? header[7..] : null;
    }

    private Usage LoadAnonymous(string owner)
    {
        var path = AnonymousPath(owner);
        return File.Exists(path) ? JsonSerializer.Deserialize<Usage>(File.ReadAllText(path), JsonSerializerOptions.Web)! : new Usage();
    }

    private void SaveAnonymous(string owner, Usage usage) => File.WriteAllText(AnonymousPath(owner), JsonSerializer.Serialize(usage, JsonSerializerOptions.Web));

    private string AnonymousPath(string owner) => Path.Combine(data, "anonymous", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(owner))) + ".json");

    public static Entitlements EntitlementsOf(Usage usage)
    {
        var window = Recent(usage);
        return new Entitlements(false, false, false, false, false, false, true, FirmwareLimit, ConfigurationLimitTotal, ConfigurationLimit24h,
            usage.ConfigurationTotal, window.Count, window.Count > 0 ? window.Min() : DateTimeOffset.UtcNow);
    }

    private static AnonymousQuota QuotaOf(Usage usage, int firmwareUsed)
        => new(firmwareUsed, FirmwareLimit, usage.ConfigurationTotal, Recent(usage).Count, ConfigurationLimitTotal, ConfigurationLimit24h);

    private static List<DateTimeOffset> Recent(Usage usage) => usage.ConfigurationEvents.Where(x => x > DateTimeOffset.UtcNow.AddHours(-24)).ToList();

    /// <summary>
    /// Counts one run, from no fewer runs than the device reports it has made. A run past a limit
    /// is not recorded; the counters answered include it either way, so past a limit they tell
    /// the client to refuse it.
    /// </summary>
    private static (int Total, int Recent) CountConfiguration(Usage usage, int reportedTotal, int reportedRecent)
    {
        var now = DateTimeOffset.UtcNow;
        usage.ConfigurationEvents = Recent(usage);
        usage.ConfigurationTotal = Math.Max(usage.ConfigurationTotal, reportedTotal);
        while (usage.ConfigurationEvents.Count < reportedRecent) usage.ConfigurationEvents.Add(now);
        var counted = (Total: usage.ConfigurationTotal + 1, Recent: usage.ConfigurationEvents.Count + 1);
        if (counted.Total <= ConfigurationLimitTotal && counted.Recent <= ConfigurationLimit24h)
        {
            usage.ConfigurationTotal++;
            usage.ConfigurationEvents.Add(now);
        }
        return counted;
    }

    /// <summary>
    /// The library's hashes are held; the candidates are added when all of them fit. Returns the
    /// count with the candidates, which passes the limit when they did not fit.
    /// </summary>
    private static int Reserve(Usage usage, string[] current, string[] candidates)
    {
        var held = usage.ReservedFirmware.Concat(current).Select(x => x.ToUpperInvariant()).ToHashSet();
        var wanted = held.Concat(candidates.Select(x => x.ToUpperInvariant())).ToHashSet();
        usage.ReservedFirmware = [.. wanted.Count <= FirmwareLimit ? wanted : held];
        return wanted.Count;
    }

    /// <summary>
    /// The key signs the request and the thumbprint is the hash of that key.
    /// </summary>
    public static bool Verify(DeviceProof proof, string purpose)
    {
        try
        {
            var publicKey = Convert.FromBase64String(proof.PublicKey);
            if (Convert.ToHexString(SHA256.HashData(publicKey)) != proof.Owner) return false;
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey, out _);
            var signed = Encoding.UTF8.GetBytes($"DORSANOR-DEVICE-PROOF-V1\n{purpose}\n{proof.Owner}\n{proof.InstallationId}\n{proof.SubjectId}\n{proof.Timestamp}");
            return key.VerifyData(signed, Convert.FromBase64String(proof.Signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return false; }
    }

    private static (string Salt, string Hash) HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return (Convert.ToBase64String(salt), Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32)));
    }

    private static bool PasswordMatches(Account account, string password)
        => CryptographicOperations.FixedTimeEquals(
            Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(account.PasswordSalt), 100_000, HashAlgorithmName.SHA256, 32),
            Convert.FromBase64String(account.PasswordHash));

    public static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
