namespace DORSANOR.Domain;

/// <summary>
/// Domain model for a CRM customer.
/// Represents the persistent customer record as stored in the database.
/// </summary>
/// <param name="CustomerId">Unique customer identifier.</param>
/// <param name="DisplayName">Display name shown in CRM lists and auction pickers.</param>
/// <param name="Phone">Primary phone number.</param>
/// <param name="Email">Email address.</param>
/// <param name="CreatedAt">Timestamp when the customer was created.</param>
/// <param name="UpdatedAt">Timestamp when the customer was last updated.</param>
/// <param name="FirstName">First name (optional).</param>
/// <param name="LastName">Last name (optional).</param>
/// <param name="Company">Company or organization (optional).</param>
/// <param name="SecondaryPhone">Secondary phone number (optional).</param>
/// <param name="Address">Street address (optional).</param>
/// <param name="City">City (optional).</param>
/// <param name="PostalCode">Postal code (optional).</param>
/// <param name="Country">Country (optional).</param>
/// <param name="Notes">Internal notes about the customer (optional).</param>
/// <param name="Avatar">Hex color string for avatar background (e.g., "#39C5BB").</param>
public sealed record Customer(
    Guid CustomerId,
    string DisplayName,
    string Phone,
    string Email,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string FirstName = "",
    string LastName = "",
    string Company = "",
    string SecondaryPhone = "",
    string Address = "",
    string City = "",
    string PostalCode = "",
    string Country = "",
    string Notes = "",
    string Avatar = ""
);
