/*
 * Builds the network analytics dashboard and reloads it whenever the period changes.
 * BuildDashboardSection creates the period toggles, a status line and a content panel, and keeps
 * them in fields. SetDashboardPeriod stores the chosen period and starts LoadDashboardAsync, which
 * fetches the summary and then the payroll figure in a separate request. RenderErpDashboard clears
 * the content panel and rebuilds the collecting banner, the metric tiles, the payroll tile, the
 * store chips and the cards for one selected store. erpDashboardLoading stops loads from
 * overlapping, and a load whose period was replaced drops its result and starts a fresh load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Ixroto.Application.Erp;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow
{
    // Period that the data held in erpDashboardData was loaded for.
    private int erpDashboardDataDays;

    /// <summary>
    /// Must run before any load: LoadDashboardAsync returns without doing anything while
    /// erpDashboardStatus or erpDashboardContent is null. Clearing erpDashboardPeriodButtons first
    /// keeps toggles from an earlier build out of the list.
    /// </summary>
    private FrameworkElement BuildDashboardSection()
    {
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        toolbar.Margin = new Thickness(0, 0, 0, 10);
        toolbar.Children.Add(new TextBlock { Text = "Период:", VerticalAlignment = VerticalAlignment.Center, Foreground = IxrotoErpUi.Res("IxrotoTextBrush") });
        erpDashboardPeriodButtons.Clear();
        foreach (var entry in new[] { ("1 день", 1), ("7 дней", 7), ("30 дней", 30) })
        {
            // The initial checked state follows erpDashboardDays, so rebuilding the section keeps
            // the current period highlighted.
            var button = new ToggleButton { Content = entry.Item1, MinWidth = 92, IsChecked = entry.Item2 == erpDashboardDays };
            var days = entry.Item2;
            button.Click += (_, _) => SetDashboardPeriod(days);
            erpDashboardPeriodButtons.Add((button, days));
            toolbar.Children.Add(button);
        }
        erpDashboardStatus = new TextBlock
        {
            Text = "Загружаем аналитику сети…",
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        erpDashboardContent = new StackPanel { Spacing = 12 };

        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(IxrotoErpUi.GradientHeader("Дашборд", "Аналитика вашей сети аптек в реальном времени"));
        stack.Children.Add(toolbar);
        stack.Children.Add(erpDashboardStatus);
        stack.Children.Add(erpDashboardContent);
        return IxrotoErpUi.WrapScroll(stack);
    }

    private void SetDashboardPeriod(int days)
    {
        // A ToggleButton flips its own state on click, so clicking the active period would uncheck
        // it. Resetting every button from days keeps exactly the matching one checked.
        foreach (var entry in erpDashboardPeriodButtons)
            entry.Item1.IsChecked = entry.Item2 == days;
        // Clicking the active period reloads nothing, unless no data for it has loaded yet. In that
        // case a retry is allowed.
        if (erpDashboardDays == days && erpDashboardData is not null && erpDashboardDataDays == days)
            return;
        erpDashboardDays = days;
        _ = LoadDashboardAsync();
    }

    private async Task LoadDashboardAsync()
    {
        // A load already in progress makes later requests return without queuing. If the period
        // changes mid-load, the new period is fetched when that load ends.
        if (erpDashboardLoading || erpDashboardStatus is null || erpDashboardContent is null)
            return;
        erpDashboardLoading = true;
        // Remembers which period this load is for. After each await it is compared with
        // erpDashboardDays, which a click may have changed.
        var requestedDays = erpDashboardDays;

        erpDashboardStatus.Visibility = Visibility.Visible;
        erpDashboardStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
        erpDashboardStatus.Text = "Загружаем аналитику сети…";

        try
        {
            // If authentication fails, only the warning is shown; the finally block still clears
            // the loading flag.
            if (!await EnsureErpAuthAsync())
            {
                erpDashboardStatus.Foreground = IxrotoErpUi.Res("IxrotoWarnBrush");
                erpDashboardStatus.Text = "Нужен вход на сервер, чтобы показать главный дашборд.";
                return;
            }

            var summary = await syncClient.GetErpAnalyticsAsync(requestedDays, CancellationToken.None);
            // For example, a 7-day load is running and the user picks 30. SetDashboardPeriod sets
            // 30, and its LoadDashboardAsync call returns at once because a load is running. The
            // 7-day result is dropped here, and the finally block sees 7 ≠ 30 and loads 30.
            if (requestedDays != erpDashboardDays)
                return;
            erpDashboardData = summary;
            erpDashboardDataDays = requestedDays;
            // Лучше показать аналитику без плитки фонда зарплат, чем не показать её вовсе,
            // если этот второй запрос упал.
            try
            {
                // Runs after the summary has been stored, and the period check is not repeated for
                // this second request.
                erpDashboardPayroll = (await syncClient.GetErpDashboardAsync(CancellationToken.None)).MonthlyPayroll;
            }
            catch
            {
                erpDashboardPayroll = null;
            }
            RenderErpDashboard(summary);
        }
        catch (Exception ex)
        {
            erpDashboardStatus.Visibility = Visibility.Visible;
            erpDashboardStatus.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
            erpDashboardStatus.Text = "Не удалось загрузить аналитику: " + ex.Message;
        }
        finally
        {
            erpDashboardLoading = false;
            // Restarts only when the period changed during the load. The loading flag is cleared
            // first, so the new call is not turned away.
            if (requestedDays != erpDashboardDays)
                _ = LoadDashboardAsync();
        }
    }

    private void RenderErpDashboard(ErpAnalyticsSummaryDto data)
    {
        if (erpDashboardStatus is null || erpDashboardContent is null)
            return;

        erpDashboardStatus.Visibility = Visibility.Collapsed;
        // Every render clears the panel and rebuilds it from scratch, so sections never pile up.
        erpDashboardContent.Children.Clear();

        if (data.Collection is not null)
            erpDashboardContent.Children.Add(BuildCollectingBanner(data.Collection));

        erpDashboardContent.Children.Add(BuildDashboardTiles(data));

        if (erpDashboardPayroll is { } payroll)
            erpDashboardContent.Children.Add(BuildPayrollTile(payroll));

        if (data.Stores.Count == 0)
        {
            erpDashboardContent.Children.Add(new TextBlock
            {
                Text = "Пока нет данных по аптекам за выбранный период.",
                Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        // Keeps the previously selected store if it is still in the list; otherwise falls back to
        // the first store. The choice is saved so the next render keeps it.
        var selected = data.Stores.FirstOrDefault(s => erpDashboardSelectedStoreId is { } id && s.StoreId == id) ?? data.Stores[0];
        erpDashboardSelectedStoreId = selected.StoreId;

        // Store chips appear only when there is more than one store to choose from.
        if (data.Stores.Count > 1)
            erpDashboardContent.Children.Add(BuildDashboardStoreChips(data.Stores, selected.StoreId));

        erpDashboardContent.Children.Add(BuildRevenueByDayCard(selected));
        erpDashboardContent.Children.Add(BuildHoursCard(selected));
        erpDashboardContent.Children.Add(BuildTopProductsCard(selected));
        erpDashboardContent.Children.Add(BuildStaffCard(selected));
    }

    private Border BuildPayrollTile(decimal payroll)
    {
        var card = BuildMetricTile(
            "\uE7EF", "IxrotoAccentEmerald",
            "Фонд зарплат",
            IxrotoErpUi.FmtMoney((double)payroll) + "/мес",
            "проекция по активным сотрудникам");
        // The payroll tile sits outside the four-column grid, so it gets its own left alignment
        // and minimum width.
        card.HorizontalAlignment = HorizontalAlignment.Left;
        card.MinWidth = 280;
        return card;
    }

    private Border BuildCollectingBanner(ErpAnalyticsCollectionDto collection)
    {
        var accent = IxrotoErpUi.Res("IxrotoWarnBrush");
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(new TextBlock
        {
            Text = $"Собираем данные: день {collection.DayN} из {collection.RequiredDays} — полная аналитика появится после недели наблюдений",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = accent,
            TextWrapping = TextWrapping.Wrap
        });

        // The values become star widths of the two bar columns. With day 3 of 7 the columns are 3*
        // and 4*, so three sevenths are filled. With day 9 of 7 the clamp gives 7* and 0*, a full
        // bar.
        var doneDays = Math.Clamp(collection.DayN, 0, collection.RequiredDays);
        var rest = Math.Max(0, collection.RequiredDays - doneDays);
        var progress = new Grid { Height = 6 };
        progress.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(doneDays, GridUnitType.Star) });
        progress.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(rest, GridUnitType.Star) });
        progress.Children.Add(new Border { Background = accent, CornerRadius = new CornerRadius(3) });
        var restBorder = new Border { Background = IxrotoErpUi.WithAlpha(accent, 45), CornerRadius = new CornerRadius(3) };
        Grid.SetColumn(restBorder, 1);
        progress.Children.Add(restBorder);
        body.Children.Add(progress);

        var chip = IxrotoErpUi.IconChip("\uE7BA", "IxrotoAccentAmber", 40);
        chip.VerticalAlignment = VerticalAlignment.Top;
        body.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The text goes in the star column; the chip stays in column 0, the auto-sized column.
        Grid.SetColumn(body, 1);

        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(chip);
        grid.Children.Add(body);

        return new Border
        {
            Child = grid,
            Background = IxrotoErpUi.WithAlpha(accent, 26),
            BorderBrush = IxrotoErpUi.WithAlpha(accent, 90),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(16)
        };
    }

    private Grid BuildDashboardTiles(ErpAnalyticsSummaryDto data)
    {
        var totals = data.Totals;
        var grid = new Grid { ColumnSpacing = 12 };
        // Always four tiles: revenue, receipts and average receipt, plus either the visitors tile
        // or its placeholder.
        for (var i = 0; i < 4; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // For example, Days = 7 gives "за 7 дн.", while a single day gets the singular wording.
        var window = data.Days == 1 ? "за 1 день" : $"за {data.Days} дн.";

        var tiles = new List<Border>
        {
            BuildMetricTile("\uE825", "IxrotoAccentTeal", "Выручка", IxrotoErpUi.FmtMoney((double)totals.Revenue), subtitle: window),
            BuildMetricTile("\uE8A1", "IxrotoAccentIndigo", "Чеки", totals.Receipts.ToString(CultureInfo.InvariantCulture), subtitle: window),
            BuildMetricTile("\uE1D0", "IxrotoAccentAmber", "Средний чек", IxrotoErpUi.FmtMoney((double)totals.AvgReceipt), subtitle: window)
        };
        // The real visitors tile appears if any store has a visitor camera. Format "0.#" keeps at
        // most one decimal, so 12.34 shows as 12.3 and 12.0 as 12. Without a conversion figure,
        // the period text is shown in muted colour.
        if (data.Stores.Any(s => s.HasVisitorCamera))
        {
            var conversion = totals.ConversionPct is { } value
                ? "конверсия " + value.ToString("0.#", CultureInfo.InvariantCulture) + "%"
                : window;
            tiles.Add(BuildMetricTile("\uE716", "IxrotoAccentSky", "Посетители",
                totals.Visitors.ToString(CultureInfo.InvariantCulture), subtitle: conversion,
                subtitleBrushKey: totals.ConversionPct is not null ? "IxrotoSuccessBrush" : "IxrotoMutedTextBrush"));
        }
        else
        {
            var placeholder = BuildMetricTile("\uE716", "IxrotoAccentSky", "Посетители", "—", subtitle: "Нет камеры-счётчика", subtitleBrushKey: "IxrotoMutedTextBrush");
            ToolTipService.SetToolTip(placeholder, "Назначьте одну камеру камерой-аналитикой в разделе Камеры POS");
            tiles.Add(placeholder);
        }

        for (var i = 0; i < tiles.Count; i++)
        {
            Grid.SetColumn(tiles[i], i);
            grid.Children.Add(tiles[i]);
        }
        return grid;
    }

    private Border BuildMetricTile(
        string glyph,
        string accentKey,
        string caption,
        string value,
        string? subtitle = null,
        string subtitleBrushKey = "IxrotoMutedTextBrush")
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(IxrotoErpUi.IconChip(glyph, accentKey, 40));
        stack.Children.Add(new TextBlock
        {
            Text = caption,
            FontSize = 13,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush")
        });
        stack.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = 26,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush")
        });
        // A null or blank subtitle adds no third line, which makes the tile shorter.
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            stack.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = 13,
                Foreground = IxrotoErpUi.Res(subtitleBrushKey),
                TextWrapping = TextWrapping.Wrap
            });
        }
        var card = IxrotoErpUi.Card(stack, 18);
        // Stretch makes tiles without a subtitle match the height of their neighbours in the row.
        card.VerticalAlignment = VerticalAlignment.Stretch;
        return card;
    }
}
