using DORSANOR.Domain;

namespace DORSANOR.Application;

/// <summary>The local metadata database.</summary>
public interface IMetadataRepository
{
    /// <summary>
    /// Expected to run before any other member touches the store.
    /// </summary>
    Task InitializeAsync(CancellationToken ct = default);
    /// <summary>
    /// The returned session carries the import; its lifetime belongs to the caller.
    /// </summary>
    Task<IImportSession> BeginImportAsync(CancellationToken ct = default);
    /// <summary>
    /// Empty search and null state apply no filter, so the default methods below use this call to
    /// read the whole library.
    /// </summary>
    Task<IReadOnlyList<LibraryEntry>> ListAsync(string search = "", FirmwareState? state = null, CancellationToken ct = default);
    Task<LibraryStatistics> StatisticsAsync(CancellationToken ct = default);
    /// <summary>Payload bytes for the promoted version of a variant, or <c>null</c>.</summary>
    Task<BinaryObject?> GetVariantBinaryAsync(Guid variantId, CancellationToken ct = default);
    /// <summary>An active record with this exact hash (always most useful: an origin or a duplicate).</summary>
    Task<BinaryObject?> FindBinaryAsync(string sha256, CancellationToken ct = default);
    /// <summary>Payload deleted but origin kept — what makes a late re-import explainable.</summary>
    Task<IReadOnlyList<LibraryEntry>> DeletedByShaAsync(string sha256, CancellationToken ct = default);
    /// <summary>Distinct origins ever used to import firmware data.</summary>
    Task<IReadOnlyList<string>> SourceValuesAsync(CancellationToken ct = default);
    /// <summary>Permanent relationships between variants — deliberately different from customer→firmware links.</summary>
    Task<IReadOnlyList<FirmwareRelationship>> RelationshipsAsync(CancellationToken ct = default);
    /// <summary>Customers matching the free-text search; an empty search returns them all.</summary>
    Task<IReadOnlyList<Customer>> CustomersAsync(string search = "", CancellationToken ct = default);
    /// <summary>One customer with its vehicles, comments and linked firmware; null when it does not exist.</summary>
    Task<CustomerDetails?> CustomerAsync(Guid id, CancellationToken ct = default);
    /// <summary>Create (<c>edit.CustomerId</c> null) or update a customer. Returns the customer's id.</summary>
    Task<Guid> SaveCustomerAsync(CustomerEdit edit, CancellationToken ct = default);
    /// <summary>Create (<c>edit.VehicleId</c> null) or update a vehicle. Returns the vehicle's id.</summary>
    Task<Guid> SaveVehicleAsync(CustomerVehicleEdit edit, CancellationToken ct = default);
    /// <summary>Delete a customer together with its vehicles, comments and firmware links.</summary>
    Task DeleteCustomerAsync(Guid customerId, CancellationToken ct = default);
    /// <summary>Delete one vehicle of a customer together with its firmware links.</summary>
    Task DeleteVehicleAsync(Guid customerId, Guid vehicleId, CancellationToken ct = default);
    /// <summary>Create (<c>commentId</c> null) or update a customer comment. Returns the comment's id.</summary>
    Task<Guid> SaveCommentAsync(Guid customerId, Guid? commentId, string body, string author = "", CancellationToken ct = default);
    /// <summary>Delete one customer comment.</summary>
    Task DeleteCommentAsync(Guid customerId, Guid commentId, CancellationToken ct = default);
    /// <summary>Attach a firmware to a customer's vehicle; repeating the same link is a no-op.</summary>
    Task LinkCustomerFirmwareAsync(Guid customerId, Guid vehicleId, Guid variantId, CancellationToken ct = default);
    /// <summary>Remove a customer→firmware link. The firmware itself stays in the library.</summary>
    Task UnlinkCustomerFirmwareAsync(Guid customerId, Guid vehicleId, Guid variantId, CancellationToken ct = default);
    /// <summary>Metadata and payload state of one existing firmware, for target-directed upload workflows.</summary>
    async Task<LibraryEntry?> LibraryEntryAsync(Guid id, CancellationToken ct) => (await ListAsync(ct: ct)).FirstOrDefault(entry => entry.Variant.VariantId == id);
    /// <summary>Firmwares with the exact hardware/software numbers, excluding one firmware.</summary>
    async Task<IReadOnlyList<LibraryEntry>> HardwareSoftwareMatchesAsync(string hw, string sw, Guid? excluded, string search, FirmwareState? state, CancellationToken ct) =>
        (await ListAsync(search, state, ct)).Where(entry => entry.Variant.VariantId != excluded &&
            (hw.Length > 0 || sw.Length > 0) &&
            (hw.Length == 0 || entry.Firmware.UserMetadata.Hw.Trim().Equals(hw, StringComparison.OrdinalIgnoreCase)) &&
            (sw.Length == 0 || entry.Firmware.UserMetadata.Sw.Trim().Equals(sw, StringComparison.OrdinalIgnoreCase))).ToArray();
    /// <summary>Indexed top-of-tree presentation projection; catalogs without one use their flat list.</summary>
    Task<LibraryOverview?> LibraryOverviewAsync(CancellationToken ct) => Task.FromResult<LibraryOverview?>(null);
    /// <summary>Rows for one existing path; catalogs without a materialized index filter their flat list.</summary>
    Task<IReadOnlyList<LibraryEntry>> BrowseLibraryAsync(LibraryFolderPath path, string search, FirmwareState? state, CancellationToken ct) => ListAsync(search, state, ct);
    /// <summary>
    /// Default ignores the hash and bundle owners and returns the whole flat list; callers must do
    /// their own filtering.
    /// </summary>
    Task<IReadOnlyList<LibraryEntry>> FirmwareContextCandidatesAsync(string sha256, IReadOnlyCollection<Guid> bundleOwners, CancellationToken ct) => ListAsync(ct: ct);
    Task<IReadOnlyList<FirmwareRelationshipClassification>> RelationshipClassificationsAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<FirmwareRelationshipClassification>>([]);
    /// <summary>
    /// Uses the indexed classifications whenever the store returns at least one; only an empty
    /// result falls back to mapping RelationshipsAsync, so variantIds does not narrow either path.
    /// </summary>
    async Task<IReadOnlyList<FirmwareRelationshipClassification>> FirmwareContextRelationshipsAsync(IReadOnlyCollection<Guid> variantIds, CancellationToken ct)
    {
        var indexed = await RelationshipClassificationsAsync(ct);
        if (indexed.Count > 0)
            return indexed;
        // Replaces maps to Replaced and every other kind maps to BaseReplaced, so a new
        // RelationshipKind shows as BaseReplaced unless this mapping changes.
        return [.. (await RelationshipsAsync(ct)).Select(x => new FirmwareRelationshipClassification(x.RelationshipId, x.FromVariantId, x.ToVariantId,
            x.Kind == RelationshipKind.Replaces ? FirmwareRelationshipDisplayKind.Replaced : FirmwareRelationshipDisplayKind.BaseReplaced))];
    }

