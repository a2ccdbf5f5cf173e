/*
 * Drives the owner phone app's stock pages end to end against a test server. Each test registers a
 * fresh business, seeds its catalogue and stock through StoreData's HTTP calls, opens a page with
 * the InventoryScreens helpers, and works its controls and dialogs. It then checks both the screen
 * texts and the server's data. A StoreData instance signs in once and reuses that bearer token for
 * every post and snapshot read, while Stored reads the server's own state for records no route
 * returns. Photos builds the JPEGs the camera hands over and measures what comes back, and Files
 * writes the CSV that the import page picks.
 */
using System.Collections;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using Ixroto.Owner.Android;
using Ixroto.Owner.Android.Pages.Inventory;
using MobileStore = Ixroto.Stubs.CentralServer.MobileStore;
using Ixroto.Stubs.OwnerHost;
using Ixroto.Tests.CentralServer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using SkiaSharp;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;

namespace Ixroto.Tests.Owner;

/// <summary>
/// The Склад tab's stock jobs on the owner's phone: the overview, the stock list and its moves,
/// opening stock with its item editor, scanner and photo editor, goods receipts, file imports,
/// corrections and the movement journal, each through the app's own pages against the stand-in.
/// </summary>
[Collection(OwnerAppCollection.Name)]
public sealed class InventoryTests(CentralServerFixture server)
{
    /// <summary>
    /// Read once, when the class is first used, so every test in a run uses the same date both to
    /// seed expiry dates and to build the dd.MM.yyyy texts it expects.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    [Fact]
    public void Inventory_overview_shows_out_of_stock_low_expiring_and_expired_products()
    {
        var business = TestBusiness.Register(server);
        var store = StoreData.Of(server, business);
        // Бинт gets a product but no lot, so it counts as out of stock. Йод gets 3 in stock and,
        // below, a threshold that makes it low. Зелёнка expires in 10 days and Вата expired 3 days
        // ago.
        store.Product("Бинт", 4m);
        var iodine = store.Stock("Йод", 6m, 3, Today.AddYears(1));
        store.Stock("Зелёнка", 5m, 2, Today.AddDays(10));
        store.Stock("Вата", 3m, 1, Today.AddDays(-3));
        // The threshold is stored before the phone opens, so the overview already reflects it when
        // it first loads.
        OwnerPhone.Await(() => business.Owner.UpsertThresholdAsync(new Ixroto.Application.Erp.UpsertStockThresholdRequest(business.StoreId, iodine, 5, 10, true), default));

        using var phone = server.OwnerPhoneOf(business);
        phone.ChooseTab("Склад");
        var texts = Screen.Texts(phone.Loaded<InventoryPage>());
        var storeName = phone.Session.StoreName;
        // After takes the heading and the three texts that follow it: the product name, then the
        // store name or the expiry date, then the count or a status.
        Assert.Equal(["Нет в наличии", "Бинт", storeName, "Нет"], texts.After("Нет в наличии", 4));
        Assert.Equal(["Низкий остаток", "Йод", storeName, "3"], texts.After("Низкий остаток", 4));
        Assert.Equal(["Срок скоро истекает", "Зелёнка", $"{Today.AddDays(10):dd.MM.yyyy}", "10 дн."], texts.After("Срок скоро истекает", 4));
        Assert.Equal(["Просрочено", "Вата", $"{Today.AddDays(-3):dd.MM.yyyy}", "Просрочено"], texts.After("Просрочено", 4));
    }

    [Fact]
    public void Stock_list_moves_part_of_a_product_from_the_warehouse_to_the_sales_floor()
    {
        var business = TestBusiness.Register(server);
        var store = StoreData.Of(server, business);
        // Stock puts its single lot of 10 in the warehouse by default, so the action sheet offers
        // only the move to the sales floor, labelled with the warehouse count.
        var ointment = store.Stock("Мазь", 12m, 10, Today.AddYears(1));

        using var phone = server.OwnerPhoneOf(business);
        var page = phone.OpenFromInventory<StockPage>("Остатки");
        phone.Select<StockPage.StockRow>(page, row => row.Name == "Мазь");
        var sheet = phone.Dialog<ActionSheetArguments>();
        Assert.Equal(["На витрину (склад 10)"], sheet.Buttons);
        sheet.SetResult("На витрину (склад 10)");
        var prompt = phone.Dialog<PromptArguments>();
        // The prompt suggests the whole warehouse count of 10, and the test enters 4.
        Assert.Equal("10", prompt.InitialValue);
        prompt.SetResult("4");
        Assert.Equal("«Мазь»: 4 на витрину.", phone.Alert().Message);

        var move = Assert.Single(store.Snapshot().StockTransfers);
        Assert.Equal((ointment, Ixroto.Domain.Network.StockLocation.Warehouse, Ixroto.Domain.Network.StockLocation.SalesFloor, 4m),
            (move.ProductId, move.FromLocation, move.ToLocation, move.QuantityBase));
        // Once the move is done, the row's split reads 4 on the floor and 10 − 4 = 6 in the
        // warehouse. Wait polls because the list only refreshes after the alert.
        phone.Wait(() => phone.Rows<StockPage.StockRow>(page).Single().Subtitle == "Партий: 1 · Витрина 4 / Склад 6", "the new split");
    }

