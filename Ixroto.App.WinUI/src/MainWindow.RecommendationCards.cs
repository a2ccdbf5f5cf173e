using Ixroto.Domain;
using Ixroto.Domain.Sales;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixroto.App.WinUI;

/// <summary>
/// The pieces of the recommendations section (MainWindow.RecommendationsRendering.cs renders it) that no file
/// defines: a supplier's card of reorder suggestions, the severity of an advice, and a receipt's
/// item revenue for the insights.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// One supplier's suggestions with the supplier's name and the order's estimated cost. Only
    /// suggestions with a supplier can go into a draft order, so without one the rows are shown
    /// but not ticked.
    /// </summary>
    private Border BuildSupplierGroupCard(RecoOrderGroup group)
    {
        var orderable = group.SupplierId is not null;
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        header.Children.Add(new TextBlock
        {
            Text = group.SupplierName,
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            Foreground = Res("IxrotoTextBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        header.Children.Add(MakeBadge($"{group.Items.Count} поз. · ≈ {FmtMoney(group.TotalCost)}", orderable ? "IxrotoAccentBrush" : "IxrotoMutedTextBrush"));

        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(header);
        if (!orderable)
        {
            body.Children.Add(new TextBlock
            {
                Text = "Поставщик не указан: добавьте товар в прайс поставщика, чтобы заказать его.",
                Foreground = Res("IxrotoMutedTextBrush"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            });
        }

        foreach (var item in group.Items)
        {
            body.Children.Add(BuildSuggestionRow(item, orderable));
        }

        return WrapCard(body);
    }

    /// <summary>The label of an advice's severity ("Critical", "Warning" or "Info").</summary>
    private static string SeverityLabel(string? severity) => severity?.ToLowerInvariant() switch
    {
        "critical" => "Срочно",
        "warning" => "Внимание",
        "info" => "Совет",
        _ => string.IsNullOrWhiteSpace(severity) ? "—" : severity!
    };

    private static string SeverityBrush(string? severity) => severity?.ToLowerInvariant() switch
    {
        "critical" => "IxrotoDangerBrush",
        "warning" => "IxrotoWarnBrush",
        _ => "IxrotoAccentBrush"
    };

    /// <summary>What a receipt's sold items brought in (quantity times unit price), as the cashier baskets count it.</summary>
    private static decimal SaleItemRevenue(SaleTransaction sale) =>
        sale.Lines.Where(l => l.Kind == SaleLineKind.Item).Sum(l => l.Quantity * l.UnitPrice.Amount);
}
