/*
 * Data shapes for reviewing and committing a supplier catalog import. Small records hold the
 * commit counts and the column and product choices, and a mutable row keeps each imported field as
 * text.
 */
namespace Ixroto.App.WinUI;

public sealed record SupplierCatalogImportCommitResult(int ProductsTouched, int SupplierItemsTouched, int SkippedRows);

public sealed record ImportColumnOption(int? ColumnIndex, string Label);

public sealed record ProductMatchChoice(Guid? ProductId, string Label);

public sealed class FlexibleImportReviewRow
{
    public string Name { get; set; } = string.Empty;

    public string Barcode { get; set; } = string.Empty;

    public string Measurement { get; set; } = "Штука";

    public string SalePriceText { get; set; } = string.Empty;

    public string PurchasePriceText { get; set; } = string.Empty;

    public string ExpirationText { get; set; } = string.Empty;

    public string AmountText { get; set; } = string.Empty;

    public string SupplierName { get; set; } = "Excel импорт";

    public string BatchNumber { get; set; } = string.Empty;

    public int SourceRow { get; set; }

    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// Rebuilt from the current property values on every read, so edits to the row show up the next
    /// time it is displayed.
    /// </summary>
    public string DisplayText => $"{Status} · строка {SourceRow} · {Name} · кол-во {AmountText} · POS {SalePriceText} · закуп {PurchasePriceText} · срок {ExpirationText}";
}
