/*
 * Builds a dashboard page of network-wide analytics, fetched from the summary endpoint for the
 * app-wide period. LoadAsync starts the body, then loads the endpoint with a skeleton and hands
 * the response to Render. Render rebuilds the body from the top: period buttons, an optional
 * collection-progress banner, totals tiles and quick actions. It then shows either an empty state
 * or the charts and lists for one selected store. The selected store id is the only state kept
 * between loads: a store button sets it and reloads cache-first, so Render picks that store out of
 * the new data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Ixroto.Owner.Android.Pages.Erp;

/// <summary>
/// ERP главная: блок <c>analytics</c> из <c>GET /api/erp/analytics/summary?days=</c>.
/// Период выбирается общим для приложения (Сегодня / 7 дней / 30 дней).
/// </summary>
public sealed class ErpDashboardPage : OwnerSectionPage
{
    /// <summary>
    /// Null until the first Render that has stores. It keeps its value across reloads and period
    /// changes, and Render falls back to the first store when the id is not in the returned list.
    /// </summary>
    private Guid? selectedStoreId;

    public ErpDashboardPage()
        : base("Главный дашборд")
    {
    }

    /// <summary>
    /// The body is started before awaiting, so the period buttons are already shown while the
    /// skeleton loads. The URL and the cache key both embed the day count, so each period is cached
    /// under its own key.
    /// </summary>
    protected override async Task LoadAsync(bool useCacheFirst)
    {
        BeginDashboard();
        await LoadEndpointWithSkeletonAsync<AnalyticsSummaryResponse>(
            $"/api/erp/analytics/summary?days={PeriodDays()}",
            $"erp_analytics_summary_{PeriodDays()}",
            Render,
            useCacheFirst,
            4);
    }

    /// <summary>
    /// Any period value other than "today" or "30d", including null, falls through to 7. For
    /// example, "30d" gives the URL days=30 and the cache key erp_analytics_summary_30.
    /// </summary>
    private static int PeriodDays() => OwnerState.Period switch
    {
        "today" => 1,
        "30d" => 30,
        _ => 7,
    };

    /// <summary>
    /// Called from both LoadAsync and Render, so the period buttons head the body both before and
    /// after data arrives.
    /// </summary>
    private void BeginDashboard()
    {
        BeginRestyledSection("Аналитика по всей сети: выручка, часы пик, сотрудники");
        body.Children.Add(PeriodButtons());
    }

    private void Render(AnalyticsSummaryResponse data)
    {
        // Starts the section again so the data views follow a fresh header and period buttons.
        BeginDashboard();
        if (data.Collection is { } progress)
        {
            body.Children.Add(CollectingBanner(progress));
        }

        body.Children.Add(TotalsTiles(data.Totals));
        body.Children.Add(QuickActionsCard());

        // With no stores the page stops after the totals and quick actions, and selectedStoreId
        // keeps its previous value.
        if (data.Stores.Count == 0)
        {
            body.Children.Add(new EmptyStateView("\uF092", "Нет данных по точкам за выбранный период."));
            return;
        }

        // A null id, or one missing from this response (for example after a period change), falls
        // back to the first store. The choice is written back before StorePicker runs, because the
        // picker highlights its buttons by comparing against this field.
        var store = data.Stores.FirstOrDefault(x => x.StoreId == selectedStoreId) ?? data.Stores[0];
        selectedStoreId = store.StoreId;

        // The picker appears only when there is more than one store to switch between.
        if (data.Stores.Count > 1)
        {
            body.Children.Add(StorePicker(data.Stores));
        }

        RenderStoreSections(store);
    }

    /// <summary>Пока данные аналитики не накопились — баннер с прогрессом сбора.</summary>
    private static View CollectingBanner(CollectionProgressDto progress)
    {
        // required is at least 1, which keeps the progress division from dividing by zero. day is
        // clamped to 0..required, so RequiredDays 7 with DayN 9 shows "day 7 of 7" and a full bar,
        // and RequiredDays 0 becomes 1.
        var required = Math.Max(progress.RequiredDays, 1);
        var day = Math.Clamp(progress.DayN, 0, required);

        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.Add(new IconChip("\uE8B5", Theme.AccentAmber, Colors.White, 40, 20), 0, 0);

        var text = new VerticalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };
        text.Children.Add(new Label
        {
            Text = $"Собираем данные: день {day} из {required}",
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#92400E"),
            LineBreakMode = LineBreakMode.WordWrap,
        });
        text.Children.Add(new Label
        {
            Text = "Аналитика появится после недели наблюдений — ниже частичные данные.",
            FontSize = 12,
            TextColor = Color.FromArgb("#B45309"),
            LineBreakMode = LineBreakMode.WordWrap,
        });
        text.Children.Add(new ProgressBar
        {
            Progress = (double)day / required,
            ProgressColor = Theme.AccentAmber,
        });
        grid.Add(text, 1, 0);

        return new Border
        {
            BackgroundColor = Theme.WarningSoft,
            StrokeThickness = 0,
            Padding = new Thickness(12, 10),
            StrokeShape = new RoundRectangle { CornerRadius = 20 },
            Shadow = Theme.CardShadow(),
            Content = grid,
        };
    }

    /// <summary>
    /// The grid is two by two, and grid.Add takes the column before the row. Revenue and receipts
    /// fill the top row, and average receipt and visitors fill the bottom row.
    /// </summary>
    private static View TotalsTiles(AnalyticsTotalsDto totals)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.ColumnSpacing = 10;
        grid.RowSpacing = 10;

        grid.Add(new MetricTile("Выручка", Formats.MoneyText(totals.Revenue), Theme.Primary,
            glyph: "\uEF63", glyphColor: Theme.AccentTeal, glyphBackground: Theme.AccentTealSoft), 0, 0);
        grid.Add(new MetricTile("Чеки", totals.Receipts.ToString(),
            glyph: "\uEF6E", glyphColor: Theme.AccentIndigo, glyphBackground: Theme.AccentIndigoSoft), 1, 0);
        grid.Add(new MetricTile("Средний чек", Formats.MoneyText(totals.AvgReceipt),
            glyph: "\uE8CC", glyphColor: Theme.AccentEmerald, glyphBackground: Theme.AccentEmeraldSoft), 0, 1);
        grid.Add(VisitorsTile(totals), 1, 1);

        return grid;
    }

    /// <summary>
    /// Without a visitor count the tile shows a dash and the no-counter hint. With a count, a
    /// conversion hint is added only when ConversionPct is present, formatted to one optional
    /// decimal, so 12.34 becomes "Конверсия 12.3%".
    /// </summary>
    private static MetricTile VisitorsTile(AnalyticsTotalsDto totals)
    {
        if (totals.Visitors is not { } visitors)
        {
            return new MetricTile("Посетители", "—", hint: "Нет камеры-счётчика",
                glyph: "\uE04B", glyphColor: Theme.AccentSky, glyphBackground: Theme.AccentSkySoft);
        }

        return new MetricTile("Посетители", visitors.ToString(), valueColor: null,
            hint: totals.ConversionPct is { } c ? $"Конверсия {c:0.#}%" : null,
            hintColor: Theme.Success,
            glyph: "\uE7EF", glyphColor: Theme.AccentSky, glyphBackground: Theme.AccentSkySoft);
    }

    /// <summary>Быстрые действия владельца: пополнение, поиск товара по сети, цены по сети.</summary>
    private static View QuickActionsCard()
    {
        // Three equal-width columns, each holding one action that navigates to a Shell route.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        row.ColumnSpacing = 8;

        row.Add(
            QuickAction("\uE558", "Пополнение", Theme.AccentIndigo, Theme.AccentIndigoSoft,
                () => Shell.Current.GoToAsync("erpreplenishment")),
            0, 0);
        row.Add(
            QuickAction("\uE8B6", "Поиск по сети", Theme.AccentSky, Theme.AccentSkySoft,
                () => Shell.Current.GoToAsync("erpstocksearch")),
            1, 0);
        row.Add(
            QuickAction("\uE227", "Цены по сети", Theme.AccentAmber, Theme.AccentAmberSoft,
                () => Shell.Current.GoToAsync("erppricepush")),
            2, 0);

        return UI.Card(row);
    }

    /// <summary>
    /// The whole stack, icon and caption together, is the tap target. The handler awaits the
    /// supplied navigation delegate.
    /// </summary>
    private static View QuickAction(string glyph, string caption,
        Color strong, Color soft, Func<Task> onTap)
    {
        var stack = new VerticalStackLayout { Spacing = 6, Padding = new Thickness(0, 6) };
        stack.Children.Add(new IconChip(glyph, strong, soft, 48));
        stack.Children.Add(new Label
        {
            Text = caption,
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.TextPrimary,
            HorizontalTextAlignment = TextAlignment.Center,
        });
        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) => await onTap();
        stack.GestureRecognizers.Add(tap);
        return stack;
    }

    /// <summary>
    /// Each button takes primary or soft styling from selectedStoreId, so Render must have set that
    /// field first. A click stores that button's id and calls LoadAsync cache-first, which rebuilds
    /// the whole page around the chosen store.
    /// </summary>
    private View StorePicker(List<AnalyticsStoreDto> stores)
    {
        var row = new HorizontalStackLayout { Spacing = 8 };
        foreach (var item in stores)
        {
            var selected = item.StoreId == selectedStoreId;
            var button = selected ? UI.PrimaryButton(item.Name) : UI.SoftButton(item.Name);
            button.HeightRequest = 40;
            button.FontSize = 13;
            button.CornerRadius = 20;
            var id = item.StoreId;
            button.Clicked += async (_, _) =>
            {
                selectedStoreId = id;
                await LoadAsync(true);
            };
            row.Children.Add(button);
        }

        return new ScrollView
        {
            Orientation = ScrollOrientation.Horizontal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            Content = row,
        };
    }

    private void RenderStoreSections(AnalyticsStoreDto store)
    {
        // Type is compared ignoring case. Any value other than "warehouse", including null, gets
        // the store icon and teal colours.
        var isWarehouse = string.Equals(store.Type, "warehouse", StringComparison.OrdinalIgnoreCase);
        body.Children.Add(UI.TitleWithIcon(
            isWarehouse ? "\uE558" : "\uE8D1",
            isWarehouse ? Theme.AccentIndigo : Theme.AccentTeal,
            isWarehouse ? Theme.AccentIndigoSoft : Theme.AccentTealSoft,
            store.Name));
        body.Children.Add(UI.Muted(StoreHeadline(store)));

        body.Children.Add(RevenueByDayCard(store));
        body.Children.Add(PeakHoursCard(store));
        body.Children.Add(TopProductsSection(store));
        body.Children.Add(StaffSection(store));
    }

    /// <summary>
    /// Visitors are appended only when present, and conversion only inside that branch. For
    /// example, with visitors 120 and conversion 15 the line ends "· посетители 120 (конверсия
    /// 15%)".
    /// </summary>
    private static string StoreHeadline(AnalyticsStoreDto store)
    {
        var line = $"Выручка {Formats.MoneyText(store.Revenue)} · чеки {store.Receipts} · средний чек {Formats.MoneyText(store.AvgReceipt)}";
        if (store.Visitors is { } visitors)
        {
            line += $" · посетители {visitors}";
            if (store.ConversionPct is { } conversion)
            {
                line += $" (конверсия {conversion:0.#}%)";
            }
        }

        return line;
    }

    private static View RevenueByDayCard(AnalyticsStoreDto store)
    {
        // A null series becomes an empty list, which gives an empty chart.
        var days = store.RevenueByDay ?? [];
        var points = new List<ColumnPoint>(days.Count);
        for (var i = 0; i < days.Count; i++)
        {
            // Only the first bar, the last bar and, when there are more than four days, the bar at
            // index Count/2 get a dd.MM label. Seven days are labelled at indexes 0, 3 and 6, and
            // three days at 0 and 2.
            var edge = i == 0 || i == days.Count - 1 || (days.Count > 4 && i == days.Count / 2);
            points.Add(new ColumnPoint(edge ? days[i].Day.ToString("dd.MM") : null, (double)days[i].Revenue));
        }

        var chart = new ColumnChartView(170);
        // A maximum of zero, or no days at all, passes a null caption to the chart instead of "0".
        var max = days.Count > 0 ? days.Max(d => d.Revenue) : 0m;
        chart.SetData(points, null, max > 0 ? Formats.MoneyText(max) : null);

        return UI.Card(new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                UI.TitleWithIcon("\uE26B", Theme.AccentTeal, Theme.AccentTealSoft, "Выручка по дням"),
                chart,
            },
        });
    }

    private static View PeakHoursCard(AnalyticsStoreDto store)
    {
        var hours = store.ReceiptsByHour ?? [];
        var points = new List<ColumnPoint>(hours.Count);
        for (var i = 0; i < hours.Count; i++)
        {
            // The label is the list index and appears every sixth entry, so a 24-entry list is
            // labelled 0, 6, 12 and 18.
            points.Add(new ColumnPoint(i % 6 == 0 ? i.ToString() : null, hours[i]));
        }

        // The visitor counts become a second series, or stay null when the store has none.
        var visitorsSeries = store.VisitorsByHour?.Select(v => (double)v).ToList();
        var chart = new ColumnChartView(150);
        var max = hours.Count > 0 ? hours.Max() : 0;
        chart.SetData(points, visitorsSeries, max > 0 ? max.ToString() : null);

        // The legend mentions the visitor line only when that series has at least one value.
        var legend = visitorsSeries is { Count: > 0 }
            ? "Столбцы — чеки по часам, голубая линия — посетители (камера-счётчик)."
            : "Чеки по часам за выбранный период.";

        return UI.Card(new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                UI.TitleWithIcon("\uE8B5", Theme.AccentAmber, Theme.AccentAmberSoft, "Часы пик"),
                chart,
                UI.Muted(legend),
            },
        });
    }

    private static View TopProductsSection(AnalyticsStoreDto store)
    {
        // Keeps the first five products in the order received and ranks them from 1.
        var items = (store.TopProducts ?? []).Take(5).ToList();
        return UI.Section("Топ товаров", items.Select((p, i) => TopProductRow(i + 1, p)),
            ("\uF033", Theme.AccentEmerald, Theme.AccentEmeraldSoft));
    }

    private static View TopProductRow(int rank, AnalyticsTopProductDto product)
    {
        // Only rank 1 gets the teal chip. Quantity uses up to two decimals, so 3 shows as "3" and
        // 2.5 as "2.5".
        var highlight = rank == 1;
        var chip = new Border
        {
            BackgroundColor = highlight ? Theme.AccentTealSoft : Theme.Field,
            StrokeThickness = 0,
            WidthRequest = 36,
            HeightRequest = 36,
            StrokeShape = new RoundRectangle { CornerRadius = 18 },
            Content = new Label
            {
                Text = rank.ToString(),
                FontSize = 15,
                FontAttributes = FontAttributes.Bold,
                TextColor = highlight ? Theme.AccentTeal : Theme.TextSecondary,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            },
        };

        return new ListRow(
            title: product.Name,
            subtitle: $"Продано: {product.Qty:0.##}",
            trailing: Formats.MoneyText(product.Revenue),
            trailingColor: Theme.Primary,
            leading: chip);
    }

    private static View StaffSection(AnalyticsStoreDto store)
    {
        // Staff are sorted by revenue, highest first. OrderByDescending is stable, so ties keep
        // the order received. The best flag goes to the top member only when there are at least
        // two, so a lone employee is never marked best.
        var staff = (store.Staff ?? []).OrderByDescending(s => s.Revenue).ToList();
        return UI.Section("Сотрудники", staff.Select((s, i) => StaffRow(s, isBest: i == 0 && staff.Count > 1)),
            ("\uE7EF", Theme.AccentIndigo, Theme.AccentIndigoSoft));
    }

    /// <summary>
    /// The row has three columns: avatar, name with details, and revenue. A best member gets the
    /// badge, green revenue text and an emerald background.
    /// </summary>
    private static View StaffRow(AnalyticsStaffDto member, bool isBest)
    {
        var nameRow = new HorizontalStackLayout { Spacing = 8 };
        nameRow.Children.Add(new Label
        {
            Text = member.Name,
            FontAttributes = FontAttributes.Bold,
            FontSize = 16,
            TextColor = Theme.TextPrimary,
            LineBreakMode = LineBreakMode.TailTruncation,
            VerticalOptions = LayoutOptions.Center,
        });
        if (isBest)
        {
            nameRow.Children.Add(Badge.Success("Лучший"));
        }

        var detail = $"Чеки: {member.Receipts} · средний чек: {Formats.MoneyText(member.AvgReceipt)}";
        // Receipts per visitor is appended only when the value is present, formatted to up to two
        // decimals.
        if (member.ReceiptsPerVisitor is { } perVisitor)
        {
            detail += $" · чеков на посетителя: {perVisitor:0.##}";
        }

        var left = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        left.Children.Add(nameRow);
        left.Children.Add(new Label
        {
            Text = detail,
            FontSize = 13,
            TextColor = Theme.TextSecondary,
            LineBreakMode = LineBreakMode.WordWrap,
        });

        var layout = new Grid();
        layout.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        layout.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        layout.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        layout.ColumnSpacing = 12;
        layout.Add(new Avatar(member.Name, 40), 0, 0);
        layout.Add(left, 1, 0);
        layout.Add(new Label
        {
            Text = Formats.MoneyText(member.Revenue),
            FontAttributes = FontAttributes.Bold,
            FontSize = 15,
            TextColor = isBest ? Theme.Success : Theme.TextPrimary,
            VerticalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.End,
        }, 2, 0);

        return new Border
        {
            BackgroundColor = isBest ? Theme.AccentEmeraldSoft : Colors.White,
            StrokeThickness = 0,
            Padding = new Thickness(12, 10),
            MinimumHeightRequest = 64,
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
            Content = layout,
        };
    }
}
