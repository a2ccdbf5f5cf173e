/*
 * Builds the store analytics dashboard cards and two navigation actions for a store and a
 * warehouse. Each card builder reads one part of an ErpAnalyticsStoreDto and follows the same
 * pattern: a title header, then an early return with a muted empty-state message when there is
 * nothing to draw, otherwise bars or rows, and finally WrapCard around the stack. The two charts
 * are Grids with one star-sized column per data point, a fixed-height bar row and an auto-height
 * label row, and bar heights are scaled against the largest value in the series. OpenStorePos
 * either reuses this window for the current store or starts a second copy of the same executable,
 * passing the target store through environment variables. OpenWarehouseView switches to the
 * replenishment tab and starts a refresh without waiting for it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using Ixroto.Application.Erp;
using Ixroto.Domain;
using Ixroto.Infrastructure.Sqlite;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Draws one bar per entry in RevenueByDay, in list order, under a header whose right column
    /// shows the largest daily revenue.
    /// </summary>
    private Border BuildRevenueByDayCard(ErpAnalyticsStoreDto store)
    {
        var stack = new StackPanel { Spacing = 10d };
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock
        {
            Text = "Выручка по дням",
            FontWeight = FontWeights.SemiBold,
            FontSize = 15d,
            Foreground = Res("IxrotoTextBrush")
        });

        var points = store.RevenueByDay;
        // Max throws on an empty sequence, so an empty list is given a maximum of zero first.
        var maxRevenue = points.Count == 0 ? 0m : points.Max(p => p.Revenue);
        if (maxRevenue > 0m)
        {
            var max = new TextBlock
            {
                Text = $"макс. {FmtMoney((double)maxRevenue)}",
                Foreground = Res("IxrotoMutedTextBrush"),
                FontSize = 12d,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(max, 1);
            header.Children.Add(max);
        }
        stack.Children.Add(header);

        // This guard also protects the division by maxRevenue below, because decimal division by
        // zero throws. A period whose days all have zero or negative revenue shows the empty
        // message, not flat bars.
        if (points.Count == 0 || maxRevenue <= 0m)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Нет продаж за период.",
                Foreground = Res("IxrotoMutedTextBrush"),
                FontSize = 12d
            });
            return WrapCard(stack);
        }

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(140d) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < points.Count; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Day labels thin out as the period grows. With 10 points the step is 2, giving labels at
        // indexes 0, 2, 4, 6, 8 and the last one, 9. With 30 points the step is 5, giving 0, 5,
        // 10, 15, 20, 25 and 29.
        var labelStep = points.Count <= 8 ? 1 : points.Count <= 16 ? 2 : 5;
        // Wide periods get 1-pixel side margins instead of 3, so the narrower columns still leave
        // room for the bar.
        var barMargin = points.Count > 16 ? 1d : 3d;

        for (var i = 0; i < points.Count; i++)
        {
            var p = points[i];
            var dot = new Border
            {
                Background = Res("IxrotoAccentBrush"),
                CornerRadius = new CornerRadius(3d, 3d, 0d, 0d),
                Height = Math.Max(2d, (double)(p.Revenue / maxRevenue) * 140d),
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(barMargin, 0d, barMargin, 0d)
            };
            ToolTipService.SetToolTip(dot, $"{p.Day:dd.MM}: {FmtMoney((double)p.Revenue)} · чеков: {p.Receipts}");
            Grid.SetColumn(dot, i);
            Grid.SetRow(dot, 0);
            grid.Children.Add(dot);

            // The last day is always labelled, even when it falls between steps, so the end of the
            // range is marked.
            if (i % labelStep == 0 || i == points.Count - 1)
            {
                var label = new TextBlock
                {
                    Text = p.Day.ToString("dd.MM", CultureInfo.InvariantCulture),
                    FontSize = 10d,
                    Foreground = Res("IxrotoMutedTextBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0d, 4d, 0d, 0d)
                };
                Grid.SetColumn(label, i);
                Grid.SetRow(label, 1);
                grid.Children.Add(label);
            }
        }
        stack.Children.Add(grid);
        return WrapCard(stack);
    }

    /// <summary>
    /// Charts receipts per hour, and visitors per hour when that series exists, as two overlapping
    /// bars in each hour column.
    /// </summary>
    private Border BuildHoursCard(ErpAnalyticsStoreDto store)
    {
        var stack = new StackPanel { Spacing = 10d };
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock
        {
            Text = "Часы пик",
            FontWeight = FontWeights.SemiBold,
            FontSize = 15d,
            Foreground = Res("IxrotoTextBrush")
        });

        var receipts = store.ReceiptsByHour;
        var visitors = store.VisitorsByHour;
        // The legend appears only when a visitors series is present, because only then are two bar
        // colours drawn. Its swatches use the same brushes as the bars.
        if (visitors is not null)
        {
            var legend = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10d, VerticalAlignment = VerticalAlignment.Center };
            legend.Children.Add(BuildLegendItem("Чеки", Res("IxrotoAccentBrush")));
            legend.Children.Add(BuildLegendItem("Посетители", WithAlpha(Res("IxrotoInfoBrush"), 90)));
            Grid.SetColumn(legend, 1);
            header.Children.Add(legend);
        }
        stack.Children.Add(header);

        var receiptsMax = receipts.Count == 0 ? 0 : receipts.Max();
        // Each series is measured against its own maximum, so the two bar heights cannot be
        // compared in absolute terms. Six receipts out of a maximum of 12 and 40 visitors out of a
        // maximum of 80 both reach 60 pixels.
        var visitorsMax = visitors is null || visitors.Count == 0 ? 0 : visitors.Max();
        if (receiptsMax <= 0 && visitorsMax <= 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Нет данных по часам за период.",
                Foreground = Res("IxrotoMutedTextBrush"),
                FontSize = 12d
            });
            return WrapCard(stack);
        }

        // The number of columns comes from the receipts series alone, capped at 24. A longer
        // visitors list is cut to that length, and a shorter one is checked by index further down.
        var hours = Math.Min(24, receipts.Count);
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(120d) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < hours; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        for (var i = 0; i < hours; i++)
        {
            // receipts[i] is always in range here because i is below hours, and hours is at most
            // receipts.Count.
            var tooltip = visitors is not null && i < visitors.Count
                ? $"{i:00}:00 — чеков: {receipts[i]} · посетителей: {visitors[i]}"
                : $"{i:00}:00 — чеков: {receipts[i]}";

            // The visitors bar is added before the receipts bar in the same cell. The later child
            // draws on top, so the narrower receipts bar (3-pixel margins) sits over the wider,
            // translucent visitors bar (1-pixel margins).
            if (visitors is not null && i < visitors.Count && visitorsMax > 0 && visitors[i] > 0)
            {
                var visitorsDot = new Border
                {
                    Background = WithAlpha(Res("IxrotoInfoBrush"), 90),
                    CornerRadius = new CornerRadius(2d, 2d, 0d, 0d),
                    Height = Math.Max(2d, (double)visitors[i] / visitorsMax * 120d),
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(1d, 0d, 1d, 0d)
                };
                ToolTipService.SetToolTip(visitorsDot, tooltip);
                Grid.SetColumn(visitorsDot, i);
                Grid.SetRow(visitorsDot, 0);
                grid.Children.Add(visitorsDot);
            }

            // Hours with zero receipts get no bar at all. The daily chart behaves differently: it
            // still draws a 2-pixel stub for a zero day.
            if (receiptsMax > 0 && receipts[i] > 0)
            {
                var dot = new Border
                {
                    Background = Res("IxrotoAccentBrush"),
                    CornerRadius = new CornerRadius(2d, 2d, 0d, 0d),
                    Height = Math.Max(2d, (double)receipts[i] / receiptsMax * 120d),
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(3d, 0d, 3d, 0d)
                };
                ToolTipService.SetToolTip(dot, tooltip);
                Grid.SetColumn(dot, i);
                Grid.SetRow(dot, 0);
                grid.Children.Add(dot);
            }

            // Hour labels appear every third column: 0, 3, 6 and so on up to 21.
            if (i % 3 == 0)
            {
                var label = new TextBlock
                {
                    Text = i.ToString(CultureInfo.InvariantCulture),
                    FontSize = 10d,
                    Foreground = Res("IxrotoMutedTextBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0d, 4d, 0d, 0d)
                };
                Grid.SetColumn(label, i);
                Grid.SetRow(label, 1);
                grid.Children.Add(label);
            }
        }
        stack.Children.Add(grid);
        return WrapCard(stack);
    }

    /// <summary>
    /// Returns a small coloured square followed by a caption. The hours card uses it to label its
    /// two bar colours.
    /// </summary>
    private static StackPanel BuildLegendItem(string label, Brush brush)
    {
        var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5d, VerticalAlignment = VerticalAlignment.Center };
        item.Children.Add(new Border
        {
            Width = 10d,
            Height = 10d,
            CornerRadius = new CornerRadius(3d),
            Background = brush,
            VerticalAlignment = VerticalAlignment.Center
        });
        item.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 11d,
            Foreground = Res("IxrotoMutedTextBrush"),
            VerticalAlignment = VerticalAlignment.Center
        });
        return item;
    }

    /// <summary>
    /// Lists TopProducts in the order they are given, since no sorting happens here. Each row shows
    /// a rank, the name, the quantity and the revenue.
    /// </summary>
    private Border BuildTopProductsCard(ErpAnalyticsStoreDto store)
    {
        var stack = new StackPanel { Spacing = 8d };
        stack.Children.Add(new TextBlock
        {
            Text = "Топ товаров",
            FontWeight = FontWeights.SemiBold,
            FontSize = 15d,
            Foreground = Res("IxrotoTextBrush")
        });

        if (store.TopProducts.Count == 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Нет продаж за период.",
                Foreground = Res("IxrotoMutedTextBrush"),
                FontSize = 12d
            });
            return WrapCard(stack);
        }

        var rank = 0;
        foreach (var product in store.TopProducts)
        {
            // Rank counts from 1 in enumeration order, so the first product in the list is shown
            // as number one.
            rank++;
            var row = new Grid { ColumnSpacing = 10d };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var badge = new Border
            {
                Width = 26d,
                Height = 26d,
                CornerRadius = new CornerRadius(13d),
                Background = WithAlpha(Res("IxrotoAccentBrush"), rank == 1 ? (byte)70 : (byte)28),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = rank.ToString(CultureInfo.InvariantCulture),
                    FontSize = 12d,
                    FontWeight = FontWeights.Bold,
                    Foreground = Res("IxrotoAccentDarkBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            row.Children.Add(badge);

            // Long names wrap inside the star column instead of pushing the quantity and revenue
            // columns out of view.
            var name = new TextBlock
            {
                Text = product.Name,
                Foreground = Res("IxrotoTextBrush"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(name, 1);
            row.Children.Add(name);

            var qty = new TextBlock
            {
                Text = $"{FmtQty((double)product.Qty)} ед",
                Foreground = Res("IxrotoMutedTextBrush"),
                FontSize = 12d,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(qty, 2);
            row.Children.Add(qty);

            var revenue = new TextBlock
            {
                Text = FmtMoney((double)product.Revenue),
                FontWeight = FontWeights.Bold,
                Foreground = Res("IxrotoAccentDarkBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(revenue, 3);
            row.Children.Add(revenue);

            stack.Children.Add(row);
        }
        return WrapCard(stack);
    }

    /// <summary>
    /// Lists staff sorted by revenue and highlights the leader with a badge and a tinted, bordered
    /// row.
    /// </summary>
    private Border BuildStaffCard(ErpAnalyticsStoreDto store)
    {
        var stack = new StackPanel { Spacing = 8d };
        stack.Children.Add(new TextBlock
        {
            Text = "Сотрудники",
            FontWeight = FontWeights.SemiBold,
            FontSize = 15d,
            Foreground = Res("IxrotoTextBrush")
        });

        if (store.Staff.Count == 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Нет данных по сотрудникам за период.",
                Foreground = Res("IxrotoMutedTextBrush"),
                FontSize = 12d
            });
            return WrapCard(stack);
        }

        // Staff are sorted by revenue, highest first, with more receipts breaking ties. LINQ
        // ordering is stable, so people equal on both keep their source order.
        var staff = store.Staff.OrderByDescending(s => s.Revenue).ThenByDescending(s => s.Receipts).ToList();
        for (var i = 0; i < staff.Count; i++)
        {
            var member = staff[i];
            // Only the first person after sorting can be top, and only with positive revenue. When
            // everyone has zero revenue, nobody gets the badge or the highlight.
            var isTop = i == 0 && member.Revenue > 0m;
            var row = new Grid { ColumnSpacing = 10d };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel { Spacing = 2d };
            var nameLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6d };
            nameLine.Children.Add(new TextBlock
            {
                Text = member.Name,
                FontWeight = FontWeights.SemiBold,
                FontSize = 14d,
                Foreground = Res("IxrotoTextBrush"),
                VerticalAlignment = VerticalAlignment.Center
            });
            if (isTop)
            {
                nameLine.Children.Add(MakeBadge("Лучший", "IxrotoSuccessBrush"));
            }
            left.Children.Add(nameLine);

            var details = $"чеков: {member.Receipts} · средний чек: {FmtMoney((double)member.AvgReceipt)}";
            // Receipts per visitor is added only when it has a value and is always shown with two
            // decimals in invariant format; for example, 0.8567 becomes "0.86".
            if (member.ReceiptsPerVisitor is double perVisitor)
                details += $" · чеков/посетителя: {perVisitor.ToString("0.00", CultureInfo.InvariantCulture)}";
            left.Children.Add(new TextBlock
            {
                Text = details,
                Foreground = Res("IxrotoMutedTextBrush"),
                FontSize = 12d,
                TextWrapping = TextWrapping.Wrap
            });
            row.Children.Add(left);

            var revenue = new TextBlock
            {
                Text = FmtMoney((double)member.Revenue),
                FontWeight = FontWeights.Bold,
                FontSize = 16d,
                Foreground = Res("IxrotoAccentDarkBrush"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(revenue, 1);
            row.Children.Add(revenue);

            // Every row is wrapped in a padded, rounded Border so that the top row can take a
            // background and an outline without changing the layout.
            var rowBorder = new Border
            {
                Child = row,
                CornerRadius = new CornerRadius(10d),
                Padding = new Thickness(10d, 8d, 10d, 8d)
            };
            if (isTop)
            {
                rowBorder.Background = WithAlpha(Res("IxrotoSuccessBrush"), 24);
                rowBorder.BorderBrush = Res("IxrotoSuccessBrush");
                rowBorder.BorderThickness = new Thickness(1d);
            }
            stack.Children.Add(rowBorder);
        }
        return WrapCard(stack);
    }

    /// <summary>
    /// Opens the point-of-sale screen for a store, comparing the requested id with this window's
    /// own storeId.
    /// </summary>
    private void OpenStorePos(Guid targetStoreId, string storeName)
    {
        // When the requested store is the current one, no new process is started and the existing
        // window switches to its pos panel.
        if (targetStoreId == storeId)
        {
            // Текущая аптека — просто открываем её кассу в этом же окне.
            ShowPanel("pos");
            ShowAction($"Это текущая аптека «{storeName}» — касса открыта.");
            return;
        }
        try
        {
            // Для другой аптеки запускается своё окно программы,
            // привязанное к её идентификаторам.
            var exe = Environment.ProcessPath;
            // Environment.ProcessPath can be null, and the file is also checked on disk. If either
            // check fails, the user gets a message and nothing is launched.
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
            {
                ShowAction("Не удалось определить путь к IXROTO для открытия аптеки.");
                return;
            }
            // UseShellExecute must be false for the Environment overrides below to reach the child
            // process. The working directory falls back to the current one when the path has no
            // directory part.
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? Environment.CurrentDirectory
            };
            // The child starts with this process's environment plus these variables. Its business
            // id is copied from this window, while the store id is the target's, and both use the
            // default Guid string format.
            psi.Environment["IXROTO_BUSINESS_ID"] = businessId.ToString();
            psi.Environment["IXROTO_STORE_ID"] = targetStoreId.ToString();
            // A blank store name is not passed at all, so the child never receives an empty name
            // variable.
            if (!string.IsNullOrWhiteSpace(storeName))
                psi.Environment["IXROTO_STORE_NAME"] = storeName;
            // Any exception from starting the process or building its settings is caught below and
            // shown as a message, so a failed launch leaves this window as it was.
            Process.Start(psi);
            ShowAction($"Открываю аптеку «{storeName}» в новом окне IXROTO…");
        }
        catch (Exception ex)
        {
            ShowAction($"Не удалось открыть аптеку: {ex.Message}");
        }
    }

    /// <summary>
    /// The tab is switched first and the warehouse selected next, and only then does the refresh
    /// start.
    /// </summary>
    private void OpenWarehouseView(Guid warehouseId)
    {
        ShowErpTab(ErpTab.Replenishment);
        SelectWarehouseInCombo(warehouseId);
        // The refresh is started but not awaited, so this method returns right away while the
        // refresh continues.
        _ = RefreshErpReplenishmentAsync();
    }
}