    [Fact]
    public void Stock_list_tells_that_a_product_below_zero_has_nothing_to_move()
    {
        var business = TestBusiness.Register(server);
        var store = StoreData.Of(server, business);
        var ointment = store.Product("Мазь", 12m);
        var lot = Guid.NewGuid();
        // The lot is written straight into the server's state with a quantity of −2, so the
        // product's total stock is negative.
        store.Stored(m => m.Lots[lot] = new Ixroto.Stubs.CentralServer.MobileLot(lot, business.StoreId, ointment, "M-1", Today.AddYears(1), -2,
            new Ixroto.Stubs.CentralServer.MobileMoney(6m, "TJS"), DateTimeOffset.UtcNow));

        using var phone = server.OwnerPhoneOf(business);
        var page = phone.OpenFromInventory<StockPage>("Остатки");
        // Matching on Stock == -2 means the row is only tapped once the list shows the negative
        // total.
        phone.Select<StockPage.StockRow>(page, row => row.Name == "Мазь" && row.Stock == -2);
        Assert.Equal("Нет остатка для перемещения. Внесите остатки или примите товар.", phone.Alert().Message);
    }

    [Fact]
    public void Opening_stock_saves_a_product_with_its_units_expiry_lot_photo_and_shelf()
    {
        var business = TestBusiness.Register(server);
        using var phone = server.OwnerPhoneOf(business);
        phone.OpenFromInventory<StockIntakePage>("Внести остатки");
        phone.Press("＋ Добавить товар");
        var editor = phone.WaitFor<StockItemEditorPage>();
        Screen.Entry(editor, "Название товара").Text = "Сироп от кашля";
        Screen.Entry(editor, "Базовая единица").Text = "Флакон";
        Screen.Entry(editor, "Количество").Text = "12";
        // The picker holds a DateTime. The lot is expected to be saved as the DateOnly 2027-03-31
        // and shown as 31.03.2027.
        Screen.Find<DatePicker>(editor).Date = new DateTime(2027, 3, 31);
        Screen.Entry(editor, "Цена продажи").Text = "25";
        Screen.Entry(editor, "Закупочная цена").Text = "18";
        Screen.Entry(editor, "Партия").Text = "S-7";
        phone.Press("+ Единица (напр. Упаковка)");
        // The extra unit is a box of 10 base units sold at 240. It is checked below as factor 10
        // and price 240.
        var unit = InventoryScreens.NewUnitRow(editor);
        (unit[0].Text, unit[1].Text, unit[2].Text) = ("Коробка", "10", "240");
        // The camera is loaded with a 640×480 shot before the photo box is tapped, because the tap
        // takes the photo straight away.
        PhoneMedia.Camera.Shoot(Photos.Jpeg(640, 480, SKColors.OrangeRed));
        phone.TakePhoto(editor);
        phone.WaitFor<PhotoEditorPage>();
        phone.Press("Готово");
        // The first Готово closes the photo editor and returns to the item editor. The second one,
        // below, closes the item editor.
        phone.Wait(() => phone.Page == editor && phone.Texts.Contains("Фото добавлено."), "the photo in the item editor");
        phone.Press("Готово");

        var intake = phone.WaitFor<StockIntakePage>();
        // The intake row sums up the item: the quantity and base unit, the sale price, the
        // purchase price and the expiry date.
        Assert.Contains("12 Флакон · 25 TJS · закуп 18 · до 31.03.2027", phone.Texts);
        phone.Press("Сохранить остатки (1)");
        Assert.Equal("Остатки внесены: строк 1, новых товаров 1.", phone.Alert().Message);
        phone.Wait(() => phone.Page != intake, "the intake page to close");

        var snapshot = StoreData.Of(server, business).Snapshot();
        var product = Assert.Single(snapshot.Products);
        Assert.Equal(("Сироп от кашля", 25m), (product.NameRu, product.BasePrice.Amount));
        // The base unit comes first, with factor 1 and the product's own price of 25.
        Assert.Equal([("Флакон", 1m, 25m, true), ("Коробка", 10m, 240m, true)],
            product.Units.Select(u => (u.DisplayNameRu, u.FactorToBase, u.Price.Amount, u.IsSellable)));
        var lot = Assert.Single(snapshot.Lots);
        Assert.Equal(("S-7", new DateOnly(2027, 3, 31), 12m, 18m), (lot.BatchNumber, lot.ExpirationDate, lot.QuantityBase, lot.UnitCost.Amount));
        // Saving the opening stock records one stock transfer covering the full 12.
        Assert.Equal(12m, Assert.Single(snapshot.StockTransfers).QuantityBase);
        Assert.True(product.HasServerImage);
        // The photo is fetched back through the app's own service and must keep its 640×480 size.
        var photo = OwnerPhone.Await(() => AppServices.Get<StockIntakeService>().GetImageAsync(product.ImagePath!));
        Assert.Equal((640, 480), Photos.Size(photo!));
    }

