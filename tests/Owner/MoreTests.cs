/*
 * Each test registers its own business on the shared server and seeds what it needs. Seeding goes
 * through the server's routes (a cashier's shift, posted receipts, admin plans and releases) or
 * straight into server.State under its lock. It then signs the owner in on a fresh phone and
 * drives a More page by its visible texts. Assertions compare what the page shows with figures
 * worked out from that seed. Some also read the server's stored state back to check what the page
 * sent. Releases are server-wide, so the one test that adds a release removes it again.
 */
using Ixroto.Application;
using Ixroto.Application.Sessions;
using Ixroto.Domain;
using Ixroto.Owner.Android;
using Ixroto.Owner.Android.Pages.More;
using Ixroto.Stubs.OwnerHost;
using Ixroto.Tests.CentralServer;
using Microsoft.Maui.Controls;
using static Ixroto.Tests.Owner.MoreNavigation;

namespace Ixroto.Tests.Owner;

/// <summary>
/// The More tab's staff, management and account jobs, each through the app's own pages against
/// what the stand-in server computes from the stored shifts, receipts and accounts.
/// </summary>
[Collection(OwnerAppCollection.Name)]
public sealed class MoreTests(CentralServerFixture server)
{
    /// <summary>
    /// Static, so every test in the class uses the same two product ids; each test seeds them into
    /// its own new business's store.
    /// </summary>
    private static readonly Guid Paracetamol = Guid.NewGuid(), Analgin = Guid.NewGuid();

    /// <summary>The cashier opens a shift at the till.</summary>
    private void OpenShift(TestBusiness business) => OwnerPhone.Await(async () =>
    {
        // The cashier logs in with the temporary password issued at registration, then opens a
        // session on a till; all of this runs through Await, off the phone's main thread.
        var till = server.NewClient();
        await till.LoginAsync(new LoginRequest(business.Registered.CashierUserName, business.Registered.CashierTemporaryPassword, business.StoreId, "till"), default);
        return await till.StartSessionAsync(new StartCashierSessionRequest(business.StoreId, Guid.NewGuid(), "till-1", "Till 1"), default);
    });

    [Fact]
    public void Staff_page_shows_the_open_shift_the_users_and_each_cashiers_receipts()
    {
        var business = TestBusiness.Register(server);
        OpenShift(business);
        // Both receipts are dated now, inside the 7-day period a newly started phone begins on.
        var now = DateTimeOffset.UtcNow;
        // Receipt totals: 2 × 10 = 20, and 1 × 5 − 1 discount = 4; so 24 over 2 receipts, an
        // average of 12.
        server.PostSales(business,
            Receipt(business, now, [Sold(Paracetamol, "Paracetamol 500", 2, 10m)]),
            Receipt(business, now, [Sold(Analgin, "Analgin", 1, 5m)], discount: 1m));

        using var phone = server.OwnerPhoneOf(business);
        var staff = phone.OpenFromMore<StaffPage>("Сотрудники");
        // Rows are read only once the page reports its load, or the cashier row may not be there
        // yet.
        phone.WaitForText("Данные обновлены.");
        // The row's texts are narrowed to these two, so the check also fixes their order: name
        // first, then the online mark from the open shift.
        Assert.Equal(["Cashier", "онлайн"], Screen.Texts(Screen.Find<ListRow>(staff, r => Screen.Texts(r).Contains("Cashier"))).Where(t => t is "Cashier" or "онлайн"));

        phone.Press("Аналитика");
        // Analytics loads after the press; the wait is on the receipt count appearing, not on the
        // press returning.
        phone.Wait(() => phone.Texts.Any(t => t.StartsWith("Чеки: 2", StringComparison.Ordinal)), "the cashier analytics");
        // The row is looked up again rather than reused, so the check reads the row the analytics
        // view shows now.
        var row = Screen.Find<ListRow>(staff, r => Screen.Texts(r).Contains("Cashier"));
        Assert.Contains($"Чеки: 2 · Средний: {Formats.MoneyText(12m)} · Время: 0:00", Screen.Texts(row));
        Assert.Contains(Formats.MoneyText(24m), Screen.Texts(row));

        phone.Press("Пользователи");
        phone.Wait(() => phone.Texts.Contains("Пользователи"), "the users");
        // Both accounts come from the registration: the cashier and the administrator it created.
        phone.WaitForText(business.Registered.CashierUserName + " · Кассир");
        Assert.Contains(business.Registered.AdminUserName + " · Администратор", phone.Texts);
    }

