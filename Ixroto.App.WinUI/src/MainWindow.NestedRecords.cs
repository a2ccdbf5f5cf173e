/*
 * Declares small private data types nested in MainWindow: a bundle of recommendation groups,
 * summary and insights, a catalog search row that composes its own display text, an import review
 * outcome, and a backup choice that pairs a path with a label.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Input;

using System.Collections.Generic;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private sealed record RecoResult(
        IReadOnlyList<RecoOrderGroup> Groups,
        RecoSummary Summary,
        IReadOnlyList<Ixroto.Application.Recommendations.InsightRecommendation> Insights,
        Ixroto.Application.Recommendations.RecommendationSummaryResult TopSummary);

    private sealed class CatalogSuggestionRow
    {
        public CatalogSuggestionRow(Ixroto.Application.Catalog.CatalogSearchItemDto item)
        {
            Item = item;
        }

        public Ixroto.Application.Catalog.CatalogSearchItemDto Item { get; }
        public string Name => Item.Name;

        public string Display
        {
            get
            {
                // The price appears only when it is above zero, with two decimals, so a price of
                // 12.5 yields "name · 12.50 TJS".
                var display = Item.ReferencePrice > 0
                    ? $"{Item.Name} · {Item.ReferencePrice:0.00} TJS"
                    : Item.Name;
                // The pack size is appended only when it is above 1, so a single unit adds
                // nothing.
                if (Item.PackSize > 1) display += $" · №{Item.PackSize}";
                if (!string.IsNullOrWhiteSpace(Item.Manufacturer)) display += $" · {Item.Manufacturer}";
                return display;
            }
        }

        public override string ToString() => Display;
    }

    private sealed record ImportReviewOutcome(
        List<Ixroto.Application.Importing.ImportReviewRow> Rows,
        bool MoveToSalesFloor);

    private sealed record BackupChoice(
        string Path,
        string Label);
}
