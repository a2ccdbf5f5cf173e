using Ixroto.Application;
using Ixroto.Application.Erp;
using Ixroto.Application.Sessions;
using Ixroto.Domain.Sales;
using Ixroto.Owner.Android;
using Ixroto.Owner.Android.Pages.Home;
using Ixroto.Owner.Android.Pages.Sales;
using Ixroto.Stubs.CentralServer;
using Ixroto.Stubs.OwnerHost;
using Ixroto.Tests.CentralServer;
using Ixroto.Tests.Pos;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;

namespace Ixroto.Tests.Owner;

/// <summary>
/// The owner's home dashboard, sales summary and receipt history, loaded by their pages from what
/// the stand-in server computes out of sales a cashier's phone posted first.
/// </summary>
[Collection(OwnerAppCollection.Name)]
public sealed class DashboardTests(CentralServerFixture server)
{
    /// <summary>
    /// Product ids shared by every test here; each business is new, so the same ids never collide
    /// between tests.
    /// </summary>
    private static readonly Guid Paracetamol = Guid.NewGuid(), Analgin = Guid.NewGuid();

    /// <summary>
    /// The name is chosen by id: Paracetamol's id gets "Paracetamol 500" and any other id is named
    /// "Analgin".
    /// </summary>
    private static CartLine Line(Guid product, decimal quantity, decimal price) =>
        new(product, product == Paracetamol ? "Paracetamol 500" : "Analgin", "уп", quantity, price, quantity, "Sale");

    private static PendingMobileSale Sale(TestBusiness business, DateTimeOffset at, CartLine[] lines, decimal discount = 0m, string payment = "Cash")
    {
        // The sale total is the line totals less the discount, e.g. lines of 2 × 10 and 1 × 5 with
        // discount 2 give 23, the figure the receipt test expects.
        var total = lines.Sum(l => l.Total) - discount;
        return new PendingMobileSale(Guid.NewGuid(), business.StoreId, at, lines, total, null, total, payment, discount);
    }

    /// <summary>The business's cashier signs in on a phone, whose POS queue posts the sales.</summary>
    private void PostSales(TestBusiness business, params PendingMobileSale[] sales)
    {
        // The phone is disposed once the sales are sent; the owner's phone is started afresh later
        // by each test.
        using var phone = OwnerPhone.Start(server);
        phone.SignIn(business.Registered.CashierUserName, business.Registered.CashierTemporaryPassword);
        // The queue is resolved after sign-in, so the sync posts with the cashier's session.
        var queue = AppServices.Get<OfflineQueue>();
        foreach (var sale in sales) queue.EnqueueSale(sale);
        (bool Ok, string? Status) sent = default;
        // Run drives the async sync on the phone host until it finishes, so sent is set before the
        // asserts below.
        phone.Host.Run(async () => sent = await queue.SyncPendingSalesAsync());
        Assert.True(sent.Ok, sent.Status);
        // An empty queue proves every sale reached the server before the owner's pages read it.
        Assert.Empty(queue.PendingSales);
    }

    [Fact]
    public void Home_dashboard_shows_the_period_revenue_online_staff_and_stock_problems()
    {
        var business = TestBusiness.Register(server);
        var now = DateTimeOffset.UtcNow;
        // The default period covers both sales: 3 × 10 = 30 today plus 4 × 5 = 20 three days ago,
        // so revenue 50 and two receipts.
        PostSales(business,
            Sale(business, now, [Line(Paracetamol, 3, 10m)]),
            Sale(business, now.AddDays(-3), [Line(Analgin, 4, 5m)]));
        // The cashier's shift is open at the till, and a product under its threshold is out of stock.
        OwnerPhone.Await(async () =>
        {
            // An open till session is what the Онлайн tile counts as 1; the threshold for an
            // unstocked product makes Проблемы 1.
            var till = server.NewClient();
            await till.LoginAsync(new LoginRequest(business.Registered.CashierUserName, business.Registered.CashierTemporaryPassword, business.StoreId, "till"), default);
            await till.StartSessionAsync(new StartCashierSessionRequest(business.StoreId, Guid.NewGuid(), "till-1", "Till 1"), default);
            return await business.Owner.UpsertThresholdAsync(new UpsertStockThresholdRequest(business.StoreId, Guid.NewGuid(), 5, 10, true), default);
        });

        using var phone = server.OwnerPhoneOf(business);
        var home = phone.Loaded<HomePage>();
        Assert.Equal(new Dictionary<string, string>
        {
            ["Выручка"] = Formats.MoneyText(50m), ["Чеки"] = "2", ["Онлайн"] = "1", ["Проблемы"] = "1",
        }, Screen.Tiles(home));
        Assert.Contains("Out of stock", phone.Texts);
        Assert.Contains("Cashier", phone.Texts);

        // Choosing the Сегодня chip reloads for today only, leaving the 30 sale; the wait is on
        // the receipt count because the reload is asynchronous.
        Screen.Tap(Screen.Find<Border>(home, chip => Screen.Texts(chip) is ["Сегодня"]));
        phone.Wait(() => Screen.Tiles(home).GetValueOrDefault("Чеки") == "1", "today's figures");
        Assert.Equal(Formats.MoneyText(30m), Screen.Tiles(home)["Выручка"]);
    }

