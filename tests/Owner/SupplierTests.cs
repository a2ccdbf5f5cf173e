using Ixroto.Application.Suppliers;
using Ixroto.Owner.Android;
using Ixroto.Owner.Android.Pages.Inventory;
using Ixroto.Owner.Android.Pages.Supply;
using Ixroto.Stubs.OwnerHost;
using Ixroto.Tests.CentralServer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace Ixroto.Tests.Owner;

/// <summary>
/// The store's suppliers on the owner's phone: the list, the supplier editor with its purchase
/// prices, a supplier's price-list import, and ordering from the marketplace's suppliers, through
/// the app's own pages against the stand-in.
/// </summary>
[Collection(OwnerAppCollection.Name)]
public sealed class SupplierTests(CentralServerFixture server)
{
    [Fact]
    public void New_supplier_is_saved_and_listed_with_its_contacts()
    {
        var business = TestBusiness.Register(server);
        using var phone = server.OwnerPhoneOf(business);
        var list = phone.OpenFromInventory<SuppliersPage>("Поставщики");
        // This is the empty-list text of a new business; waiting for it also means the list has
        // loaded.
        phone.WaitForText("Поставщиков пока нет. Добавьте первого поставщика.");
        phone.Press("+ Новый поставщик");
        var editor = phone.WaitFor<SupplierEditorPage>();
        Screen.Entry(editor, "Название поставщика").Text = "Фарм Сервис";
        Screen.Entry(editor, "Телефон").Text = "+992 900 11 22 33";
        Screen.Entry(editor, "Контактное лицо").Text = "Фаррух";
        phone.Press("Сохранить поставщика");
        phone.WaitForText("Поставщик сохранён: Фарм Сервис.");
        // Saving keeps the editor open and shows its empty price section.
        Assert.Contains("Цен пока нет. Добавьте товар или импортируйте прайс.", phone.Texts);

        // Saving does not close the editor, so it is popped on the host's UI thread.
        phone.Host.Run(() => editor.Navigation.PopAsync());
        phone.Wait(() => phone.Page == list && phone.Texts.Contains("Фарм Сервис"), "the supplier in the list");
        // The list row shows the name, then the phone and contact person joined by a dot.
        Assert.Equal(["Фарм Сервис", "+992 900 11 22 33 · Фаррух"], phone.Texts.After("Фарм Сервис", 2));
        var supplier = Assert.Single(StoreData.Of(server, business).Snapshot().Suppliers);
        Assert.Equal(("Фарм Сервис", "+992 900 11 22 33", "Фаррух"), (supplier.Name, supplier.Phone, supplier.ContactPerson));
    }

    [Fact]
    public void Supplier_editor_adds_a_purchase_price_and_then_changes_it_and_its_state()
    {
        var business = TestBusiness.Register(server);
        var store = StoreData.Of(server, business);
        var supplier = store.Supplier("Дистрибьютор");
        var product = store.Product("Кеторол", 15m);

        using var phone = server.OwnerPhoneOf(business);
        phone.OpenFromInventory<SuppliersPage>("Поставщики");
        phone.TapRow("Дистрибьютор");
        var editor = phone.WaitFor<SupplierEditorPage>();
        phone.Press("+ Товар и цена");
        phone.WaitFor<ProductPickerPage>();
        phone.TapRow("Кеторол");
        // The price is typed with a decimal comma.
        phone.Prompt("7,5");
        phone.Wait(() => phone.Page == editor && phone.Texts.Contains(Formats.MoneyText(7.5m)), "the price in the list");
        // A newly added price is active.
        Assert.Equal(["Кеторол", "Активна", Formats.MoneyText(7.5m)], phone.Texts.After("Кеторол", 3));

        phone.TapRow("Кеторол");
        var price = phone.Dialog<PromptArguments>();
        // The prompt shows the stored price with a dot, although it was typed with a comma.
        Assert.Equal("7.5", price.InitialValue);
        price.SetResult("8");
        // After the price, an action sheet sets the item's state.
        phone.Dialog<ActionSheetArguments>().SetResult("Неактивна");
        phone.Wait(() => phone.Texts.Contains("Неактивна"), "the changed item");
        Assert.Equal(["Кеторол", "Неактивна", Formats.MoneyText(8m)], phone.Texts.After("Кеторол", 3));

        var item = Assert.Single(store.Snapshot().SupplierItems);
        // "Неактивна" is stored as IsActive false.
        Assert.Equal((supplier, product, 8m, false), (item.SupplierId, item.ProductId, item.PurchasePrice.Amount, item.IsActive));
    }