    [Fact]
    public void Stock_item_editor_fills_barcode_expiry_and_batch_from_a_GS1_DataMatrix_scan()
    {
        var business = TestBusiness.Register(server);
        using var phone = server.OwnerPhoneOf(business);
        phone.OpenFromInventory<StockIntakePage>("Внести остатки");
        phone.Press("＋ Добавить товар");
        var editor = phone.WaitFor<StockItemEditorPage>();
        phone.Press(Glyphs.Scan);
        // A GS1 element string: the ]d2 symbology prefix, then AI 01 with a 14-digit GTIN, AI 17
        // with the expiry as YYMMDD, AI 10 with the batch ended by the group separator, and AI 21
        // with a serial. The test expects the GTIN without its leading zero, 270630 read as 30
        // June 2027, and LOT42 as the batch.
        phone.Scan("]d2" + "0104006381333931" + "17270630" + "10LOT42" + "\u001d" + "21SN0001", BarcodeFormat.DataMatrix);

        phone.Wait(() => phone.Page == editor && phone.Texts.Contains("Данные из кода подставлены — проверьте и дополните."), "the scanned fields");
        Assert.Equal("4006381333931", Screen.Entry(editor, "Штрихкод").Text);
        Assert.Equal("LOT42", Screen.Entry(editor, "Партия").Text);
        Assert.Equal(new DateTime(2027, 6, 30), Screen.Find<DatePicker>(editor).Date);
    }

    [Fact]
    public void Photo_editor_without_the_background_model_offers_no_background_removal_and_keeps_the_photo()
    {
        var business = TestBusiness.Register(server);
        using var phone = server.OwnerPhoneOf(business);
        // The test needs the device to have no background model, so the app's registered enhancer
        // is the no-op one.
        Assert.False(OnDeviceImageEnhancer.ModelPresent);
        Assert.IsType<NoopImageEnhancer>(AppServices.Get<IProductImageEnhancer>());
        phone.OpenFromInventory<StockIntakePage>("Внести остатки");
        phone.Press("＋ Добавить товар");
        var editor = phone.WaitFor<StockItemEditorPage>();
        PhoneMedia.Camera.Shoot(Photos.Jpeg(400, 300, SKColors.SteelBlue));
        phone.TakePhoto(editor);

        var photoEditor = phone.WaitFor<PhotoEditorPage>();
        Assert.Contains("Движок: —", phone.Texts);
        // Without the model, the erase-background button stays hidden rather than disabled.
        Assert.False(Screen.IsShown(Screen.Button(photoEditor, "✦ Стереть фон")));
        Assert.Contains("Улучшение выровняет цвет и контраст. (Удаление фона недоступно на этом устройстве.)", phone.Texts);
        phone.Press("Авто-улучшение");
        // The no-op enhancer cannot auto-enhance, so the editor shows this message and keeps the
        // original photo.
        phone.WaitForText("Не удалось улучшить фото.");
        phone.Press("Готово");
        phone.Wait(() => phone.Page == editor && phone.Texts.Contains("Фото добавлено."), "the photo back in the item editor");
        Assert.True(Screen.IsShown(Screen.Find<Image>(editor)));
    }

    [Fact]
    public void On_device_enhancer_reports_the_missing_model_and_auto_enhances_the_pixels()
    {
        // The phone is started only so that the app's services are up. The enhancer itself is
        // built directly.
        using var phone = OwnerPhone.Start(server);
        var enhancer = new OnDeviceImageEnhancer();
        // A grey ramp shot under warm light: red high, blue low, no black or white.
        var photo = Photos.WarmRamp(200, 100);

        // With no model present, background removal gives null rather than an image.
        Assert.Null(OwnerPhone.Await(() => enhancer.RemoveBackgroundAsync(photo, default)));
        var enhanced = OwnerPhone.Await(() => enhancer.AutoEnhanceAsync(photo, default));

        var (red, green, blue) = Photos.Means(enhanced!);
        Assert.Equal((200, 100), Photos.Size(enhanced!));
        var (redBefore, _, blueBefore) = Photos.Means(photo);
        // For a 200-wide ramp, the red mean is about 144 and the blue mean about 96 before
        // enhancing, a gap above 40. After enhancing they must lie within 10 of each other.
        Assert.True(redBefore - blueBefore > 40 && Math.Abs(red - blue) < 10, $"The colour cast stays: R {red:0}, B {blue:0}.");
        // Before enhancing, the ramp's luma runs from about 41 to 207, a spread of about 166,
        // which is under 180. The stretched levels must span more than 235.
        Assert.True(Photos.Spread(photo) < 180 && Photos.Spread(enhanced!) > 235, $"The levels were not stretched: {Photos.Spread(enhanced!)}.");
    }

