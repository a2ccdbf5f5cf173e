/*
 * Three dialog-driven handlers on the main window create supplier catalog items, suppliers and
 * stock transfers. Supplier items and suppliers are changed in the in-memory lists `products`,
 * `supplierItems` and `suppliers`, audited and then saved through PersistReferenceDataChangeAsync.
 * Stock transfers are written directly through operationalStore and then reloaded. The
 * supplier-item dialog also searches the shared product catalog as the user types, so a chosen
 * entry can fill in its fields and image. Each handler finishes by refreshing the views and
 * reporting the outcome through ShowAction.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Ixroto.Application.Catalog;
using Ixroto.Application.ProductPresentation;
using Windows.Foundation;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT.Interop;
using QRCoder;
using Microsoft.UI.Xaml.Shapes;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Network;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window, IComponentConnector
{
    private async void AddOrEditSupplierCatalogItem_Click(object sender, RoutedEventArgs e)
    {
        // Returns before any dialog is built when RequireDirectInventoryEdit returns false.
        if (!RequireDirectInventoryEdit()) return;
        var supplier = SelectedSupplier();
        // A selected supplier is required because the saved item is keyed by the supplier's Id.
        if (supplier is null)
        {
            ShowAction("Товар поставщика не добавлен: сначала добавьте поставщика.");
            return;
        }

        // With TextMemberPath set to "Name", choosing a suggestion puts the catalog item's Name
        // into the text box.
        var nameBox = new AutoSuggestBox
        {
            Header = "Название нового товара",
            PlaceholderText = "Начните вводить — предложим из общего каталога",
            TextMemberPath = "Name"
        };

        var barcodeBox = new TextBox { Header = "Штрихкод, если есть" };
        var unitBox = new TextBox { Header = "Единица в кассе", Text = "Штука" };
        var purchasePriceBox = new TextBox { Header = "Закупочная цена TJS", Text = "0" };
        var salePriceBox = new TextBox { Header = "Цена продажи в POS TJS (необязательно)", PlaceholderText = "Можно задать позже в накладной" };
        // The two pseudo-categories "Все товары" and "Избранное" are filtered out so they can't be
        // assigned to a product.
        var categoryBox = new ComboBox { Header = "Категория", ItemsSource = ProductPresentationService.Categories.Where(c => c != "Все товары" && c != "Избранное").ToList(), SelectedItem = "Лекарства" };

        // Картинка (необязательно). Путь сохраняется только после нажатия «Сохранить».
        string? pickedImageSource = null;
        var imagePreview = new TextBlock
        {
            Text = "Фото не выбрано",
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 94, 113, 107))
        };
        var choosePhotoButton = new Button { Content = "Выбрать фото товара" };
        choosePhotoButton.Click += async (_, _) =>
        {
            var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.PicturesLibrary };
            picker.FileTypeFilter.Add(".png"); picker.FileTypeFilter.Add(".jpg"); picker.FileTypeFilter.Add(".jpeg"); picker.FileTypeFilter.Add(".webp");
            // In a desktop WinUI app the picker must be tied to this window's handle before it is
            // shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            var file = await picker.PickSingleFileAsync();
            // Cancelling the picker sets the source back to null, which also drops any image taken
            // earlier from the catalog.
            pickedImageSource = file?.Path;
            imagePreview.Text = file is null ? "Фото не выбрано" : $"Выбрано: {file.Name}";
        };

        var panel = new StackPanel
        {
            Spacing = 10,
            Width = 440,
            Children =
            {
                nameBox, barcodeBox, categoryBox, unitBox,
                purchasePriceBox, salePriceBox, choosePhotoButton, imagePreview
            }
        };

        // При выборе из каталога подставляем справочные поля.
        ProductCatalogItem? adoptedCatalogItem = null;
        // Catalog search is debounced: every user keystroke restarts this 300 ms timer, so typing
        // "asp" quickly runs a single search for "asp".
        var catalogSearchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        string pendingCatalogQuery = string.Empty;

        catalogSearchTimer.Tick += async (_, _) =>
        {
            // The timer is stopped first so that it fires once per pause rather than every 300 ms.
            catalogSearchTimer.Stop();
            var query = pendingCatalogQuery;
            // Whitespace-only input clears the suggestion list instead of searching.
            if (string.IsNullOrWhiteSpace(query)) { nameBox.ItemsSource = null; return; }
            nameBox.ItemsSource = await _productCatalog.SearchAsync(query);
        };
        nameBox.TextChanged += (_, args) =>
        {
            // Programmatic text changes, such as the one made when a suggestion is chosen, are
            // ignored so they neither clear the adopted item nor start a new search.
            if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
            // Any user edit drops the adopted catalog item; the save step then treats the name as
            // new unless the normalized names still match.
            adoptedCatalogItem = null;
            pendingCatalogQuery = nameBox.Text ?? string.Empty;
            catalogSearchTimer.Stop();
            catalogSearchTimer.Start();
        };
        nameBox.SuggestionChosen += (_, args) =>
        {
            if (args.SelectedItem is not ProductCatalogItem item) return;
            var normalized = CatalogNormalization.Normalize(item.Name);
            // The suggested item is looked up again through the synchronous Search and matched on
            // normalized name; if nothing matches, the suggestion itself is used.
            item = _productCatalog.Search(item.Name).FirstOrDefault(i => CatalogNormalization.Normalize(i.Name) == normalized) ?? item;
            adoptedCatalogItem = item;
            // A catalog category is applied only if it matches a known category ignoring case, and
            // the known spelling is then used.
            var allowedCategory = ProductPresentationService.Categories.FirstOrDefault(c => string.Equals(c, item.Category, StringComparison.OrdinalIgnoreCase));
            if (allowedCategory is not null) categoryBox.SelectedItem = allowedCategory;
            unitBox.Text = item.Unit;
            // The purchase price is overwritten only when the catalog has a positive value; "0.##"
            // with invariant culture turns 12.5 into "12.5".
            if (item.LastPurchasePrice > 0) purchasePriceBox.Text = item.LastPurchasePrice.ToString("0.##", CultureInfo.InvariantCulture);
            if (item.HasImage)
            {
                // ContinueWith runs outside the UI thread, so only the preview text is sent back
                // through DispatcherQueue. A failed download or a null result leaves the earlier
                // choice unchanged.
                _productCatalog.DownloadImageAsync(item).ContinueWith(t =>
                {
                    if (t.IsCompletedSuccessfully && t.Result is not null)
                    {
                        pickedImageSource = t.Result;
                        DispatcherQueue.TryEnqueue(() => imagePreview.Text = "Выбрано из каталога");
                    }
                });
            }
        };

        var dialog = new ContentDialog
        {
            Title = $"Новый товар для {supplier.Name}",
            Content = panel,
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // On cancel nothing is saved and no image is copied.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // Name and unit are required, and the purchase price must parse and be zero or more; 0 is
        // accepted.
        if (string.IsNullOrWhiteSpace(nameBox.Text) || string.IsNullOrWhiteSpace(unitBox.Text) ||
            !TryParseDecimalInput(purchasePriceBox.Text, out var purchasePrice) || purchasePrice < 0)
        {
            ShowAction("Товар поставщика не сохранен: проверьте товар, единицу и закупочную цену."); return;
        }
        // The sale price is optional: empty, unparsable or negative input becomes 0.
        if (!TryParseDecimalInput(salePriceBox.Text, out var salePrice) || salePrice < 0)
        {
            salePrice = 0m;
        }

        Product product;
        try
        {
            // Both prices are rounded to two places with decimal.Round's default to-even rule, so
            // 12.345 becomes 12.34. Any exception from finding or creating the product aborts the
            // save and its message is shown.
            product = FindOrCreateProductFromSupplierItem(nameBox.Text.Trim(), NullIfWhiteSpace(barcodeBox.Text), unitBox.Text.Trim(), Money.Somoni(decimal.Round(salePrice, 2)), supplier.Name);
        }
        catch (Exception ex) { ShowAction($"Единица не добавлена: {ex.Message}"); return; }
        var selectedCategory = categoryBox.SelectedItem as string;
        // Для нового товара картинка копируется только после подтверждения карточки.
        var imagePath = pickedImageSource is null ? null : CopyProductImage(product.Id, pickedImageSource);
        // Category and image are patched only if the product is in `products`. A blank category or
        // a null image path keeps the existing value.
        var productIndex = products.FindIndex(p => p.Id == product.Id);
        if (productIndex >= 0)
        {
            products[productIndex] = products[productIndex] with
            {
                Category = string.IsNullOrWhiteSpace(selectedCategory) ? products[productIndex].Category : selectedCategory,
                ImagePath = imagePath ?? products[productIndex].ImagePath
            };
            // The local copy is replaced so the code below uses the updated record.
            product = products[productIndex];
        }
        // There is one supplier item per supplier and product pair. Reusing its Id turns adding
        // the same product again into an update instead of a duplicate.
        var matchIndex = supplierItems.FindIndex(i => i.SupplierId == supplier.Id && i.ProductId == product.Id);
        var id = matchIndex >= 0 ? supplierItems[matchIndex].Id : Guid.NewGuid();
        var item = new SupplierCatalogItem(id, storeId, supplier.Id, product.Id, product.NameRu, Money.Somoni(decimal.Round(purchasePrice, 2)), true);
        if (matchIndex >= 0) supplierItems[matchIndex] = item; else supplierItems.Add(item);
        // The audit action is Created even when an existing item was replaced.
        AddAudit(AuditAction.Created, nameof(SupplierCatalogItem), item.Id, new { Supplier = supplier.Name, Product = product.NameRu, item.PurchasePrice.Amount });
        // Reference data is saved before the name is submitted to the shared catalog.
        await PersistReferenceDataChangeAsync();
        // The name goes to the shared catalog only if no suggestion was adopted or if the
        // normalized name no longer matches it.
        if (adoptedCatalogItem is null || CatalogNormalization.Normalize(adoptedCatalogItem.Name) != CatalogNormalization.Normalize(nameBox.Text))
        {
            // The sale price is preferred and the purchase price is the fallback; with sale 0 and
            // purchase 8.5, 8.5 is submitted.
            var catalogPrice = salePrice > 0 ? salePrice : purchasePrice;
            SubmitNewProductToCatalog(nameBox.Text, catalogPrice, 1, string.Empty);
        }
        PlaySuccessAnimation("Товар сохранен");
        RefreshAll(null);
        ShowAction($"Товар поставщика сохранен: {supplier.Name} · {product.NameRu} · {item.PurchasePrice.Amount:0.00} TJS.");
    }

    private async void AddSup_Click(object s, RoutedEventArgs e)
    {
        if (!RequireDirectInventoryEdit()) return;

        var name = new TextBox { Header = "Название поставщика" };
        var phone = new TextBox { Header = "Телефон / контакт" };
        var person = new TextBox { Header = "Контактное лицо" };
        var panel = new StackPanel { Spacing = 10, Width = 420, Children = { name, phone, person } };

        var dialog = new ContentDialog
        {
            Title = "Новый поставщик",
            Content = panel,
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Only the name is required; a blank phone or contact person is stored as null.
        if (string.IsNullOrWhiteSpace(name.Text)) { ShowAction("Поставщик не сохранен: введите название."); return; }

        var supplier = new Supplier(
            Guid.NewGuid(),
            storeId,
            name.Text.Trim(),
            NullIfWhiteSpace(phone.Text),
            NullIfWhiteSpace(person.Text));

        suppliers.Add(supplier);
        AddAudit(AuditAction.Created, nameof(Supplier), supplier.Id, new { supplier.Name });
        await PersistReferenceDataChangeAsync();
        PlaySuccessAnimation("Поставщик сохранен");
        RefreshAll(null);
        ShowAction($"Поставщик добавлен: {supplier.Name}.");
    }

    private async void AddStockTransfer_Click(object s, RoutedEventArgs e)
    {
        // The product combo box needs at least one product to preselect.
        if (products.Count == 0) { ShowAction("Нет товаров для перемещения."); return; }
        // Products are sorted by NameRu and the first one is preselected.
        var product = new ComboBox { Header = "Товар", ItemsSource = products.OrderBy(p => p.NameRu).ToList(), DisplayMemberPath = nameof(Product.NameRu), SelectedIndex = 0 };
        var fromBox = new ComboBox { Header = "Откуда" };
        fromBox.Items.Add("Склад");
        fromBox.Items.Add("Витрина");
        // The defaults set up the common move from the warehouse (Склад) to the sales floor
        // (Витрина).
        fromBox.SelectedIndex = 0;
        var toBox = new ComboBox { Header = "Куда" };
        toBox.Items.Add("Склад");
        toBox.Items.Add("Витрина");
        toBox.SelectedIndex = 1;
        var quantity = new TextBox { Header = "Количество (баз. ед.)", Text = "1" };

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(product);
        panel.Children.Add(fromBox);
        panel.Children.Add(toBox);
        panel.Children.Add(quantity);

        var dialog = new ContentDialog
        {
            Title = "Новое перемещение",
            Content = panel,
            PrimaryButtonText = "Создать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        // Cancelling the dialog, or having no product selected, exits without saving anything.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || product.SelectedItem is not Product selectedProduct)
        {
            return;
        }

        try
        {
            // Index 1 maps to SalesFloor; any other index, including -1 for no selection, maps to
            // Warehouse.
            var from = fromBox.SelectedIndex == 1 ? StockLocation.SalesFloor : StockLocation.Warehouse;
            var to = toBox.SelectedIndex == 1 ? StockLocation.SalesFloor : StockLocation.Warehouse;
            var now = DateTimeOffset.UtcNow;
            // The transfer is saved as Completed at once, with the same UTC time in both timestamp
            // arguments. An exception from ParseDecimal, from the constructor or from the store is
            // caught below.
            var transfer = new StockTransfer(Guid.NewGuid(), storeId, selectedProduct.Id, selectedProduct.NameRu, from, to, ParseDecimal(quantity.Text), TransferStatus.Completed, now, currentUser.Id, now);
            await operationalStore.UpsertTransferAsync(transfer);
            // Transfers are reloaded from the store after the upsert. RefreshAll gets the current
            // scan text so the view keeps the same input.
            await LoadTransfersAsync();
            RefreshAll(ScanBox?.Text);
            ShowAction($"Перемещение «{selectedProduct.NameRu}» создано: {LocationName(from)} → {LocationName(to)}.");
        }
        catch (Exception ex)
        {
            // Any failure is reported with its exception message.
            ShowAction($"Перемещение не сохранено: {ex.Message}");
        }
    }
}
