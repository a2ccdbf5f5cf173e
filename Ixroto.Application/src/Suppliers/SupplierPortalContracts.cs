namespace Ixroto.Application.Suppliers;

/// <summary>
/// Sign-in of a supplier of the supplier portal (a supplier that is not an Ixroto business).
/// </summary>
public sealed record SupplierLoginRequest(string Email, string Password);

/// <summary>
/// AccessToken is the bearer token for the supplier's later calls.
/// </summary>
public sealed record SupplierLoginResult(string AccessToken, SupplierProfileDto Supplier);

/// <summary>
/// The portal supplier's own profile; the email it signs in with cannot be changed.
/// </summary>
public sealed record SupplierProfileUpdateRequest(
    string Name,
    string? Phone,
    string? Region,
    decimal? MinOrderTotal);
