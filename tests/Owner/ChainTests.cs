using Ixroto.Application.Erp;
using Ixroto.Domain.Network;
using Ixroto.Owner.Android;
using Ixroto.Owner.Android.Pages.Erp;
using Ixroto.Owner.Android.Pages.Inventory;
using Ixroto.Owner.Android.Pages.More;
using Ixroto.Stubs.OwnerHost;
using Ixroto.Tests.CentralServer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using static Ixroto.Tests.Owner.MoreNavigation;

namespace Ixroto.Tests.Owner;

/// <summary>
/// The pharmacy network from the owner's phone: points of the chain, the ERP dashboard and its
/// quick actions, and transfers between pharmacies, through the app's pages against the stand-in.
/// </summary>
[Collection(OwnerAppCollection.Name)]
public sealed class ChainTests(CentralServerFixture server)
{
    /// <summary>
    /// One product id serves the whole class; each test registers its own business, so stores of
    /// different tests never share its stock or catalogue.
    /// </summary>
    private static readonly Guid Ibuprofen = Guid.NewGuid();
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Creates the point through the owner's API and blocks until the server has it, so pages
    /// opened afterwards already list it.
    /// </summary>
    private PharmacyDto NewStore(TestBusiness business, string name, PharmacyNodeKind kind = PharmacyNodeKind.Pharmacy) =>
        OwnerPhone.Await(() => business.Owner.CreatePharmacyAsync(new CreatePharmacyRequest(null, null, name, kind), default));

    /// <summary>What a store holds of Ibuprofen: one lot of it in the store's catalogue.</summary>
    private void Hold(TestBusiness business, Guid storeId, decimal quantity)
    {
        // The product goes into the store's catalogue before its lot is added, so the store knows
        // the product its stock refers to.
        InCatalogue(business, storeId);
        // One lot of the given quantity, costing 4 TJS and expiring a year from today; nothing
        // else in these tests depends on the batch label "-".
        var lot = new Stubs.CentralServer.MobileLot(Guid.NewGuid(), storeId, Ibuprofen, "-", Today.AddYears(1), quantity, new(4m, "TJS"), DateTimeOffset.UtcNow);
        lock (server.State) server.State.Businesses[business.Id].Mobile(storeId).Lots[lot.Id] = lot;
    }

    private decimal Held(TestBusiness business, Guid storeId)
    {
        // Read under the same lock as the writes, so a transfer being applied is not seen halfway.
        lock (server.State) return server.State.Businesses[business.Id].StockOf(storeId, Ibuprofen);
    }

    /// <summary>Ibuprofen in the store's own catalogue (the business's store unless named), so the product picker offers it.</summary>
    private void InCatalogue(TestBusiness business, Guid? storeId = null)
    {
        var id = storeId ?? business.StoreId;
        lock (server.State)
        {
            server.State.Businesses[business.Id].Mobile(id).Products[Ibuprofen] = new Stubs.CentralServer.MobileProduct(
                Ibuprofen, id, "IBU", "Ибупрофен 200", null, 0, new(8m, "TJS"), false, null, null, 0, 0, []);
        }
    }

    /// <summary>
    /// Only tappable borders count, so the point's name appearing elsewhere on the page is never
    /// taken for its card.
    /// </summary>
    private static Border Card(Page page, string name) =>
        Screen.All(page).OfType<Border>().First(b => b.GestureRecognizers.OfType<TapGestureRecognizer>().Any() && Screen.Texts(b).Contains(name));