    /// <summary>Destroy the promoted version of a variant and its customer links; deleted entries become undiscoverable.</summary>
    Task<FirmwareDeletion> DeleteVariantAsync(Guid variantId, CancellationToken ct = default) => Task.FromException<FirmwareDeletion>(new OperationFailure(ErrorCode.InvalidInput));

    /// <summary>
    /// Stores without editing support fail with InvalidInput rather than silently ignoring the
    /// edit.
    /// </summary>
    Task UpdateLibraryEntryAsync(LibraryEdit edit, CancellationToken ct = default) => Task.FromException(new OperationFailure(ErrorCode.InvalidInput));

    /// <summary>
    /// Stores without an index report no relationships for any variant.
    /// </summary>
    Task<IReadOnlyList<FirmwareRelationshipDetail>> RelationshipDetailsAsync(Guid variantId, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<FirmwareRelationshipDetail>>([]);

    Task<IReadOnlyList<FirmwareBundleFileDetail>> BundleFilesAsync(Guid variantId, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<FirmwareBundleFileDetail>>([]);

    Task<IReadOnlyList<FirmwareBundleFileDetail>> BundleMatchesAsync(Guid binaryId, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<FirmwareBundleFileDetail>>([]);

    /// <summary>
    /// Default removes nothing and returns no payloads, so the caller has no backing files to
    /// delete.
    /// </summary>
    Task<IReadOnlyList<BinaryObject>> RemoveBundleFilesAsync(Guid ownerVariantId, IReadOnlyList<Guid> componentIds, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<BinaryObject>>([]);

    /// <summary>
    /// Null here means the store has no bundle payloads, the same as an unknown component id.
    /// </summary>
    Task<BinaryObject?> GetBundleFileBinaryAsync(Guid componentId, CancellationToken ct = default) => Task.FromResult<BinaryObject?>(null);

    /// <summary>
    /// Stores without relationship support reject linking with InvalidInput, while the read-side
    /// defaults return empty lists.
    /// </summary>
    Task LinkRelatedFirmwareAsync(Guid variantId, Guid relatedVariantId, string note, CancellationToken ct = default) => Task.FromException(new OperationFailure(ErrorCode.InvalidInput));

    /// <summary>All vehicles of all customers, for narrowing the per-firmware link choices.</summary>
    async Task<IReadOnlyList<CustomerVehicle>> CustomerVehiclesAsync(CancellationToken ct = default)
    {
        // Issues one CustomerAsync call per customer, so the default costs N+1 store queries.
        var vehicles = new List<CustomerVehicle>();
        foreach (var customer in await CustomersAsync(ct: ct))
        {
            var details = await CustomerAsync(customer.CustomerId, ct);
            // A customer deleted between the list and the detail lookup comes back null and is
            // skipped.
            if (details is not null) vehicles.AddRange(details.Vehicles);
        }
        return vehicles;
    }
}

/// <summary>Result of deleting a firmware; the caller decides on the stored backing file.</summary>
public sealed record FirmwareDeletion(BinaryObject Binary, bool DeletePayload)
{
    /// <summary>
    /// Extra payloads the caller may remove besides Binary; empty unless the store sets it.
    /// </summary>
    public IReadOnlyList<BinaryObject> AdditionalPayloadsToDelete { get; init; } = [];
}
/// <summary>
/// DisplayKind is the presentation form of a relationship, not the stored RelationshipKind.
/// </summary>
public sealed record FirmwareRelationshipClassification(Guid RelationshipId, Guid FromVariantId, Guid ToVariantId, FirmwareRelationshipDisplayKind DisplayKind);
public sealed record FirmwareRelationshipDetail(Guid RelationshipId, FirmwareRelationshipDisplayKind DisplayKind, LibraryEntry Related, string Note);