    [Fact]
    public void Supplier_price_list_import_adds_the_priced_rows_to_the_suppliers_list()
    {
        var business = TestBusiness.Register(server);
        var store = StoreData.Of(server, business);
        var supplier = store.Supplier("Прайс Фарм");
        var analgin = store.Product("Анальгин", 2m);
        // Semicolon-separated with decimal commas. Анальгин has no barcode and matches the
        // existing product; Валидол is new; Йодомарин has no price, so it is not ready for the
        // catalogue.
        var file = Files.Csv("прайс.csv",
            "Наименование;Штрихкод;Цена",
            "Анальгин;;3,20",
            "Валидол;4870000000011;1,10",
            "Йодомарин;;");

        using var phone = server.OwnerPhoneOf(business);
        phone.OpenFromInventory<SuppliersPage>("Поставщики");
        phone.TapRow("Прайс Фарм");
        phone.WaitFor<SupplierEditorPage>();
        phone.Press("Импорт прайса");
        var import = phone.WaitFor<SupplierCatalogImportPage>();
        PhoneMedia.Files.Choose(file);
        phone.Press("Выбрать файл");
        phone.WaitForText("Файл разобран: строк 3, готово к каталогу 2.");
        Assert.Equal(["Строк: 3", "Готово к каталогу: 2", "Без цены закупки: 1"], phone.Texts.After("Строк: 3", 3));
        phone.Press("Добавить в каталог (2)");
        Assert.Equal("Добавлено 2 позиций.", phone.Alert().Message);
        // The page closes only after the alert has been read.
        phone.Wait(() => phone.Page != import, "the import page to close");

        var snapshot = store.Snapshot();
        var validol = snapshot.Products.Single(p => p.NameRu == "Валидол");
        Assert.Equal("4870000000011", validol.Barcode);
        // Анальгин is linked to the existing product rather than a copy. Sorting by price makes
        // the order fixed: 3.2, then 1.1.
        Assert.Equal([(analgin, 3.2m), (validol.Id, 1.1m)],
            snapshot.SupplierItems.Where(i => i.SupplierId == supplier).OrderByDescending(i => i.PurchasePrice.Amount).Select(i => (i.ProductId, i.PurchasePrice.Amount)));
    }

    [Fact]
    public void Marketplace_order_is_sent_with_the_store_contact_listed_in_my_orders_and_cancelled()
    {
        var business = TestBusiness.Register(server);
        var (profile, offer) = OwnerPhone.Await(async () =>
        {
            var supplier = await server.SupplierAsync();
            var offer = await supplier.CreateSupplyOfferAsync(new SupplierCatalogOfferUpsertRequest("Нурофен 200", "4006381333931", "Reckitt", 30m, 10, null, 2m), default);
            return ((await supplier.GetSupplierModeAsync(default)).Profile!, offer);
        });

        using var phone = server.OwnerPhoneOf(business);
        phone.OpenFromInventory<SuppliersPage>("Поставщики");
        phone.Press("Все поставщики IXROTO →");
        var page = phone.WaitFor<IxrotoSuppliersPage>();
        phone.TapRow(profile.Name);
        phone.TapRow("Нурофен 200");
        var quantity = phone.Field("Количество");
        Assert.Equal("2", quantity.Text);
        // 3 at 30 each gives the 90 total in the cart and on the order.
        quantity.Text = "3";
        phone.Press("Добавить в заказ");
        phone.Wait(() => phone.Page == page && phone.Texts.Contains("1 поз. · " + Formats.MoneyText(90m)), "the cart");
        phone.Press("Отправить заказ");
        // The store has no address and phone yet: the sheet asks for them before the order goes.
        phone.Field("Адрес аптеки").Text = "Рудаки 10";
        phone.Field("Телефон аптеки").Text = "+992 44 600 00 00";
        phone.Press("Сохранить и продолжить");
        phone.Field("Комментарий").Text = "до обеда";
        // The first press opened the contact sheet; this second press sends the order.
        phone.Press("Отправить заказ");
        phone.Wait(() => phone.Page == page && phone.Texts.Contains("Мои заказы") && phone.Texts.Contains(profile.Name), "the order in my orders");

        var order = Assert.Single(OwnerPhone.Await(() => business.Owner.ListMarketplaceOrdersAsync(10, 0, default)));
        Assert.Equal((profile.Id, "requested", 90m, "до обеда", "Рудаки 10", "+992 44 600 00 00"),
            (order.SupplierId, order.Status, order.Total, order.Note, order.PharmacyAddress, order.PharmacyPhone));
        Assert.Equal((offer.Id, 3m), (order.Lines.Single().OfferId, order.Lines.Single().QuantityBase));

        phone.TapRow(profile.Name);
        phone.Press("Отменить заказ");
        // Cancelling needs a second, confirming press.
        phone.Press("Точно отменить?");
        phone.Wait(() => phone.Page == page, "the order sheet to close");
        Assert.Equal("cancelled", OwnerPhone.Await(() => business.Owner.ListMarketplaceOrdersAsync(10, 0, default)).Single().Status);
    }

    [Fact]
    public void Marketplace_suppliers_show_again_when_the_suppliers_screen_is_opened_anew()
    {
        var business = TestBusiness.Register(server);
        // This ensures the server has at least one marketplace supplier to list.
        OwnerPhone.Await(() => server.SupplierAsync());
        using var phone = server.OwnerPhoneOf(business);
        // Marketplace rows are recognised by a subtitle ending in " позиций".
        static bool ListsMarketplace(Page page) => Screen.All(page).OfType<ListRow>().Any(r => Screen.Texts(r).Any(t => t.EndsWith(" позиций")));

        var first = phone.OpenFromInventory<SuppliersPage>("Поставщики");
        phone.Wait(() => ListsMarketplace(first), "the marketplace suppliers");
        // Popping the first screen means the second open builds a new page, which must load the
        // marketplace again.
        phone.Host.Run(() => first.Navigation.PopAsync());
        var second = phone.OpenFromInventory<SuppliersPage>("Поставщики");
        phone.Wait(() => ListsMarketplace(second), "the marketplace suppliers on the screen opened anew");
    }
}