    [Fact]
    public void Stores_page_shows_the_chain_adds_a_warehouse_and_its_employee_and_switches_to_it()
    {
        var business = TestBusiness.Register(server);
        var storeName = server.State.Businesses[business.Id].StoreName(business.StoreId);
        // 3 × 8 = 24 TJS, the revenue the store's card is expected to show.
        server.PostSales(business, Receipt(business, DateTimeOffset.UtcNow, [Sold(Ibuprofen, "Ибупрофен 200", 3, 8m)]));

        using var phone = server.OwnerPhoneOf(business);
        var stores = phone.OpenFromMore<StoresPage>("Аптеки и склады");
        // The card figures are read only after the page reports fresh data; before that they may
        // still be empty.
        phone.WaitForText("Данные обновлены.");
        Assert.Contains(Formats.MoneyText(24m), Screen.Texts(Card(stores, storeName)));

        phone.Press("+ Добавить аптеку или склад");
        // The add sheet is whichever page opens over the stores page.
        var sheet = phone.WaitFor<ContentPage>(page => page != stores);
        Screen.Entry(sheet, "Название").Text = "Склад Центр";
        // Choosing "Склад" must create a CentralWarehouse whose type is "warehouse", as asserted
        // below.
        phone.Press("Склад");
        phone.Press("Создать");
        phone.Wait(() => phone.Page == stores && Screen.Texts(stores).Contains("Склад Центр"), "the new warehouse's card");
        var warehouse = server.State.Businesses[business.Id].Pharmacies.Values.Single(p => p.Name == "Склад Центр");
        Assert.Equal((PharmacyNodeKind.CentralWarehouse, "warehouse"), (warehouse.Kind, warehouse.Type));

        Screen.Click(Screen.Find<Button>(Card(stores, "Склад Центр"), b => b.Text == "+ Сотрудник"));
        sheet = phone.WaitFor<ContentPage>(page => page != stores);
        Screen.Entry(sheet, "Логин").Text = "sklad-1";
        Screen.Entry(sheet, "Пароль").Text = "sklad-pass";
        // Index 2 of the role picker must give the Warehouse role that the assertion further down
        // expects.
        Screen.Find<Picker>(sheet).SelectedIndex = 2;
        phone.Press("Создать сотрудника");
        Assert.Equal("Сотрудник создан", phone.Alert().Title);
        // The account is looked up by login within the warehouse, which places it at that point.
        var employee = server.State.FindAccount("sklad-1", warehouse.Id)!;
        Assert.Equal((warehouse.Id, Ixroto.Domain.UserRole.Warehouse), (employee.StoreId, employee.Role));

        // Tapping a point's card asks to confirm the switch and then moves the session to that
        // point.
        Screen.Tap(Card(stores, "Склад Центр"));
        Assert.Equal("Смена точки", phone.Alert().Title);
        phone.Wait(() => phone.Session.StoreId == warehouse.Id, "the switch to the warehouse");
        Assert.Equal("Склад Центр", phone.Session.StoreName);
    }

    [Fact]
    public void Erp_dashboard_totals_the_chains_receipts_and_ranks_its_products()
    {
        var business = TestBusiness.Register(server);
        // The second pharmacy has no sales; the totals must cover the whole chain, not only the
        // point the owner is in.
        NewStore(business, "Аптека 2");
        var now = DateTimeOffset.UtcNow;
        // Receipts of 2 × 8 = 16 and 1 × 8 + 4 × 1 = 12: revenue 28 over 2 receipts, an average of
        // 14.
        server.PostSales(business,
            Receipt(business, now.AddHours(-2), [Sold(Ibuprofen, "Ибупрофен 200", 2, 8m)]),
            Receipt(business, now.AddHours(-1), [Sold(Ibuprofen, "Ибупрофен 200", 1, 8m), Sold(Guid.NewGuid(), "Аскорбинка", 4, 1m)]));

        using var phone = server.OwnerPhoneOf(business);
        phone.OpenFromMore<StoresPage>("Аптеки и склады");
        phone.TapRow("Главный дашборд");
        var dashboard = phone.WaitFor<ErpDashboardPage>(page => Screen.Texts(page).Contains("Данные обновлены."));
        var tiles = Screen.Tiles(dashboard);
        Assert.Equal((Formats.MoneyText(28m), "2", Formats.MoneyText(14m)), (tiles["Выручка"], tiles["Чеки"], tiles["Средний чек"]));
        Assert.Contains("Ибупрофен 200", phone.Texts);
    }