    [Fact]
    public void Goods_receipt_made_offline_waits_in_the_queue_and_is_booked_when_the_phone_is_back_online()
    {
        var business = TestBusiness.Register(server);
        var store = StoreData.Of(server, business);
        var supplier = store.Supplier("Фармснаб");
        // The price of 5 is what the sale-price prompt suggests later on.
        var aspirin = store.Product("Аспирин", 5m);

        using var phone = server.OwnerPhoneOf(business);
        var page = phone.OpenFromInventory<GoodsReceiptPage>("Приёмка товара");
        phone.Press("Выбрать поставщика");
        phone.Dialog<ActionSheetArguments>().SetResult("Фармснаб");
        phone.Press("+ Добавить строку");
        phone.WaitFor<ProductPickerPage>();
        phone.TapRow("Аспирин");
        // The prompts are answered in order: batch, expiry, quantity, then purchase price. The sum
        // is 20 × 3 = 60 TJS.
        phone.Prompt("A-1");
        phone.Prompt("2027-03-31");
        phone.Prompt("20");
        phone.Prompt("3");
        // The sale-price prompt is matched by its title. It suggests the product's current price
        // of 5, and the 6 entered becomes the new base price.
        var sale = phone.Dialog<PromptArguments>(p => p.Title == "Цена продажи");
        Assert.Equal("5", sale.InitialValue);
        sale.SetResult("6");
        phone.Wait(() => phone.Page == page && phone.Texts.Contains("Сумма закупки: 60 TJS"), "the receipt line");

        // While offline, the receipt goes into the queue and the server gets no lot.
        EssentialsStandIns.SetOnline(false);
        phone.Press("Провести приёмку");
        Assert.Equal("Приёмка сохранена в очереди — отправится при появлении сети.", phone.Alert().Message);
        var queue = AppServices.Get<OfflineQueue>();
        Assert.Single(queue.PendingReceipts);
        Assert.Empty(store.Snapshot().Lots);

        EssentialsStandIns.SetOnline(true);
        // After coming back online, the test polls until the queue has sent the receipt and
        // emptied.
        phone.Wait(() => queue.PendingReceipts.Count == 0, "the queue to send the receipt");
        var snapshot = store.Snapshot();
        var lot = Assert.Single(snapshot.Lots);
        Assert.Equal((aspirin, "A-1", new DateOnly(2027, 3, 31), 20m, 3m), (lot.ProductId, lot.BatchNumber, lot.ExpirationDate, lot.QuantityBase, lot.UnitCost.Amount));
        Assert.Equal(6m, snapshot.Products.Single().BasePrice.Amount);
        var receipt = Assert.Single(store.Stored(m => m.GoodsReceipts.Values.ToList()));
        // The stored receipt carries the supplier, the total of 60 and a flag to create a payable.
        Assert.Equal((supplier, 60m, true), (receipt.SupplierId, receipt.Total, receipt.CreatePayable));
    }

