/*
 * Defines the customer-book contract and its repository-backed implementation. Callers search
 * customers, load one customer's vehicles, comments and firmware links, and save or delete those
 * parts. Each implementation method wraps its work in Guard, which checks the Workshop feature,
 * runs the action and turns exceptions into an Outcome with an ErrorCode. Writes check their ids
 * and text before touching the repository. Only after the repository call returns does Changed
 * notify and audit. The default LinkOptionsAsync is built from SearchAsync and DetailsAsync alone.
 */
using DORSANOR.Domain;

namespace DORSANOR.Application;

/// <summary>
/// A null VehicleId makes SaveVehicleAsync log CustomerVehicleCreated, otherwise
/// CustomerVehicleUpdated. Text fields default to empty strings, so an edit that sets only some of
/// them still passes Validate, which rejects null.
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
/// Pairs a library entry with the vehicle it is linked to.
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
    /// Runs an unfiltered search, then loads details for each customer in turn to gather their
    /// vehicles, so N customers cost N+1 service calls. The first failure, from the search or any
    /// details call, ends the call with that error and discards vehicles already gathered. Zero
    /// customers give two empty lists.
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
    /// Like DeleteCustomerAsync, it fails as InvalidInput unless an implementer provides its own
    /// body.
    /// </summary>
    Task<Outcome<bool>> DeleteVehicleAsync(Guid customerId, Guid vehicleId)
        => Task.FromResult(Outcome<bool>.Failure(ErrorCode.InvalidInput));
}

/// <summary>
/// The customer book (workshop CRM) over the customer members of the metadata repository. Every
/// call needs the Workshop feature when a feature access is installed. Text is stored as given,
/// limited to InputLimits.MaximumMetadataLength; a customer needs a display name and a comment a
/// body. Failures come back as an Outcome, except cancellation.
/// </summary>
public sealed class CustomerService : ICustomerService
{
    private readonly IMetadataRepository _metadata;
    private readonly IAuditLog _log;
    /// <summary>
    /// Optional; when null, Changed skips the notification.
    /// </summary>
    private readonly IPersistentChangeNotifier? _changes;
    /// <summary>
    /// Optional; when null, Guard skips the feature check and every call proceeds.
    /// </summary>
    private readonly IDorsanorFeatureAccess? _featureAccess;

    public CustomerService(IMetadataRepository metadata, IAuditLog log,
        IPersistentChangeNotifier? changes = null, IDorsanorFeatureAccess? featureAccess = null)
    {
        _metadata = metadata;
        _log = log;
        _changes = changes;
        _featureAccess = featureAccess;
    }

    /// <summary>
    /// A null search is passed on as an empty string.
    /// </summary>
    public Task<Outcome<IReadOnlyList<Customer>>> SearchAsync(string search = "")
        => Guard(() => _metadata.CustomersAsync(search ?? ""), "CustomerSearch");

    /// <summary>
    /// An unknown customer fails as NotFound.
    /// </summary>
    public Task<Outcome<CustomerDetails>> DetailsAsync(Guid customerId)
        => Guard(async () => await _metadata.CustomerAsync(customerId) ?? throw new OperationFailure(ErrorCode.NotFound), "CustomerDetails");

    public Task<Outcome<Guid>> SaveAsync(CustomerEdit edit)
        => Guard(async () =>
        {
            // Validate runs before the display-name check, so a null DisplayName already fails
            // there. A null CustomerId passes and later logs CustomerCreated, but an explicit
            // Guid.Empty fails.
            Validate(edit.CustomerId, edit.DisplayName, edit.Phone, edit.Email, edit.FirstName, edit.LastName, edit.Company,
                edit.SecondaryPhone, edit.Address, edit.City, edit.PostalCode, edit.Country, edit.Notes, edit.Avatar);
            if (string.IsNullOrWhiteSpace(edit.DisplayName)) throw new OperationFailure(ErrorCode.InvalidInput);
            Guid id = await _metadata.SaveCustomerAsync(edit);
            // Logs the id the repository returns, so a create records the new id rather than the
            // null edit id.
            Changed(edit.CustomerId is null ? "CustomerCreated" : "CustomerUpdated", id);
            return id;
        }, "CustomerSave");

    public Task<Outcome<Guid>> SaveVehicleAsync(CustomerVehicleEdit edit)
        => Guard(async () =>
        {
            Validate(edit.VehicleId, edit.Vin, edit.Registration, edit.Make, edit.Model, edit.Generation, edit.Year, edit.Engine,
                edit.Note, edit.EngineCode, edit.EcuManufacturer, edit.EcuFamily, edit.Hw, edit.Sw);
            // CustomerId is not nullable, so it goes through RequireIds. The vehicle id goes
            // through Validate, where only an explicit empty Guid fails.
            RequireIds(edit.CustomerId);
            Guid id = await _metadata.SaveVehicleAsync(edit);
            Changed(edit.VehicleId is null ? "CustomerVehicleCreated" : "CustomerVehicleUpdated", id);
            return id;
        }, "CustomerVehicleSave");

