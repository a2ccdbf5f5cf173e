/*
 * Shows the owner's sales for the selected period as four metric tiles, a revenue trend chart,
 * best products and cashiers. LoadAsync draws the period header, period buttons and action rows,
 * then asks LoadEndpointAsync for the sales endpoint with a cache key per period, passing
 * RenderSales as the callback that draws the data. RenderSales also stores the response and its
 * period title, which ShareReportAsync later turns into a plain-text report for the system share
 * sheet.
 */
using System.Net.Http.Json;
using System.Text;

namespace Ixroto.Owner.Android.Pages.Sales;

public sealed class SalesPage : OwnerSectionPage
{
    /// <summary>
    /// Most recent response drawn by RenderSales; it stays null until one arrives, and
    /// ShareReportAsync checks for that.
    /// </summary>
    private MobileSalesResponse? lastSales;

    /// <summary>
    /// Period title of the data in lastSales, set together with it by RenderSales.
    /// </summary>
    private string? lastSalesPeriodTitle;

    public SalesPage() : base("Продажи")
    {
        Shell.SetNavBarIsVisible(this, false);
    }

    protected override async Task LoadAsync(bool useCacheFirst)
    {
        BeginRestyledSection($"Период: {Formats.PeriodTitle(OwnerState.Period)}");
        body.Children.Add(PeriodButtons());
        body.Children.Add(ActionRows());
        // The period appears in both the query and the cache key, so each period keeps its own
        // cached copy.
        await LoadEndpointAsync<MobileSalesResponse>($"/api/mobile/owner/sales?period={OwnerState.Period}", $"owner_sales_{OwnerState.Period}", RenderSales, useCacheFirst);
    }

    private View ActionRows()
    {
        var stack = new VerticalStackLayout { Spacing = 4 };
        stack.Children.Add(new ListRow("Чеки и возвраты", "История продаж и возврат по чеку", chevron: true, action: () => Shell.Current.GoToAsync("receipts"), leading: new IconChip("\uEF6E", Theme.AccentIndigo, Theme.AccentIndigoSoft)));
        stack.Children.Add(new ListRow("Поделиться отчётом", "Сводка за период текстом в любое приложение", chevron: true, action: () => ShareReportAsync(), leading: new IconChip("\uE873", Theme.AccentSky, Theme.AccentSkySoft)));
        return UI.Card(stack);
    }

    private async Task ShareReportAsync()
    {
        try
        {
            // Both fields are written together by RenderSales, so the report's period line always
            // matches the figures it reports.
            MobileSalesResponse? sales = lastSales;
            string? periodTitle = lastSalesPeriodTitle;
            if (sales is null)
            {
                // Tapping share before any data has loaded only shows this hint; no share sheet
                // opens.
                SetStatus("Отчёт ещё не загружен. Дождитесь данных и повторите.");
                return;
            }

            var text = new StringBuilder();
            text.AppendLine($"Отчёт IXROTO — {session.StoreName ?? "Аптека"}");
            text.AppendLine($"Период: {periodTitle}");
            text.AppendLine($"Выручка: {Formats.MoneyText(sales.Metrics.Revenue)}");
            text.AppendLine($"Чеки: {sales.Metrics.ReceiptCount}");
            text.AppendLine($"Средний чек: {Formats.MoneyText(sales.Metrics.AverageReceipt)}");
            text.AppendLine($"Прибыль (оценка): {Formats.MoneyText(sales.Metrics.EstimatedProfit)}");
            // When the product list is empty the whole block is left out; otherwise it prints at
            // most five lines, numbered from 1.
            if (sales.TopProducts.Count > 0)
            {
                text.AppendLine();
                text.AppendLine("Топ-5 товаров:");
                var rank = 1;
                foreach (TopProduct product in sales.TopProducts.Take(5))
                {
                    // The 0.## format drops trailing zeros, so a quantity of 2.50 prints as 2.5
                    // and 3 prints as 3.
                    text.AppendLine($"{rank++}. {product.ProductName} — {product.Quantity:0.##} ед., {Formats.MoneyText(product.Revenue)}");
                }
            }

            await Share.Default.RequestAsync(new ShareTextRequest { Text = text.ToString(), Title = "Отчёт IXROTO" });
        }
        catch (Exception ex)
        {
            // Errors from building the text or opening the share sheet end up in the status line
            // instead of escaping to the tap handler.
            SetStatus($"Отчёт не отправлен: {Formats.Friendly(ex)}");
        }
    }

