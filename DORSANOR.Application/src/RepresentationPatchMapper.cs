namespace DORSANOR.Application;

/// <summary>
/// Carries a modification over to another representation of the same content. The change is the
/// set of bytes where modified differs from baseline; reference is the original representation
/// both were made against, and target holds that same original content, possibly laid out
/// differently (another file of the bundle, shifted content, LF expanded to CRLF).
/// </summary>
internal static class RepresentationPatchMapper
{
    private const byte Lf = 0x0A;
    private const byte Cr = 0x0D;

    /// <summary>
    /// Returns the target positions to write with their new values, empty when modified changes
    /// nothing, and null when a changed byte has no single place in the target. Three layouts are
    /// mapped: a target identical to the reference (same positions), the reference with LF
    /// expanded to CRLF (positions shifted by the LFs before them; a change that removes or adds an
    /// LF is refused), and otherwise content found again through the fingerprint chunks: a changed
    /// byte must lie in a reference chunk that occurs exactly once in each file, and keeps its
    /// offset within that chunk.
    /// </summary>
    public static async Task<IReadOnlyDictionary<int, byte>?> MapAsync(
        byte[] reference, byte[] baseline, byte[] modified, byte[] target, CancellationToken ct)
    {
        if (reference.Length != baseline.Length || baseline.Length != modified.Length)
        {
            return null;
        }
        List<int> changed = new();
        for (int index = 0; index < baseline.Length; index++)
        {
            if (baseline[index] != modified[index]) changed.Add(index);
        }
        Dictionary<int, byte> writes = new();
        if (changed.Count == 0)
        {
            return writes;
        }
        if (reference.AsSpan().SequenceEqual(target))
        {
            foreach (int index in changed) writes[index] = modified[index];
            return writes;
        }
        if (IsLfExpandedRepresentation(reference, target, ct))
        {
            // Each LF of the reference gains a CR in front of it in the target, so a byte moves by
            // the number of LFs before it.
            int next = 0, shift = 0;
            for (int index = 0; index < reference.Length && next < changed.Count; index++)
            {
                if (index == changed[next])
                {
                    if (reference[index] == Lf || modified[index] == Lf) return null;
                    writes[index + shift] = modified[index];
                    next++;
                }
                if (reference[index] == Lf) shift++;
            }
            return writes;
        }
        RepresentationFingerprint referencePrint = await RepresentationFingerprint.CreateAsync(new MemoryStream(reference, false), reference.Length, ct);
        RepresentationFingerprint targetPrint = await RepresentationFingerprint.CreateAsync(new MemoryStream(target, false), target.Length, ct);
        Dictionary<(string Digest, int Length), RepresentationChunk> targetUnique = Unique(targetPrint);
        HashSet<(string Digest, int Length)> referenceUnique = Unique(referencePrint).Keys.ToHashSet();
        IReadOnlyList<RepresentationChunk> chunks = referencePrint.Chunks;
        int chunk = 0;
        foreach (int index in changed)
        {
            ct.ThrowIfCancellationRequested();
            // Chunks are in file order; only meaningful content has one, so a change in padding or
            // fill finds none and cannot be placed.
            while (chunk < chunks.Count && chunks[chunk].Offset + chunks[chunk].Length <= index) chunk++;
            if (chunk == chunks.Count || chunks[chunk].Offset > index) return null;
            RepresentationChunk source = chunks[chunk];
            if (!referenceUnique.Contains((source.Digest, source.Length))
                || !targetUnique.TryGetValue((source.Digest, source.Length), out RepresentationChunk? place))
            {
                return null;
            }
            writes[checked((int)(place.Offset + (index - source.Offset)))] = modified[index];
        }
        return writes;
    }

    /// <summary>
    /// True when target is baseline with every LF (0x0A) written as CR LF, and baseline has at least
    /// one LF. A CR already in baseline stays as it is, so "\r\n" appears as "\r\r\n". The mapping
    /// is fully reversible, which is what makes such a target exact evidence.
    /// </summary>
    public static bool IsLfExpandedRepresentation(byte[] baseline, byte[] target, CancellationToken ct)
    {
        int lines = baseline.AsSpan().Count(Lf);
        if (lines == 0 || target.Length != (long)baseline.Length + lines)
        {
            return false;
        }
        int position = 0;
        for (int index = 0; index < baseline.Length; index++)
        {
            if ((index & 0xFFFFF) == 0) ct.ThrowIfCancellationRequested();
            if (baseline[index] == Lf && target[position++] != Cr) return false;
            if (target[position++] != baseline[index]) return false;
        }
        return true;
    }

    /// <summary>
    /// True when candidate carries the content of reference: identical bytes, or a fingerprint
    /// comparison that finds enough unique content in order (as for a modified copy of it). Files
    /// too small or too uniform to fingerprint count only when identical.
    /// </summary>
    public static async Task<bool> HasReferenceEvidenceAsync(byte[] reference, byte[] candidate, CancellationToken ct)
    {
        if (reference.Length == 0 || candidate.Length == 0)
        {
            return false;
        }
        if (reference.AsSpan().SequenceEqual(candidate))
        {
            return true;
        }
        RepresentationFingerprint referencePrint = await RepresentationFingerprint.CreateAsync(new MemoryStream(reference, false), reference.Length, ct);
        RepresentationFingerprint candidatePrint = await RepresentationFingerprint.CreateAsync(new MemoryStream(candidate, false), candidate.Length, ct);
        return RepresentationFingerprint.Compare(candidatePrint, referencePrint).IsPossible;
    }

    private static Dictionary<(string Digest, int Length), RepresentationChunk> Unique(RepresentationFingerprint print)
        => print.Chunks.GroupBy(x => (x.Digest, x.Length)).Where(x => x.Count() == 1).ToDictionary(x => x.Key, x => x.Single());
}
