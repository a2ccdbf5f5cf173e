/*
 * Builds the WinUI elements of the recommendations page (summary action rows, the reorder section,
 * insight cards) and turns checked reorder suggestions into draft purchase invoices. RenderReorder
 * clears the groups panel and the shared recoOrderChecks list before rebuilding.
 * BuildSuggestionRow registers each orderable checkbox with its suggestion in that list.
 * UpdateDraftButtonState and CreateReorderDraft_Click both read the list with the same filter:
 * checked and suggested quantity above zero. The draft handler makes one invoice per matched
 * supplier, then persists, refreshes and reloads recommendations; small helpers build cards and
 * badges from theme brush keys and format numbers with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Ixroto.Application.Recommendations;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;


namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Lays out three columns: an Auto icon column, a star body column that takes the remaining
    /// width and wraps, and an Auto column for the optional impact pill.
    /// </summary>
    private FrameworkElement BuildSummaryActionRow(SummaryAction action)
    {
        // UrgencyBrush yields a resource key, not a brush; Res resolves it here for the stripe and
        // pill, while the raw key goes to MakeBadge below, which resolves it again.
        var accent = Res(UrgencyBrush(action.Priority));
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Only the Reorder kind gets the cart glyph; every other kind falls through to the bulb.
        var icon = new TextBlock
        {
            Text = action.Kind == SummaryActionKind.Reorder ? "🛒" : "💡",
            FontSize = 18,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0)
        };
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var body = new StackPanel { Spacing = 4 };
        var titleRow = new Grid { ColumnSpacing = 6 };
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var badge = MakeBadge(UrgencyLabel(action.Priority), UrgencyBrush(action.Priority));
        badge.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(badge, 0);
        titleRow.Children.Add(badge);
        var title = new TextBlock
        {
            Text = action.Title,
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            Foreground = Res("IxrotoTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(title, 1);
        titleRow.Children.Add(title);
        body.Children.Add(titleRow);
        body.Children.Add(new TextBlock
        {
            Text = action.Detail,
            Foreground = Res("IxrotoMutedTextBrush"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        });
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);

        // A zero or negative impact adds no pill; column 2 then has no children, so its Auto width
        // collapses to zero and the body keeps the full row.
        if (action.ImpactTjs > 0)
        {
            // Alpha 28 of 255 is roughly 11% opacity, giving a faint tint of the accent behind
            // accent-coloured text; if the accent is not a SolidColorBrush, WithAlpha returns it
            // unchanged and the pill is fully opaque.
            var impact = new Border
            {
                Background = WithAlpha(accent, 28),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 4, 10, 4),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = "≈ " + FmtMoney(action.ImpactTjs),
                    FontWeight = FontWeights.Bold,
                    FontSize = 13,
                    Foreground = accent
                }
            };
            Grid.SetColumn(impact, 2);
            grid.Children.Add(impact);
        }

        // A border that is 4 wide on the left and 0 elsewhere draws the accent as a single stripe
        // down the left edge.
        return new Border
        {
            Background = Res("IxrotoSurfaceSoftBrush"),
            BorderBrush = accent,
            BorderThickness = new Thickness(4, 0, 0, 0),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            Child = grid
        };
    }

    private void RenderReorder(RecoResult result)
    {
        // Returns silently when any of the three named elements is still null, so calls made
        // before they exist do nothing.
        if (recoOrderGroupsPanel is null || recoOrderSummaryCard is null || recoCreateDraftButton is null)
        {
            return;
        }

        // Both are cleared together so checkboxes from a previous render no longer count toward
        // the draft button or get ordered.
        recoOrderGroupsPanel.Children.Clear();
        recoOrderChecks.Clear();

        var summary = result.Summary;
        var summaryBody = new StackPanel { Spacing = 6 };
        summaryBody.Children.Add(new TextBlock
        {
            Text = $"Позиций к заказу: {summary.Positions} · сумма ≈ {FmtMoney(summary.TotalCost)}",
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            Foreground = Res("IxrotoTextBrush"),
            TextWrapping = TextWrapping.Wrap
        });
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Each chip appears only for a count above zero, and the chip row itself is added only if
        // at least one chip was made.
        if (summary.Stockout > 0)
        {
            chips.Children.Add(MakeBadge($"Заканчивается: {summary.Stockout}", "IxrotoDangerBrush"));
        }

        if (summary.TrendingUp > 0)
        {
            chips.Children.Add(MakeBadge($"Рост спроса: {summary.TrendingUp}", "IxrotoAccentBrush"));
        }

        if (summary.NearExpiry > 0)
        {
            chips.Children.Add(MakeBadge($"Истекает срок: {summary.NearExpiry}", "IxrotoWarnBrush"));
        }

        if (summary.Dead > 0)
        {
            chips.Children.Add(MakeBadge($"Неликвид: {summary.Dead}", "IxrotoMutedTextBrush"));
        }

        if (chips.Children.Count > 0)
        {
            summaryBody.Children.Add(chips);
        }

        recoOrderSummaryCard.Child = WrapCard(summaryBody);
        // The summary card is rebuilt every time but shown only when there is at least one
        // supplier group.
        recoOrderSummaryCard.Visibility = result.Groups.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // With no groups the button is hidden and the method returns before
        // UpdateDraftButtonState, so its label and enabled state keep their last values while
        // hidden.
        if (result.Groups.Count == 0)
        {
            recoOrderGroupsPanel.Children.Add(new TextBlock
            {
                Text = "Нет рекомендаций к заказу: остатков и продаж достаточно.",
                Foreground = Res("IxrotoMutedTextBrush"),
                TextWrapping = TextWrapping.Wrap
            });
            recoCreateDraftButton.Visibility = Visibility.Collapsed;
            return;
        }

        recoCreateDraftButton.Visibility = Visibility.Visible;

        foreach (var group in result.Groups)
        {
            recoOrderGroupsPanel.Children.Add(BuildSupplierGroupCard(group));
        }

        // Runs after all group cards are built, so the count reflects the checkboxes registered
        // during this render.
        UpdateDraftButtonState();
    }

    private FrameworkElement BuildSuggestionRow(ReorderSuggestion item, bool orderable)
    {
        var root = new Grid { Margin = new Thickness(0, 4, 0, 4), ColumnSpacing = 10 };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // A row is checked and enabled only when it is orderable and has a positive quantity; an
        // orderable row with quantity 0 shows an unchecked, disabled box.
        var check = new CheckBox
        {
            IsChecked = orderable && item.SuggestedQtyBase > 0,
            IsEnabled = orderable && item.SuggestedQtyBase > 0,
            VerticalAlignment = VerticalAlignment.Top,
            MinWidth = 0
        };
        check.Checked += (_, _) => UpdateDraftButtonState();
        check.Unchecked += (_, _) => UpdateDraftButtonState();
        // Non-orderable rows are displayed but never registered, so they can't count toward the
        // button or enter a draft; orderable rows with quantity 0 are registered but dropped by
        // the quantity filter.
        if (orderable)
        {
            recoOrderChecks.Add((check, item));
        }

        Grid.SetColumn(check, 0);
        root.Children.Add(check);

        var body = new StackPanel { Spacing = 4 };
        body.Children.Add(new TextBlock
        {
            Text = item.Name,
            FontWeight = FontWeights.SemiBold,
            Foreground = Res("IxrotoTextBrush"),
            TextWrapping = TextWrapping.Wrap
        });

        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Math.Round with no mode rounds halves to even, so a score of 72.5 shows as 72 and 73.5
        // as 74.
        chips.Children.Add(MakeBadge($"{UrgencyLabel(item.Priority)} · {Math.Round(item.UrgencyScore)}", UrgencyBrush(item.Priority)));
        foreach (var flag in item.Flags)
        {
            chips.Children.Add(MakeBadge(FlagLabel(flag), FlagBrush(flag)));
        }

        body.Children.Add(chips);
        if (item.ReasonText.Count > 0)
        {
            body.Children.Add(new TextBlock
            {
                Text = string.Join(" · ", item.ReasonText),
                Foreground = Res("IxrotoMutedTextBrush"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            });
        }

        Grid.SetColumn(body, 1);
        root.Children.Add(body);

        var qty = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Spacing = 2 };
        // A dash replaces the quantity when nothing is suggested; the cost line below is still
        // shown.
        qty.Children.Add(new TextBlock
        {
            Text = item.SuggestedQtyBase > 0 ? $"{FmtQty(item.SuggestedQtyBase)} шт" : "—",
            FontWeight = FontWeights.SemiBold,
            Foreground = Res("IxrotoTextBrush"),
            HorizontalAlignment = HorizontalAlignment.Right
        });
        qty.Children.Add(new TextBlock
        {
            Text = FmtMoney(item.EstimatedCost),
            Foreground = Res("IxrotoMutedTextBrush"),
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Right
        });
        Grid.SetColumn(qty, 2);
        root.Children.Add(qty);

        return root;
    }

    private void UpdateDraftButtonState()
    {
        if (recoCreateDraftButton is null)
        {
            return;
        }

        // Uses the same filter as CreateReorderDraft_Click, so the number in the label equals the
        // number of positions a click would submit; for 3 such rows the label ends in "(3)".
        var checkedCount = recoOrderChecks.Count(x => x.Check.IsChecked == true && x.Suggestion.SuggestedQtyBase > 0);
        // The button stays disabled while recommendations are loading, even when rows are checked.
        recoCreateDraftButton.IsEnabled = checkedCount > 0 && !recommendationsLoading;
        recoCreateDraftButton.Content = checkedCount > 0 ? $"Создать черновик заказа ({checkedCount})" : "Создать черновик заказа";
    }

    private void RenderInsights(IReadOnlyList<InsightRecommendation> insights)
    {
        if (recoInsightsListPanel is null)
        {
            return;
        }

        recoInsightsListPanel.Children.Clear();
        // An empty list gets one placeholder message instead of cards.
        if (insights.Count == 0)
        {
            recoInsightsListPanel.Children.Add(new TextBlock
            {
                Text = "Пока нет советов. Накопите больше продаж и данных по складу.",
                Foreground = Res("IxrotoMutedTextBrush"),
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        foreach (var insight in insights)
        {
            recoInsightsListPanel.Children.Add(BuildInsightCard(insight));
        }
    }

    private Border BuildInsightCard(InsightRecommendation insight)
    {
        var body = new StackPanel { Spacing = 6 };
        var titleRow = new Grid();
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.Children.Add(new TextBlock
        {
            Text = insight.Title,
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            Foreground = Res("IxrotoTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        });
        // The badge sits in the Auto column at the top, so a long title wraps in the star column
        // beside it.
        var badge = MakeBadge(SeverityLabel(insight.Severity), SeverityBrush(insight.Severity));
        badge.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(badge, 1);
        titleRow.Children.Add(badge);
        body.Children.Add(titleRow);

        body.Children.Add(new TextBlock
        {
            Text = insight.Detail,
            Foreground = Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap
        });
        // The potential line is added only for a positive estimated impact.
        if (insight.EstimatedImpactTjs > 0)
        {
            body.Children.Add(new TextBlock
            {
                Text = $"Потенциал: ≈ {FmtMoney(insight.EstimatedImpactTjs)}",
                FontWeight = FontWeights.SemiBold,
                Foreground = Res("IxrotoAccentDarkBrush")
            });
        }

        return WrapCard(body);
    }

    private async void CreateReorderDraft_Click(object sender, RoutedEventArgs e)
    {
        // The selection is copied into a list before the first await, so later changes to the
        // checkboxes can't alter what is submitted.
        var selected = recoOrderChecks
            .Where(x => x.Check.IsChecked == true && x.Suggestion.SuggestedQtyBase > 0)
            .Select(x => x.Suggestion)
            .ToList();
        if (selected.Count == 0)
        {
            ShowAction("Отметьте позиции с поставщиком, чтобы создать черновик заказа.");
            return;
        }

        try
        {
            // The backup is taken before any data changes; if it throws, the catch below reports
            // the error and no invoice is created.
            await CreateLocalBackupAsync("before-ai-reorder-draft", false);
            var createdOrders = 0;
            var totalPositions = 0;
            // One invoice is made per distinct SupplierId among the selected suggestions.
            foreach (var group in selected.GroupBy(s => s.SupplierId))
            {
                // Groups whose key matches no supplier are skipped, so the .Value read below only
                // runs after a match.
                if (!suppliers.Any(supplier => supplier.Id == group.Key))
                {
                    continue;
                }

                // The id is generated first so every line can carry its parent invoice id.
                var invoiceId = Guid.NewGuid();
                // Each line takes the suggested quantity converted to decimal, the empty string,
                // LongTermExpirationDate, and cost and sales prices wrapped with Money.Somoni.
                var lines = group.Select(suggestion => new PurchaseInvoiceLine(
                    Guid.NewGuid(),
                    invoiceId,
                    suggestion.ProductId,
                    string.Empty,
                    LongTermExpirationDate,
                    (decimal)suggestion.SuggestedQtyBase,
                    Money.Somoni(suggestion.CostPriceTjs),
                    Money.Somoni(suggestion.SalesPriceTjs))).ToList();
                // The number is "AI-" plus a local timestamp and a running index, for example
                // AI-yyyyMMdd-HHmmss-2 for the second supplier; the index keeps invoices from the
                // same second apart. The date is local today, the creation stamp UTC.
                var invoice = new PurchaseInvoice(
                    invoiceId,
                    storeId,
                    group.Key!.Value,
                    $"AI-{DateTimeOffset.Now:yyyyMMdd-HHmmss}-{createdOrders + 1}",
                    DateOnly.FromDateTime(DateTime.Today),
                    DateTimeOffset.UtcNow,
                    lines);
                purchaseInvoices.Add(invoice);
                createdOrders++;
                totalPositions += lines.Count;
                // Total is the sum of quantity × unit cost, for example 5 × 12.50 + 2 × 30 =
                // 122.50; the audit entry records it with Draft = true.
                var total = lines.Sum(line => line.QuantityBase * line.UnitCost.Amount);
                AddAudit(AuditAction.PurchaseReceived, "PurchaseInvoice", invoice.Id, new { invoice.Number, SupplierId = group.Key, Draft = true, Lines = lines.Count, Total = total });
            }

            // When every group was skipped nothing is persisted and a not-found message is shown.
            if (createdOrders == 0)
            {
                ShowAction("Не удалось создать черновик: поставщик не найден.");
                return;
            }

            // Persist first, then refresh the views, then reload recommendations last so they are
            // computed from the updated invoices.
            await PersistReferenceDataChangeAsync();
            RefreshAll();
            ShowAction($"Черновик заказа создан: заказов {createdOrders}, позиций {totalPositions}. Товар не оприходован — оформите приход при поставке.");
            await LoadRecommendationsAsync();
        }
        catch (Exception ex)
        {
            // Any exception from the backup, invoice creation, persistence or reload ends up here
            // and only its message is shown.
            ShowAction("Не удалось создать черновик заказа: " + ex.Message);
        }
    }

    /// <summary>
    /// Standard card: surface background, 1-pixel border, radius 12 and padding 16 around the given
    /// content.
    /// </summary>
    private Border WrapCard(FrameworkElement content) => new()
    {
        Child = content,
        Background = Res("IxrotoSurfaceBrush"),
        BorderBrush = Res("IxrotoBorderBrush"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(16)
    };

    /// <summary>
    /// Takes a resource key rather than a brush; the same brush colours the outline and the text,
    /// and a 28-alpha copy fills the background.
    /// </summary>
    private Border MakeBadge(string text, string brushKey)
    {
        var brush = Res(brushKey);
        return new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Background = WithAlpha(brush, 28),
            BorderBrush = brush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 2, 8, 2),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = brush
            }
        };
    }

    /// <summary>
    /// Keeps the source colour's RGB and replaces only the alpha; any brush that is not a
    /// SolidColorBrush is returned as the same instance, unchanged.
    /// </summary>
    private static Brush WithAlpha(Brush source, byte alpha)
    {
        if (source is SolidColorBrush sc)
        {
            var c = sc.Color;
            return new SolidColorBrush(Windows.UI.Color.FromArgb(alpha, c.R, c.G, c.B));
        }

        return source;
    }

    /// <summary>
    /// Rounds to whole units, halves to even, with no grouping separators: 1234.5 gives "1234 TJS"
    /// and -5.2 gives "-5 TJS".
    /// </summary>
    private static string FmtMoney(double amount) => Math.Round(amount, 0).ToString("0", CultureInfo.InvariantCulture) + " TJS";

    /// <summary>
    /// Values below 10 keep one decimal and the rest are whole: 7.25 gives "7.2" (half to even),
    /// 7.0 gives "7" because "#" drops a zero decimal, and 12.6 gives "13".
    /// </summary>
    private static string FmtQty(double qty) => Math.Round(qty, qty < 10 ? 1 : 0).ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// Any flag not listed falls back to its enum name.
    /// </summary>
    private static string FlagLabel(ReorderFlag flag) => flag switch
    {
        ReorderFlag.Stockout => "Скоро закончится",
        ReorderFlag.DeadStock => "Неликвид",
        ReorderFlag.NearExpiry => "Истекает срок",
        ReorderFlag.TrendingUp => "Рост спроса",
        ReorderFlag.ShelfLifeLimited => "Ограничено сроком",
        _ => flag.ToString()
    };

    /// <summary>
    /// NearExpiry and ShelfLifeLimited share the warning brush; unlisted flags get the muted brush.
    /// </summary>
    private static string FlagBrush(ReorderFlag flag) => flag switch
    {
        ReorderFlag.Stockout => "IxrotoDangerBrush",
        ReorderFlag.DeadStock => "IxrotoMutedTextBrush",
        ReorderFlag.NearExpiry => "IxrotoWarnBrush",
        ReorderFlag.TrendingUp => "IxrotoAccentBrush",
        ReorderFlag.ShelfLifeLimited => "IxrotoWarnBrush",
        _ => "IxrotoMutedTextBrush"
    };
}
