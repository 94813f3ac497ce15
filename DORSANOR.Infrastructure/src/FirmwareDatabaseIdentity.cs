using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using DORSANOR.Application;

namespace DORSANOR.Infrastructure;

/// <summary>
/// Keys of the firmware database. Each key is the upper-case hex SHA-256 of its fields, so it is 64
/// characters long, as the schema checks. A variant's logical key is its own LogicalVariantId when
/// that is an identity; otherwise it is the legacy key computed from its content, the key under which
/// catalogue entries without an identity are stored.
/// </summary>
internal static class FirmwareDatabaseIdentity
{
    /// <summary>
    /// True for exactly 64 hex digits in either case; callers upper-case before they store or compare.
    /// </summary>
    public static bool IsIdentity(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Derived from the variant id alone, so every read of a local variant yields the same identity.
    /// </summary>
    public static string LocalLogicalVariantId(Guid variantId) => Hash("local", variantId.ToString("D"));

    public static string LogicalVariantKey(FirmwareDatabaseVariant variant)
    {
        var identity = Upper(variant.LogicalVariantId);
        return IsIdentity(identity) ? identity : LegacyLogicalVariantKey(variant);
    }

    /// <summary>
    /// The binary, its state, its label and its set of modifications; the LogicalVariantId is ignored.
    /// </summary>
    public static string LegacyLogicalVariantKey(FirmwareDatabaseVariant variant)
        => Hash("logical", Upper(variant.Sha256), State(variant), Upper(variant.VariantLabel), Modifications(variant));

    /// <summary>
    /// The binary, its state and its set of modifications: what the bytes are, whatever the label.
    /// </summary>
    public static string CoreVariantKey(FirmwareDatabaseVariant variant)
        => Hash("core", Upper(variant.Sha256), State(variant), Modifications(variant));

    /// <summary>
    /// Covers every serialized field of the normalized variant, so it changes whenever the content
    /// does. AddedAt and UpdatedAt are not serialized and do not count.
    /// </summary>
    public static string VariantKey(FirmwareDatabaseVariant variant) => Hash("variant", JsonSerializer.Serialize(Normalize(variant)));

    /// <summary>
    /// Upper-cases the hashes and keys, trims the label and trims the modification names, dropping
    /// blanks and repeats that differ only in case. Other fields are kept as they are.
    /// </summary>
    public static FirmwareDatabaseVariant Normalize(FirmwareDatabaseVariant variant) => variant with
    {
        Sha256 = Upper(variant.Sha256),
        VariantLabel = variant.VariantLabel?.Trim()!,
        ModificationNames = variant.ModificationNames?.Select(x => x?.Trim()).Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()!,
        LogicalVariantId = Upper(variant.LogicalVariantId),
        ParentOriginal = Normalize(variant.ParentOriginal),
        SameSoftware = Normalize(variant.SameSoftware)
    };

    private static FirmwareDatabaseReference? Normalize(FirmwareDatabaseReference? reference)
        => reference is null ? null : new FirmwareDatabaseReference(Upper(reference.Sha256), Upper(reference.VariantKey));

    private static string Upper(string? value) => value?.Trim().ToUpperInvariant() ?? "";

    private static string State(FirmwareDatabaseVariant variant) => ((int)variant.State).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The modification names as a set: order, case and blanks do not change the key.
    /// </summary>
    private static string Modifications(FirmwareDatabaseVariant variant)
        => string.Join('\u001F', (variant.ModificationNames ?? []).Select(Upper).Where(x => x.Length > 0).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal));

    /// <summary>
    /// The fields are hashed as one JSON array, so no two field lists share an encoding.
    /// </summary>
    private static string Hash(params string[] fields) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(fields)));
}
