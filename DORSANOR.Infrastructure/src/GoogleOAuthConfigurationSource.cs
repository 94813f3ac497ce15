/*
 * Builds the Google OAuth configuration, taking the client id from an environment variable first,
 * then from entry-assembly metadata matched case-insensitively, else an empty string.
 */
using System.Reflection;
using DORSANOR.Sync;

namespace DORSANOR.Infrastructure;

public static class GoogleOAuthConfigurationSource
{
    public static GoogleOAuthConfiguration Load()
    {
        var metadata = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly())
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .ToDictionary(x => x.Key, x => x.Value ?? "", StringComparer.OrdinalIgnoreCase);
        return new(Value("DORSANOR_GOOGLE_CLIENT_ID", "DORSANORGoogleOAuthClientId"));
        string Value(string environment, string buildKey) =>
            Environment.GetEnvironmentVariable(environment) ?? metadata.GetValueOrDefault(buildKey) ?? "";
    }
}
