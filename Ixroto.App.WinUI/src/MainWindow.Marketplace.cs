/*
 * Holds the status text colours for the supplier catalog and one on-screen row per offer, which
 * pairs the offer with its quantity box and minimum-batch hint.
 */
using Ixroto.Application.Suppliers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    private static readonly SolidColorBrush MarketplaceMutedBrush = new(Windows.UI.Color.FromArgb(255, 75, 85, 99));
    private static readonly SolidColorBrush MarketplaceErrorBrush = new(Windows.UI.Color.FromArgb(255, 185, 28, 28));
    private static readonly SolidColorBrush MarketplaceOkBrush = new(Windows.UI.Color.FromArgb(255, 4, 120, 87));

    /// <summary>Строка предложения поставщика-каталога: само предложение,
    /// поле количества и подсказка о минимальной партии.</summary>
    private sealed class MarketplaceOfferEntry
    {
        public required SupplierCatalogOfferDto Offer { get; init; }

        public required NumberBox QuantityBox { get; init; }

        public required TextBlock MoqHint { get; init; }

        public decimal Quantity
        {
            get
            {
                var value = QuantityBox.Value;
                // An empty NumberBox gives NaN. NaN and non-positive values count as zero, so -2
                // gives 0 and 3.5 gives 3.5.
                if (double.IsNaN(value) || value <= 0d)
                {
                    return 0m;
                }

                return (decimal)value;
            }
        }
    }
}
