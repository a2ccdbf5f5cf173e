/*
 * Builds the analytics dashboard's store selector and three cards for one store: revenue by day,
 * receipts and visitors by hour, and top products. A store chip's click stores the chosen id in
 * erpDashboardSelectedStoreId and calls RenderErpDashboard again with the cached erpDashboardData.
 * The two chart cards use a Grid with one equal star column per data point. Bars are
 * bottom-aligned in a fixed-height row, and each bar's height is its value divided by the series
 * maximum. Each card starts with the shared TitleWithChip header, shows a muted message instead of
 * content when there is nothing to draw, and is returned through IxrotoErpUi.WrapCard.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Ixroto.Application.Erp;
using Ixroto.Domain;
using Ixroto.Infrastructure.Http;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shared card header built by every card below: a 32-pixel icon chip tinted by accentKey,
    /// followed by a bold 20-point title, centred vertically in a horizontal row.
    /// </summary>
    private static StackPanel TitleWithChip(string glyph, string accentKey, string title)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
        };

        row.Children.Add(IxrotoErpUi.IconChip(glyph, accentKey, 32));
        row.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.Bold,
            FontSize = 20,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        return row;
    }

    /// <summary>
    /// Creates one ToggleButton per store, in list order, and checks only the one whose StoreId
    /// equals selectedId. Warehouse stores get a suffix on their label. The row sits in a
    /// horizontal-only ScrollViewer, so a long list of stores scrolls sideways rather than growing
    /// vertically.
    /// </summary>
    private FrameworkElement BuildDashboardStoreChips(IReadOnlyList<ErpAnalyticsStoreDto> stores, Guid selectedId)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        foreach (var st in stores)
        {
            var toggle = new ToggleButton
            {
                Content = IxrotoErpUi.IsWarehouse(st.Type) ? $"{st.Name} · склад" : st.Name,
                IsChecked = st.StoreId == selectedId,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(14, 6, 14, 6),
            };

            var sid = st.StoreId;
            // The ToggleButtons are independent, so this handler does not uncheck the others. It
            // records the selection and re-renders the dashboard from the cached data. If no data
            // has been loaded yet, only the field changes.
            toggle.Click += (_, _) =>
            {
                erpDashboardSelectedStoreId = sid;
                if (erpDashboardData is not null)
                    RenderErpDashboard(erpDashboardData);
            };
            panel.Children.Add(toggle);
        }

        return new ScrollViewer
        {
            Content = panel,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Enabled,
            VerticalScrollMode = ScrollMode.Disabled,
        };
    }

    /// <summary>
    /// Header has a star column for the title and an auto column on the right for the "max" label.
    /// Below it comes either a bar chart with one column per day or an empty-period message.
    /// </summary>
    private Border BuildRevenueByDayCard(ErpAnalyticsStoreDto store)
    {
        var stack = new StackPanel { Spacing = 10 };
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        header.Children.Add(TitleWithChip("\uE9D9", "IxrotoAccentTeal", "Выручка по дням"));

        // An empty list gives 0 here because Max on an empty sequence would throw. A zero maximum
        // also routes to the empty message below.
        var maxRev = store.RevenueByDay.Count == 0
            ? 0m
            : store.RevenueByDay.Max(p => p.Revenue);

        if (maxRev > 0)
        {
            var maxText = new TextBlock
            {
                Text = "макс. " + IxrotoErpUi.FmtMoney((double)maxRev),
                Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(maxText, 1);
            header.Children.Add(maxText);
        }

        stack.Children.Add(header);

        var days = store.RevenueByDay;
        // Returns early when there are no days or no positive revenue, which also keeps maxRev
        // from being zero in the division used for bar heights.
        if (days.Count == 0 || maxRev <= 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Нет продаж за период.",
                Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
                FontSize = 12,
            });
            return IxrotoErpUi.WrapCard(stack);
        }

        // Row 0 is a fixed 140-pixel plot area for bars and row 1 auto-sizes for date labels.
        // Equal star columns give every day the same width whatever the count.
        const double chartHeight = 140;
        var chart = new Grid();
        chart.RowDefinitions.Add(new RowDefinition { Height = new GridLength(chartHeight) });
        chart.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < days.Count; i++)
            chart.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Label density drops as days increase: up to 8 days every day is labelled, 9 to 16 every
        // second day, and more than that every fifth. The last day is always labelled as well, so
        // 30 days gives labels at indices 0, 5, 10, 15, 20, 25 and 29. Bars also get thinner side
        // padding above 16 days.
        var labelStep = days.Count <= 8 ? 1 : days.Count <= 16 ? 2 : 5;
        var barPad = days.Count > 16 ? 1.0 : 3.0;

        for (var i = 0; i < days.Count; i++)
        {
            var p = days[i];
            // The ratio is computed in decimal and then scaled to 140 pixels. For example, with a
            // 10 000 maximum, a 2 500 day gives 35 pixels. The 2-pixel minimum keeps zero or
            // negative days visible as a sliver.
            var barH = Math.Max(2, (double)(p.Revenue / maxRev) * chartHeight);

            var bar = new Border
            {
                Background = IxrotoErpUi.Res("IxrotoAccentBrush"),
                CornerRadius = new CornerRadius(3, 3, 0, 0),
                Height = barH,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(barPad, 0, barPad, 0),
            };
            ToolTipService.SetToolTip(bar, $"{p.Day:dd.MM}: {IxrotoErpUi.FmtMoney((double)p.Revenue)} · чеков: {p.Receipts}");
            Grid.SetColumn(bar, i);
            Grid.SetRow(bar, 0);
            chart.Children.Add(bar);

            if (i % labelStep == 0 || i == days.Count - 1)
            {
                var lbl = new TextBlock
                {
                    Text = p.Day.ToString("dd.MM", CultureInfo.InvariantCulture),
                    FontSize = 10,
                    Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 0),
                };
                Grid.SetColumn(lbl, i);
                Grid.SetRow(lbl, 1);
                chart.Children.Add(lbl);
            }
        }

        stack.Children.Add(chart);
        return IxrotoErpUi.WrapCard(stack);
    }

    /// <summary>
    /// Draws up to two series in the same hourly columns. The visitor bar is translucent with
    /// 1-pixel margins and is added first. The narrower receipts bar, with 3-pixel margins, is
    /// added afterwards and so renders on top of it. The legend appears only when VisitorsByHour is
    /// not null.
    /// </summary>
    private Border BuildHoursCard(ErpAnalyticsStoreDto store)
    {
        var stack = new StackPanel { Spacing = 10 };
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        header.Children.Add(TitleWithChip("\uE823", "IxrotoAccentAmber", "Часы пик"));

        var receipts = store.ReceiptsByHour;
        var visitors = store.VisitorsByHour;
        var hasVisitors = visitors is not null;

        if (hasVisitors)
        {
            var legend = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center,
            };
            legend.Children.Add(IxrotoErpUi.BuildLegendItem("Чеки", IxrotoErpUi.Res("IxrotoAccentBrush")));
            legend.Children.Add(IxrotoErpUi.BuildLegendItem("Посетители", IxrotoErpUi.WithAlpha(IxrotoErpUi.Res("IxrotoInfoBrush"), 90)));
            Grid.SetColumn(legend, 1);
            header.Children.Add(legend);
        }

        stack.Children.Add(header);

        // Each series is scaled against its own maximum, so visitor and receipt bar heights show
        // shape within their series and are not comparable to each other. Empty lists give 0.
        var maxRec = receipts.Count == 0 ? 0 : receipts.Max();
        var maxVis = hasVisitors && visitors!.Count > 0 ? visitors.Max() : 0;

        // The empty message is shown only when neither series has a positive value. If one series
        // has data, the chart is drawn.
        if (maxRec <= 0 && maxVis <= 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Нет данных по часам за период.",
                Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
                FontSize = 12,
            });
            return IxrotoErpUi.WrapCard(stack);
        }

        // The number of columns follows the receipts list, capped at 24. Visitor entries past that
        // count are ignored, and a shorter visitor list is handled by the bounds checks below.
        var hours = Math.Min(24, receipts.Count);
        const double chartHeight = 120;
        var chart = new Grid();
        chart.RowDefinitions.Add(new RowDefinition { Height = new GridLength(chartHeight) });
        chart.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < hours; i++)
            chart.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        for (var h = 0; h < hours; h++)
        {
            // Both bars in an hour share this tooltip. It mentions visitors only when a visitor
            // entry exists for that hour.
            var tooltip = hasVisitors && h < visitors!.Count
                ? $"{h:00}:00 — чеков: {receipts[h]} · посетителей: {visitors[h]}"
                : $"{h:00}:00 — чеков: {receipts[h]}";

            // With a visitor maximum of 200, an hour with 50 visitors gets 50/200 × 120 = 30
            // pixels. Hours with zero visitors get no bar at all.
            if (hasVisitors && h < visitors!.Count && maxVis > 0 && visitors[h] > 0)
            {
                var visBar = new Border
                {
                    Background = IxrotoErpUi.WithAlpha(IxrotoErpUi.Res("IxrotoInfoBrush"), 90),
                    CornerRadius = new CornerRadius(2, 2, 0, 0),
                    Height = Math.Max(2, visitors[h] / (double)maxVis * chartHeight),
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(1, 0, 1, 0),
                };
                ToolTipService.SetToolTip(visBar, tooltip);
                Grid.SetColumn(visBar, h);
                Grid.SetRow(visBar, 0);
                chart.Children.Add(visBar);
            }

            // Unlike the revenue chart, a zero-receipt hour draws no bar. With a maximum of 40,
            // ten receipts give 30 pixels.
            if (maxRec > 0 && receipts[h] > 0)
            {
                var bar = new Border
                {
                    Background = IxrotoErpUi.Res("IxrotoAccentBrush"),
                    CornerRadius = new CornerRadius(2, 2, 0, 0),
                    Height = Math.Max(2, receipts[h] / (double)maxRec * chartHeight),
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(3, 0, 3, 0),
                };
                ToolTipService.SetToolTip(bar, tooltip);
                Grid.SetColumn(bar, h);
                Grid.SetRow(bar, 0);
                chart.Children.Add(bar);
            }

            // Hour labels appear at 0, 3, 6 and so on up to 21, giving at most eight labels across
            // the 24 columns.
            if (h % 3 == 0)
            {
                var lbl = new TextBlock
                {
                    Text = h.ToString(CultureInfo.InvariantCulture),
                    FontSize = 10,
                    Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 0),
                };
                Grid.SetColumn(lbl, h);
                Grid.SetRow(lbl, 1);
                chart.Children.Add(lbl);
            }
        }

        stack.Children.Add(chart);
        return IxrotoErpUi.WrapCard(stack);
    }

    /// <summary>
    /// Lists the products in the order TopProducts already has, with no sorting here. Each row is
    /// numbered from 1 in a round badge, followed by the name, the quantity and the revenue.
    /// </summary>
    private Border BuildTopProductsCard(ErpAnalyticsStoreDto store)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(TitleWithChip("\uE71B", "IxrotoAccentIndigo", "Топ товаров"));

        if (store.TopProducts.Count == 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Нет продаж за период.",
                Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
                FontSize = 12,
            });
            return IxrotoErpUi.WrapCard(stack);
        }

        var i = 0;
        foreach (var product in store.TopProducts)
        {
            i++;
            // The columns are the badge, the name (star width, wrapping so long names grow the row
            // in height), the quantity and the right-aligned revenue.
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The first row uses the amber accent and every other row uses teal. The badge brushes
            // are looked up by appending "SoftBrush" and "Brush" to that key, so both resources
            // must exist for each accent used.
            var accent = i == 1 ? "IxrotoAccentAmber" : "IxrotoAccentTeal";
            var badge = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(16),
                Background = IxrotoErpUi.Res($"{accent}SoftBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = i.ToString(CultureInfo.InvariantCulture),
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    Foreground = IxrotoErpUi.Res($"{accent}Brush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            row.Children.Add(badge);

            var nameText = new TextBlock
            {
                Text = product.Name,
                Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(nameText, 1);
            row.Children.Add(nameText);

            var qtyText = new TextBlock
            {
                Text = IxrotoErpUi.FmtQty((double)product.Qty) + " ед",
                Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(qtyText, 2);
            row.Children.Add(qtyText);

            var revText = new TextBlock
            {
                Text = IxrotoErpUi.FmtMoney((double)product.Revenue),
                FontWeight = FontWeights.Bold,
                Foreground = IxrotoErpUi.Res("IxrotoAccentDarkBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            Grid.SetColumn(revText, 3);
            row.Children.Add(revText);

            stack.Children.Add(row);
        }

        return IxrotoErpUi.WrapCard(stack);
    }
}
