/*
 * Tests the till jobs through the services their handlers call, each test with a fresh Till from
 * IAsyncLifetime. The checkout and discount tests call SaleService.Checkout directly. The owner
 * withdrawal test runs DeductFifo, Checkout and RecordSaleAsync in the till's order and reads the
 * store back. The finance and customer tests are pure service calls. The two bridge tests post
 * JSON over loopback HTTP: one to a DesktopScannerBridge started here on a free port, the other to
 * the Owner tests' DesktopTill.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Ixroto.App.WinUI;
using Ixroto.Application.Customers;
using Ixroto.Domain;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;

namespace Ixroto.Tests.Pos;

/// <summary>
/// The till's jobs that the store tests don't already follow, each through the non-UI
/// code its handler calls: the checkout's sale (SaleService), the manual discount, the owner
/// withdrawal (DeductFifo and RecordSaleAsync), the finance summary, a new customer, and the phone
/// bridge on loopback.
/// </summary>
public sealed class TillJobsTests : IAsyncLifetime
{
    private readonly Guid cashierId = Guid.NewGuid();
    private Till till = null!;

    public async Task InitializeAsync() => till = await Till.OpenAsync(Guid.NewGuid());

    public Task DisposeAsync()
    {
        till.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// A piece line for a random product with base quantity equal to quantity, so 2 at 15 comes to
    /// 30.
    /// </summary>
    private static SaleLine Line(decimal quantity, decimal price, SaleLineKind kind = SaleLineKind.Sale) =>
        new(Guid.NewGuid(), Guid.NewGuid(), "Ибупрофен", UnitKind.Piece, quantity, quantity, Money.Somoni(price), kind);

    [Fact]
    public void Checkout_refuses_an_underpaid_receipt_unless_it_is_sold_on_credit()
    {
        var service = new SaleService();
        // Fixes every argument except the amount paid and whether credit is allowed.
        SaleTransaction Checkout(decimal paid, bool allowDebt) =>
            service.Checkout(till.StoreId, cashierId, till.SessionId, [Line(2m, 15m)], null, Money.Somoni(paid), DateTimeOffset.UtcNow, allowDebt);

        // Paying 10 of 30 without credit throws; on credit the sale keeps a total of 30 and
        // records 10 paid.
        Assert.Throws<IxrotoDomainException>(() => Checkout(10m, allowDebt: false));
        var onCredit = Checkout(10m, allowDebt: true);
        Assert.Equal((30m, 10m), (onCredit.Total.Amount, onCredit.Paid.Amount));
    }

    [Fact]
    public void A_manual_discount_comes_off_the_total_and_may_not_exceed_the_lines()
    {
        var service = new SaleService();
        // A 40 line less a 5 discount is 35, paid exactly.
        var sale = service.Checkout(till.StoreId, cashierId, till.SessionId, [Line(1m, 40m)], new Discount(5m, "Пенсионер"), Money.Somoni(35m), DateTimeOffset.UtcNow, false);

        Assert.Equal(35m, sale.Total.Amount);
        // A discount of 41 exceeds the 40 line and throws even when credit is allowed.
        Assert.Throws<IxrotoDomainException>(() =>
            service.Checkout(till.StoreId, cashierId, till.SessionId, [Line(1m, 40m)], new Discount(41m, "Ошибка"), Money.Somoni(0m), DateTimeOffset.UtcNow, true));
    }

    [Fact]
    public async Task An_owner_withdrawal_takes_stock_from_the_lot_without_charging()
    {
        var productId = Guid.NewGuid();
        var product = new Product(productId, till.StoreId, "VIT-C", "Витамин C", null, UnitKind.Piece, Money.Somoni(12m), false, null, null,
            ProductForm.Tablet, StorageCondition.RoomTemperature, [new ProductUnit(Guid.NewGuid(), productId, UnitKind.Piece, "Штука", 1m, true, Money.Somoni(12m))]);
        await till.Store.UpsertProductAsync(product);
        // 10 pieces at cost 8, expiring six months from the local date.
        await till.Store.UpsertLotAsync(new InventoryLot(Guid.NewGuid(), till.StoreId, productId, "B1", DateOnly.FromDateTime(DateTime.Today).AddMonths(6), 10m, Money.Somoni(8m), DateTimeOffset.UtcNow));

        // As AddProductToCart does for an OwnerWithdrawal line, then the checkout.
        var deduction = new InventoryService(new UnitConversionService()).DeductFifo(product, await till.Store.ListLotsAsync(till.StoreId), UnitKind.Piece, 3m,
            InventoryMovementReason.OwnerWithdrawal, null, cashierId, DateTimeOffset.UtcNow, blockExpiredLots: true);
        // The line is priced at 12 per piece, yet the stored total checked below is 0, and paying
        // 0 without credit is accepted.
        var sale = new SaleService().Checkout(till.StoreId, cashierId, till.SessionId, [Line(3m, 12m, SaleLineKind.OwnerWithdrawal) with { ProductId = productId }],
            null, Money.Somoni(0m), DateTimeOffset.UtcNow, false);
        await till.Store.RecordSaleAsync(sale, deduction.Movements, []);

        Assert.Equal(0m, (await till.Store.GetSaleAsync(till.StoreId, sale.Id))!.Total.Amount);
        // 10 − 3 = 7 pieces remain.
        Assert.Equal(7m, Assert.Single(await till.Store.ListLotsAsync(till.StoreId)).QuantityBase);
        Assert.Equal(InventoryMovementReason.OwnerWithdrawal, Assert.Single(await till.Store.ListInventoryMovementsAsync(till.StoreId)).Reason);
    }

    [Fact]
    public void The_finance_summary_is_revenue_less_cost_of_goods_plus_income_less_expense()
    {
        var productId = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        // The product's unit cost is 4, from its single lot.
        var costs = FinanceService.UnitCostByProduct([new InventoryLot(Guid.NewGuid(), till.StoreId, productId, "B", DateOnly.MaxValue, 10m, Money.Somoni(4m), now)]);
        var sale = new SaleTransaction(Guid.NewGuid(), till.StoreId, cashierId, till.SessionId, now, [Line(5m, 10m) with { ProductId = productId }], null, Money.Somoni(50m));
        FinanceEntry Entry(FinanceEntryKind kind, decimal amount) => new(Guid.NewGuid(), till.StoreId, kind, "Прочее", Money.Somoni(amount), null, now, cashierId);

        // The window runs an hour either side of now. Revenue is 5 × 10 = 50, cost of goods 5 × 4
        // = 20, and net 50 − 20 + 7 − 12 = 25.
        var summary = FinanceService.Summarize([sale], [Entry(FinanceEntryKind.Income, 7m), Entry(FinanceEntryKind.Expense, 12m)], costs, now.AddHours(-1), now.AddHours(1), "TJS");

        Assert.Equal((50m, 20m, 25m), (summary.SalesRevenue.Amount, summary.CostOfGoods.Amount, summary.Net.Amount));
    }

    [Fact]
    public void A_new_customer_is_saved_trimmed_and_one_without_a_name_is_refused()
    {
        // The name is trimmed, the blank phone becomes null and loyalty starts at 0.
        var customer = CustomerService.CreateNew(till.StoreId, "  Зарина  ", " ", "VIP", DateTimeOffset.UtcNow);

        Assert.Equal(("Зарина", (string?)null, 0), (customer.Name, customer.Phone, customer.LoyaltyPoints));
        Assert.Throws<IxrotoDomainException>(() => CustomerService.CreateNew(till.StoreId, " ", null, null, DateTimeOffset.UtcNow));
    }

    [Fact]
    public async Task The_phone_bridge_takes_scans_and_sales_with_the_pairing_code_only()
    {
        // Binding to port 0 lets the system choose a free port, which is then released for the
        // bridge to use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var scans = new List<string>();
        var sales = new List<PhoneSaleDto>();
        // The callbacks lock their lists because the test reads them while the bridge may still be
        // adding; each sale is acknowledged as persisted.
        await using var bridge = DesktopScannerBridge.Start(port, "K7PAIR9X", code => { lock (scans) scans.Add(code); },
            sale => { lock (sales) sales.Add(sale); return Task.FromResult(PhoneSaleAck.Persisted); });
        // If the bridge is not listening, its StartError becomes the failure message.
        Assert.True(bridge.IsListening, bridge.StartError);

        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        Task<HttpResponseMessage> Post(string path, object body) =>
            http.PostAsync(path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
        var sale = new PhoneSaleDto(Guid.NewGuid(), Guid.NewGuid(), DateTimeOffset.UtcNow, [new PhoneSaleLineDto(Guid.NewGuid(), "Ибупрофен", "Штука", 1m, 9m, 1m, "Sale")], 9m, 9m, "Cash", 0m);

        // The barcode is sent with surrounding spaces; it must arrive trimmed.
        Assert.Equal(HttpStatusCode.OK, (await Post("/scan", new { token = "K7PAIR9X", barcode = " 4870001234567 " })).StatusCode);
        // A wrong token gets 401, and its barcode never reaches the scan list.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post("/scan", new { token = "WRONG", barcode = "123" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Post("/sale", new { token = "K7PAIR9X", sale })).StatusCode);

        // The bridge answers the phone before it hands the code on.
        for (var i = 0; i < 50 && scans.Count == 0; i++)
        {
            // Polls up to 50 times at 20 ms, about a second in all, before asserting.
            await Task.Delay(20);
        }

        Assert.Equal(["4870001234567"], scans);
        Assert.Equal(sale.Id, Assert.Single(sales).Id);
    }

    [Fact]
    public async Task The_phone_bridge_takes_a_sale_whose_body_holds_unescaped_cyrillic()
    {
        // DesktopTill supplies its own host, pairing token and list of received sales.
        using var till = Ixroto.Tests.Owner.DesktopTill.Start();
        using var http = new HttpClient { BaseAddress = new Uri($"http://{till.LoopbackHost}"), Timeout = TimeSpan.FromSeconds(10) };
        var sale = new PhoneSaleDto(Guid.NewGuid(), Guid.NewGuid(), DateTimeOffset.UtcNow, [new PhoneSaleLineDto(Guid.NewGuid(), "Ибупрофен", "Штука", 1m, 9m, 1m, "Sale")], 9m, 9m, "Cash", 0m);
        var body = JsonSerializer.Serialize(new { token = till.Token, sale }, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

        Assert.Equal(HttpStatusCode.OK, (await http.PostAsync("/sale", new StringContent(body, Encoding.UTF8, "application/json"))).StatusCode);
        // The product name arrives intact after parsing.
        Assert.Equal("Ибупрофен", Assert.Single(Assert.Single(till.Sales).Lines).ProductName);
    }
}
