/*
 * Recipient input: a name with optional address, phone, note and archived flag.
 */
namespace Ixroto.Application.Suppliers;

public sealed record ExternalRecipientUpsertRequest(
    string Name,
    string? Address,
    string? Phone,
    string? Note,
    bool? IsArchived);