    [Fact]
    public void Home_dashboard_keeps_its_saved_figures_when_the_server_answers_with_a_body_it_cannot_read()
    {
        var business = TestBusiness.Register(server);
        PostSales(business, Sale(business, DateTimeOffset.UtcNow, [Line(Paracetamol, 3, 10m)]));
        using var phone = server.OwnerPhoneOf(business);
        var home = phone.Loaded<HomePage>();
        // The loopback page answers with HTML instead of JSON, so the refresh reaches a server
        // whose body the app cannot read.
        using var proxyPage = new Devices.LoopbackFiles("<html>Сервис недоступен</html>"u8.ToArray(), "text/html");
        phone.Session.ApiUrl = "http://" + proxyPage.Host;

        phone.PullToRefresh();
        phone.Wait(() => phone.Texts.Any(t => t.StartsWith("Нет связи — показаны сохранённые данные", StringComparison.Ordinal)), "the saved figures");
        // The figure stays at the 30 loaded before the session was pointed at the loopback page.
        Assert.Equal(Formats.MoneyText(30m), Screen.Tiles(home)["Выручка"]);
    }

    [Fact]
    public void Sales_summary_shows_revenue_profit_top_products_and_cashiers_and_shares_them()
    {
        var business = TestBusiness.Register(server);
        // Paracetamol's cost comes from a lot of the store;
        // Analgin has none, so only Paracetamol's margin counts.
        lock (server.State)
        {
            // A lot costing 6 TJS gives Paracetamol a margin of 4 per unit; 3 units sold make
            // profit 12.
            server.State.Businesses[business.Id].Mobile(business.StoreId).Lots[Guid.NewGuid()] = new MobileLot(Guid.NewGuid(), business.StoreId, Paracetamol,
                "B-1", DateOnly.FromDateTime(DateTime.UtcNow.AddYears(1)), 100, new MobileMoney(6m, "TJS"), DateTimeOffset.UtcNow);
        }
        var now = DateTimeOffset.UtcNow;
        // Revenue is 20 + 5 + 10 = 35 over two receipts, so the average receipt is 17.5.
        PostSales(business,
            Sale(business, now, [Line(Paracetamol, 2, 10m), Line(Analgin, 1, 5m)]),
            Sale(business, now, [Line(Paracetamol, 1, 10m)]));

        using var phone = server.OwnerPhoneOf(business);
        phone.ChooseTab("Продажи");
        var sales = phone.Loaded<SalesPage>();

        Assert.Equal(new Dictionary<string, string>
        {
            ["Выручка"] = Formats.MoneyText(35m), ["Прибыль"] = Formats.MoneyText(12m), ["Чеки"] = "2", ["Средний чек"] = Formats.MoneyText(17.5m),
        }, Screen.Tiles(sales));
        var texts = phone.Texts;
        // The last occurrence of the name is taken and the next three texts are compared: name, 3
        // units, 30.
        Assert.Equal(["Paracetamol 500", "3 ед.", Formats.MoneyText(30m)], texts.Skip(texts.LastIndexOf("Paracetamol 500")).Take(3));
        // The one cashier made both receipts, totalling 35.
        Assert.Equal(["Cashier", "2 чеков", Formats.MoneyText(35m)], texts.Skip(texts.LastIndexOf("Cashier")).Take(3));

        phone.TapRow("Поделиться отчётом");
        phone.Wait(() => EssentialsStandIns.LastShared is ShareTextRequest { Title: "Отчёт IXROTO" }, "the report to be shared");
        Assert.Contains($"1. Paracetamol 500 — 3 ед., {Formats.MoneyText(30m)}", ((ShareTextRequest)EssentialsStandIns.LastShared!).Text);
    }

