// Stand-in for Google's OAuth 2.0 for installed applications (it replaces
// https://accounts.google.com/o/oauth2/v2/auth, https://oauth2.googleapis.com/token and
// https://oauth2.googleapis.com/revoke). The consent screen is skipped: the authorization endpoint
// grants at once and redirects to the loopback redirect_uri with code and state. Codes are single
// use, bound to client, redirect URI and PKCE challenge; refresh and access tokens are kept in the
// data folder; revoking either ends the whole grant.
using System.Security.Cryptography;
using System.Text;

namespace DORSANOR.Stubs.GoogleDrive;

/// <summary>
/// Answers Google's sign-in, token and revoke paths from codes kept in memory and tokens kept in
/// one state file. Unlike Google, it accepts any non-empty client_id as a known client, never reads
/// a client_secret, and grants any non-empty scope exactly as asked without checking it.
/// </summary>
internal sealed class OAuth
{
    private sealed record Code(string ClientId, string RedirectUri, string Scope, string? Challenge, string ChallengeMethod, bool Offline, DateTimeOffset ExpiresAt);
    /// <summary>RefreshToken is null for a grant made without access_type=offline.</summary>
    public sealed record AccessToken(string ClientId, string Scope, string? RefreshToken, DateTimeOffset ExpiresAt);
    public sealed record RefreshGrant(string ClientId, string Scope);
    public sealed class Tokens
    {
        public Dictionary<string, RefreshGrant> Refresh { get; set; } = [];
        public Dictionary<string, AccessToken> Access { get; set; } = [];
    }

    private readonly object gate = new();
    private readonly Dictionary<string, Code> codes = [];
    private readonly string path;
    private readonly Tokens tokens;

    public OAuth(string dataDirectory)
    {
        path = Path.Combine(dataDirectory, "oauth-tokens.json");
        tokens = JsonFile.Load<Tokens>(path);
    }

    public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromSeconds(3599);

