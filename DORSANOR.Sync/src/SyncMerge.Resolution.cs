using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
namespace DORSANOR.Sync;
public static partial class SyncMerge
{
    /// <summary>
    /// Finds the user's choice for one entity. It is looked up under the entity's transport id (or
    /// the key's own text when there is none) and under the Guid its conflict reports, in "N" or
    /// "D" form, so a resolution given for a SyncConflict finds the entity again.
    /// </summary>
    private static SyncConflictResolution? Resolve<TKey>(string type, TKey id, IReadOnlyDictionary<SyncEntityKey, SyncConflictResolution>? resolutions, Func<TKey, string?>? transportId) where TKey : notnull
    {
        if (resolutions is null || resolutions.Count == 0) return null;
        var entityId = EntityId(id);
        foreach (var candidate in new[] { transportId?.Invoke(id) ?? KeyText(id), entityId.ToString("N"), entityId.ToString("D") })
            if (resolutions.TryGetValue(new SyncEntityKey(type, candidate), out var resolution)) return resolution;
        return null;
    }

    private static void Conflict<TKey>(TKey id, string type, List<SyncConflict> conflicts, string reason) where TKey : notnull =>
        conflicts.Add(new SyncConflict(type, EntityId(id), reason));

    /// <summary>
    /// A Guid key is its own entity id. Any other key (a tuple or a composite string) gets a stable
    /// Guid made from the first 16 bytes of the SHA-256 of its text, the same on every device.
    /// </summary>
    private static Guid EntityId<TKey>(TKey id) where TKey : notnull =>
        id is Guid guid ? guid : new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(KeyText(id))).AsSpan(0, 16));

    private static string KeyText<TKey>(TKey id) where TKey : notnull => id is Guid guid ? guid.ToString("N") : id.ToString() ?? "";
}
