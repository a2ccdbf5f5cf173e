using System.Globalization;

namespace Ixroto.Application.Importing;

/// <summary>
/// A file row staged for review. Numbers and dates stay as the text read (or typed in the review),
/// so a bad value can be corrected; IsReady tells whether every value reads. SourceRow is the sheet
/// row (from 1). The match fields tie the row to an existing product (see
/// InventoryImportService.RefreshRowStatus); the supplier fields are set by the supplier import.
/// </summary>
public sealed class ImportReviewRow
{
    public int SourceRow { get; init; }

    /// <summary>The file the row came from.</summary>
    public string Source { get; set => field = value ?? string.Empty; } = string.Empty;

    public string Name { get; set => field = value ?? string.Empty; } = string.Empty;

    public string Barcode { get; set => field = value ?? string.Empty; } = string.Empty;

    public string SalePriceText { get; set => field = value ?? string.Empty; } = string.Empty;

    public string PurchasePriceText { get; set => field = value ?? string.Empty; } = string.Empty;

    public string AmountText { get; set => field = value ?? string.Empty; } = string.Empty;

    public string ExpirationText { get; set => field = value ?? string.Empty; } = string.Empty;

    public string SupplierName { get; set => field = value ?? string.Empty; } = string.Empty;

    public string Measurement { get; set => field = value ?? string.Empty; } = "Штука";

    public string BatchNumber { get; set => field = value ?? string.Empty; } = string.Empty;

    public string Manufacturer { get; set => field = value ?? string.Empty; } = string.Empty;

    public string Category { get; set => field = value ?? string.Empty; } = string.Empty;

    /// <summary>Dosage or other distinguishing text.</summary>
    public string Characteristics { get; set => field = value ?? string.Empty; } = string.Empty;

    /// <summary>Pieces in one pack, for the price per piece.</summary>
    public string PackageCountText { get; set => field = value ?? string.Empty; } = string.Empty;

    public Guid? MatchedProductId { get; set; }

    public ImportMatchKind MatchKind { get; set; }

    public string MatchText { get; set => field = value ?? string.Empty; } = string.Empty;

    /// <summary>Set when the user chose to create a new product although one matched.</summary>
    public bool ForceCreateNewProduct { get; set; }

    public string Status { get; set => field = value ?? string.Empty; } = string.Empty;

    public bool ShouldAddToSupplierCatalog { get; set; }

    public bool IsLinkedToSelectedSupplier { get; set; }

    public bool CanCommitAsIncomingSupply { get; set; }

    public ImportDocumentSplit? DocumentSplit { get; set; }

    /// <summary>Set on rows of a stock import, where a row needs a quantity and an expiry date.</summary>
    internal bool QuantityRequired { get; init; }

    /// <summary>Computed on each read, so it follows later edits.</summary>
    public bool IsReady => InventoryImportService.FindProblems(this).Count == 0;

    public string DisplayText => $"{Status} · строка {SourceRow} · {Name} · кол-во {AmountText} · POS {SalePriceText} · закуп {PurchasePriceText} · срок {ExpirationText}";

    // The names another version of the review dialog uses for the same values.
    public string DisplayName { get => Name; set => Name = value; }

    public string SalePosPrice { get => SalePriceText; set => SalePriceText = value; }

    public string PurchasePrice { get => PurchasePriceText; set => PurchasePriceText = value; }

    public string Amount { get => AmountText; set => AmountText = value; }

    public string ExpirationDate { get => ExpirationText; set => ExpirationText = value; }

    public string Supplier { get => SupplierName; set => SupplierName = value; }

    public string Batch { get => BatchNumber; set => BatchNumber = value; }

    public Guid? MatchProductId { get => MatchedProductId; set => MatchedProductId = value; }

    public decimal? PackageCount
    {
        get => ImportValues.TryParseDecimal(PackageCountText, out var count) ? count : null;
        set => PackageCountText = value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
    }

    public bool HasIssue => !IsReady;
}