    public void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/o/oauth2/v2/auth", Authorize);
        app.MapPost("/token", TokenAsync);
        app.MapPost("/revoke", RevokeAsync);
    }

    /// <summary>The access token of an Authorization: Bearer header when it is live, else null.</summary>
    public AccessToken? Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        lock (gate)
            return tokens.Access.TryGetValue(header[7..].Trim(), out var token) && token.ExpiresAt > DateTimeOffset.UtcNow ? token : null;
    }

    private IResult Authorize(HttpRequest request)
    {
        var query = request.Query;
        string clientId = query["client_id"].ToString(), redirect = query["redirect_uri"].ToString(), state = query["state"].ToString();
        if (clientId.Length == 0) return Results.BadRequest("Error 401: invalid_client. The OAuth client was not found.");
        // Desktop clients may only use a loopback address over plain HTTP; Google shows an error
        // page rather than redirecting anywhere else.
        if (!Uri.TryCreate(redirect, UriKind.Absolute, out var redirectUri) || redirectUri.Scheme != "http" || !redirectUri.IsLoopback)
            return Results.BadRequest("Error 400: redirect_uri_mismatch.");
        IResult Back(params (string Name, string Value)[] values)
        {
            var pairs = values.Where(x => x.Value.Length > 0).Select(x => x.Name + "=" + Uri.EscapeDataString(x.Value));
            return Results.Redirect(redirect + (redirectUri.Query.Length > 0 ? "&" : "?") + string.Join('&', pairs));
        }
        if (query["response_type"] != "code") return Back(("error", "unsupported_response_type"), ("state", state));
        var scope = query["scope"].ToString();
        string challenge = query["code_challenge"].ToString(), method = query["code_challenge_method"].ToString();
        if (method.Length == 0) method = "plain";
        if (scope.Length == 0 || method is not ("plain" or "S256")) return Back(("error", "invalid_request"), ("state", state));
        var code = "4/" + Random(32);
        lock (gate)
            codes[code] = new Code(clientId, redirect, scope, challenge.Length > 0 ? challenge : null, method,
                query["access_type"] == "offline", DateTimeOffset.UtcNow.AddMinutes(10));
        return Back(("state", state), ("code", code), ("scope", scope));
    }

    private async Task<IResult> TokenAsync(HttpRequest request)
    {
        if (!request.HasFormContentType) return Error("invalid_request", "Form body required.");
        var form = await request.ReadFormAsync();
        string clientId = form["client_id"].ToString(), grantType = form["grant_type"].ToString();
        if (clientId.Length == 0) return Error("invalid_client", "The OAuth client was not found.", 401);
        lock (gate)
        {
            switch (grantType)
            {
                case "authorization_code":
                {
                    // A code is spent by its first use, right or wrong.
                    if (!codes.Remove(form["code"].ToString(), out var code) || code.ExpiresAt <= DateTimeOffset.UtcNow
                        || code.ClientId != clientId || code.RedirectUri != form["redirect_uri"])
                        return Error("invalid_grant", "Bad Request");
                    if (code.Challenge is not null && !Matches(code, form["code_verifier"].ToString()))
                        return Error("invalid_grant", "Invalid code verifier.");
                    var refresh = code.Offline ? "1//" + Random(48) : null;
                    if (refresh is not null) tokens.Refresh[refresh] = new RefreshGrant(clientId, code.Scope);
                    return Issue(clientId, code.Scope, refresh, includeRefresh: true);
                }
                case "refresh_token":
                {
                    var refresh = form["refresh_token"].ToString();
                    if (!tokens.Refresh.TryGetValue(refresh, out var grant)) return Error("invalid_grant", "Token has been expired or revoked.");
                    if (grant.ClientId != clientId) return Error("unauthorized_client", "Unauthorized", 401);
                    // A refresh answer carries no refresh_token: the client keeps the one it has.
                    return Issue(clientId, grant.Scope, refresh, includeRefresh: false);
                }
                default:
                    return Error("unsupported_grant_type", "Invalid grant_type: " + grantType);
            }
        }
    }

    private async Task<IResult> RevokeAsync(HttpRequest request)
    {
        var token = request.Query["token"].ToString();
        if (token.Length == 0 && request.HasFormContentType) token = (await request.ReadFormAsync())["token"].ToString();
        lock (gate)
        {
            var refresh = tokens.Refresh.ContainsKey(token) ? token : tokens.Access.GetValueOrDefault(token)?.RefreshToken;
            if (refresh is null && !tokens.Access.ContainsKey(token)) return Error("invalid_token", "Token expired or revoked");
            tokens.Access.Remove(token);
            if (refresh is not null)
            {
                tokens.Refresh.Remove(refresh);
                foreach (var access in tokens.Access.Where(x => x.Value.RefreshToken == refresh).Select(x => x.Key).ToList()) tokens.Access.Remove(access);
            }
            JsonFile.Save(path, tokens);
        }
        return Results.Json(new { });
    }

    /// <summary>Runs under the gate.</summary>
    private IResult Issue(string clientId, string scope, string? refresh, bool includeRefresh)
    {
        var access = "ya29." + Random(48);
        tokens.Access[access] = new AccessToken(clientId, scope, refresh, DateTimeOffset.UtcNow + AccessTokenLifetime);
        // Expired access tokens are dropped whenever a new one is issued.
        foreach (var expired in tokens.Access.Where(x => x.Value.ExpiresAt <= DateTimeOffset.UtcNow).Select(x => x.Key).ToList()) tokens.Access.Remove(expired);
        JsonFile.Save(path, tokens);
        var body = new Dictionary<string, object>
        {
            ["access_token"] = access,
            ["expires_in"] = (int)AccessTokenLifetime.TotalSeconds,
            ["scope"] = scope,
            ["token_type"] = "Bearer",
        };
        if (includeRefresh && refresh is not null) body["refresh_token"] = refresh;
        return Results.Json(body);
    }

    private static bool Matches(Code code, string verifier)
    {
        if (verifier.Length is < 43 or > 128) return false;
        var expected = code.ChallengeMethod == "S256" ? Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) : verifier;
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(code.Challenge!));
    }

    private static IResult Error(string error, string description, int status = 400)
        => Results.Json(new Dictionary<string, string> { ["error"] = error, ["error_description"] = description }, statusCode: status);

    internal static string Random(int bytes) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

    private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
