using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Ixroto.Application.Sessions;
using Ixroto.Owner.Android;
using Ixroto.Owner.Android.Pages.More;
using Ixroto.Owner.Android.Pages.Pos;
using Ixroto.Owner.Android.Pages.Sales;
using Ixroto.Stubs.CentralServer;
using Ixroto.Stubs.OwnerHost;
using Ixroto.Tests.CentralServer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using ZXing.Net.Maui;
using static Ixroto.Tests.Owner.MoreNavigation;

namespace Ixroto.Tests.Owner;

/// <summary>
/// The phone's till (PosPage) through its own buttons, sheets and dialogs: finding products,
/// the camera scanner, the cart, checkout, shifts, the owner's withdrawal and the queues it
/// posts to the stand-in server.
/// </summary>
[Collection(OwnerAppCollection.Name)]
public sealed class PosTests(CentralServerFixture server)
{
    public const string Barcode = "4006381333931";

    /// <summary>A product of the store's mobile catalogue, sold by the pack at <paramref name="price"/>.</summary>
    public static Guid Product(CentralServerFixture server, TestBusiness business, string name, decimal price, string? barcode = null)
    {
        // A fresh id per call lets tests compare it with the ProductId of the lines the till
        // posts.
        var id = Guid.NewGuid();
        // The product and its single unit share this price, and the unit has factor 1, so one pack
        // is one base quantity: 2 packs at 12 come to 24.
        var money = new MobileMoney(price, "TJS");
        // The server's state is shared with its request handlers, so writes here and reads in
        // Sales take the same lock.
        lock (server.State)
        {
            // Written straight into the store's catalogue, so the product exists without any
            // server route being called.
            server.State.Businesses[business.Id].Mobile(business.StoreId).Products[id] = new MobileProduct(id, business.StoreId, "SKU-" + id.ToString("N")[..6],
                name, barcode, 5, money, false, null, null, 0, 0, [new MobileProductUnit(Guid.NewGuid(), id, 5, "уп", 1m, true, money)]);
        }

        return id;
    }

    /// <summary>The store's cashier signs in on a new phone, which opens the till.</summary>
    public static OwnerPhone Cashier(CentralServerFixture server, TestBusiness business)
    {
        // The cart is static in the app, so a phone started earlier in this process would leave its receipt.
        PosPage.ResetSharedState();
        var phone = OwnerPhone.Start(server);
        // The cashier signs in with the temporary password that registration returned; the wait
        // after it requires the till to be the page this sign-in lands on.
        phone.SignIn(business.Registered.CashierUserName, business.Registered.CashierTemporaryPassword);
        phone.WaitFor<PosPage>();
        return phone;
    }

    /// <summary>The owner signs in and opens the till from the More tab.</summary>
    private OwnerPhone OwnerAtTill(TestBusiness business)
    {
        // Reset before the phone starts, for the same reason as in Cashier.
        PosPage.ResetSharedState();
        var phone = server.OwnerPhoneOf(business);
        phone.OpenFromMore<PosPage>("Открыть POS");
        return phone;
    }

    /// <summary>Types the name or barcode, presses Add and confirms the quantity in the product's sheet.</summary>
    public static void AddToCart(OwnerPhone phone, string query, string quantity = "1")
    {
        // The search entry is found by its placeholder text.
        Screen.Entry(phone.Page, "Поиск или штрихкод").Text = query;
        phone.Press("Добавить");
        // The sheet opens over the till, so any current page other than PosPage counts as the
        // sheet being shown.
        phone.Wait(() => phone.Page is not PosPage, "the product sheet");
        // The sheet's Entry takes the quantity as text, such as "2".
        Screen.Find<Entry>(phone.Page).Text = quantity;
        phone.Press("В чек");
        phone.WaitFor<PosPage>();
    }

    /// <summary>Presses Pay and picks the way of payment in the payment sheet.</summary>
    public static void Pay(OwnerPhone phone, string way)
    {
        phone.Press("Оплата");
        // The payment sheet is detected the same way as the product sheet.
        phone.Wait(() => phone.Page is not PosPage, "the payment sheet");
        // Pay does not wait for the till to come back; callers wait for the sync or offline
        // message instead.
        phone.TapRow(way);
    }

