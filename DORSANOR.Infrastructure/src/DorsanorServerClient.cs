/*
 * Validates a recovery credential made of two dot-separated base64url segments: an ECDSA signature
 * over the first segment's text, then its JSON claims checked against the expected device,
 * request, nonce and expiry.
 */
using System;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;

namespace DORSANOR.Infrastructure;

public sealed class DorsanorServerException : Exception
{
    /// <summary>
    /// Code holds the same string as the exception message.
    /// </summary>
    public DorsanorServerException(string code) : base(code) { Code = code; }
    public string Code { get; }
}

internal static class RecoveryCredentialVerifier
{
    public static bool Verify(string credential, string deviceId, string requestId, string nonce, string publicKeyPem)
    {
        var parts = credential.Split('.');
        if (parts.Length != 2 || string.IsNullOrWhiteSpace(publicKeyPem)) return false;
        try
        {
            var payload = Decode(parts[0]);
            var signature = Decode(parts[1]);
            using var key = ECDsa.Create(); key.ImportFromPem(publicKeyPem);
            // The signature covers the still-encoded first segment, not the decoded JSON bytes.
            if (!key.VerifyData(Encoding.UTF8.GetBytes(parts[0]), signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) return false;
            using var document = JsonDocument.Parse(payload); var root = document.RootElement;
            // Missing or mistyped properties throw and end in the catch as false; exp must exceed
            // the current Unix seconds.
            return root.GetProperty("purpose").GetString() == "PasswordRecovery" && root.GetProperty("deviceId").GetString() == deviceId && root.GetProperty("requestId").GetString() == requestId && root.GetProperty("nonce").GetString() == nonce && root.GetProperty("exp").GetInt64() > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
        catch { return false; }
    }

    /// <summary>
    /// Converts base64url to base64 and pads to a multiple of four, so a 6-character segment gains
    /// two '='.
    /// </summary>
    private static byte[] Decode(string value) { value = value.Replace('-', '+').Replace('_', '/'); return Convert.FromBase64String(value.PadRight(value.Length + (4 - value.Length % 4) % 4, '=')); }
}