    [Fact]
    public void Sales_summary_counts_a_sale_the_till_recorded_and_pushed_at_logout()
    {
        var business = TestBusiness.Register(server);
        var store = StoreData.Of(server, business);
        // The store is stocked with 5 units of Paracetamol at 10.
        var paracetamol = store.Stock("Paracetamol 500", 10m, 5, DateOnly.FromDateTime(DateTime.Today).AddYears(1));
        // The till records the sale in its local store, which queues SaleCompleted, and pushes its outbox.
        OwnerPhone.Await(async () =>
        {
            using var till = await Till.OpenAsync(business.StoreId);
            till.Client = server.NewClient();
            var cashier = await till.Client.LoginAsync(new LoginRequest(business.Registered.CashierUserName, business.Registered.CashierTemporaryPassword, business.StoreId, "till"), default);
            var price = new Ixroto.Domain.Money(10m, "TJS");
            // Three boxes at 10 less a discount of 5 give 25, the revenue expected on the owner's
            // phone.
            await till.Store.RecordSaleAsync(new SaleTransaction(Guid.NewGuid(), business.StoreId, cashier.User.Id, till.SessionId, DateTimeOffset.UtcNow,
                [new SaleLine(Guid.NewGuid(), paracetamol, "Paracetamol 500", Ixroto.Domain.UnitKind.Box, 3, 3, price, Ixroto.Domain.SaleLineKind.Sale)],
                new Discount(5m, null), price with { Amount = 25m }), [], []);
            return await till.SynchronizeAsync();
        });

        using var phone = server.OwnerPhoneOf(business);
        phone.ChooseTab("Продажи");
        var tiles = Screen.Tiles(phone.Loaded<SalesPage>());
        Assert.Equal((Formats.MoneyText(25m), "1"), (tiles["Выручка"], tiles["Чеки"]));
        // After the pushed sale is applied, the store's lots hold 5 − 3 = 2 units.
        Assert.Equal(2m, store.Snapshot().Lots.Where(l => l.ProductId == paracetamol).Sum(l => l.QuantityBase));
    }

    [Fact]
    public void Receipt_history_lists_the_posted_receipt_and_opens_its_lines()
    {
        var business = TestBusiness.Register(server);
        var at = DateTimeOffset.UtcNow.AddMinutes(-5);
        // Ticks below a whole second are subtracted, e.g. 12:00:07.4 becomes 12:00:07.
        at = at.AddTicks(-(at.Ticks % TimeSpan.TicksPerSecond));
        PostSales(business, Sale(business, at, [Line(Paracetamol, 2, 10m), Line(Analgin, 1, 5m)], discount: 2m, payment: "Card"));

        using var phone = server.OwnerPhoneOf(business);
        phone.ChooseTab("Продажи");
        var sales = phone.Loaded<SalesPage>();
        Screen.Tap(Screen.Find<ListRow>(sales, row => Screen.Texts(row).Contains("Чеки и возвраты")));
        // The receipts page loads on its own; its status text marks the list as filled.
        phone.Wait(() => phone.Host.CurrentPage is ReceiptsPage page && Screen.Texts(page).Contains("Данные обновлены."), "the receipts");

        // The row title shows the local time to the minute, built here the way the expected row
        // should show it.
        var title = $"Чек · {at.LocalDateTime:HH:mm dd.MM}";
        var receipt = Screen.Find<ListRow>(phone.Page, row => Screen.Texts(row).Contains(title));
        // Two lines paid by card with discount 2: 20 + 5 − 2 = 23.
        Assert.Equal([title, "2 позиций · Карта · скидка 2", Formats.MoneyText(23m)], Screen.Texts(receipt));

        Screen.Tap(receipt);
        // Tapping the receipt opens its sheet, after which the current page is no longer the list.
        phone.Wait(() => phone.Page is not ReceiptsPage, "the receipt sheet");
        var shown = phone.Texts;
        Assert.Contains("Paracetamol 500", shown);
        Assert.Contains("2 уп × 10 TJS", shown);
        // Total and paid are both 23, with the discount of 2 shown between them.
        Assert.Equal(["Итого", Formats.MoneyText(23m), "Скидка", Formats.MoneyText(2m), "Оплачено", Formats.MoneyText(23m), "Оплата", "Карта"],
            shown.Skip(shown.IndexOf("Итого")).Take(8));
    }
}
