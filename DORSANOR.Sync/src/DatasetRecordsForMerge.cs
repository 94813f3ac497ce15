/*
 * Builds a SyncDataset for one device that holds no records.
 */
using DORSANOR.Domain;

namespace DORSANOR.Sync;

internal static class DatasetRecordsForMerge
{
    /// <summary>
    /// Array.Empty returns cached shared arrays, so each call allocates only the dataset itself;
    /// the long starts at zero and the timestamp at the Unix epoch.
    /// </summary>
    internal static SyncDataset Empty(string device) =>
        new(
            device,
            0L,
            DateTimeOffset.UnixEpoch,
            Array.Empty<SyncBinaryDescriptor>(),
            Array.Empty<ProvenanceRecord>(),
            Array.Empty<FirmwareRecord>(),
            Array.Empty<SyncVariant>(),
            Array.Empty<SolutionVariant>(),
            Array.Empty<FirmwareRelationship>(),
            Array.Empty<Customer>(),
            Array.Empty<CustomerVehicle>(),
            Array.Empty<CustomerComment>(),
            Array.Empty<SyncAssociation>());
}
