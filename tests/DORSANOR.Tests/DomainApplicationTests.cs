/*
 * Tests domain and application rules that need no files or server. RepresentationPatchMapper is
 * run on seeded random buffers and ASCII text, and its results are checked by applying the
 * returned offset-to-byte writes. FirmwareCapacity and CustomerService run against in-memory
 * doubles. A DispatchProxy-backed repository answers by method name and records each call. An
 * access double records the hashes it is handed, and a notifier records mutation names. The rest
 * checks lock timing, lockout durations, modification-name selection and the integer values of
 * stored enums.
 */
using System.Reflection;
using System.Text;
using DORSANOR.Application;
using DORSANOR.Domain;
using Xunit;

namespace DORSANOR.Tests;

/// <summary>
/// Rules that the Domain and Application parts hold by themselves: patch mapping between
/// representations, the capacity hand-over, the customer service's guards, the local lock rules and
/// the stored enum values the jobs sort on.
/// </summary>
public sealed class DomainApplicationTests
{
    /// <summary>
    /// A fixed seed gives the same bytes on every run, so offsets used in the tests always point at
    /// the same content.
    /// </summary>
    private static byte[] Random(int length, int seed)
    {
        var bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// Writes map an offset to its new byte; the target is copied so the original stays intact for
    /// comparison.
    /// </summary>
    private static byte[] Apply(byte[] target, IReadOnlyDictionary<int, byte> writes)
    {
        var result = target.ToArray();
        foreach (var write in writes) result[write.Key] = write.Value;
        return result;
    }

    /// <summary>
    /// XOR with the nonzero 0x5A always changes a byte, so each listed position really differs; a
    /// position listed twice flips back to its original value.
    /// </summary>
    private static byte[] Modify(byte[] baseline, params int[] positions)
    {
        var modified = baseline.ToArray();
        foreach (var position in positions) modified[position] ^= 0x5A;
        return modified;
    }

    [Fact]
    public async Task PatchMapperWritesTheChangeOnAnIdenticalTarget()
    {
        // 64 KiB of content, with changes at 100, 101 and 40000.
        var reference = Random(64 * 1024, 1);
        var modified = Modify(reference, 100, 101, 40000);
        // With the target identical to the reference, each of the three changed bytes maps to one
        // write at the same offset.
        var writes = await RepresentationPatchMapper.MapAsync(reference, reference, modified, reference.ToArray(), default);
        Assert.Equal(3, writes!.Count);
        Assert.Equal(modified, Apply(reference, writes));
        // No change yields an empty set of writes, not null; null is kept for refusals in the
        // tests below.
        Assert.Empty((await RepresentationPatchMapper.MapAsync(reference, reference, reference, reference, default))!);
    }

    [Fact]
    public async Task PatchMapperFollowsContentMovedInTheTarget()
    {
        var reference = Random(256 * 1024, 2);
        var header = Random(5000, 3);
        // The target holds the reference after a 5000-byte header, so a change at 150000 must be
        // written at 155000.
        var target = header.Concat(reference).ToArray();
        var modified = Modify(reference, 150000, 150001, 150300);
        var writes = await RepresentationPatchMapper.MapAsync(reference, reference, modified, target, default);
        Assert.NotNull(writes);
        Assert.Equal(header.Concat(modified).ToArray(), Apply(target, writes!));
    }

    [Fact]
    public async Task PatchMapperRefusesAmbiguousOrMissingPlaces()
    {
        var reference = Random(256 * 1024, 4);
        var modified = Modify(reference, 150000);
        // The content twice: the changed chunk has two places.
        Assert.Null(await RepresentationPatchMapper.MapAsync(reference, reference, modified, reference.Concat(reference).ToArray(), default));
        // A change inside fill has no chunk to anchor it.
        var filled = reference.ToArray();
        // Sets 20000 bytes from offset 100000 to 0xFF; the change at 110000 then sits in the
        // middle of that run.
        Array.Fill(filled, (byte)0xFF, 100000, 20000);
        // A 16-byte prefix shifts the target, so the change can only be placed by finding content
        // around it, and inside the fill there is none.
        Assert.Null(await RepresentationPatchMapper.MapAsync(filled, filled, Modify(filled, 110000), Random(16, 5).Concat(filled).ToArray(), default));
        // Another content altogether.
        Assert.Null(await RepresentationPatchMapper.MapAsync(reference, reference, modified, Random(256 * 1024, 6), default));
        // Baseline and modified of different lengths are no byte change.
        Assert.Null(await RepresentationPatchMapper.MapAsync(reference, reference, reference[..^1], reference, default));
    }

    [Fact]
    public async Task PatchMapperShiftsThroughLfExpansionAndRefusesLineChanges()
    {
        // The baseline mixes LF and CRLF endings. In the target a CR is put before every LF, so an
        // existing CRLF becomes CR CR LF.
        var baseline = Encoding.ASCII.GetBytes("first line\nsecond\r\nthird\nend");
        var target = Encoding.ASCII.GetBytes("first line\r\nsecond\r\r\nthird\r\nend");
        Assert.True(RepresentationPatchMapper.IsLfExpandedRepresentation(baseline, target, default));
        Assert.False(RepresentationPatchMapper.IsLfExpandedRepresentation(baseline, baseline, default));
        // Doubling each LF also lengthens the text but is not CR insertion, so it is rejected.
        Assert.False(RepresentationPatchMapper.IsLfExpandedRepresentation(baseline, Encoding.ASCII.GetBytes("first line\n\nsecond\r\n\nthird\n\nend"), default));
        // Same length and same line endings as the baseline; only letters change.
        var modified = Encoding.ASCII.GetBytes("first line\nSECOND\r\nthird\nEnd");
        var writes = await RepresentationPatchMapper.MapAsync(baseline, baseline, modified, target, default);
        // Each write moves by one byte for every LF before it. "SECOND" starts at baseline offset
        // 11, after the 11 bytes of "first line" and LF, and lands at 12 in the target.
        Assert.Equal("first line\r\nSECOND\r\r\nthird\r\nEnd", Encoding.ASCII.GetString(Apply(target, writes!)));
        // Replacing a line ending, or adding one as in the next line, changes the line structure
        // and gets no writes.
        Assert.Null(await RepresentationPatchMapper.MapAsync(baseline, baseline, Encoding.ASCII.GetBytes("first lineXsecond\r\nthird\nend"), target, default));
        Assert.Null(await RepresentationPatchMapper.MapAsync(baseline, baseline, Encoding.ASCII.GetBytes("first\nline\nsecond\r\nthird\nend"), target, default));
    }

    [Fact]
    public async Task ReferenceEvidenceNeedsTheSameContent()
    {
        var reference = Random(256 * 1024, 7);
        // Three scattered byte changes in 256 KiB still count as the same content.
        Assert.True(await RepresentationPatchMapper.HasReferenceEvidenceAsync(reference, Modify(reference, 1000, 90000, 200000), default));
        // Tiny identical buffers also pass; a single differing byte in the small buffers below
        // does not.
        Assert.True(await RepresentationPatchMapper.HasReferenceEvidenceAsync(new byte[] { 1, 2 }, new byte[] { 1, 2 }, default));
        Assert.False(await RepresentationPatchMapper.HasReferenceEvidenceAsync(reference, Random(256 * 1024, 8), default));
        Assert.False(await RepresentationPatchMapper.HasReferenceEvidenceAsync(new byte[] { 1, 2 }, new byte[] { 1, 3 }, default));
    }

    [Fact]
    public async Task CapacityHandsCurrentAndCandidateHashesToTheAccess()
    {
        var repository = new Repository();
        var first = repository.AddEntry("AA".PadRight(64, 'A'));
        repository.AddEntry("BB".PadRight(64, 'B'));
        // Bundles are keyed by the VariantId that AddEntry returns, and the first entry's bundle
        // repeats the entry's own hash in lowercase.
        repository.Bundles[first] = ["cc".PadRight(64, 'c'), "aa".PadRight(64, 'a')];
        var access = new Access();
        await FirmwareCapacity.EnsureAsync(repository.Proxy, access, ["DD".PadRight(64, 'D'), "dd".PadRight(64, 'd')], default);
        // AA, BB and CC remain: the lowercase copy of AA is merged with it, so duplicates that
        // differ only in case count once.
        Assert.Equal(3, access.Current!.Count);
        Assert.Contains("CC".PadRight(64, 'C'), access.Current, StringComparer.OrdinalIgnoreCase);
        // The two candidates differ only in case and are handed over as one.
        Assert.Single(access.Candidates!);
        // Without an access there is no limit and the library is not read.
        await FirmwareCapacity.EnsureAsync(new Repository { Refuse = true }.Proxy, null, ["DD".PadRight(64, 'D')], default);
    }

    [Fact]
    public async Task CustomerServiceValidatesGatesAndReportsMissingCustomers()
    {
        var repository = new Repository();
        var changes = new Changes();
        var service = new CustomerService(repository.Proxy, new Log(), changes, new Access());
        // Blank name, empty comment and an empty Guid are each rejected as invalid input.
        Assert.Equal(ErrorCode.InvalidInput, (await service.SaveAsync(new CustomerEdit(null, "  "))).Error);
        Assert.Equal(ErrorCode.InvalidInput, (await service.SaveCommentAsync(Guid.NewGuid(), null, "")).Error);
        Assert.Equal(ErrorCode.InvalidInput, (await service.LinkFirmwareAsync(Guid.NewGuid(), Guid.Empty, Guid.NewGuid())).Error);
        // No repository call was recorded, so these checks happen before the store is reached.
        Assert.Empty(repository.Calls);
        // The repository answers every customer lookup with null, which becomes NotFound.
        Assert.Equal(ErrorCode.NotFound, (await service.DetailsAsync(Guid.NewGuid())).Error);
        var saved = await service.SaveAsync(new CustomerEdit(null, "Garage"));
        Assert.True(saved.Succeeded);
        // Saving a new customer reports exactly one committed mutation to the notifier.
        Assert.Equal(["CustomerCreated"], changes.Mutations);
        // A refused Workshop feature stops every call before the store.
        repository.Calls.Clear();
        // No notifier here; the access double refuses only the Workshop feature.
        var refused = new CustomerService(repository.Proxy, new Log(), null, new Access { Refused = DorsanorFeature.Workshop });
        Assert.Equal(ErrorCode.EntitlementRequired, (await refused.SearchAsync()).Error);
        Assert.Empty(repository.Calls);
    }

    [Fact]
    public void InactivityLockLocksAtTheTimeoutUntilUnlocked()
    {
        var start = DateTimeOffset.UnixEpoch;
        // A configured lock starts locked.
        var state = new InactivityLockState(TimeSpan.FromMinutes(5), start, configured: true);
        Assert.True(state.IsLocked);
        state.RecordActivity(start.AddMinutes(4));
        // Activity alone does not unlock; the session stays locked until Unlock.
        Assert.True(state.Check(start.AddMinutes(4), true));
        state.Unlock(start.AddMinutes(4));
        state.RecordActivity(start.AddMinutes(6));
        // Last activity at 6 minutes plus the 5-minute timeout puts the lock at 11 minutes; the
        // check at that exact time locks.
        Assert.False(state.Check(start.AddMinutes(10).AddTicks(-1), true));
        Assert.True(state.Check(start.AddMinutes(11), true));
        // Switching the gate off never leaves the session locked.
        Assert.False(state.Check(start.AddMinutes(12), false));
        // Without configuration the state never starts locked.
        Assert.False(new InactivityLockState(TimeSpan.FromMinutes(5), start, configured: false).IsLocked);
    }

    [Fact]
    public void LockoutGrowsWithFailuresAndStopsGrowing()
    {
        // Two failures cause no lockout; the third gives 15 minutes, and later failures give
        // longer times.
        Assert.Null(LocalAccessPolicy.LockoutDuration(2));
        Assert.Equal(TimeSpan.FromMinutes(15), LocalAccessPolicy.LockoutDuration(3));
        Assert.Equal(TimeSpan.FromHours(12), LocalAccessPolicy.LockoutDuration(4));
        Assert.Equal(TimeSpan.FromHours(36), LocalAccessPolicy.LockoutDuration(5));
        Assert.Equal(TimeSpan.FromDays(28), LocalAccessPolicy.LockoutDuration(7));
        // From 25 failures up to int.MaxValue the duration no longer grows, and the large count
        // does not overflow.
        Assert.Equal(LocalAccessPolicy.LockoutDuration(25), LocalAccessPolicy.LockoutDuration(int.MaxValue));
        var status = new LocalAccessLockoutStatus(5, DateTimeOffset.UnixEpoch.AddHours(1));
        // Five failures so far: the next, sixth failure would lock for 14 days, between the 36
        // hours of the fifth and the 28 days of the seventh.
        Assert.Equal(TimeSpan.FromDays(14), status.NextFailureLockout);
        Assert.True(status.IsLocked(DateTimeOffset.UnixEpoch));
        // The end instant is exclusive: at exactly the stored time the account is no longer
        // locked.
        Assert.False(status.IsLocked(DateTimeOffset.UnixEpoch.AddHours(1)));
    }

    [Fact]
    public void EffectiveModificationNamesPreferTheList()
    {
        // With no list, the single name is the only effective name.
        var edit = new LibraryEdit(Guid.NewGuid(), new UserMetadata(), FirmwareState.Solution, "", "Stage1");
        Assert.Equal(["Stage1"], edit.EffectiveModificationNames);
        Assert.Equal(["A", "B"], (edit with { ModificationNames = ["A", "B"] }).EffectiveModificationNames);
        // A whitespace-only single name gives an empty list rather than a blank entry.
        Assert.Empty((edit with { ModificationName = "  " }).EffectiveModificationNames);
    }

    [Fact]
    public void StoredEnumsStayInTheirColumnsAndKeepTheirOrder()
    {
        // CHECK constraints of the migrations: Status 0..4, Readiness / State / Kind / Origin 0..2.
        Assert.All(Enum.GetValues<SourceEvidenceStatus>(), x => Assert.InRange((int)x, 0, 4));
        Assert.All(Enum.GetValues<SourceGenerationReadiness>(), x => Assert.InRange((int)x, 0, 2));
        Assert.All(Enum.GetValues<FirmwareState>(), x => Assert.InRange((int)x, 0, 2));
        Assert.All(Enum.GetValues<RelationshipKind>(), x => Assert.InRange((int)x, 0, 2));
        Assert.All(Enum.GetValues<EvidenceOrigin>(), x => Assert.InRange((int)x, 0, 2));
        Assert.All(Enum.GetValues<SourceArtifactKind>(), x => Assert.InRange((int)x, 0, 2));
        // Candidates sort descending on these.
        Assert.True(SourceEvidenceStatus.Exact > SourceEvidenceStatus.Structural);
        Assert.True(SourceGenerationReadiness.Verified > SourceGenerationReadiness.Experimental
            && SourceGenerationReadiness.Experimental > SourceGenerationReadiness.Blocked);
        // The relationship kind the store writes for a parent is the one shown as family.
        Assert.Equal(0, (int)RelationshipKind.Modification);
    }

    /// <summary>A metadata repository answering the library, bundle and customer calls from memory.</summary>
    private sealed class Repository
    {
        /// <summary>
        /// Every handled call's method name, used to show that guards stop before the store.
        /// </summary>
        public readonly List<string> Calls = new();
        public readonly List<LibraryEntry> Entries = new();
        public readonly Dictionary<Guid, string[]> Bundles = new();
        /// <summary>
        /// When set, any call throws before being recorded, so a test passes only if the repository
        /// is never touched.
        /// </summary>
        public bool Refuse;
        public IMetadataRepository Proxy { get; }

        public Repository()
        {
            // DispatchProxy.Create needs a public, non-sealed proxy type with a parameterless
            // constructor, which is why Dispatch is declared public. The proxy instance derives
            // from it, hence the cast through object.
            Proxy = DispatchProxy.Create<IMetadataRepository, Dispatch>();
            ((Dispatch)(object)Proxy).Handler = Invoke;
        }

        public Guid AddEntry(string sha)
        {
            // Each entry gets a random id and object name; only the hash matters to the capacity
            // test.
            var binary = new BinaryObject(Guid.NewGuid(), sha, 1, Guid.NewGuid().ToString("N"), DateTimeOffset.UnixEpoch);
            var variant = new FirmwareVariant(Guid.NewGuid(), Guid.NewGuid(), binary.BinaryId, FirmwareState.Original, "");
            Entries.Add(new LibraryEntry(binary, new FirmwareRecord(variant.FirmwareId, new UserMetadata()), variant, "",
                new ProvenanceRecord(Guid.NewGuid(), binary.BinaryId, "", "", default, default, "")));
            return variant.VariantId;
        }

        /// <summary>
        /// Unlisted methods throw NotSupportedException, so an unexpected repository call fails the
        /// test.
        /// </summary>
        private object? Invoke(MethodInfo method, object?[]? args)
        {
            if (Refuse) throw new InvalidOperationException(method.Name);
            Calls.Add(method.Name);
            return method.Name switch
            {
                nameof(IMetadataRepository.ListAsync) => Task.FromResult<IReadOnlyList<LibraryEntry>>(Entries),
                nameof(IMetadataRepository.BundleFilesAsync) => Task.FromResult<IReadOnlyList<FirmwareBundleFileDetail>>(
                    (Bundles.GetValueOrDefault((Guid)args![0]!) ?? []).Select(sha => new FirmwareBundleFileDetail(
                        new FirmwareBundleFile(Guid.NewGuid(), (Guid)args[0]!, Guid.NewGuid(), Guid.NewGuid(), "", 0),
                        new BinaryObject(Guid.NewGuid(), sha, 1, Guid.NewGuid().ToString("N"), default),
                        new ProvenanceRecord(Guid.NewGuid(), Guid.NewGuid(), "", "", default, default, ""))).ToArray()),
                nameof(IMetadataRepository.CustomerAsync) => Task.FromResult<CustomerDetails?>(null),
                nameof(IMetadataRepository.CustomersAsync) => Task.FromResult<IReadOnlyList<Customer>>([]),
                nameof(IMetadataRepository.SaveCustomerAsync) => Task.FromResult(Guid.NewGuid()),
                _ => throw new NotSupportedException(method.Name)
            };
        }
    }

    public class Dispatch : DispatchProxy
    {
        /// <summary>
        /// Assigned right after Create; until then it stays null.
        /// </summary>
        public Func<MethodInfo, object?[]?, object?> Handler = null!;
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => Handler(targetMethod!, args);
    }

    private sealed class Access : IDorsanorFeatureAccess
    {
        public DorsanorFeature? Refused;
        public IReadOnlyCollection<string>? Current, Candidates;
        /// <summary>
        /// Every feature is allowed except Refused; with Refused left null, all are allowed.
        /// </summary>
        public Task<DorsanorFeatureDecision> CheckAsync(DorsanorFeature feature, CancellationToken ct = default)
            => Task.FromResult(new DorsanorFeatureDecision(feature != Refused, feature != Refused ? ErrorCode.None : ErrorCode.EntitlementRequired));
        public Task<DorsanorFeatureDecision> ConsumeConfigurationAsync(CancellationToken ct = default)
            => Task.FromResult(new DorsanorFeatureDecision(true, ErrorCode.None));
        public Task EnsureFirmwareCapacityAsync(IReadOnlyCollection<string> currentSha256s, IReadOnlyCollection<string> candidateSha256s, CancellationToken ct = default)
        {
            // Keeps the collections exactly as handed over so tests can count and search them.
            Current = currentSha256s;
            Candidates = candidateSha256s;
            return Task.CompletedTask;
        }
    }

    private sealed class Changes : IPersistentChangeNotifier
    {
        public readonly List<string> Mutations = new();
        public void Committed(string mutation) => Mutations.Add(mutation);
    }

    private sealed class Log : IAuditLog
    {
        /// <summary>
        /// Audit events are discarded; no test here checks them.
        /// </summary>
        public void Write(string eventName, string outcome, string? objectId = null) { }
    }
}