    /// <summary>The receipts stored for the business's store.</summary>
    public static List<MobileSale> Sales(CentralServerFixture server, TestBusiness business)
    {
        // Copied into a new list under the lock, so the test can read it while the server keeps
        // changing its state.
        lock (server.State) return [.. server.State.Businesses[business.Id].Mobile(business.StoreId).Sales.Values];
    }

    /// <summary>An address on this machine where nothing listens: the server is out of reach.</summary>
    public static string ClosedAddress()
    {
        // Port 0 lets the system pick a free port. Stopping the listener frees it again, so
        // requests to the address are refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var address = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        return address;
    }

    /// <summary>Presses the camera button and lets the camera read <paramref name="code"/> in the scanner page.</summary>
    public static void ScanWithCamera(OwnerPhone phone, string code, BarcodeFormat format = BarcodeFormat.Ean13)
    {
        // The camera button carries a glyph rather than text, so it is found by that glyph.
        Screen.Click(Screen.Button(phone.Page, Glyphs.Scan));
        phone.WaitFor<ScannerPage>();
        phone.Scan(code, format);
        // The done button's text counts the codes read so far: one scan makes it "(1)".
        phone.Press("Готово (1)");
        phone.WaitFor<PosPage>();
    }

    /// <summary>
    /// Single fails when no text, or more than one, starts with the total prefix, so the total
    /// label must be unique on the till.
    /// </summary>
    private static string CartTotal(OwnerPhone phone) => phone.Texts.Single(t => t.StartsWith("Итого:", StringComparison.Ordinal));