    [Fact]
    public void Stock_file_import_is_read_by_the_server_and_applies_the_ready_rows()
    {
        var business = TestBusiness.Register(server);
        // There are three data rows under the header. "2,50" uses a decimal comma. Но-шпа has no
        // barcode but still imports. Корвалол has "много" as its quantity and no supplier, so it
        // is the row that gets skipped.
        var file = Files.Csv("остатки.csv",
            "Наименование;Штрихкод;Количество;Цена закупки;Цена продажи;Срок годности;Поставщик",
            "Цитрамон;4600000000017;10;2,50;4,00;31.12.2027;Фарм Импорт",
            "Но-шпа;;5;20;30;30.06.2027;Фарм Импорт",
            "Корвалол;;много;1;2;31.12.2027;");

        using var phone = server.OwnerPhoneOf(business);
        phone.OpenFromInventory<ImportPage>("Импорт из Excel");
        PhoneMedia.Files.Choose(file);
        phone.Press("Выбрать файл");
        // The server reports the parse: 3 rows read, 2 of them ready to import.
        phone.WaitForText("Файл разобран: строк 3, готово к импорту 2.");
        Assert.Equal(["Строк: 3", "Готово: 2", "Пропущено: 1"], phone.Texts.After("Строк: 3", 3));
        phone.Press("Импортировать (2)");
        Assert.Equal("Импорт выполнен: новых товаров 2, обновлено 0, партий 2, цен поставщиков 2.", phone.Alert().Message);

        var snapshot = StoreData.Of(server, business).Snapshot();
        Assert.Equal(["Но-шпа", "Цитрамон"], snapshot.Products.Select(p => p.NameRu));
        Assert.Equal([("Но-шпа", 5m, new DateOnly(2027, 6, 30)), ("Цитрамон", 10m, new DateOnly(2027, 12, 31))],
            snapshot.Lots.Select(l => (snapshot.Products.Single(p => p.Id == l.ProductId).NameRu, l.QuantityBase, l.ExpirationDate)).OrderBy(x => x.Item1));
        // Both imported rows name the same supplier, so only one supplier is created.
        Assert.Equal("Фарм Импорт", Assert.Single(snapshot.Suppliers).Name);
        // One supplier price is kept per imported row: "2,50" becomes 2.5, and 20 stays 20.
        Assert.Equal([2.5m, 20m], snapshot.SupplierItems.OrderBy(i => i.PurchasePrice.Amount).Select(i => i.PurchasePrice.Amount));
    }

    [Fact]
    public void Stock_correction_sets_the_counted_quantity_of_a_lot_with_its_reason()
    {
        var business = TestBusiness.Register(server);
        var store = StoreData.Of(server, business);
        store.Stock("Валидол", 2m, 10, Today.AddYears(1), batch: "K-1");

        using var phone = server.OwnerPhoneOf(business);
        var page = phone.OpenFromInventory<CorrectionPage>("Коррекция остатков");
        // Typing part of the name filters the list before the product row is tapped.
        Screen.Entry(page, "Поиск").Text = "Валид";
        phone.TapRow("Валидол");
        phone.TapRow("Партия K-1");
        var counted = phone.Dialog<PromptArguments>();
        // The count prompt suggests the lot's current 10, and the test enters 7.
        Assert.Equal("10", counted.InitialValue);
        counted.SetResult("7");
        // The reason is picked from the sheet and the note is typed into the next prompt. The
        // movement stores them as "reason: note".
        phone.Dialog<ActionSheetArguments>().SetResult("Порча");
        phone.Prompt("упаковка вскрыта");

        phone.WaitForText("Партия K-1: было 10, стало 7.");
        Assert.Equal(7m, Assert.Single(store.Snapshot().Lots).QuantityBase);
        var movement = store.Stored(m => m.Movements.Single(x => x.Reason == "Correction"));
        // The correction is recorded as the change in count, 7 − 10 = −3.
        Assert.Equal((-3m, "Порча: упаковка вскрыта"), (movement.QuantityBase, movement.Note));
    }

    [Fact]
    public void Posted_sale_takes_its_quantity_from_the_earliest_expiring_lots()
    {
        var business = TestBusiness.Register(server);
        var store = StoreData.Of(server, business);
        // This lot holds 10 and expires in a year. The lot added next holds 2 and expires in a
        // month.
        var syrup = store.Stock("Сироп", 9m, 10, Today.AddYears(1));
        var sooner = Guid.NewGuid();
        store.Stored(m => m.Lots[sooner] = new Ixroto.Stubs.CentralServer.MobileLot(sooner, business.StoreId, syrup, "B-0", Today.AddMonths(1), 2,
            new Ixroto.Stubs.CentralServer.MobileMoney(4m, "TJS"), DateTimeOffset.UtcNow));
        // The sale of 3 should take 2 from the lot that expires sooner, then 1 from the later lot,
        // leaving 0 and 10 − 1 = 9.
        server.PostSales(business, MoreNavigation.Receipt(business, DateTimeOffset.UtcNow, [MoreNavigation.Sold(syrup, "Сироп", 3, 9m)]));

        // Ordering by expiry puts the sooner lot first in the expected list.
        Assert.Equal([0m, 9m], store.Snapshot().Lots.Where(l => l.ProductId == syrup).OrderBy(l => l.ExpirationDate).Select(l => l.QuantityBase));
    }

