/*
 * Records for a product import exchange: a parse request sends a store's file as base64 text, the
 * result returns parsed rows with warnings and a ready count, and an apply request sends rows back
 * for that store.
 */
namespace Ixroto.Owner.Android;

// ─────────────────────────────────────────────────────────────────────────────
// DTOs de Importación de Productos
// ─────────────────────────────────────────────────────────────────────────────

public sealed record ImportRowDto(
    int Index,
    string Name,
    string? Barcode,
    string? Measurement,
    string? Category,
    string? Manufacturer,
    string? SupplierName,
    string? BatchNumber,
    decimal? SalePrice,
    decimal? PurchasePrice,
    decimal? Quantity,
    DateOnly? Expiration,
    Guid? MatchedProductId,
    string? MatchText,
    bool IsReady,
    string Status = "new");

/// <summary>
/// ContentBase64 holds the file's bytes as base64 text, next to its FileName.
/// </summary>
public sealed record ImportParseRequest(
    Guid StoreId,
    string FileName,
    string ContentBase64);

public sealed record ImportParseResult(
    string SourceName,
    List<ImportRowDto> Rows,
    List<string> Warnings,
    int ReadyCount);

/// <summary>
/// InvoiceNumber is nullable and sits beside the CreatePayable flag.
/// </summary>
public sealed record ImportApplyRequest(
    Guid StoreId,
    List<ImportRowDto> Rows,
    bool CreatePayable,
    string? InvoiceNumber);