    [Fact]
    public void Search_adds_from_the_snapshot_and_offline_from_the_local_database()
    {
        var business = TestBusiness.Register(server);
        Product(server, business, "Paracetamol 500", 12m, Barcode);
        // A folder of the test's own: Start with a given folder sets ownsData to false, so the
        // first phone's Dispose keeps the database for the offline launch.
        var folder = Directory.CreateTempSubdirectory("ixroto-owner-test-").FullName;
        try
        {
            PosPage.ResetSharedState();
            using (var phone = OwnerPhone.Start(server, folder))
            {
                phone.SignIn(business.Registered.CashierUserName, business.Registered.CashierTemporaryPassword);
                var pos = phone.WaitFor<PosPage>();
                // Part of the name lists matching rows. Tapping one opens the sheet with its
                // quantity untouched, and the total of 12 shows it adds one pack.
                Screen.Entry(pos, "Поиск или штрихкод").Text = "parac";
                phone.TapRow("Paracetamol 500");
                phone.Press("В чек");
                phone.WaitFor<PosPage>();
                Assert.Equal("Итого: 12 TJS", CartTotal(phone));
            }

            // The same phone started again with the server out of reach lists the products it
            // keeps in its database. (The cart lives in the process, not on the phone.)
            PosPage.ResetSharedState();
            // PhoneHost.Start is called without OwnerPhone, so the synchronization context it
            // replaces is saved here and put back in the finally block, as OwnerPhone.Dispose
            // would do.
            var previous = SynchronizationContext.Current;
            try
            {
                // Same folder, unreachable server. The test never signs in, so the till must come
                // back from what the first launch left in the folder.
                var offline = PhoneHost.Start(ClosedAddress(), folder);
                // Uses the host's own RunUntil, since this host has no OwnerPhone around it.
                Assert.True(offline.RunUntil(() => offline.CurrentPage is PosPage), "the till of the offline phone");
                var pos = offline.CurrentPage!;
                Screen.Entry(pos, "Поиск или штрихкод").Text = Barcode;
                Screen.Click(Screen.Button(pos, "Добавить"));
                Assert.True(offline.RunUntil(() => offline.CurrentPage is not PosPage), "the product sheet");
                Screen.Click(Screen.Button(offline.CurrentPage!, "В чек"));
                // The total is read from the till captured earlier, so this passes only if the
                // sheet returns to that same page.
                Assert.True(offline.RunUntil(() => Screen.Texts(pos).Contains("Итого: 12 TJS")), "the offline cart");
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }
        finally
        {
            // Neither launch owns the folder, so the test deletes it.
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void Camera_scan_in_the_scanner_page_adds_the_product_to_the_cart()
    {
        var business = TestBusiness.Register(server);
        Product(server, business, "Paracetamol 500", 12m, Barcode);
        using var phone = Cashier(server, business);

        ScanWithCamera(phone, Barcode);

        Assert.Equal("Итого: 12 TJS", CartTotal(phone));
        // A cart line shows its quantity, unit and line amount: 1 pack at 12.
        Assert.Contains("1 уп · 12 TJS", phone.Texts);
    }

    [Fact]
    public void Camera_scan_of_a_numeric_Code_128_label_adds_the_product_to_the_cart()
    {
        var business = TestBusiness.Register(server);
        // Eight digits whose last one is no GTIN check digit: a plain Code 128 label.
        Product(server, business, "Analgin", 5m, "12345678");
        using var phone = Cashier(server, business);

        // Read as Code 128, not EAN-13, so the code must match the product's barcode as plain
        // text.
        ScanWithCamera(phone, "12345678", BarcodeFormat.Code128);

        Assert.Equal("Итого: 5 TJS", CartTotal(phone));
    }

    [Fact]
    public void Held_cart_comes_back_in_place_of_the_current_one_and_clear_empties_only_the_current()
    {
        var business = TestBusiness.Register(server);
        Product(server, business, "Paracetamol 500", 12m);
        Product(server, business, "Analgin", 5m);
        using var phone = Cashier(server, business);

        AddToCart(phone, "Paracetamol");
        // Holding the only receipt leaves an empty current cart, total 0.
        phone.Press("Отложить");
        phone.WaitForText("Чек отложен.");
        Assert.Equal("Итого: 0 TJS", CartTotal(phone));

        // The current cart is now 2 × 5 = 10 while the held one is 12.
        AddToCart(phone, "Analgin", "2");
        // The button counts held receipts. With a current cart it swaps the two, so 12 comes back
        // and 10 is held.
        phone.Press("Вернуть чек (1)");
        phone.WaitForText("Чеки поменяны местами: текущий отложен, отложенный возвращён.");
        Assert.Equal("Итого: 12 TJS", CartTotal(phone));

        // Clearing drops only the current 12, and the held 10 survives.
        phone.Press("Очистить чек");
        phone.Wait(() => CartTotal(phone) == "Итого: 0 TJS", "the cleared cart");
        phone.Press("Вернуть чек (1)");
        phone.WaitForText("Отложенный чек возвращён.");
        // Returning into an empty cart brings back the held 10 without a swap, as the different
        // message shows.
        Assert.Equal("Итого: 10 TJS", CartTotal(phone));
    }

    [Fact]
    public void Return_mode_checkout_posts_a_refund_with_a_negative_total()
    {
        var business = TestBusiness.Register(server);
        var paracetamol = Product(server, business, "Paracetamol 500", 12m);
        using var phone = Cashier(server, business);

        // The mode button's label names the current mode, so pressing "sale" switches into return
        // mode.
        phone.Press("Режим: продажа");
        phone.WaitForText("Режим возврата: добавленные позиции будут возвратами.");
        AddToCart(phone, "Paracetamol", "2");
        // Lines added in return mode count negative: 2 × 12 = -24.
        Assert.Equal("Итого: -24 TJS", CartTotal(phone));

        // A refund needs no payment sheet.
        phone.Press("Оплата");
        phone.WaitForText("Мобильные продажи синхронизированы.");
        var refund = Assert.Single(Sales(server, business));
        // A refund posts Paid equal to its negative total.
        Assert.Equal((-24m, -24m, "Refund"), (refund.Total, refund.Paid, refund.PaymentMethod));
        Assert.Equal((paracetamol, 2m, "Return"), (refund.Lines[0].ProductId, refund.Lines[0].Quantity, refund.Lines[0].Kind));
        // After checkout the till is back in sale mode.
        Assert.Contains("Режим: продажа", phone.Texts);
    }

    [Fact]
    public void Discount_given_in_the_payment_sheet_lowers_a_card_payment()
    {
        var business = TestBusiness.Register(server);
        Product(server, business, "Paracetamol 500", 12m);
        using var phone = Cashier(server, business);
        AddToCart(phone, "Paracetamol", "3");

        // Three packs make 36. The discount row asks for an amount through a prompt, and 36 - 6 =
        // 30 is left to pay.
        Pay(phone, "Скидка");
        phone.Prompt("6");
        phone.WaitForText("К оплате: 30 TJS");
        // The card row stays in the same sheet, so the discount and the payment go out as one
        // receipt.
        phone.TapRow("Карта");

        phone.WaitForText("Мобильные продажи синхронизированы.");
        var sale = Assert.Single(Sales(server, business));
        // Total and Paid are the discounted 30, and the discount of 6 is stored on its own.
        Assert.Equal((30m, 30m, 6m, "Card"), (sale.Total, sale.Paid, sale.Discount, sale.PaymentMethod));
    }

    [Fact]
    public void Debt_checkout_posts_a_receipt_owed_by_the_named_debtor()
    {
        var business = TestBusiness.Register(server);
        Product(server, business, "Paracetamol 500", 12m);
        using var phone = Cashier(server, business);
        AddToCart(phone, "Paracetamol", "2");

        Pay(phone, "В долг");
        // The debt row prompts for the debtor's name.
        phone.Prompt("Farrukh");

        phone.WaitForText("Мобильные продажи синхронизированы.");
        var sale = Assert.Single(Sales(server, business));
        // A debt receipt keeps its full total of 2 × 12 = 24, pays 0, and stores the name after
        // "Debt:" in the payment method.
        Assert.Equal((24m, 0m, "Debt:Farrukh"), (sale.Total, sale.Paid, sale.PaymentMethod));
    }

    [Fact]
    public void Cash_sale_made_while_the_server_is_away_waits_in_the_queue_and_goes_in_chunks()
    {
        var business = TestBusiness.Register(server);
        var paracetamol = Product(server, business, "Paracetamol 500", 12m);
        using var phone = Cashier(server, business);
        // The same queue instance the till uses, taken from the app's services.
        var queue = AppServices.Get<OfflineQueue>();
        // Sixty receipts already wait from earlier: more than one batch of 50.
        var line = new CartLine(paracetamol, "Paracetamol 500", "уп", 1, 12m, 1, "Sale");
        // Enqueued straight into the queue, so nothing reaches the server for them until a send
        // succeeds.
        for (var i = 0; i < 60; i++)
            queue.EnqueueSale(new PendingMobileSale(Guid.NewGuid(), business.StoreId, DateTimeOffset.UtcNow, [line], 12m, null, 12m, "Cash", 0m));
        var address = phone.Session.ApiUrl;
        // The address is switched on the live session, so the till's next send goes to the closed
        // port.
        phone.Session.ApiUrl = ClosedAddress();

        AddToCart(phone, "Paracetamol");
        Pay(phone, "Наличные");
        // Matched by its start because the message goes on after that prefix.
        phone.Wait(() => phone.Texts.Any(t => t.StartsWith("Нет связи: продажи остались в очереди.", StringComparison.Ordinal)), "the failed send");
        // 60 earlier receipts plus the new one make 61, and the server has none.
        Assert.Equal(61, queue.PendingSales.Count);
        Assert.Empty(Sales(server, business));

        phone.Session.ApiUrl = address;
        phone.Press("Синхронизировать");
        phone.WaitForText("Мобильные продажи синхронизированы.");
        // 61 exceeds one batch of 50, so the queue can empty only if the sync sends more than one
        // batch (50 + 11).
        Assert.Empty(queue.PendingSales);
        Assert.Equal(61, Sales(server, business).Count);
    }

    [Fact]
    public void Sale_kept_in_preferences_by_a_launch_whose_database_would_not_open_stays_queued_when_it_opens_again()
    {
        // No business is needed, since the kept sale carries a random store and is never sent.
        var phone = OwnerPhone.Start(server);
        try
        {
            var sale = new PendingMobileSale(Guid.NewGuid(), Guid.NewGuid(), DateTimeOffset.UtcNow, [], 12m, null, 12m, "Cash", 0m);
            // Written where the preferences store keeps pending sales, before the app starts
            // again.
            new PreferencesMobileLocalStore().SavePendingSales([sale]);
            // Restart keeps the data folder and passes on its ownership, and the variable is
            // replaced so the finally block disposes of the phone that runs last.
            phone = phone.Restart(server);
            // After the restart the queue holds exactly that sale, identified by its id.
            Assert.Equal(sale.Id, Assert.Single(AppServices.Get<OfflineQueue>().PendingSales).Id);
        }
        finally
        {
            phone.Dispose();
        }
    }

    [Fact]
    public void Shift_opens_beats_with_the_queue_length_and_closes()
    {
        var business = TestBusiness.Register(server);
        using var phone = Cashier(server, business);
        phone.Press("Начать смену");
        phone.WaitForText("Смена открыта. POS готов.");
        // The shift's id, which is also the key of its session on the server.
        var shift = phone.Session.CurrentSessionId;
        // Reads the session under the lock on each call, so waits see the server's latest state.
        CashierSessionDto Shift() { lock (server.State) return server.State.Businesses[business.Id].Sessions[shift]; }
        Assert.Equal(CashierSessionStatus.Active, Shift().Status);

        // A receipt waits in the queue; the till's minute heartbeat reports it (its timer is run sooner here).
        AppServices.Get<OfflineQueue>().EnqueueSale(new PendingMobileSale(Guid.NewGuid(), business.StoreId, DateTimeOffset.UtcNow,
            [new CartLine(Guid.NewGuid(), "Analgin", "уп", 1, 5m, 1, "Sale")], 5m, shift, 5m, "Cash", 0m));
        // The timer is a private field of the page, reached by reflection.
        var heartbeat = (IDispatcherTimer)typeof(PosPage).GetField("heartbeatTimer", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(phone.Page)!;
        // It is already running with a 60-second interval after the shift opens.
        Assert.Equal((true, TimeSpan.FromSeconds(60)), (heartbeat.IsRunning, heartbeat.Interval));
        // A 50 ms interval and a fresh Start let the heartbeat report within the wait.
        heartbeat.Interval = TimeSpan.FromMilliseconds(50);
        heartbeat.Start();
        // One queued receipt, so the heartbeat reports a pending count of 1.
        phone.Wait(() => Shift().PendingEventCount == 1, "the heartbeat");

        phone.Press("Синхронизировать");
        phone.WaitForText("Мобильные продажи синхронизированы.");
        phone.Press("Завершить смену");
        // Ending the shift asks for confirmation through an alert, which is accepted here.
        phone.Alert(accept: true);
        phone.WaitForText("Смена завершена.");
        Assert.Equal((CashierSessionStatus.Closed, 0), (Shift().Status, Shift().PendingEventCount));
        // A closed shift leaves the session with no current id.
        Assert.Equal(Guid.Empty, phone.Session.CurrentSessionId);
    }

    [Fact]
    public void Shift_opened_and_closed_offline_reaches_the_server_at_the_next_start()
    {
        var business = TestBusiness.Register(server);
        // Not a using declaration: Restart replaces the phone, and the finally block disposes of
        // whichever one is last.
        var phone = Cashier(server, business);
        try
        {
            phone.Session.ApiUrl = ClosedAddress();
            phone.Press("Начать смену");
            phone.Wait(() => phone.Texts.Any(t => t.StartsWith("Сервер недоступен: смена открыта офлайн.", StringComparison.Ordinal)), "the offline start");
            var shift = phone.Session.CurrentSessionId;
            phone.Press("Завершить смену");
            phone.Alert(accept: true);
            phone.Wait(() => phone.Texts.Any(t => t.StartsWith("Сервер недоступен: смена завершена офлайн.", StringComparison.Ordinal)), "the offline end");
            // Both events wait in the order they happened.
            Assert.Equal(["start", "end"], AppServices.Get<OfflineQueue>().PendingSessionEvents.Select(e => e.Kind));
            lock (server.State) Assert.False(server.State.Businesses[business.Id].Sessions.ContainsKey(shift));

            // Started again with the server reachable, the app sends what waited.
            phone = phone.Restart(server);
            phone.Wait(() => AppServices.Get<OfflineQueue>().PendingSessionEvents.Count == 0, "the queued shift events to be sent");
            lock (server.State)
            {
                var session = server.State.Businesses[business.Id].Sessions[shift];
                // The shift that was opened and closed offline arrives closed, under the host's
                // device name.
                Assert.Equal((CashierSessionStatus.Closed, "OwnerHost Android"), (session.Status, session.DeviceName));
            }
        }
        finally
        {
            phone.Dispose();
        }
    }

    [Fact]
    public void Sale_made_after_a_shift_opened_offline_reaches_the_server_after_its_shift()
    {
        var business = TestBusiness.Register(server);
        Product(server, business, "Paracetamol 500", 12m);
        using var phone = Cashier(server, business);
        // Kept so the live session can be pointed back at the server after the offline start.
        var address = phone.Session.ApiUrl;
        phone.Session.ApiUrl = ClosedAddress();
        phone.Press("Начать смену");
        phone.Wait(() => phone.Texts.Any(t => t.StartsWith("Сервер недоступен: смена открыта офлайн.", StringComparison.Ordinal)), "the offline start");

        // The server is back when the first receipt of the shift is paid.
        phone.Session.ApiUrl = address;
        AddToCart(phone, "Paracetamol");
        Pay(phone, "Наличные");
        phone.WaitForText("Мобильные продажи синхронизированы.");
        var sale = Assert.Single(Sales(server, business));
        // The sale carries the id of the shift opened offline.
        Assert.Equal(phone.Session.CurrentSessionId, sale.SessionId);
        // The server also knows that shift, so it was sent with or before the sale.
        lock (server.State) Assert.True(server.State.Businesses[business.Id].Sessions.ContainsKey(sale.SessionId!.Value), "the shift of the sale");
    }

    [Fact]
    public void Owner_sells_from_his_own_till_opened_over_the_shell()
    {
        var business = TestBusiness.Register(server);
        Product(server, business, "Paracetamol 500", 12m);
        using var phone = OwnerAtTill(business);

        AddToCart(phone, "Paracetamol", "2");
        Pay(phone, "Наличные");

        phone.WaitForText("Мобильные продажи синхронизированы.");
        var sale = Assert.Single(Sales(server, business));
        // The owner's receipt is paid in full: 2 × 12 = 24 in cash.
        Assert.Equal((24m, 24m, "Cash"), (sale.Total, sale.Paid, sale.PaymentMethod));
    }

    [Fact]
    public void Owner_withdrawal_from_the_till_is_booked_as_an_expense()
    {
        var business = TestBusiness.Register(server);
        using var phone = OwnerAtTill(business);

        phone.Press("Изъятие владельца");
        // The withdrawal asks two prompts in order: first the amount, then the note.
        phone.Prompt("150");
        phone.Prompt("Инкассация");

        phone.WaitForText("Изъятие оформлено: 150 TJS.");
        lock (server.State)
        {
            // Booked in the store's finance entries as one expense whose category is the button's
            // own label.
            var entry = Assert.Single(server.State.Businesses[business.Id].Finance(business.StoreId).Entries.Values);
            Assert.Equal(("Expense", "Изъятие владельца", 150m, "Инкассация"), (entry.Kind, entry.Category, entry.Amount, entry.Note));
        }
    }

    [Fact]
    public void Line_of_an_old_receipt_returned_into_the_cart_is_paid_back_at_the_till()
    {
        var business = TestBusiness.Register(server);
        // A product id not in the catalogue: the receipt only needs the line to carry it.
        var paracetamol = Guid.NewGuid();
        // Two days back, which tells this receipt apart from the refund by CompletedAtUtc.
        var at = DateTimeOffset.UtcNow.AddDays(-2);
        server.PostSales(business, Receipt(business, at, [Sold(paracetamol, "Paracetamol 500", 3, 12m)]));
        // Reset, because the returned line is expected in the till's shared cart.
        PosPage.ResetSharedState();
        using var phone = server.OwnerPhoneOf(business);
        phone.ChooseTab("Продажи");
        phone.Loaded<SalesPage>();
        phone.TapRow("Чеки и возвраты");
        phone.WaitFor<ReceiptsPage>(page => Screen.Texts(page).Contains("Данные обновлены."));

        // The receipt row's title uses the local time in HH:mm dd.MM format.
        phone.TapRow($"Чек · {at.LocalDateTime:HH:mm dd.MM}");
        phone.Press("Вернуть");
        // The prompt starts at the sold quantity of 3, and 1 of them is returned.
        Assert.Equal("3", phone.Prompt("1").InitialValue);
        phone.WaitForText("Возврат добавлен в чек POS.");
        phone.Press("Закрыть");
        phone.WaitFor<ReceiptsPage>();

        // At the till the cart holds the returned line, which checks out as a refund.
        phone.OpenFromMore<PosPage>("Открыть POS");
        // One returned pack at 12 makes the cart -12.
        Assert.Equal("Итого: -12 TJS", CartTotal(phone));
        phone.Press("Оплата");
        phone.WaitForText("Мобильные продажи синхронизированы.");
        var refund = Sales(server, business).Single(s => s.CompletedAtUtc > at);
        Assert.Equal((-12m, "Refund"), (refund.Total, refund.PaymentMethod));
        // Both the quantity and the base quantity are 1, since one pack is one base unit.
        Assert.Equal((paracetamol, 1m, 1m, "Return"), (refund.Lines[0].ProductId, refund.Lines[0].Quantity, refund.Lines[0].QuantityBase, refund.Lines[0].Kind));
    }

    [Fact]
    public void More_tab_sync_sends_queued_sales_goods_receipts_and_scans()
    {
        var business = TestBusiness.Register(server);
        var paracetamol = Product(server, business, "Paracetamol 500", 12m);
        var supplierId = Guid.NewGuid();
        // The supplier is written straight into the catalogue, so the receipt's supplier has a
        // name on the server.
        lock (server.State)
            server.State.Businesses[business.Id].Mobile(business.StoreId).Suppliers[supplierId] = new MobileSupplier(supplierId, business.StoreId, "Pharmaimpex", null, null);
        using var desktop = DesktopTill.Start();
        using var phone = server.OwnerPhoneOf(business);
        // Paired with the desktop till earlier (DesktopLinkTests pair through the pages).
        Preferences.Default.Set("pcScannerHost", desktop.LoopbackHost);
        Preferences.Default.Set("pcScannerToken", desktop.Token);
        var queue = AppServices.Get<OfflineQueue>();
        // One item of each kind waits: a sale, a goods receipt and a scan.
        queue.EnqueueSale(new PendingMobileSale(Guid.NewGuid(), business.StoreId, DateTimeOffset.UtcNow,
            [new CartLine(paracetamol, "Paracetamol 500", "уп", 2, 12m, 2, "Sale")], 24m, null, 24m, "Cash", 0m));
        var receiptId = Guid.NewGuid();
        // 50 at a unit cost of 6 makes the receipt's 300 total checked below.
        queue.EnqueueReceipt(new PendingReceipt(Guid.NewGuid(), new GoodsReceiptRequest(business.StoreId, supplierId, "INV-7",
            DateOnly.FromDateTime(DateTime.Today), [new GoodsReceiptLine(paracetamol, "B-1", DateOnly.FromDateTime(DateTime.Today.AddYears(2)), 50, 6m, 12m)],
            CreatePayable: true, null, receiptId), DateTimeOffset.UtcNow));
        queue.QueueScan("5901234123457");

        phone.ChooseTab("Ещё");
        phone.WaitFor<MorePage>();
        phone.Press("Синхронизировать");

        // The test waits only for the scan queue to empty, then checks the other queues and the
        // server.
        phone.Wait(() => queue.PendingScans.Count == 0, "the queued scan to be sent");
        Assert.Contains("Приёмки отправлены: 1.", phone.Texts);
        Assert.Equal((0, 0), (queue.PendingSales.Count, queue.PendingReceipts.Count));
        Assert.Equal(24m, Assert.Single(Sales(server, business)).Total);
        lock (server.State)
        {
            var receipt = server.State.Businesses[business.Id].Mobile(business.StoreId).GoodsReceipts[receiptId];
            Assert.Equal(("Pharmaimpex", 300m, true), (receipt.SupplierName, receipt.Total, receipt.CreatePayable));
        }
        // The desktop received exactly the queued code.
        Assert.Equal(["5901234123457"], desktop.Scans);
    }
}