    [Fact]
    public void Movement_journal_lists_the_months_intake_correction_and_sales()
    {
        var business = TestBusiness.Register(server);
        var store = StoreData.Of(server, business);
        // The journal should show an intake of +10, then a correction of −1, then a sale of −2.
        var drops = store.Stock("Капли", 8m, 10, Today.AddYears(1));
        store.Correct(drops, -1, "Пересчёт");
        server.PostSales(business, MoreNavigation.Receipt(business, DateTimeOffset.UtcNow, [MoreNavigation.Sold(drops, "Капли", 2, 8m)]));

        using var phone = server.OwnerPhoneOf(business);
        phone.OpenFromInventory<MovementsPage>("Журнал движений");
        // The page shows this message once the journal has loaded.
        phone.Wait(() => phone.Texts.Contains("Данные обновлены."), "the journal");
        var texts = phone.Texts;
        // Around returns the row title and the text two places after it, which skips the subtitle.
        Assert.Equal(["Продажа · Капли", "-2"], texts.Around("Продажа · Капли"));
        Assert.Equal(["Коррекция · Капли", "-1"], texts.Around("Коррекция · Капли"));
        Assert.Equal(["Приёмка · Капли", "+10"], texts.Around("Приёмка · Капли"));
    }
}

/// <summary>
/// A store's catalogue and stock set up through the phone app's own routes, as the owner's other
/// phone would enter them: the owner signs in with the mobile sign-in and posts the app's requests.
/// Reads come back through the POS snapshot the phone loads, or from the server's state for what
/// no route hands back.
/// </summary>
public sealed class StoreData
{
    /// <summary>
    /// The constructor is private, so every instance comes from Of and holds an already signed-in
    /// client.
    /// </summary>
    private readonly CentralServerFixture server;
    private readonly HttpClient http;

    private StoreData(CentralServerFixture server, TestBusiness business, HttpClient http, Guid storeId)
    {
        this.server = server;
        Business = business;
        this.http = http;
        StoreId = storeId;
    }

    public TestBusiness Business { get; }

    private Guid StoreId { get; }

    /// <summary>The business's store, or another of its stores when <paramref name="storeId"/> is given.</summary>
    public static StoreData Of(CentralServerFixture server, TestBusiness business, Guid? storeId = null) => OwnerPhone.Await(async () =>
    {
        // Each call to Of signs in again, and the client keeps that token for all of its later
        // requests.
        var http = new HttpClient { BaseAddress = server.BaseAddress };
        // The sign-in always uses the business's main store. The storeId argument only changes
        // which store the later requests target.
        using var login = await http.PostAsJsonAsync(AuthFlow.LoginPath, new MobileLoginRequest(business.OwnerEmail, business.OwnerPassword,
            business.StoreId, "tests", "tests", "owner"), ApiClient.JsonOptions);
        // EnsureSuccessStatusCode throws if the sign-in fails, so a bad login stops the test here.
        var token = (await login.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<MobileLoginResponse>(ApiClient.JsonOptions))!.AccessToken;
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return new StoreData(server, business, http, storeId ?? business.StoreId);
    });

    /// <summary>A product sold by the piece.</summary>
    public Guid Product(string name, decimal price, string? barcode = null) =>
        Post<ProductUpsertResult>("/api/mobile/products/upsert", new ProductUpsertRequest(StoreId, null, name, barcode!, null!, price, "Штука")).ProductId;

    /// <summary>A new product with its opening stock (one lot), in the warehouse unless asked.</summary>
    public Guid Stock(string name, decimal price, decimal quantity, DateOnly expires, string? batch = null, bool toSalesFloor = false) =>
        Post<StockIntakeResult>("/api/mobile/stock-intake", new StockIntakeRequest(StoreId,
            [new StockIntakeRow(name, price, quantity, expires, null, null, "Штука", price / 2, batch, null, Guid.NewGuid(), toSalesFloor)])).ProductIds.Single();

    /// <summary>Posts receipts of this store, as its till does.</summary>
    public void Sell(params Ixroto.Stubs.CentralServer.MobileSaleRequest[] sales) => Post<Ixroto.Stubs.CentralServer.MobileSaleBatchResult>("/api/mobile/pos/sales",
        new Ixroto.Stubs.CentralServer.MobileSaleBatchRequest(StoreId, [.. sales.Select(s => s with { StoreId = StoreId })]));

    /// <summary>
    /// Creates a supplier with only a name and returns its id.
    /// </summary>
    public Guid Supplier(string name) =>
        Post<SupplierUpsertResult>("/api/mobile/suppliers/upsert", new SupplierUpsertRequest(StoreId, null, name, null, null)).SupplierId;

    /// <summary>Changes the product's only lot by <paramref name="delta"/>.</summary>
    public void Correct(Guid productId, decimal delta, string note)
    {
        // Single throws unless the snapshot holds exactly one lot for this product.
        var lot = Snapshot().Lots.Single(l => l.ProductId == productId);
        // The reason is "Correction", the same reason the correction-page test looks for among the
        // movements.
        Post<InventoryAdjustResult>("/api/mobile/inventory/adjust", new InventoryAdjustRequest(StoreId, productId, lot.Id, delta, "Correction", note));
    }

