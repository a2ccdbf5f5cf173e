/*
 * Keeps the collections and list views of the analytics section and of the staff section's cashier
 * report, and builds the cards that show them. BuildReportCards and BuildCashierReportCards give
 * the lists their item templates, call BindItems with each collection's property name, and return
 * the cards in display order. Percent scales values into the 0-100 range the bar rows use, and
 * ExpiryRiskMetrics turns the soonest-expiring products into such rows. RefreshCashierAdmin_Click
 * loads shifts and per-cashier figures from the server into the two cashier collections and sets
 * the comparison title and summary texts.
 */
using System.Collections.ObjectModel;
using Ixroto.Domain;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixroto.App.WinUI;

/// <summary>
/// What the reports and analytics section (RefreshReportsAndAnalytics, the product comparison and
/// the PDF/Excel export) fills and reads besides the lists of the core, and the staff section's
/// cashier report (RefreshCashierAdmin_Click).
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// These are get-only and created once with the window, so code that fills them must clear and
    /// add to the same instance rather than assign a new collection.
    /// </summary>
    public ObservableCollection<string> AnalyticsRows { get; } = [];
    public ObservableCollection<AnalyticsCardRow> AnalyticsCards { get; } = [];
    public ObservableCollection<string> SpecialOperationRows { get; } = [];
    public ObservableCollection<MetricBarRow> MonthlySalesRows { get; } = [];
    public ObservableCollection<MetricBarRow> ProductSalesRows { get; } = [];
    public ObservableCollection<MetricBarRow> SupplierSalesRows { get; } = [];
    public ObservableCollection<MetricBarRow> ExpiryRiskRows { get; } = [];
    public ObservableCollection<string> CompareRows { get; } = [];
    public ObservableCollection<ComparisonMetricRow> CompareMetricRows { get; } = [];
    public ObservableCollection<string> ActiveCashierRows { get; } = [];
    public ObservableCollection<string> CashierAnalyticsRows { get; } = [];

    /// <summary>
    /// Lists set to SelectionMode None only display rows. The others keep selection, and MaxHeight
    /// caps the longer text lists at a fixed height.
    /// </summary>
    private readonly ListView analyticsCardList = new() { SelectionMode = ListViewSelectionMode.None };
    private readonly ListView analyticsRowList = new() { MaxHeight = 320 };
    private readonly ListView monthlySalesList = new() { SelectionMode = ListViewSelectionMode.None };
    private readonly ListView productSalesList = new() { SelectionMode = ListViewSelectionMode.None };
    private readonly ListView supplierSalesList = new() { SelectionMode = ListViewSelectionMode.None };
    private readonly ListView expiryRiskList = new() { SelectionMode = ListViewSelectionMode.None };
    private readonly ListView specialOperationList = new() { MaxHeight = 320 };
    private readonly ListView compareList = new() { SelectionMode = ListViewSelectionMode.None };
    private readonly ListView compareMetricList = new() { SelectionMode = ListViewSelectionMode.None };
    private readonly ListView activeCashierList = new() { MaxHeight = 280 };
    private readonly ListView cashierAnalyticsList = new() { MaxHeight = 360 };

    /// <summary>
    /// The cards of the analytics section (AnalyticsPanel in MainWindow.Layout.cs), bound to the
    /// collections above.
    /// </summary>
    private UIElement[] BuildReportCards()
    {
        analyticsCardList.ItemTemplate = RowTemplate("Title", "Value", "Detail");
        // The four bar lists share one template over MetricBarRow's Label, Percent, ValueText and
        // DetailText. The ProgressBar's Maximum of 100 matches the range Percent returns.
        foreach (var list in new[] { monthlySalesList, productSalesList, supplierSalesList, expiryRiskList })
        {
            list.ItemTemplate = Template("""
                <StackPanel Orientation="Horizontal" Spacing="12" Padding="0,4">
                  <TextBlock Text="{Binding Label}" Width="220" TextTrimming="CharacterEllipsis" />
                  <ProgressBar Value="{Binding Percent}" Maximum="100" Width="160" VerticalAlignment="Center" />
                  <TextBlock Text="{Binding ValueText}" Width="120" />
                  <TextBlock Text="{Binding DetailText}" TextTrimming="CharacterEllipsis" />
                </StackPanel>
                """);
        }

        // analyticsRowList, specialOperationList and compareList get no template here, so their
        // string rows show as plain items.
        compareMetricList.ItemTemplate = RowTemplate("Metric", "FirstValue", "SecondValue", "WinnerText", "Recommendation");
        BindItems(analyticsCardList, nameof(AnalyticsCards));
        BindItems(analyticsRowList, nameof(AnalyticsRows));
        BindItems(monthlySalesList, nameof(MonthlySalesRows));
        BindItems(productSalesList, nameof(ProductSalesRows));
        BindItems(supplierSalesList, nameof(SupplierSalesRows));
        BindItems(expiryRiskList, nameof(ExpiryRiskRows));
        BindItems(specialOperationList, nameof(SpecialOperationRows));
        BindItems(compareList, nameof(CompareRows));
        BindItems(compareMetricList, nameof(CompareMetricRows));
        // The array order is the order in which the analytics cards appear.
        return
        [
            Card(Stack(Heading("Сводка"), analyticsCardList, analyticsRowList)),
            Card(Stack(Heading("Продажи по месяцам"), monthlySalesList)),
            Card(Stack(Heading("Лучшие товары"), productSalesList)),
            Card(Stack(Heading("Поставщики"), supplierSalesList)),
            Card(Stack(Heading("Сроки годности"), expiryRiskList)),
            Card(Stack(Heading("Скидки, возвраты, изъятия"), specialOperationList)),
            Card(Stack(Heading("Сравнение товаров"), compareList, compareMetricList))
        ];
    }

    /// <summary>The cashier lists of the staff section (CashiersPanel).</summary>
    private UIElement[] BuildCashierReportCards()
    {
        BindItems(activeCashierList, nameof(ActiveCashierRows));
        BindItems(cashierAnalyticsList, nameof(CashierAnalyticsRows));
        return
        [
            Card(Stack(Heading("Смены"), activeCashierList)),
            Card(Stack(Heading("Кассиры"), cashierAnalyticsList))
        ];
    }

    /// <summary>
    /// A value as a share of the largest value in percent (0-100), for the bars. A largest value of
    /// zero or less gives 0.
    /// </summary>
    private static double Percent(decimal value, decimal max) =>
        max <= 0m ? 0d : (double)Math.Clamp(value / max * 100m, 0m, 100m);

    /// <summary>The cashier's name as the local users list has it, else the start of the id.</summary>
    private string CashierLabel(Guid cashierId) =>
        users.FirstOrDefault(x => x.Id == cashierId)?.DisplayName is { Length: > 0 } name
            ? name
            : cashierId.ToString("N")[..8];

    /// <summary>
    /// The products whose nearest lot (with stock, not long-term) expires first, soonest first. The
    /// bar fills as the date comes closer, full at or past the date and empty at a year or more.
    /// </summary>
    private IEnumerable<MetricBarRow> ExpiryRiskMetrics(int count)
    {
        // The whole-day difference of DayNumber drives both the text and the bar. Example: expiry
        // in 10 days gives "10 дн." and Percent(355, 365), about 97. An expiry in 400 days gives
        // Max(0, -35) = 0, an empty bar. Five days past gives -5, "просрочено", and 370 clamped to
        // 100.
        var today = DateOnly.FromDateTime(DateTime.Today);
        // The query is deferred, so products and lots are read when the result is enumerated, not
        // when the method is called. Products without a next expiration are dropped before
        // Take(count).
        return products
            .Select(product => (Product: product, Expiry: NextExpiration(product.Id)))
            .Where(x => x.Expiry is not null)
            .OrderBy(x => x.Expiry)
            .Take(count)
            .Select(x =>
            {
                var days = x.Expiry!.Value.DayNumber - today.DayNumber;
                // The stock sums every lot of the product that has that exact expiration date, not
                // only one lot.
                var stock = lots.Where(lot => lot.ProductId == x.Product.Id && lot.ExpirationDate == x.Expiry).Sum(lot => lot.QuantityBase);
                return new MetricBarRow(
                    x.Product.NameRu,
                    days < 0 ? "просрочено" : $"{days} дн.",
                    Percent(Math.Max(0, 365 - days), 365),
                    $"срок {x.Expiry:dd.MM.yyyy}, в партии {stock:0.###}");
            });
    }

    /// <summary>
    /// The staff section's report: the shifts and the per-cashier figures of the last days (the
    /// days box) from the server. The owner and administrator see it.
    /// </summary>
    private async void RefreshCashierAdmin_Click(object sender, RoutedEventArgs e)
    {
        // The role is checked before the days box is read or the server is contacted.
        if (!IsOwnerOrAdministrator)
        {
            ShowAction("Отчёт по кассирам доступен владельцу или администратору.");
            return;
        }

        // Text that is not a number, and zero or negative input, all fall back to 30 days.
        var days = int.TryParse(CashierDaysBox.Text, out var parsed) && parsed > 0 ? parsed : 30;
        // When sign-in fails, the method returns before any list is cleared, so the earlier rows
        // stay shown.
        if (!await EnsureErpAuthAsync())
        {
            ShowAction("Нужен вход на сервер, чтобы показать кассиров.");
            return;
        }

        try
        {
            // Both requests finish before either list is cleared. A failure in either one leaves
            // the previous rows in place and goes to the catch.
            var sessions = await syncClient.GetCashierSessionsAsync(storeId, days, CancellationToken.None);
            var analytics = await syncClient.GetCashierAnalyticsAsync(storeId, days, CancellationToken.None);
            ActiveCashierRows.Clear();
            // Newest shift first. A shift without a close time is shown as open.
            foreach (var session in sessions.OrderByDescending(x => x.StartedAtUtc))
            {
                ActiveCashierRows.Add($"{session.StartedAtUtc.LocalDateTime:dd.MM HH:mm} · {session.CashierName} · {session.DeviceName} · "
                    + (session.ClosedAtUtc is { } closed ? $"закрыта {closed.LocalDateTime:dd.MM HH:mm}" : "открыта"));
            }

            CashierAnalyticsRows.Clear();
            // Highest revenue first, matching the cashier named in the summary below.
            foreach (var row in analytics.OrderByDescending(x => x.Revenue))
            {
                CashierAnalyticsRows.Add($"{row.CashierName} · смен {row.SessionCount} · {row.WorkedTime.TotalHours:0.#} ч · чеков {row.SaleCount} · "
                    + $"выручка {row.Revenue:0.00} TJS · скидки {row.Discounts:0.00} · средний чек {row.AverageReceipt:0.00}");
            }

            // The comparison title and summary texts are reused for the cashier period.
            ComparisonTitleText.Text = $"Кассиры за {days} дн.";
            // MaxBy runs only when the list is not empty, so its result is never null here.
            ComparisonSummaryText.Text = analytics.Count == 0
                ? "Смен за этот период нет."
                : $"Лучший по выручке: {analytics.MaxBy(x => x.Revenue)!.CashierName}.";
            // The count covers every shift the server returned, open ones included.
            ShowAction($"Кассиры обновлены: смен {sessions.Count}.");
        }
        catch (Exception ex)
        {
            // Only the exception message is shown. The lists keep whatever they held before the
            // refresh.
            ShowAction("Не удалось загрузить кассиров: " + ex.Message);
        }
    }
}
