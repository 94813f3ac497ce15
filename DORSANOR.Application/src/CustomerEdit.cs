/*
 * Immutable record carrying one customer's editable fields; the nullable id and display name must
 * be supplied.
 */
namespace DORSANOR.Application;

/// <summary>
/// Every other field defaults to an empty string.
/// </summary>
public sealed record CustomerEdit(Guid? CustomerId, string DisplayName, string Phone = "", string Email = "", string FirstName = "",
  string LastName = "", string Company = "", string SecondaryPhone = "", string Address = "", string City = "",
  string PostalCode = "", string Country = "", string Notes = "", string Avatar = "");