    private void RenderSales(MobileSalesResponse sales)
    {
        lastSales = sales;
        // Taken from the same OwnerState.Period used for this draw, so a later share names the
        // period this data belongs to.
        lastSalesPeriodTitle = Formats.PeriodTitle(OwnerState.Period);
        // The header, period buttons and action rows are added here exactly as in LoadAsync, so
        // they stay above the figures.
        BeginRestyledSection($"Период: {Formats.PeriodTitle(OwnerState.Period)}");
        body.Children.Add(PeriodButtons());
        body.Children.Add(ActionRows());
        // Two-by-two tile grid with the money metrics in the top row and the receipt count and
        // average receipt in the bottom row.
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnSpacing = 10,
            RowSpacing = 10
        };
        grid.Add(new MetricTile("Выручка", Formats.MoneyText(sales.Metrics.Revenue), Theme.Primary, icon: "\uEF63", iconColor: Theme.AccentTeal, iconBg: Theme.AccentTealSoft), 0, 0);
        grid.Add(new MetricTile("Прибыль", Formats.MoneyText(sales.Metrics.EstimatedProfit), Theme.Success, icon: "\uE8E5", iconColor: Theme.AccentEmerald, iconBg: Theme.AccentEmeraldSoft), 1, 0);
        grid.Add(new MetricTile("Чеки", sales.Metrics.ReceiptCount.ToString(), icon: "\uEF6E", iconColor: Theme.AccentIndigo, iconBg: Theme.AccentIndigoSoft), 0, 1);
        grid.Add(new MetricTile("Средний чек", Formats.MoneyText(sales.Metrics.AverageReceipt), icon: "\uE227", iconColor: Theme.AccentSky, iconBg: Theme.AccentSkySoft), 1, 1);
        body.Children.Add(grid);

        // The trend card is skipped entirely when there are no trend points.
        if (sales.Trend.Count > 0)
        {
            var chart = new TrendChartView();
            chart.SetData(sales.Trend.Select(t => (t.Date, t.Revenue, t.ReceiptCount)).ToList());
            body.Children.Add(UI.Card(new VerticalStackLayout { Spacing = 8, Children = { UI.TitleWithIcon("\uF092", Theme.AccentTeal, Theme.AccentTealSoft, "Динамика выручки"), chart } }));
        }

        // The bar chart and the list both use this top-20 slice: with 30 products the chart shows
        // the first 8 and the list 20 rows, and with 5 products both show 5.
        var top = sales.TopProducts.Take(20).ToList();
        var productRows = new List<View>();
        if (top.Count > 0)
        {
            var bars = new BarChartView();
            bars.SetData(top.Take(8).Select(x => (x.ProductName, x.Revenue)).ToList());
            productRows.Add(bars);
        }
        productRows.AddRange(top.Select(x => (View)new ListRow(
            x.ProductName,
            $"{x.Quantity:0.##} ед.",
            trailing: Formats.MoneyText(x.Revenue),
            leading: new Avatar(x.ProductName, 40))));
        body.Children.Add(UI.Section("Лучшие товары", productRows, ("\uE26B", Theme.AccentIndigo, Theme.AccentIndigoSoft)));

        // Cashiers are capped at 20 rows, each showing its receipt count and revenue.
        body.Children.Add(UI.Section("Кассиры", sales.Cashiers.Take(20).Select(x => (View)new ListRow(x.CashierName, $"{x.ReceiptCount} чеков", trailing: Formats.MoneyText(x.Revenue), leading: new Avatar(x.CashierName))), ("\uE7EF", Theme.AccentEmerald, Theme.AccentEmeraldSoft)));
    }
}
