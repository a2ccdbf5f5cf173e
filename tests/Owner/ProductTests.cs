using Ixroto.Application.Catalog;
using Ixroto.Owner.Android;
using Ixroto.Owner.Android.Pages.Inventory;
using Ixroto.Stubs.OwnerHost;
using Ixroto.Tests.Admin;
using Ixroto.Tests.CentralServer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using ZXing.Net.Maui;

namespace Ixroto.Tests.Owner;

/// <summary>
/// The product catalogue on the owner's phone: the list and its refresh, the product editor
/// (catalogue suggestions, barcode scan, Rx, favourite, units) and the product picker, through the
/// app's own pages against the stand-in.
/// </summary>
[Collection(OwnerAppCollection.Name)]
public sealed class ProductTests(CentralServerFixture server)
{
    [Fact]
    public void Product_list_shows_the_catalogue_and_its_refresh_brings_products_added_elsewhere()
    {
        var business = TestBusiness.Register(server);
        var store = StoreData.Of(server, business);
        store.Product("Аскорбинка", 2m);

        using var phone = server.OwnerPhoneOf(business);
        var page = phone.OpenFromInventory<ProductsPage>("Каталог товаров");
        phone.WaitForText("Товаров: 1");
        // Added on the server after the list has loaded, so only the refresh can bring it to the
        // phone.
        store.Product("Гематоген", 3m, "4600000000017");
        Screen.Click(Screen.Button(page, Glyphs.Refresh));

        phone.WaitForText("Справочник обновлен: товаров 2.");
        Assert.Contains("Товаров: 2", phone.Texts);
        // Searching by barcode narrows the two products to the one carrying it.
        Screen.Entry(page, "Поиск").Text = "4600000000017";
        phone.WaitForText("Найдено: 1 из 2");
        var row = Assert.Single(phone.Rows<ProductsPage.ProductRow>(page));
        Assert.Equal(("Гематоген", "4600000000017", Formats.MoneyText(3m)), (row.Name, row.Subtitle, row.Price));
    }

    [Fact]
    public void New_product_takes_a_catalogue_suggestion_a_scanned_barcode_and_the_Rx_and_favourite_flags()
    {
        var business = TestBusiness.Register(server);
        // The tag keeps this catalogue item apart from those of other tests and runs on the same
        // server.
        var tag = Guid.NewGuid().ToString("N")[..6];
        OwnerPhone.Await(() => new AdminApi(server).PostAsync<AdminCatalogUpsertRequest, AdminCatalogItemDto>("/api/admin/catalog",
            new AdminCatalogUpsertRequest($"Нурофен Экспресс {tag}", 32m, 10, "Reckitt", "Капсулы", "200 мг")));

        using var phone = server.OwnerPhoneOf(business);
        phone.OpenFromInventory<ProductsPage>("Каталог товаров");
        phone.Press("+ Новый товар");
        var editor = phone.WaitFor<ProductEditorPage>();
        // Typing a lowercase part of the name is enough to bring up the catalogue suggestion row
        // tapped next.
        Screen.Entry(editor, "Название товара").Text = $"нурофен {tag}";
        phone.TapRow($"Нурофен Экспресс {tag}");
        phone.WaitForText("Заполнено из каталога: Reckitt, уп. 10.");
        // Taking the suggestion fills in its price of 32 and the pack as the unit.
        Assert.Equal(("32", "Упаковка"), (Screen.Entry(editor, "Цена продажи").Text, Screen.Entry(editor, "Единица").Text));
        phone.Press(Glyphs.Scan);
        phone.Scan("4006381333931", BarcodeFormat.Ean13);
        phone.Wait(() => Screen.Entry(editor, "Штрихкод").Text == "4006381333931", "the scanned barcode");
        phone.SwitchOf(editor, "Рецептурный").IsToggled = true;
        phone.SwitchOf(editor, "Избранное").IsToggled = true;
        phone.Press("Сохранить товар");
        phone.Wait(() => phone.Page is ProductsPage, "the editor to close");

        var product = Assert.Single(StoreData.Of(server, business).Snapshot().Products);
        Assert.Equal(($"Нурофен Экспресс {tag}", "4006381333931", 32m, true, true),
            (product.NameRu, product.Barcode, product.BasePrice.Amount, product.PrescriptionRequired, product.IsFavorite));
        // The product saved from the suggestion has a single unit, the pack, with factor 1.
        Assert.Equal(("Упаковка", 1m), (product.Units.Single().DisplayNameRu, product.Units.Single().FactorToBase));
        Assert.Contains(phone.Rows<ProductsPage.ProductRow>(phone.Page), row => row.Name == product.NameRu && row.Rx);
    }

