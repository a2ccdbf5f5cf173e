/*
 * Formats a stock transfer as a row with its local creation time, product, route between
 * locations, base quantity and a status label.
 */
using System.Globalization;
using Ixroto.Domain.Network;

namespace Ixroto.App.WinUI;

public sealed class TransferRow
{
    public TransferRow(StockTransfer transfer)
    {
        Transfer = transfer;
    }

    public StockTransfer Transfer { get; }
    public string DateText => Transfer.CreatedAtUtc.LocalDateTime.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
    public string ProductName => Transfer.ProductNameRu;
    public string RouteText => LocationLabel(Transfer.FromLocation) + " → " + LocationLabel(Transfer.ToLocation);
    public string QuantityText => $"{Transfer.QuantityBase:0.###}";

    /// <summary>
    /// Any status not listed above reads "Черновик".
    /// </summary>
    public string StatusText => Transfer.Status switch
    {
        TransferStatus.Completed => "Выполнено",
        TransferStatus.Requested => "Запрошено",
        TransferStatus.Rejected => "Отклонено",
        TransferStatus.Cancelled => "Отменено",
        _ => "Черновик"
    };

    /// <summary>
    /// Every location other than Floor is labelled "Склад", so a move onto the floor reads "Склад →
    /// Витрина".
    /// </summary>
    private static string LocationLabel(StockLocation location) => location == StockLocation.Floor ? "Витрина" : "Склад";
}