    public Task<Outcome<Guid>> SaveCommentAsync(Guid customerId, Guid? commentId, string body, string author = "")
        => Guard(async () =>
        {
            Validate(commentId, body, author);
            RequireIds(customerId);
            // Validate lets an empty or whitespace body through if it is within length; this line
            // rejects it. Author may stay empty.
            if (string.IsNullOrWhiteSpace(body)) throw new OperationFailure(ErrorCode.InvalidInput);
            Guid id = await _metadata.SaveCommentAsync(customerId, commentId, body, author);
            Changed(commentId is null ? "CustomerCommentCreated" : "CustomerCommentUpdated", id);
            return id;
        }, "CustomerCommentSave");

    public Task<Outcome<bool>> DeleteCommentAsync(Guid customerId, Guid commentId)
        => Guard(async () =>
        {
            RequireIds(customerId, commentId);
            await _metadata.DeleteCommentAsync(customerId, commentId);
            // The deleted comment's own id is logged, since deleting yields no new id.
            Changed("CustomerCommentDeleted", commentId);
            return true;
        }, "CustomerCommentDelete");

    public Task<Outcome<bool>> LinkFirmwareAsync(Guid customerId, Guid vehicleId, Guid variantId)
        => Guard(async () =>
        {
            RequireIds(customerId, vehicleId, variantId);
            await _metadata.LinkCustomerFirmwareAsync(customerId, vehicleId, variantId);
            // Links and unlinks are logged under the vehicle id, not the variant id.
            Changed("CustomerFirmwareLinked", vehicleId);
            return true;
        }, "CustomerFirmwareLink");

    public Task<Outcome<bool>> UnlinkFirmwareAsync(Guid customerId, Guid vehicleId, Guid variantId)
        => Guard(async () =>
        {
            RequireIds(customerId, vehicleId, variantId);
            await _metadata.UnlinkCustomerFirmwareAsync(customerId, vehicleId, variantId);
            Changed("CustomerFirmwareUnlinked", vehicleId);
            return true;
        }, "CustomerFirmwareUnlink");

    /// <summary>
    /// Removes the customer with its vehicles, comments and firmware links; the firmware stays in
    /// the library.
    /// </summary>
    public Task<Outcome<bool>> DeleteCustomerAsync(Guid customerId)
        => Guard(async () =>
        {
            RequireIds(customerId);
            // Runs only after RequireIds, so an empty id never reaches the repository.
            await _metadata.DeleteCustomerAsync(customerId);
            Changed("CustomerDeleted", customerId);
            return true;
        }, "CustomerDelete");

    public Task<Outcome<bool>> DeleteVehicleAsync(Guid customerId, Guid vehicleId)
        => Guard(async () =>
        {
            RequireIds(customerId, vehicleId);
            await _metadata.DeleteVehicleAsync(customerId, vehicleId);
            Changed("CustomerVehicleDeleted", vehicleId);
            return true;
        }, "CustomerVehicleDelete");

    /// <summary>
    /// An explicit empty id and any null or over-long text fail as InvalidInput.
    /// </summary>
    private static void Validate(Guid? id, params string[] text)
    {
        // For example, a null id with every string within the limit passes; Guid.Empty fails even
        // with valid text, as does any one string longer than MaximumMetadataLength.
        if (id == Guid.Empty || text.Any(x => x is null || x.Length > InputLimits.MaximumMetadataLength))
            throw new OperationFailure(ErrorCode.InvalidInput);
    }

    private static void RequireIds(params Guid[] ids)
    {
        // Every id is checked, and a single empty Guid among several fails the call.
        if (ids.Any(x => x == Guid.Empty)) throw new OperationFailure(ErrorCode.InvalidInput);
    }

    private void Changed(string mutation, Guid id)
    {
        // Runs inside Guard's try block, so an exception from the notifier or the audit log is
        // caught there, after the repository write has already completed.
        _changes?.Committed(mutation);
        _log.Write("Customer", mutation, id.ToString("N"));
    }

    /// <summary>
    /// Known failures keep their code, IO and access errors become AccessFailed, anything else
    /// PersistenceFailure; the outcome name goes to the audit log, never the customer data.
    /// </summary>
    private async Task<Outcome<T>> Guard<T>(Func<Task<T>> action, string operation)
    {
        // Catch order matters: OperationCanceledException is rethrown before the general catch
        // could absorb it, and the IO filter precedes the final catch. OperationFailure comes from
        // Validate, RequireIds, the feature check or an unknown customer in DetailsAsync.
        try
        {
            if (_featureAccess is not null)
            {
                // The feature check comes before the action and its validation, so a denied
                // feature fails with the decision's own error even when the input is invalid.
                DorsanorFeatureDecision decision = await _featureAccess.CheckAsync(DorsanorFeature.Workshop);
                if (!decision.Allowed) throw new OperationFailure(decision.Error);
            }
            // ErrorCode.None marks success; the action's result is awaited here so its exceptions
            // reach the catches below.
            return new Outcome<T>(await action(), ErrorCode.None);
        }
        catch (OperationCanceledException) { throw; }
        catch (OperationFailure failure) { _log.Write(operation, failure.Code.ToString()); return Outcome<T>.Failure(failure.Code); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _log.Write(operation, "AccessFailed"); return Outcome<T>.Failure(ErrorCode.AccessFailed); }
        catch (Exception) { _log.Write(operation, "Failed"); return Outcome<T>.Failure(ErrorCode.PersistenceFailure); }
    }
}
