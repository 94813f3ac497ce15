/*
 * Holds Google OAuth client and token data, and an exception signalling that the remote sync
 * revision changed before upload.
 */
namespace DORSANOR.Sync;

public sealed record GoogleOAuthConfiguration(string ClientId);

public sealed record GoogleOAuthToken(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset ExpiresAt);

public sealed class SyncRevisionConflictException : Exception
{
    public SyncRevisionConflictException() : base("The remote sync revision changed before upload.") { }
}