    [Fact]
    public void Editing_a_product_changes_its_price_and_adds_a_selling_unit()
    {
        var business = TestBusiness.Register(server);
        StoreData.Of(server, business).Product("Ибупрофен", 10m);

        using var phone = server.OwnerPhoneOf(business);
        var list = phone.OpenFromInventory<ProductsPage>("Каталог товаров");
        phone.Select<ProductsPage.ProductRow>(list, row => row.Name == "Ибупрофен");
        var editor = phone.WaitFor<ProductEditorPage>();
        // A comma decimal is typed, and the stored price is expected as 11.5.
        Screen.Entry(editor, "Цена продажи").Text = "11,5";
        phone.Press("+ Единица");
        var added = InventoryScreens.NewUnitRow(editor);
        (added[0].Text, added[1].Text, added[2].Text) = ("Блистер", "10", "100");
        phone.SwitchOf(editor, "Рецептурный").IsToggled = true;
        phone.Press("Сохранить товар");
        phone.Wait(() => phone.Page is ProductsPage, "the editor to close");

        var product = Assert.Single(StoreData.Of(server, business).Snapshot().Products);
        Assert.Equal((11.5m, true), (product.BasePrice.Amount, product.PrescriptionRequired));
        // The base unit keeps factor 1 and takes the new price of 11.5; the blister is added after
        // it.
        Assert.Equal([("Штука", 1m, 11.5m), ("Блистер", 10m, 100m)], product.Units.Select(u => (u.DisplayNameRu, u.FactorToBase, u.Price.Amount)));
    }

    [Fact]
    public void Product_picker_searches_scans_and_creates_a_product_from_the_central_catalogue()
    {
        var business = TestBusiness.Register(server);
        var tag = Guid.NewGuid().ToString("N")[..6];
        var store = StoreData.Of(server, business);
        store.Product("Парацетамол", 3m, "4006381333931");
        store.Product("Пенталгин", 9m);
        store.Supplier("Фармснаб");
        OwnerPhone.Await(() => new AdminApi(server).PostAsync<AdminCatalogUpsertRequest, AdminCatalogItemDto>("/api/admin/catalog",
            new AdminCatalogUpsertRequest($"Аспирин Кардио {tag}", 14m, 28, "Bayer", "Таблетки", "100 мг")));

        using var phone = server.OwnerPhoneOf(business);
        phone.OpenFromInventory<GoodsReceiptPage>("Приёмка товара");
        phone.Press("+ Добавить строку");
        var picker = phone.WaitFor<ProductPickerPage>();
        // Search narrows the list at once: "пара" keeps Парацетамол and drops Пенталгин.
        Screen.Entry(picker, "Поиск").Text = "пара";
        Assert.Contains("Парацетамол", phone.Texts);
        Assert.DoesNotContain("Пенталгин", phone.Texts);
        phone.Press(Glyphs.Scan);
        // Scanning the stored barcode picks Парацетамол and goes straight to the batch prompt for
        // it.
        phone.Scan("4006381333931", BarcodeFormat.Ean13);
        var batch = phone.Dialog<PromptArguments>(p => p.Title == "Партия");
        Assert.Equal("Парацетамол", batch.Message);
        // The batch prompt is answered with null, as cancelling it does.
        batch.SetResult(null!);

        phone.Press("+ Добавить строку");
        // The wait is for a new picker, not the one used before.
        picker = phone.WaitFor<ProductPickerPage>(p => p != picker);
        Screen.Entry(picker, "Поиск").Text = $"аспирин {tag}";
        // The tagged item exists only in the central catalogue, so tapping it creates the store's
        // product from that item.
        phone.TapRow($"Аспирин Кардио {tag}");
        batch = phone.Dialog<PromptArguments>(p => p.Title == "Партия");
        Assert.Equal($"Аспирин Кардио {tag}", batch.Message);
        batch.SetResult(null!);
        var created = StoreData.Of(server, business).Snapshot().Products.Single(p => p.NameRu == $"Аспирин Кардио {tag}");
        // The created product takes the catalogue price of 14 and a single pack unit.
        Assert.Equal((14m, "Упаковка"), (created.BasePrice.Amount, created.Units.Single().DisplayNameRu));
    }
}

/// <summary>
/// Finds the switch of a page row as the one inside the grid whose first text is the title and
/// which holds a switch.
/// </summary>
public static class ProductScreens
{
    /// <summary>The switch of the page's row with this title.</summary>
    public static Switch SwitchOf(this OwnerPhone phone, Page page, string title) =>
        Screen.Find<Switch>(Screen.Find<Grid>(page, grid => Screen.Texts(grid).FirstOrDefault() == title && Screen.All(grid).OfType<Switch>().Any()));
}
