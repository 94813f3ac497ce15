// Stand-in for Windows DPAPI: System.Security.Cryptography.ProtectedData and DataProtectionScope
// (the System.Security.Cryptography.ProtectedData package, which only works on Windows).
// Compiled only into builds that do not run on Windows (see Windows.targets); a Windows build uses
// the real package. Data is sealed with AES-GCM under a random key of the current user, kept in
// ~/.dpapi-standin/user.key (folder 0700, file 0600, created on first use); the optional entropy
// is bound in as associated data, so altered data or other entropy fails to unprotect.

// Compiled only off Windows, so the Unix file mode calls are always supported.
#pragma warning disable CA1416

namespace System.Security.Cryptography;

/// <summary>
/// Whose key protects the data. Only the current user's key is used by the code.
/// </summary>
internal enum DataProtectionScope
{
    CurrentUser = 0,
}

/// <summary>
/// Protects data for the current user with authenticated encryption, as DPAPI does on Windows.
/// The sealed form is nonce (12 bytes), tag (16 bytes), cipher text.
/// </summary>
internal static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16, KeySize = 32;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var key = UserKey();
        try
        {
            var sealedData = new byte[NonceSize + TagSize + userData.Length];
            var nonce = sealedData.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(key, TagSize);
            aes.Encrypt(nonce, userData, sealedData.AsSpan(NonceSize + TagSize), sealedData.AsSpan(NonceSize, TagSize), optionalEntropy);
            return sealedData;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The protected data is too short.");
        var key = UserKey();
        try
        {
            var userData = new byte[encryptedData.Length - NonceSize - TagSize];
            using var aes = new AesGcm(key, TagSize);
            // Throws AuthenticationTagMismatchException (a CryptographicException) when the data was
            // altered or the entropy differs.
            aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                encryptedData.AsSpan(NonceSize, TagSize), userData, optionalEntropy);
            return userData;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    // Reads the user's key from under HOME each time (a test may change HOME), creating it on
    // first use. A new key is written to a private temporary file and moved into place without
    // overwriting, so two processes starting at once end up with the same key.
    private static byte[] UserKey()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), ".dpapi-standin");
        var path = Path.Combine(folder, "user.key");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var fresh = RandomNumberGenerator.GetBytes(KeySize);
            try
            {
                using (var stream = new FileStream(temporary, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                    stream.Write(fresh);
                try { File.Move(temporary, path, overwrite: false); }
                catch (IOException) when (File.Exists(path)) { }
            }
            finally { CryptographicOperations.ZeroMemory(fresh); File.Delete(temporary); }
        }
        var key = File.ReadAllBytes(path);
        if (key.Length != KeySize) throw new CryptographicException("The user's data protection key is damaged.");
        return key;
    }
}
