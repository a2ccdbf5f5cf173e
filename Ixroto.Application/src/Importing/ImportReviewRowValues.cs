namespace Ixroto.Application.Importing;

/// <summary>
/// The numbers and the date of a review row as the import reads them (see ImportValues), for a
/// caller that hands the reviewed rows on as values; null when the text is empty or does not read.
/// </summary>
public static class ImportReviewRowValues
{
    public static decimal? ReadSalePrice(this ImportReviewRow row) => Number(row.SalePriceText);

    public static decimal? ReadPurchasePrice(this ImportReviewRow row) => Number(row.PurchasePriceText);

    public static decimal? ReadQuantity(this ImportReviewRow row) => Number(row.AmountText);

    public static DateOnly? ReadExpiration(this ImportReviewRow row) =>
        ImportValues.TryParseDate(row.ExpirationText, out var date) ? date : null;

    private static decimal? Number(string text) => ImportValues.TryParseDecimal(text, out var value) ? value : null;
}