    [Fact]
    public void Owner_creates_an_administrator_resets_its_password_and_deactivates_it()
    {
        var business = TestBusiness.Register(server);
        using var phone = server.OwnerPhoneOf(business);
        phone.OpenFromMore<StaffPage>("Сотрудники");
        phone.Press("Пользователи");
        phone.Press("+ Добавить сотрудника");
        var editor = phone.WaitFor<UserEditorPage>();
        Screen.Entry(editor, "Логин").Text = "admin-2";
        Screen.Entry(editor, "Отображаемое имя").Text = "Второй администратор";
        Screen.Entry(editor, "Пароль").Text = "pass-22";
        Screen.Find<Picker>(editor).SelectedItem = "Администратор";
        // The new account has login admin-2 and password pass-22, as an administrator.
        phone.Press("Создать сотрудника");

        // Back on the list, which was loaded a moment ago, the owner pulls it to refresh.
        phone.WaitFor<StaffPage>();
        phone.PullToRefresh();
        phone.TapRow("Второй администратор");
        editor = phone.WaitFor<UserEditorPage>();
        // The account is looked up in server state by login and store, so role and password are
        // checked as the server stored them.
        var account = server.State.FindAccount("admin-2", business.StoreId)!;
        Assert.Equal((UserRole.Administrator, true), (account.Role, account.CheckPassword("pass-22")));

        phone.Press("Сбросить пароль");
        // Resetting asks for confirmation; accepting it is what sends the reset.
        phone.Alert(accept: true);
        phone.WaitForText("Пароль сброшен.");
        var texts = phone.Texts;
        // The temporary password is the text shown right after the one-time warning line.
        var temporary = texts[texts.IndexOf("Сохраните пароль СЕЙЧАС — он показывается только один раз.") + 1];
        Assert.True(account.CheckPassword(temporary));

        // Turning the active switch off and saving is how the account is deactivated.
        Screen.Find<Switch>(editor).IsToggled = false;
        phone.Press("Сохранить");
        phone.WaitForText("Сохранено.");
        Assert.False(account.IsActive);
    }

    [Fact]
    public void Special_operations_list_the_returns_and_discounts_of_the_period()
    {
        var business = TestBusiness.Register(server);
        OpenShift(business);
        // Ten minutes back keeps both receipts in the period while letting the return fall a
        // minute after the sale.
        var at = DateTimeOffset.UtcNow.AddMinutes(-10);
        server.PostSales(business,
            Receipt(business, at, [Sold(Paracetamol, "Paracetamol 500", 3, 10m)], discount: 2m),
            Receipt(business, at.AddMinutes(1), [Sold(Paracetamol, "Paracetamol 500", 1, 10m, returned: true)]));

        using var phone = server.OwnerPhoneOf(business);
        phone.OpenFromMore<StaffPage>("Сотрудники");
        phone.Press("Аналитика");
        phone.TapRow("Спецоперации");
        phone.WaitFor<SpecialOpsPage>(page => Screen.Texts(page).Contains("Данные обновлены."));

        // Times are compared after ToLocalTime, since the rows show them in the phone's local zone
        // as dd.MM HH:mm.
        Assert.Equal(["Возврат · Paracetamol 500", $"Cashier · {at.AddMinutes(1).ToLocalTime():dd.MM HH:mm}", Formats.MoneyText(10m), "возврат"],
            Screen.Texts(Screen.Find<ListRow>(phone.Page, r => Screen.Texts(r).Contains("возврат"))));
        Assert.Equal(["Скидка · Paracetamol 500", $"Cashier · {at.ToLocalTime():dd.MM HH:mm}", Formats.MoneyText(2m), "скидка"],
            Screen.Texts(Screen.Find<ListRow>(phone.Page, r => Screen.Texts(r).Contains("скидка"))));
    }

