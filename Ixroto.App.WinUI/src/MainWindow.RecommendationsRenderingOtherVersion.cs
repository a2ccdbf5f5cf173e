/*
 * Builds the WinUI element trees for the recommendations view: a reorder summary card with
 * supplier groups of checkable suggestion rows, a list of insight cards, and summary-action rows,
 * all styled with theme brushes looked up by key through Res. RenderReorder clears the shared
 * recoOrderChecks list. Each orderable row built by BuildSuggestionRow then adds its checkbox and
 * suggestion to that list. UpdateDraftButtonState reads the list to enable and label the draft
 * button, and CreateReorderDraft_Click reads it to turn the checked items into draft purchase
 * invoices, one per supplier. Small helpers format money and quantities in invariant culture and
 * map priorities, flags and severities to labels and badge brush keys.
 */
using System.Runtime.InteropServices;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using LibVLCSharp.Shared;
using QRCoder;
using Ixroto.Application;
using Ixroto.Application.Recommendations;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Ixroto.Infrastructure.Http;
using Ixroto.Domain.Sales;
using Ixroto.Infrastructure.Sqlite;
using Ixroto.Licensing;
using WinRT.Interop;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Lays out three columns: a kind glyph, a title-and-detail stack, and an optional impact pill.
    /// The row is wrapped in a soft-surface border whose thick left edge is drawn in the priority
    /// colour.
    /// </summary>
    private FrameworkElement BuildSummaryActionRow(SummaryAction action)
    {
        // The priority brush is resolved once and reused for the left stripe, the pill's tinted
        // background and the pill's text.
        var accent = Res(PriorityBrush(action.Priority));
        var g = new Grid { ColumnSpacing = 10 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Only the Order kind gets the cart glyph; every other kind shows the lightbulb.
        var glyph = new TextBlock { Text = action.Kind == SummaryActionKind.Order ? "🛒" : "💡", FontSize = 18, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) };
        Grid.SetColumn(glyph, 0);
        g.Children.Add(glyph);

        var stack = new StackPanel { Spacing = 4 };
        var titleRow = new Grid { ColumnSpacing = 6 };
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var badge = MakeBadge(PriorityLabel(action.Priority), PriorityBrush(action.Priority));
        badge.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(badge, 0);
        titleRow.Children.Add(badge);
        var title = new TextBlock { Text = action.Title, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 14, Foreground = Res("IxrotoTextBrush"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(title, 1);
        titleRow.Children.Add(title);
        stack.Children.Add(titleRow);
        stack.Children.Add(new TextBlock { Text = action.Detail, Foreground = Res("IxrotoMutedTextBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(stack, 1);
        g.Children.Add(stack);

        // The pill is added only for a strictly positive impact. Otherwise column 2 stays empty
        // and its Auto width shrinks to nothing.
        if (action.ImpactTjs > 0)
        {
            var impact = new Border { Background = WithAlpha(accent, 28), CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 4, 10, 4), VerticalAlignment = VerticalAlignment.Top };
            impact.Child = new TextBlock { Text = "≈ " + FmtMoney(action.ImpactTjs), FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 13, Foreground = accent };
            Grid.SetColumn(impact, 2);
            g.Children.Add(impact);
        }

        return new Border
        {
            Background = Res("IxrotoSurfaceSoftBrush"), BorderBrush = accent,
            BorderThickness = new Thickness(4, 0, 0, 0), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10), Child = g
        };
    }

    private void RenderReorder(RecoResult result)
    {
        // Returns without clearing anything if any of the three target controls has not been
        // created yet.
        if (recoOrderGroupsPanel is null || recoOrderSummaryCard is null || recoCreateDraftButton is null) return;
        recoOrderGroupsPanel.Children.Clear();
        // The old checkbox registrations must go before the rebuild. Otherwise stale rows would
        // still be counted by UpdateDraftButtonState and could be ordered by the draft handler.
        recoOrderChecks.Clear();
        var s = result.Summary;
        var summaryStack = new StackPanel { Spacing = 6 };
        summaryStack.Children.Add(new TextBlock { Text = $"Позиций к заказу: {s.Positions} · сумма ≈ {FmtMoney(s.TotalCost)}", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 15, Foreground = Res("IxrotoTextBrush"), TextWrapping = TextWrapping.Wrap });
        var badges = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // A badge is added only for a non-zero count. If all four counts are zero, the badge row
        // is left out entirely (see the check below).
        if (s.Stockout > 0) badges.Children.Add(MakeBadge($"Заканчивается: {s.Stockout}", "IxrotoDangerBrush"));
        if (s.TrendingUp > 0) badges.Children.Add(MakeBadge($"Рост спроса: {s.TrendingUp}", "IxrotoAccentBrush"));
        if (s.NearExpiry > 0) badges.Children.Add(MakeBadge($"Истекает срок: {s.NearExpiry}", "IxrotoWarnBrush"));
        if (s.Dead > 0) badges.Children.Add(MakeBadge($"Неликвид: {s.Dead}", "IxrotoMutedTextBrush"));
        if (badges.Children.Count > 0) summaryStack.Children.Add(badges);
        recoOrderSummaryCard.Child = WrapCard(summaryStack);
        // The summary card is rebuilt either way but is shown only when at least one supplier
        // group exists.
        recoOrderSummaryCard.Visibility = result.Groups.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        if (result.Groups.Count == 0)
        {
            recoOrderGroupsPanel.Children.Add(new TextBlock { Text = "Нет рекомендаций к заказу: остатков и продаж достаточно.", Foreground = Res("IxrotoMutedTextBrush"), TextWrapping = TextWrapping.Wrap });
            recoCreateDraftButton.Visibility = Visibility.Collapsed;
            return;
        }
        recoCreateDraftButton.Visibility = Visibility.Visible;
        foreach (var group in result.Groups)
            recoOrderGroupsPanel.Children.Add(BuildSupplierGroupCard(group));
        // Runs after every group is built, so the button's count reflects the rows that start
        // pre-checked.
        UpdateDraftButtonState();
    }

    private FrameworkElement BuildSuggestionRow(ReorderSuggestion item, bool orderable)
    {
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 4), ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // A row starts checked and enabled only if it is orderable and has a positive quantity. A
        // zero-quantity row shows an unchecked, disabled box.
        var check = new CheckBox { IsChecked = orderable && item.SuggestedQtyBase > 0, IsEnabled = orderable && item.SuggestedQtyBase > 0, VerticalAlignment = VerticalAlignment.Top, MinWidth = 0 };
        check.Checked += (_, _) => UpdateDraftButtonState();
        check.Unchecked += (_, _) => UpdateDraftButtonState();
        // Rows that are not orderable are never registered, so they can never reach the draft
        // handler or the button count.
        if (orderable) recoOrderChecks.Add((check, item));
        Grid.SetColumn(check, 0);
        grid.Children.Add(check);

        var info = new StackPanel { Spacing = 4 };
        info.Children.Add(new TextBlock { Text = item.Name, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Res("IxrotoTextBrush"), TextWrapping = TextWrapping.Wrap });
        var reasonRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Math.Round uses banker's rounding here, so an urgency score of 2.5 shows as 2 and 3.5 as
        // 4.
        reasonRow.Children.Add(MakeBadge($"{PriorityLabel(item.Priority)} · {Math.Round(item.UrgencyScore)}", PriorityBrush(item.Priority)));
        foreach (var flag in item.Flags) reasonRow.Children.Add(MakeBadge(FlagLabel(flag), FlagBrush(flag)));
        info.Children.Add(reasonRow);
        if (item.ReasonText.Count > 0)
            info.Children.Add(new TextBlock { Text = string.Join(" · ", item.ReasonText), Foreground = Res("IxrotoMutedTextBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var amount = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Spacing = 2 };
        // A dash replaces the quantity when nothing is suggested, but the estimated cost below is
        // still shown.
        amount.Children.Add(new TextBlock { Text = item.SuggestedQtyBase > 0 ? FmtQty(item.SuggestedQtyBase) + " шт" : "—", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Res("IxrotoTextBrush"), HorizontalAlignment = HorizontalAlignment.Right });
        amount.Children.Add(new TextBlock { Text = FmtMoney(item.EstimatedCost), Foreground = Res("IxrotoMutedTextBrush"), FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right });
        Grid.SetColumn(amount, 2);
        grid.Children.Add(amount);
        return grid;
    }

    private void UpdateDraftButtonState()
    {
        if (recoCreateDraftButton is null) return;
        // Uses the same filter as the draft handler, checked and positive quantity, so the number
        // on the button matches what would be ordered.
        var count = recoOrderChecks.Count(x => x.check.IsChecked == true && x.item.SuggestedQtyBase > 0);
        // Stays disabled while recommendations are loading, even with selections. With three rows
        // checked the label reads "(3)".
        recoCreateDraftButton.IsEnabled = count > 0 && !recommendationsLoading;
        recoCreateDraftButton.Content = count > 0 ? $"Создать черновик заказа ({count})" : "Создать черновик заказа";
    }

    /// <summary>
    /// Rebuilds the insights list from scratch. An empty list shows a hint text instead of cards.
    /// </summary>
    private void RenderInsights(IReadOnlyList<InsightRecommendation> insights)
    {
        if (recoInsightsListPanel is null) return;
        recoInsightsListPanel.Children.Clear();
        if (insights.Count == 0)
        {
            recoInsightsListPanel.Children.Add(new TextBlock { Text = "Пока нет советов. Накопите больше продаж и данных по складу.", Foreground = Res("IxrotoMutedTextBrush"), TextWrapping = TextWrapping.Wrap });
            return;
        }
        foreach (var insight in insights) recoInsightsListPanel.Children.Add(BuildInsightCard(insight));
    }

    /// <summary>
    /// Puts the title in a stretching column with the severity badge pinned right. The potential
    /// line appears only when the estimated impact is positive.
    /// </summary>
    private Border BuildInsightCard(InsightRecommendation insight)
    {
        var stack = new StackPanel { Spacing = 6 };
        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(new TextBlock { Text = insight.Title, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 15, Foreground = Res("IxrotoTextBrush"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        var sev = MakeBadge(SeverityLabel(insight.Severity), SeverityBrush(insight.Severity));
        sev.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(sev, 1);
        top.Children.Add(sev);
        stack.Children.Add(top);
        stack.Children.Add(new TextBlock { Text = insight.Detail, Foreground = Res("IxrotoMutedTextBrush"), TextWrapping = TextWrapping.Wrap });
        if (insight.EstimatedImpactTjs > 0)
            stack.Children.Add(new TextBlock { Text = "Потенциал: ≈ " + FmtMoney(insight.EstimatedImpactTjs), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Res("IxrotoAccentDarkBrush") });
        return WrapCard(stack);
    }

    /// <summary>
    /// An async void event handler. Every failure after the selection check is caught below and
    /// reported through ShowAction instead of escaping to the dispatcher.
    /// </summary>
    private async void CreateReorderDraft_Click(object sender, RoutedEventArgs e)
    {
        var selected = recoOrderChecks.Where(x => x.check.IsChecked == true && x.item.SuggestedQtyBase > 0).Select(x => x.item).ToList();
        if (selected.Count == 0) { ShowAction("Отметьте позиции с поставщиком, чтобы создать черновик заказа."); return; }
        try
        {
            // The backup comes before any invoice is added. If the backup throws, nothing is
            // created and the catch reports the error.
            await CreateLocalBackupAsync("before-ai-reorder-draft", false);
            var createdOrders = 0;
            var totalPositions = 0;
            // Produces one invoice per supplier id among the selected items.
            foreach (var group in selected.GroupBy(x => x.SupplierId))
            {
                var supplierId = group.Key;
                if (suppliers.All(x => x.Id != supplierId)) continue;
                // The explicit double-to-decimal casts throw OverflowException for NaN, infinity
                // or out-of-range values. The catch below would then report that exception.
                var lines = group.Select(item => new PurchaseInvoiceLine(item.ItemId, (decimal)item.SuggestedQtyBase, (decimal)item.UnitCost)).ToList();
                // The number combines the local timestamp with a running counter. Two suppliers
                // handled in the same second therefore end in -1 and -2 instead of colliding.
                var invoice = new PurchaseInvoice(Guid.NewGuid(), storeId, supplierId, $"AI-{DateTimeOffset.Now:yyyyMMdd-HHmmss}-{createdOrders + 1}", DateOnly.FromDateTime(DateTime.Today), DateTimeOffset.UtcNow, lines, null, null, null, null, null, null, null, null);
                purchaseInvoices.Add(invoice);
                createdOrders++;
                totalPositions += lines.Count;
                // The total is computed in decimal from price times quantity and is used only for
                // the audit payload.
                var totalValue = lines.Sum(l => l.PurchasePrice * l.Quantity);
                AddAudit(AuditAction.Created, nameof(PurchaseInvoice), invoice.Id, new { invoice.Number, SupplierId = supplierId, Draft = true, Positions = lines.Count, Total = totalValue });
            }
            // When every group was skipped for an unknown supplier, nothing is persisted or
            // refreshed.
            if (createdOrders == 0) { ShowAction("Не удалось создать черновик: поставщик не найден."); return; }
            // Persisting happens before the UI refresh and the recommendation reload, so both read
            // the saved state.
            await PersistReferenceDataChangeAsync();
            RefreshAll(null);
            ShowAction($"Черновик заказа создан: заказов {createdOrders}, позиций {totalPositions}. Товар не оприходован — оформите приход при поставке.");
            await LoadRecommendationsAsync();
        }
        catch (Exception ex) { ShowAction("Не удалось создать черновик заказа: " + ex.Message); }
    }

    /// <summary>
    /// The standard card frame: one-pixel border, rounded corners and 16px padding around the given
    /// content.
    /// </summary>
    private Border WrapCard(FrameworkElement content) => new()
    {
        Child = content, Background = Res("IxrotoSurfaceBrush"), BorderBrush = Res("IxrotoBorderBrush"),
        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(16)
    };

    /// <summary>
    /// The badge text and outline use the full brush, while the background uses the same colour at
    /// alpha 28 (about 11% opacity).
    /// </summary>
    private Border MakeBadge(string text, string brushKey)
    {
        var brush = Res(brushKey);
        var border = new Border
        {
            Background = WithAlpha(brush, 28), BorderBrush = brush, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 2, 8, 2), VerticalAlignment = VerticalAlignment.Center
        };
        border.Child = new TextBlock { Text = text, FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = brush };
        return border;
    }

    /// <summary>
    /// Only a SolidColorBrush is re-tinted. Any other brush type is returned unchanged, so its
    /// badge background would be fully opaque.
    /// </summary>
    private static Brush WithAlpha(Brush source, byte alpha)
    {
        if (source is SolidColorBrush scb) { var c = scb.Color; return new SolidColorBrush(Windows.UI.Color.FromArgb(alpha, c.R, c.G, c.B)); }
        return source;
    }

    /// <summary>
    /// Rounds to whole units with banker's rounding and no thousands separator, so 1234.5 becomes
    /// "1234 TJS".
    /// </summary>
    private static string FmtMoney(double amount) => Math.Round(amount, 0).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " TJS";
    /// <summary>
    /// Below 10, one decimal is kept: 2.46 becomes "2.5" and 3.0 becomes "3". From 10 upward,
    /// values round to whole numbers: 12.7 becomes "13".
    /// </summary>
    private static string FmtQty(double qty) => Math.Round(qty, qty < 10 ? 1 : 0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Any flag not listed falls back to its enum name.
    /// </summary>
    private static string FlagLabel(ReorderFlag flag) => flag switch
    {
        ReorderFlag.Stockout => "Скоро закончится",
        ReorderFlag.DeadStock => "Неликвид",
        ReorderFlag.NearExpiry => "Истекает срок",
        ReorderFlag.TrendingUp => "Рост спроса",
        ReorderFlag.ShelfLifeConstrained => "Ограничено сроком",
        _ => flag.ToString()
    };

    /// <summary>
    /// Any flag not listed gets the muted brush. ShelfLifeConstrained shares the warning brush with
    /// NearExpiry.
    /// </summary>
    private static string FlagBrush(ReorderFlag flag) => flag switch
    {
        ReorderFlag.Stockout => "IxrotoDangerBrush",
        ReorderFlag.DeadStock => "IxrotoMutedTextBrush",
        ReorderFlag.NearExpiry => "IxrotoWarnBrush",
        ReorderFlag.TrendingUp => "IxrotoAccentBrush",
        ReorderFlag.ShelfLifeConstrained => "IxrotoWarnBrush",
        _ => "IxrotoMutedTextBrush"
    };
}