    /// <summary>
    /// Reads the same store snapshot the POS loads, with the same JSON options as the app.
    /// </summary>
    public ReferenceSnapshot Snapshot() => OwnerPhone.Await(async () =>
        (await http.GetFromJsonAsync<ReferenceSnapshot>($"/api/mobile/pos/snapshot?storeId={StoreId}", ApiClient.JsonOptions))!);

    /// <summary>Reads the store's mobile data kept by the server.</summary>
    public T Stored<T>(Func<MobileStore, T> read)
    {
        // The read runs while holding the lock on the server's state object, against the mobile
        // data kept for this business and store.
        lock (server.State) return read(server.State.Businesses[Business.Id].Mobile(StoreId));
    }

    private T Post<T>(string path, object body) => OwnerPhone.Await(async () =>
    {
        // The body is serialised by its runtime type, so the properties of the request record are
        // written and not only those of object.
        using var response = await http.PostAsync(path, JsonContent.Create(body, body.GetType(), options: ApiClient.JsonOptions));
        // On failure, the assertion message shows the path, the status code and the response body.
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        // A response body that reads as null passes here unchecked, because of the null-forgiving
        // operator.
        return (await response.Content.ReadFromJsonAsync<T>(ApiClient.JsonOptions))!;
    });
}

/// <summary>How the inventory tests reach and work the app's inventory screens.</summary>
public static class InventoryScreens
{
    /// <summary>Opens the Склад tab and taps its row with this title; waits for the page it opens.</summary>
    public static TPage OpenFromInventory<TPage>(this OwnerPhone phone, string title) where TPage : Page
    {
        phone.ChooseTab("Склад");
        // The test waits for the Склад page to be current, so the row is looked for on that page.
        phone.Wait(() => phone.Host.CurrentPage is InventoryPage, "the Склад tab");
        phone.TapRow(title);
        return phone.WaitFor<TPage>();
    }

    /// <summary>The entry of the current page whose placeholder starts so, once the page shows it.</summary>
    public static Entry Field(this OwnerPhone phone, string placeholder)
    {
        Entry? entry = null;
        // The assignment inside the predicate keeps the entry that was found. The placeholder only
        // has to start with the given text, compared ordinally.
        phone.Wait(() => (entry = Screen.All(phone.Page).OfType<Entry>().FirstOrDefault(e => e.Placeholder?.StartsWith(placeholder, StringComparison.Ordinal) == true)) is not null,
            $"the field '{placeholder}'");
        return entry!;
    }

    /// <summary>The name, factor and price entries of the unit row added last.</summary>
    public static List<Entry> NewUnitRow(Page page) =>
        [.. Screen.All(page).OfType<Entry>().Where(e => e.Placeholder is "Название" or "Коэфф." or "Цена TJS").TakeLast(3)];

    /// <summary>The rows a list of the page shows (a CollectionView's items).</summary>
    public static List<TRow> Rows<TRow>(this OwnerPhone phone, Page page) =>
        ((IEnumerable?)Screen.Find<CollectionView>(page).ItemsSource)?.OfType<TRow>().ToList() ?? [];

    /// <summary>Taps the row of the page's list that matches, once the list shows it (a CollectionView selects the row tapped).</summary>
    public static void Select<TRow>(this OwnerPhone phone, Page page, Func<TRow, bool> match)
    {
        // Polls until the list holds a matching row. Setting SelectedItem then acts like the user
        // tapping that row.
        TRow? row = default;
        phone.Wait(() => (row = phone.Rows<TRow>(page).FirstOrDefault(match)) is not null, "the row in the list");
        Screen.Find<CollectionView>(page).SelectedItem = row;
    }

    /// <summary>Taps the photo box of the stock item editor, which takes a photo with the camera.</summary>
    public static void TakePhoto(this OwnerPhone phone, Page editor) =>
        Screen.Tap(Screen.Find<Border>(editor, b => b.GestureRecognizers.Count > 0 && Screen.Texts(b).Contains("＋ Фото")));

    /// <summary>The camera of the open scanner page sees this code (a linear code is read twice, as a camera does).</summary>
    public static void Scan(this OwnerPhone phone, string code, BarcodeFormat format)
    {
        // The item editor's scan button opens this page from the POS pages, so the test waits for
        // it before feeding in a code.
        phone.Wait(() => phone.Host.CurrentPage is Ixroto.Owner.Android.Pages.Pos.ScannerPage, "the scanner");
        var camera = Screen.Find<CameraBarcodeReaderView>(phone.Page);
        camera.Detect(new BarcodeResult(code, format));
        // DataMatrix and QR codes are detected once. Any other format is detected a second time.
        if (format != BarcodeFormat.DataMatrix && format != BarcodeFormat.QrCode) camera.Detect(new BarcodeResult(code, format));
    }