    [Fact]
    public void Replenishment_sends_what_two_pharmacies_sold_from_the_warehouse_as_named_transfers()
    {
        var business = TestBusiness.Register(server);
        var second = NewStore(business, "Аптека 2");
        var warehouse = NewStore(business, "Склад", PharmacyNodeKind.CentralWarehouse);
        // The warehouse holds 50; its product id is reused by both pharmacies so that
        // replenishment lines match warehouse stock.
        var ibuprofen = StoreData.Of(server, business, warehouse.Id).Stock("Ибупрофен 200", 8m, 50, Today.AddYears(1));
        // Pharmacies hold 5 and 4 and sell 4 and 3, leaving 1 on hand in each; the page proposes
        // sending 3 and 2.
        foreach (var (storeId, held, sold) in new[] { (business.StoreId, 5m, 4m), (second.Id, 4m, 3m) })
        {
            var store = StoreData.Of(server, business, storeId);
            store.Stock("Ибупрофен 200", 8m, held, Today.AddYears(1));
            // Each store's sales are split into a receipt three days back and one today, so both
            // dates fall in the period counted.
            store.Sell(Receipt(business, DateTimeOffset.UtcNow.AddDays(-3), [Sold(ibuprofen, "Ибупрофен 200", sold - 1, 8m)]),
                Receipt(business, DateTimeOffset.UtcNow, [Sold(ibuprofen, "Ибупрофен 200", 1, 8m)]));
        }

        using var phone = server.OwnerPhoneOf(business);
        phone.Shell().GoToAsync("erpreplenishment");
        phone.WaitFor<ReplenishmentPage>(page => Screen.Texts(page).Contains("Данные обновлены."));
        Assert.Contains("отправить 3 · в аптеке 1 · на складе 50", phone.Texts);
        Assert.Contains("отправить 2 · в аптеке 1 · на складе 50", phone.Texts);
        phone.Press("Отправить выбранное");
        Assert.Equal("Пополнение отправлено", phone.Alert().Title);
        // One transfer per pharmacy, each carrying only the Ibuprofen line.
        Assert.Equal(2, server.State.Businesses[business.Id].Transfers.Values.Count(t => t.SourceStoreId == warehouse.Id && t.Lines.Single().ProductId == ibuprofen));

        phone.OpenFromMore<TransfersPage>("Перемещения между аптеками");
        // Transfer rows are named "source → destination".
        phone.TapRow($"Склад → {phone.Session.StoreName}");
        phone.Wait(() => phone.Texts.Contains("Ибупрофен 200"), "the transfer's line named");
    }

    [Fact]
    public void Network_stock_search_lists_each_store_holding_the_product()
    {
        var business = TestBusiness.Register(server);
        var warehouse = NewStore(business, "Склад", PharmacyNodeKind.CentralWarehouse);
        StoreData.Of(server, business).Stock("Ибупрофен 200", 8m, 4, Today.AddYears(1));
        StoreData.Of(server, business, warehouse.Id).Stock("Ибупрофен 200", 8m, 40, Today.AddYears(1));

        using var phone = server.OwnerPhoneOf(business);
        phone.Shell().GoToAsync("erpstocksearch");
        var search = phone.WaitFor<StockSearchPage>();
        Screen.Find<Entry>(search).Text = "ибупро";
        phone.WaitForText("Готово.");
        var rows = Screen.All(search).OfType<ListRow>().Select(Screen.Texts).ToList();
        // The expiry suffix as the search rows print it, dd.MM.yyyy.
        var expires = $" · срок {Today.AddYears(1):dd.MM.yyyy}";
        // The warehouse row (40) comes before the pharmacy row (4), and each row's second text is
        // the kind of point plus the expiry.
        Assert.Equal([["Склад", "Склад" + expires, "40"], [server.State.Businesses[business.Id].StoreName(business.StoreId), "Аптека" + expires, "4"]], rows);
    }

    [Fact]
    public void Price_push_sets_the_new_price_in_the_chosen_stores()
    {
        var business = TestBusiness.Register(server);
        var second = NewStore(business, "Аптека 2");
        // Both stores hold the product, so both stores' price lists contain it.
        Hold(business, business.StoreId, 5);
        Hold(business, second.Id, 7);

        using var phone = server.OwnerPhoneOf(business);
        phone.Shell().GoToAsync("erppricepush");
        var push = phone.WaitFor<PricePushPage>();
        phone.Press("+ Товар и цена");
        phone.WaitFor<ProductPickerPage>();
        phone.TapRow("Ибупрофен 200");
        // The price is typed with a decimal comma and must be stored as 9.5.
        phone.Prompt("9,50");
        phone.WaitFor<PricePushPage>(page => Screen.Texts(page).Contains("Аптека 2"));
        // Every store's checkbox is ticked, so the push goes to both points.
        foreach (var check in Screen.All(push).OfType<CheckBox>()) check.IsChecked = true;
        // The button counts product lines to push: one.
        phone.Press("Отправить (1)");
        // One product across two stores is reported as 2 positions in 2 points.
        Assert.Equal("Цены обновлены: 2 позиций в 2 точках.", phone.Alert().Message);
        Assert.All([business.StoreId, second.Id], id => Assert.Equal(9.5m, StoreData.Of(server, business, id).Snapshot().Products.Single().BasePrice.Amount));
    }