    [Fact]
    public void Manage_page_refreshes_the_pos_catalogue_from_the_server()
    {
        var business = TestBusiness.Register(server);
        using var phone = server.OwnerPhoneOf(business);
        // The product is written straight into the store's mobile state under the same lock the
        // other tests take before touching server.State.
        lock (server.State)
        {
            server.State.Businesses[business.Id].Mobile(business.StoreId).Products[Paracetamol] = Product(business, Paracetamol, "Paracetamol 500", 10m);
        }

        phone.OpenFromMore<ManagePage>("Управление");
        phone.Press("Обновить товары для POS");
        phone.WaitForText("Справочник обновлен: товаров 1.");
        // Beyond the message, the phone's own snapshot store must now hold exactly the seeded
        // product.
        Assert.Equal(["Paracetamol 500"], AppServices.Get<SnapshotStore>().Products.Select(p => p.NameRu));
    }

    [Fact]
    public void Advisor_summarises_orders_and_advice_computed_from_the_stores_sales_and_creates_a_draft_order()
    {
        var business = TestBusiness.Register(server);
        var supplier = Guid.NewGuid();
        var today = DateTimeOffset.UtcNow;
        lock (server.State)
        {
            var mobile = server.State.Businesses[business.Id].Mobile(business.StoreId);
            mobile.Products[Paracetamol] = Product(business, Paracetamol, "Paracetamol 500", 10m);
            mobile.Products[Analgin] = Product(business, Analgin, "Analgin", 5m);
            mobile.Suppliers[supplier] = new(supplier, business.StoreId, "Фарм-Опт", null, null);
            var offer = Guid.NewGuid();
            // The supplier's offer for Paracetamol is 6 TJS, the unit price the draft order is
            // expected to carry.
            mobile.SupplierItems[offer] = new(offer, business.StoreId, supplier, Paracetamol, "Paracetamol 500", new(6m, "TJS"), true);
            foreach (var (product, quantity, received) in new[] { (Paracetamol, 24m, 20), (Analgin, 50m, 90) })
            {
                var lot = Guid.NewGuid();
                // Each lot expires a year ahead, and its receipt date is set this many days back,
                // 20 for Paracetamol and 90 for Analgin.
                mobile.Lots[lot] = new(lot, business.StoreId, product, "L-" + quantity, DateOnly.FromDateTime(today.UtcDateTime.AddYears(1)), quantity,
                    new(product == Paracetamol ? 5m : 3m, "TJS"), today.AddDays(-received));
            }
        }

        // Two packs of Paracetamol a day over the last ten days (taken from its lot, which keeps 4);
        // Analgin has not sold for 90 days.
        server.PostSales(business, [.. Enumerable.Range(1, 10).Select(day => Receipt(business, today.AddDays(-day), [Sold(Paracetamol, "Paracetamol 500", 2, 10m)]))]);

        using var phone = server.OwnerPhoneOf(business);
        var advisor = phone.OpenFromMore<AdvisorPage>("Рекомендации");
        phone.WaitForText("Данные обновлены.");
        // 20 sold in 11 days cover 14 days with 25.5; 4 in stock, so 22 at the supplier's 6 TJS.
        Assert.Equal(("1", Formats.MoneyText(132m)), (Screen.Tiles(advisor)["Позиций к заказу"], Screen.Tiles(advisor)["Сумма заказа"]));
        Assert.Contains("Заказать у «Фарм-Опт»: 1 поз.", phone.Texts);
        // Analgin is the one dead-stock item: 50 packs unsold since its lot came in 90 days ago.
        Assert.Contains("Неликвид: 1 поз.", phone.Texts);

        phone.Press("Советы");
        // 50 Analgin packs at a lot cost of 3 TJS give the 150 TJS of stock without sales.
        phone.Wait(() => phone.Texts.Any(t => t.StartsWith("Без продаж за 30 дн. лежит товара на 150 TJS.", StringComparison.Ordinal)), "the advice");

        phone.Press("Заказ");
        phone.WaitForText("Фарм-Опт");
        // 4 in stock at 20 / 11 ≈ 1.82 sold a day lasts 2.2 days; the order is the 22 packs.
        Assert.Contains("хватит на 2.2 дн · заказать 22 уп. (22)", phone.Texts);
        phone.Press("Создать заказ");
        var created = phone.Alert();
        Assert.Equal("Заказ создан", created.Title);
        // The order must be the only advisor order of this store, holding one line for
        // Paracetamol.
        var order = Assert.Single(server.State.Businesses[business.Id].Mobile(business.StoreId).AdvisorOrders.Values);
        Assert.Equal((supplier, Paracetamol, 22m, 6m), (order.SupplierId, order.Lines.Single().ProductId, order.Lines.Single().QuantityBase, order.Lines.Single().UnitPrice));
    }

