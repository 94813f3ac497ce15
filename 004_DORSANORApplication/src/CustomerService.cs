using DORSANOR.Domain;

namespace DORSANOR.Application;

/// <summary>
/// A null VehicleId means a new vehicle; the string fields default to empty rather than null.
/// </summary>
public sealed record CustomerVehicleEdit(
    Guid? VehicleId,
    Guid CustomerId,
    string Vin = "",
    string Registration = "",
    string Make = "",
    string Model = "",
    string Generation = "",
    string Year = "",
    string Engine = "",
    string Note = "",
    string EngineCode = "",
    string EcuManufacturer = "",
    string EcuFamily = "",
    string Hw = "",
    string Sw = "");

/// <summary>
/// Pairs a stored firmware entry with the vehicle it is linked to.
/// </summary>
public sealed record CustomerFirmware(Guid VehicleId, LibraryEntry Firmware);

public sealed record CustomerDetails(
    Customer Customer,
    IReadOnlyList<CustomerVehicle> Vehicles,
    IReadOnlyList<CustomerComment> Comments,
    IReadOnlyList<CustomerFirmware> Firmware);

public sealed record CustomerLinkOptions(IReadOnlyList<Customer> Customers, IReadOnlyList<CustomerVehicle> Vehicles);

public interface ICustomerService
{
    Task<Outcome<IReadOnlyList<Customer>>> SearchAsync(string search = "");

    Task<Outcome<CustomerDetails>> DetailsAsync(Guid customerId);

    Task<Outcome<Guid>> SaveAsync(CustomerEdit edit);

    Task<Outcome<Guid>> SaveVehicleAsync(CustomerVehicleEdit edit);

    Task<Outcome<Guid>> SaveCommentAsync(Guid customerId, Guid? commentId, string body, string author = "");

    Task<Outcome<bool>> DeleteCommentAsync(Guid customerId, Guid commentId);

    Task<Outcome<bool>> LinkFirmwareAsync(Guid customerId, Guid vehicleId, Guid variantId);

    Task<Outcome<bool>> UnlinkFirmwareAsync(Guid customerId, Guid vehicleId, Guid variantId);

    /// <summary>
    /// Default method: gathers every customer from an unfiltered search, then loads details per
    /// customer, one awaited call each, so cost grows with the customer count. The first failure
    /// from either call is returned as is and no partial list is produced.
    /// </summary>
    async Task<Outcome<CustomerLinkOptions>> LinkOptionsAsync()
    {
        var customers = await this.SearchAsync();
        if (!customers.Succeeded)
        {
            return Outcome<CustomerLinkOptions>.Failure(customers.Error);
        }

        var vehicles = new List<CustomerVehicle>();
        foreach (var customer in customers.Value)
        {
            var details = await this.DetailsAsync(customer.CustomerId);
            if (!details.Succeeded)
            {
                return Outcome<CustomerLinkOptions>.Failure(details.Error);
            }

            // Vehicles from all customers end up in one flat list; each still carries its own
            // owner, so consumers must not assume order groups them.
            vehicles.AddRange(details.Value.Vehicles);
        }

        return new Outcome<CustomerLinkOptions>(
            new CustomerLinkOptions(customers.Value, vehicles),
            ErrorCode.None);
    }

    // Default-failing so existing implementers compile unchanged.
    Task<Outcome<bool>> DeleteCustomerAsync(Guid customerId)
        => Task.FromResult(Outcome<bool>.Failure(ErrorCode.InvalidInput));

    /// <summary>
    /// Like DeleteCustomerAsync, this always reports InvalidInput unless an implementation
    /// overrides it.
    /// </summary>
    Task<Outcome<bool>> DeleteVehicleAsync(Guid customerId, Guid vehicleId)
        => Task.FromResult(Outcome<bool>.Failure(ErrorCode.InvalidInput));
}