    [Fact]
    public void Transfers_page_accepts_an_inbound_transfer_and_requests_a_new_one()
    {
        var business = TestBusiness.Register(server);
        var second = NewStore(business, "Аптека 2");
        // The product enters the owner's own catalogue so the picker offers it for the transfer
        // requested later.
        InCatalogue(business);
        Hold(business, second.Id, 10);
        // Six of the ten held in Аптека 2 are sent to the owner's store, leaving it waiting for
        // acceptance.
        OwnerPhone.Await(() => business.Owner.CreateTransferAsync(new CreateTransferRequest(second.Id, business.StoreId, [new(Ibuprofen, null, 6)]), default));

        using var phone = server.OwnerPhoneOf(business);
        var transfers = phone.OpenFromMore<TransfersPage>("Перемещения между аптеками");
        phone.WaitForText("Ожидает");
        var storeName = server.State.Businesses[business.Id].StoreName(business.StoreId);
        phone.TapRow($"Аптека 2 → {storeName}");
        phone.Press("Принять");
        phone.Wait(() => phone.Page == transfers && phone.Texts.Contains("Принято"), "the accepted transfer");
        // After acceptance the source keeps 10 − 6 = 4 and the owner's store holds 6.
        Assert.Equal((4m, 6m), (Held(business, second.Id), Held(business, business.StoreId)));

        phone.Press("+ Новое перемещение");
        // The chosen point is the destination; the owner's current store is the source.
        phone.TapRow("Аптека 2");
        phone.Press("+ Товар");
        phone.WaitFor<ProductPickerPage>();
        phone.TapRow("Ибупрофен 200");
        phone.Prompt("3");
        phone.WaitFor<TransfersPage>();
        phone.Press("Отправить");
        phone.WaitForText("Перемещение создано и ожидает подтверждения получателем.");
        var requested = server.State.Businesses[business.Id].Transfers.Values.Single(t => t.Status == TransferStatus.Requested);
        Assert.Equal((business.StoreId, second.Id, 3m), (requested.SourceStoreId, requested.DestinationStoreId, requested.Lines.Single().QuantityBase));
    }

    [Fact]
    public void Transfer_sent_with_two_quick_taps_is_requested_once()
    {
        var business = TestBusiness.Register(server);
        NewStore(business, "Аптека 2");
        InCatalogue(business);

        using var phone = server.OwnerPhoneOf(business);
        phone.OpenFromMore<TransfersPage>("Перемещения между аптеками");
        phone.Press("+ Новое перемещение");
        phone.TapRow("Аптека 2");
        phone.Press("+ Товар");
        phone.WaitFor<ProductPickerPage>();
        phone.TapRow("Ибупрофен 200");
        phone.Prompt("3");
        phone.WaitFor<TransfersPage>();
        var send = Screen.All(phone.Page).OfType<Button>().First(b => b.Text == "Отправить");
        // Two clicks with no wait between them; the page must send a single request.
        Screen.Click(send);
        Screen.Click(send);
        phone.WaitForText("Перемещение создано и ожидает подтверждения получателем.");
        // Counted under the state's lock, since the server may still be applying a late request.
        int Requested() { lock (server.State) return server.State.Businesses[business.Id].Transfers.Values.Count(t => t.SourceStoreId == business.StoreId); }
        // Gives a second request up to two seconds to land; the loop ends early only if one does.
        phone.Host.RunUntil(() => Requested() > 1, TimeSpan.FromSeconds(2));
        Assert.Equal(1, Requested());
    }
}