    [Fact]
    public void Tariff_page_lists_the_plans_shows_the_unpaid_status_and_sends_a_manual_payment_request()
    {
        var business = TestBusiness.Register(server);
        // The plan is created through the admin API at 180, so the page has a plan to list whose
        // name the test knows.
        var plan = OwnerPhone.Await(() => new Admin.AdminApi(server).CreatePlanAsync(180m));

        using var phone = server.OwnerPhoneOf(business);
        phone.OpenFromMore<TariffPage>("Тариф и оплата");
        phone.WaitForText("Подписка неактивна");
        Assert.Contains("The licence is refused: this business has no paid subscription, and the stand-in server issues no licence.", phone.Texts);

        phone.TapRow(plan.Name);
        // The first prompt asks for the payer's name, prefilled with the owner's name given at
        // registration.
        var payer = phone.Dialog<Microsoft.Maui.Controls.Internals.PromptArguments>();
        Assert.Equal(("Имя плательщика", "Owner"), (payer.Title, payer.InitialValue));
        payer.SetResult("Owner Payer");
        // The next two prompts take the payer's phone and the transfer note.
        phone.Prompt("+992 900 11 22 33");
        phone.Prompt("перевод 42");
        Assert.Equal("Заявка отправлена", phone.Alert().Title);

        // Manual payments are shared by all businesses on the server, so only this business's
        // request is picked.
        var request = Assert.Single(server.State.ManualPayments.Values, p => p.BusinessId == business.Id);
        Assert.Equal((plan.Id, "Owner Payer", "+992 900 11 22 33", "перевод 42", Ixroto.Domain.Billing.ManualPaymentRequestStatus.Pending),
            (request.PlanId, request.PayerName, request.PayerPhone, request.ReferenceNote, request.Status));
        phone.WaitForText("Последняя заявка");
        Assert.Contains("Ожидает подтверждения", phone.Texts);
    }

    [Fact]
    public void Settings_check_finds_the_android_release_downloads_and_verifies_it_and_hands_it_to_the_installer()
    {
        var business = TestBusiness.Register(server);
        // A Guid in the content gives each run its own bytes and its own SHA-256.
        var package = System.Text.Encoding.UTF8.GetBytes("IXROTO owner app package " + Guid.NewGuid());
        using var downloads = new Devices.LoopbackFiles(package, "application/vnd.android.package-archive");
        using var phone = server.OwnerPhoneOf(business);
        phone.OpenFromMore<SettingsPage>("Настройки");
        // The page first reports the latest version, so the release posted next is the only thing
        // its later check can find.
        phone.WaitForText("У вас последняя версия");

        // The release names the loopback download and the hex SHA-256 of the bytes it serves,
        // which the app checks after downloading.
        var release = OwnerPhone.Await(() => new Admin.AdminApi(server).PostAsync<Ixroto.Application.Billing.UpsertReleaseRequest, Ixroto.Application.Billing.AppReleaseDto>(
            "/api/admin/releases", new("99.1.0", "android", $"http://{downloads.Host}/ixroto-owner.apk",
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(package)), "Новый чат", false)));
        try
        {
            phone.Press("Проверить обновления");
            phone.WaitForText("Скачано 99.1.0");
            phone.Press("Установить");
            phone.Wait(() => EssentialsStandIns.LastOpenedFile is not null, "the installer");
            Assert.Equal("application/vnd.android.package-archive", EssentialsStandIns.LastOpenedFile!.Value.ContentType);
            // The file handed to the installer must have exactly the bytes served, not just the
            // right content type.
            Assert.Equal(package, File.ReadAllBytes(EssentialsStandIns.LastOpenedFile!.Value.Path));
        }
        finally
        {
            // Releases are shared by every business of the server: later phones start without it.
            lock (server.State) server.State.Releases.RemoveAll(r => r.Id == release.Id);
        }
    }

    /// <summary>
    /// The short code is the name's first four characters, so a name shorter than four throws.
    /// </summary>
    private static Stubs.CentralServer.MobileProduct Product(TestBusiness business, Guid id, string name, decimal price) =>
        new(id, business.StoreId, name[..4], name, null, 0, new(price, "TJS"), false, null, null, 0, 0, []);
}
