/*
 * Describes a stored binary, validating every field at construction and normalizing hash case and
 * the timestamp to UTC.
 */
namespace DORSANOR.Domain;

public sealed record BinaryObject
{
    public Guid BinaryId { get; }

    public string Sha256 { get; }

    public long Size { get; }

    public string StorageKey { get; }

    public DateTimeOffset CreatedAt { get; }

    public BinaryObject(
        Guid binaryId,
        string sha256,
        long size,
        string storageKey,
        DateTimeOffset createdAt)
    {
        if (binaryId == Guid.Empty || size <= 0) {
            throw new ArgumentException("Invalid binary identity.");
        }

        // Accepts exactly 64 hex digits in either case.
        if (sha256.Length != 64 || !sha256.All(Uri.IsHexDigit)) {
            throw new ArgumentException("Invalid SHA-256.");
        }

        // The "N" format means 32 hex digits with no hyphens or braces.
        if (!Guid.TryParseExact(storageKey, "N", out _)) {
            throw new ArgumentException("Invalid storage key.");
        }

        BinaryId = binaryId;
        // Uppercasing lets equal hashes compare equal under record equality.
        Sha256 = sha256.ToUpperInvariant();
        Size = size;
        StorageKey = storageKey;
        CreatedAt = createdAt.ToUniversalTime();
    }
}
