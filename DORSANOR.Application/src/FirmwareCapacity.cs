namespace DORSANOR.Application;

/// <summary>
/// Capacity check run before new firmware bytes are stored. The hashes the library holds now (the
/// binaries of active variants and of their bundle files) and the candidate hashes go to the
/// feature access, which throws when the stored set would pass the limit. Without a feature
/// access there is no limit and nothing is read.
/// </summary>
public static class FirmwareCapacity
{
    public static async Task EnsureAsync(IMetadataRepository metadata, IDorsanorFeatureAccess? featureAccess,
        IEnumerable<string> candidateSha256s, CancellationToken ct)
    {
        if (featureAccess is null) return;
        // Case-insensitive, so the same firmware stored under either hex case counts once.
        var current = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in await metadata.ListAsync(ct: ct))
        {
            current.Add(entry.Binary.Sha256);
            foreach (var file in await metadata.BundleFilesAsync(entry.Variant.VariantId, ct)) current.Add(file.Binary.Sha256);
        }
        var candidates = candidateSha256s.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        await featureAccess.EnsureFirmwareCapacityAsync(current, candidates, ct);
    }
}