    /// <summary>The <paramref name="count"/> texts starting at the first <paramref name="text"/>.</summary>
    public static List<string> After(this List<string> texts, string text, int count) => [.. texts.Skip(texts.IndexOf(text)).Take(count)];

    /// <summary>A row's title and its trailing text (the value after the subtitle).</summary>
    public static List<string> Around(this List<string> texts, string title)
    {
        // If the title is missing, the result is an empty list, so the assertion fails on that
        // list.
        var at = texts.IndexOf(title);
        // The value is taken two texts after the title, because the subtitle sits between them.
        return at < 0 ? [] : [title, texts[at + 2]];
    }
}

/// <summary>The icon glyphs of the app's buttons the tests press.</summary>
public static class Glyphs
{
    /// <summary>The barcode scanner.</summary>
    public const string Scan = "\uF206";

    public const string Refresh = "\uE5D5";
}

/// <summary>Photos the phone's camera takes, and what is read back from a JPEG.</summary>
public static class Photos
{
    /// <summary>A JPEG of <paramref name="width"/>×<paramref name="height"/>: the left half one colour, the right half the other.</summary>
    public static byte[] Jpeg(int width, int height, SKColor left, SKColor? right = null)
    {
        // Both dimensions must be positive for SkiaSharp to make the bitmap.
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            // The whole image is cleared to the left colour first.
            canvas.Clear(left);
            using var paint = new SKPaint { Color = right ?? left };
            // DrawRect takes x, y, width and height, so the rectangle covers from the middle to
            // the right edge. With no right colour it repaints that half in the left colour.
            canvas.DrawRect(width / 2f, 0, width / 2f, height, paint);
        }
        // Quality 95 keeps JPEG artefacts small, so the colour and size checks stay close to the
        // drawn values.
        using var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Jpeg, 95);
        return data.ToArray();
    }

    /// <summary>Grey from dark to light, left to right, with red raised and blue lowered by a fifth.</summary>
    public static byte[] WarmRamp(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        for (var x = 0; x < width; x++)
        {
            // Grey runs from 40 at the left edge to 200 at the right edge.
            var grey = 40 + 160f * x / (width - 1);
            // For width 200, x = 0 gives (48, 40, 32) and x = 199 gives (240, 200, 160). Since 200
            // × 1.2 = 240, the 255 cap is never reached here.
            var colour = new SKColor((byte)Math.Min(255, grey * 1.2f), (byte)grey, (byte)(grey * 0.8f));
            // Each column is one colour, so the image changes only from left to right.
            for (var y = 0; y < height; y++) bitmap.SetPixel(x, y, colour);
        }
        using var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Jpeg, 95);
        return data.ToArray();
    }

    public static (int Width, int Height) Size(byte[] jpeg)
    {
        // Decodes the JPEG to get its pixel dimensions.
        using var bitmap = SKBitmap.Decode(jpeg);
        return (bitmap.Width, bitmap.Height);
    }

    public static (double Red, double Green, double Blue) Means(byte[] jpeg)
    {
        using var bitmap = SKBitmap.Decode(jpeg);
        // Takes the mean of each channel over every pixel of the decoded image.
        var pixels = bitmap.Pixels;
        return (pixels.Average(p => p.Red), pixels.Average(p => p.Green), pixels.Average(p => p.Blue));
    }

    /// <summary>The difference in brightness between the lightest and the darkest pixels.</summary>
    public static int Spread(byte[] jpeg)
    {
        using var bitmap = SKBitmap.Decode(jpeg);
        // Luma uses the weights 0.299, 0.587 and 0.114 in integer thousandths. For example, (240,
        // 200, 160) gives 207400 / 1000 = 207.
        var luma = bitmap.Pixels.Select(p => (p.Red * 299 + p.Green * 587 + p.Blue * 114) / 1000).ToList();
        // Only the extremes count, so one stray pixel can widen the spread.
        return luma.Max() - luma.Min();
    }
}

/// <summary>Files on the phone that the user picks for an import.</summary>
public static class Files
{
    /// <summary>A semicolon-separated UTF-8 file of these lines, as Excel saves one.</summary>
    public static string Csv(string name, params string[] lines)
    {
        // Each call makes a new temp subdirectory, so two tests can use the same file name without
        // clashing.
        var path = Path.Combine(Directory.CreateTempSubdirectory("ixroto-import-").FullName, name);
        // Lines are joined with CRLF, and UTF8Encoding(true) writes a byte order mark ahead of the
        // text.
        File.WriteAllText(path, string.Join("\r\n", lines), new UTF8Encoding(true));
        return path;
    }
}
