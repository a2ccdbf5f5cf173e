/*
 * Builds two analytics cards for a store and opens a store's point of sale. The top-products card
 * lists store.TopProducts in the order received, with a numbered badge on each row. The staff card
 * re-sorts store.Staff and highlights its leader. Both cards fall back to a heading plus one muted
 * message when their list is empty, and both hand the finished panel to WrapCard. OpenStorePos
 * switches this window to the POS panel when the target is the current store; otherwise it starts
 * another copy of the running executable and passes the business and store through environment
 * variables.
 */
using System.Globalization;
using Ixroto.Application.Erp;
using Ixroto.Infrastructure.Http;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Rows follow the order of store.TopProducts as given and nothing is sorted here, so rank 1 is
    /// simply the first element of the list.
    /// </summary>
    private Border BuildTopProductsCard(ErpAnalyticsStoreDto store)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = "Топ товаров",
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            Foreground = Res("IxrotoTextBrush"),
        });

        // An empty list still yields a card with the heading and a message, so the card never
        // disappears from the layout.
        if (store.TopProducts.Count == 0)
        {
            panel.Children.Add(new TextBlock { Text = "Нет продаж за период.", Foreground = Res("IxrotoMutedTextBrush"), FontSize = 12 });
            return WrapCard(panel);
        }

        var rank = 0;
        foreach (var p in store.TopProducts)
        {
            // Incremented before use so numbering starts at 1: three products get badges 1, 2 and
            // 3.
            rank++;
            var row = new Grid { ColumnSpacing = 10 };
            // Four columns: an auto-sized badge, the name taking the remaining width, then
            // auto-sized quantity and revenue, so a long name wraps instead of pushing the figures
            // out of the row.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The first-ranked badge gets a stronger accent fill (alpha 70) than the others (alpha
            // 28), which marks the leader without extra text.
            var rankBadge = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13),
                Background = WithAlpha(Res("IxrotoAccentBrush"), rank == 1 ? (byte)70 : (byte)28),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = rank.ToString(CultureInfo.InvariantCulture),
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = Res("IxrotoAccentDarkBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            row.Children.Add(rankBadge);

            var nameText = new TextBlock
            {
                Text = p.Name,
                Foreground = Res("IxrotoTextBrush"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(nameText, 1);
            row.Children.Add(nameText);

            var qty = new TextBlock
            {
                Text = FmtQty((double)p.Qty) + " ед",
                Foreground = Res("IxrotoMutedTextBrush"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(qty, 2);
            row.Children.Add(qty);

            var rev = new TextBlock
            {
                Text = FmtMoney((double)p.Revenue),
                FontWeight = FontWeights.Bold,
                Foreground = Res("IxrotoAccentDarkBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            Grid.SetColumn(rev, 3);
            row.Children.Add(rev);

            panel.Children.Add(row);
        }

        return WrapCard(panel);
    }

    // Staff card: a leaderboard ranking each cashier by revenue with the number of checks.
    // The top performer (by revenue) is badged.
    private Border BuildStaffCard(ErpAnalyticsStoreDto store)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = "Сотрудники",
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            Foreground = Res("IxrotoTextBrush"),
        });

        if (store.Staff.Count == 0)
        {
            panel.Children.Add(new TextBlock { Text = "Нет данных по сотрудникам за период.", Foreground = Res("IxrotoMutedTextBrush"), FontSize = 12 });
            return WrapCard(panel);
        }

        // Sorted by revenue descending, with receipt count breaking ties: for two cashiers at 500
        // each with 3 and 7 checks, the one with 7 comes first. Any remaining ties keep the input
        // order because LINQ ordering is stable.
        var ordered = store.Staff.OrderByDescending(s => s.Revenue).ThenByDescending(s => s.Receipts).ToList();
        for (var i = 0; i < ordered.Count; i++)
        {
            var s = ordered[i];
            // Both the badge and the highlight need first place and positive revenue, so when
            // every cashier has zero revenue nobody is marked as best.
            var isTop = i == 0 && s.Revenue > 0;

            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var nameBlock = new StackPanel { Spacing = 2 };
            var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            nameRow.Children.Add(new TextBlock
            {
                Text = s.Name,
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                Foreground = Res("IxrotoTextBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            if (isTop)
            {
                nameRow.Children.Add(MakeBadge("Лучший", "IxrotoSuccessBrush"));
            }
            nameBlock.Children.Add(nameRow);

            var metricsText = $"чеков: {s.Receipts} · средний чек: {FmtMoney((double)s.AvgReceipt)}";
            // Checks per visitor is optional and is appended only when the nullable value is
            // present, with two decimals in invariant culture, so 1.5 shows as 1.50.
            if (s.ReceiptsPerVisitor is decimal rpv)
            {
                metricsText += " · чеков/посетителя: " + rpv.ToString("0.00", CultureInfo.InvariantCulture);
            }
            nameBlock.Children.Add(new TextBlock
            {
                Text = metricsText,
                Foreground = Res("IxrotoMutedTextBrush"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
            });
            row.Children.Add(nameBlock);

            var revenueBlock = new TextBlock
            {
                Text = FmtMoney((double)s.Revenue),
                FontWeight = FontWeights.Bold,
                FontSize = 16,
                Foreground = Res("IxrotoAccentDarkBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(revenueBlock, 1);
            row.Children.Add(revenueBlock);

            // Each cashier row gets its own rounded border so the leader's row can be tinted and
            // outlined apart from the others.
            var rowCard = new Border
            {
                Child = row,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 8, 10, 8),
            };
            if (isTop)
            {
                // A low alpha (24) keeps the success colour as a light tint behind the text, while
                // the full-strength brush draws the outline.
                rowCard.Background = WithAlpha(Res("IxrotoSuccessBrush"), 24);
                rowCard.BorderBrush = Res("IxrotoSuccessBrush");
                rowCard.BorderThickness = new Thickness(1);
            }
            panel.Children.Add(rowCard);
        }

        return WrapCard(panel);
    }

    /// <summary>
    /// storeId and businessId are this window's fields; when the target equals storeId, no process
    /// is ever launched.
    /// </summary>
    private void OpenStorePos(Guid targetStoreId, string storeName)
    {
        if (targetStoreId == storeId)
        {
            ShowPanel("pos");
            ShowAction($"Это текущая аптека «{storeName}» — касса открыта.");
            return;
        }

        try
        {
            // Environment.ProcessPath is the executable of the running process, so the new window
            // is another copy of the same app. A null, blank or nonexistent path stops here with a
            // message.
            var exePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            {
                ShowAction("Не удалось определить путь к IXROTO для открытия аптеки.");
                return;
            }

            // UseShellExecute must be false for the Environment entries below to reach the child
            // process. The working directory falls back to the current directory when the path has
            // no directory part.
            var psi = new System.Diagnostics.ProcessStartInfo(exePath)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? Environment.CurrentDirectory,
            };
            // The child receives the business id, the target store id and, when it is not blank,
            // the store name through environment variables rather than command-line arguments.
            psi.Environment["IXROTO_BUSINESS_ID"] = businessId.ToString();
            psi.Environment["IXROTO_STORE_ID"] = targetStoreId.ToString();
            if (!string.IsNullOrWhiteSpace(storeName))
            {
                psi.Environment["IXROTO_STORE_NAME"] = storeName;
            }

            // Failures from Start or from building the start info are caught below and shown
            // through ShowAction instead of propagating to the caller.
            System.Diagnostics.Process.Start(psi);
            ShowAction($"Открываю аптеку «{storeName}» в новом окне IXROTO…");
        }
        catch (Exception ex)
        {
            ShowAction($"Не удалось открыть аптеку: {ex.Message}");
        }
    }
}
