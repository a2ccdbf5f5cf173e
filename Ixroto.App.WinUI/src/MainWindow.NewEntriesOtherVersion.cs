/*
 * Click handlers that each build a ContentDialog in code, read its fields once the primary button
 * is pressed, and create a customer, finance entry, supplier product or supplier. Customers and
 * finance entries are written through operationalStore, and their lists are reloaded afterwards.
 * Supplier products and suppliers change the in-memory lists, record an audit entry, then call
 * PersistReferenceDataChangeAsync. While the product name is typed, the product dialog searches a
 * shared catalog after a short pause and remembers any suggestion the user chose, so an unchanged
 * adopted product is not submitted back to that catalog.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using Ixroto.Application.Catalog;
using Ixroto.Application.ProductPresentation;
using Ixroto.Domain;
using Ixroto.Domain.Customers;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Inventory;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    #region CRM actions

    private async void CustomerAdd_Click(object sender, RoutedEventArgs e)
    {
        var name = new TextBox { Header = "Имя" };
        var phone = new TextBox { Header = "Телефон" };
        var note = new TextBox { Header = "Заметка" };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(name);
        panel.Children.Add(phone);
        panel.Children.Add(note);
        var dialog = new ContentDialog
        {
            Title = "Новый клиент",
            Content = panel,
            PrimaryButtonText = "Добавить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // A whitespace-only name is handled like Cancel: the dialog closes and no message is
        // shown.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(name.Text))
        {
            return;
        }
        try
        {
            var customer = CustomerService.CreateNew(storeId, name.Text, phone.Text, note.Text, DateTimeOffset.UtcNow);
            // The list reloads only after the upsert finishes. Any exception from creation, saving
            // or reloading reaches the catch and becomes a message rather than escaping the async
            // void handler.
            await operationalStore.UpsertCustomerAsync(customer, CancellationToken.None);
            await LoadCustomersAsync();
            ShowAction($"Клиент «{customer.Name}» добавлен.");
        }
        catch (Exception ex)
        {
            ShowAction($"Клиент не сохранён: {ex.Message}");
        }
    }

    private async void FinanceAdd_Click(object sender, RoutedEventArgs e)
    {
        var kind = new ComboBox { Header = "Тип", SelectedIndex = 0 };
        kind.Items.Add("Доход");
        kind.Items.Add("Расход");
        var category = new TextBox { Header = "Категория", PlaceholderText = "Аренда, зарплата, прочее" };
        var amount = new TextBox { Header = "Сумма (TJS)", Text = "0" };
        var note = new TextBox { Header = "Заметка" };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(kind);
        panel.Children.Add(category);
        panel.Children.Add(amount);
        panel.Children.Add(note);
        var dialog = new ContentDialog
        {
            Title = "Финансовая запись",
            Content = panel,
            PrimaryButtonText = "Добавить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(category.Text))
        {
            return;
        }
        try
        {
            // Only index 1 ("Расход") gives Expense. Index 0, and -1 when nothing is selected,
            // both give Income.
            var entryKind = kind.SelectedIndex == 1 ? FinanceEntryKind.Expense : FinanceEntryKind.Income;
            // The category is trimmed and a blank note is stored as null. The entry is stamped
            // with the current UTC time and the current user's id.
            var entry = new FinanceEntry(
                Guid.NewGuid(),
                storeId,
                entryKind,
                category.Text.Trim(),
                Money.Somoni(ParseDecimal(amount.Text)),
                string.IsNullOrWhiteSpace(note.Text) ? null : note.Text.Trim(),
                DateTimeOffset.UtcNow,
                currentUser.Id);
            await operationalStore.AddFinanceEntryAsync(entry, CancellationToken.None);
            await LoadFinanceAsync();
            ShowAction("Финансовая запись добавлена.");
        }
        catch (Exception ex)
        {
            ShowAction($"Запись не сохранена: {ex.Message}");
        }
    }

    private async void CatalogAdd_Click(object sender, RoutedEventArgs e)
    {
        // Adding a supplier product needs direct inventory edit rights and a selected supplier,
        // because the new item is tied to that supplier's Id.
        if (!RequireDirectInventoryEdit())
        {
            return;
        }
        var supplier = SelectedSupplier();
        if (supplier is null)
        {
            ShowAction("Товар поставщика не добавлен: сначала добавьте поставщика.");
            return;
        }

        var nameBox = new AutoSuggestBox
        {
            Header = "Название нового товара",
            PlaceholderText = "Начните вводить — предложим из общего каталога",
            TextMemberPath = "Name"
        };
        var barcode = new TextBox { Header = "Штрихкод, если есть" };
        var unit = new TextBox { Header = "Единица в кассе", Text = "Штука" };
        var price = new TextBox { Header = "Закупочная цена TJS", Text = "0" };
        var salePriceBox = new TextBox { Header = "Цена продажи в POS TJS (необязательно)", PlaceholderText = "Можно задать позже в накладной" };
        var category = new ComboBox
        {
            Header = "Категория",
            ItemsSource = ProductPresentationService.Categories.Where(c => c is not ("Все товары" or "Избранное")).ToList(),
            SelectedItem = "Лекарства"
        };
        // Holds either a local file path from the picker or a photo URL from a chosen catalog hit.
        // It is passed to CopyProductImage only when the dialog is saved.
        string? pickedImageSource = null;
        var imagePreview = new TextBlock { Text = "Фото не выбрано", Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 94, 113, 107)) };
        var pickImage = new Button { Content = "Выбрать фото товара" };
        pickImage.Click += async (_, _) =>
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker();
            picker.FileTypeFilter.Add(".png");
            picker.FileTypeFilter.Add(".jpg");
            picker.FileTypeFilter.Add(".jpeg");
            // A FileOpenPicker in a desktop WinUI app must be tied to the window handle before it
            // is shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            var file = await picker.PickSingleFileAsync();
            // Cancelling the picker sets this to null, which also drops a photo URL taken earlier
            // from a catalog suggestion.
            pickedImageSource = file?.Path;
            imagePreview.Text = file is null ? "Фото не выбрано" : file.Name;
        };
        var panel = new StackPanel { Spacing = 10, Width = 440 };
        panel.Children.Add(nameBox);
        panel.Children.Add(barcode);
        panel.Children.Add(category);
        panel.Children.Add(unit);
        panel.Children.Add(price);
        panel.Children.Add(salePriceBox);
        panel.Children.Add(pickImage);
        panel.Children.Add(imagePreview);

        // Set only when a catalog suggestion is chosen and cleared on the next user keystroke.
        // After saving, only its Name is compared with the final text.
        SupplierCatalogItem? adoptedCatalogItem = null;
        // Works as a debounce: each keystroke restarts the timer, so the search runs 300 ms after
        // the last keystroke.
        var catalogSearchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        var pendingCatalogQuery = string.Empty;
        catalogSearchTimer.Tick += async (_, _) =>
        {
            catalogSearchTimer.Stop();
            nameBox.Header = "Название нового товара · подбираем из общего каталога";
            // Queries shorter than 3 characters after normalization are not sent, and the header
            // goes back to its idle text.
            var query = NormalizeOfdSearchText(pendingCatalogQuery);
            if (query.Length < 3)
            {
                nameBox.Header = "Название нового товара";
                return;
            }
            try
            {
                var hits = await catalogClient.SearchAsync(query, 12, CancellationToken.None);
                // Protects against stale results. If the user typed more while the search was
                // awaited, for example "аспи" was searched but the box now reads "аспир", these
                // hits are dropped, and the restarted timer searches again.
                if (NormalizeOfdSearchText(nameBox.Text) == query)
                {
                    // Verified hits come first, then higher UseCount. Up to 12 results are
                    // requested and at most 10 are shown.
                    nameBox.ItemsSource = hits.OrderBy(h => h.VerificationStatus == "verified" ? 0 : 1).ThenByDescending(h => h.UseCount).Take(10).ToList();
                }
                nameBox.Header = "Название нового товара — выберите из общего каталога";
            }
            catch
            {
                // A failed search only resets the header. Earlier suggestions stay as they were.
                nameBox.Header = "Название нового товара";
            }
        };
        nameBox.TextChanged += (sender, args) =>
        {
            // Text set from code, such as in SuggestionChosen, neither clears the adoption nor
            // starts a search.
            if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
            {
                return;
            }
            adoptedCatalogItem = null;
            pendingCatalogQuery = sender.Text;
            catalogSearchTimer.Stop();
            catalogSearchTimer.Start();
        };
        nameBox.SuggestionChosen += (_, args) =>
        {
            if (args.SelectedItem is not CatalogProductSearchResult hit)
            {
                return;
            }
            // Fills the form from the hit. The purchase price resets to 0, and the sale price uses
            // the suggested POS price formatted with "0.##", so 12.50 shows as "12.5". A missing
            // barcode keeps whatever was typed.
            nameBox.Text = hit.Name;
            barcode.Text = hit.Barcode ?? barcode.Text;
            category.SelectedItem = "Лекарства";
            if (!string.IsNullOrWhiteSpace(hit.PhotoUrl))
            {
                pickedImageSource = hit.PhotoUrl;
                imagePreview.Text = hit.PhotoUrl;
            }
            price.Text = "0";
            salePriceBox.Text = hit.SuggestedPosPrice.Amount.ToString("0.##");
            unit.Text = "штука";
            adoptedCatalogItem = new SupplierCatalogItem(
                Guid.NewGuid(), storeId, supplier.Id, hit.Id, hit.Name, hit.SuggestedPurchasePrice, true, Guid.Empty,
                CatalogNormalization.Normalize(hit.Name), hit.Quality, hit.UseCount, SupplierCatalogSource.Verified, DateTimeOffset.UtcNow);
            ShowAction("Подобран официальный товар. Проверьте цену и добавьте поставщику.");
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
        // Validation runs only after the dialog has closed. Bad input ends with a message and the
        // dialog is not shown again.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(nameBox.Text) ||
            string.IsNullOrWhiteSpace(unit.Text) ||
            !TryParseDecimalInput(price.Text, out var parsedPrice) || parsedPrice < 0)
        {
            ShowAction("Товар поставщика не сохранен: проверьте товар, единицу и закупочную цену.");
            return;
        }
        // The sale price is optional: unparsable or negative input becomes 0 instead of blocking
        // the save.
        if (!TryParseDecimalInput(salePriceBox.Text, out var parsedSalePrice) || parsedSalePrice < 0)
        {
            parsedSalePrice = 0;
        }

        Product product;
        try
        {
            // The sale price is rounded to 2 decimals. If this throws, the handler returns before
            // any list is changed or anything is persisted.
            product = FindOrCreateProductFromSupplierItem(
                nameBox.Text.Trim(),
                NullIfWhiteSpace(barcode.Text),
                unit.Text.Trim(),
                Money.Somoni(Math.Round(parsedSalePrice, 2)),
                supplier.Name);
        }
        catch (Exception ex)
        {
            ShowAction($"Единица не добавлена: {ex.Message}");
            return;
        }

        var selectedCategory = category.SelectedItem as string;
        // An image is copied only when one was picked or taken from a catalog hit.
        var storedImagePath = pickedImageSource is null
            ? null
            : CopyProductImage(product.Id, pickedImageSource);
        var productIndex = products.FindIndex(p => p.Id == product.Id);
        // When the product is in the in-memory list, the record is replaced with a copy. A blank
        // category or a missing copied image keeps the existing value.
        if (productIndex >= 0)
        {
            products[productIndex] = products[productIndex] with
            {
                Category = string.IsNullOrWhiteSpace(selectedCategory) ? products[productIndex].Category : selectedCategory,
                ImagePath = storedImagePath ?? products[productIndex].ImagePath
            };
            product = products[productIndex];
        }

        // Keeps one item per supplier and product: an existing pair is replaced under its old Id,
        // otherwise a new item is added.
        var existingIndex = supplierItems.FindIndex(
            x => x.SupplierId == supplier.Id &&
                 x.ProductId == product.Id);
        var existingId = existingIndex >= 0 ? supplierItems[existingIndex].Id : Guid.NewGuid();
        var item = new SupplierCatalogItem(
            existingId,
            storeId,
            supplier.Id,
            product.Id,
            product.NameRu,
            Money.Somoni(Math.Round(parsedPrice, 2)),
            true);
        if (existingIndex >= 0)
        {
            supplierItems[existingIndex] = item;
        }
        else
        {
            supplierItems.Add(item);
        }

        // The audit entry is added before persisting, so it is saved together with the catalog
        // change.
        AddAudit(
            AuditAction.SupplierCatalogImported,
            nameof(SupplierCatalogItem),
            item.Id,
            new { supplier = supplier.Name, product = product.NameRu, purchasePrice = item.PurchasePrice.Amount });
        await PersistReferenceDataChangeAsync();
        // The product is submitted to the shared catalog unless an adopted suggestion's normalized
        // name still equals the final text. The submitted price is the sale price when above 0,
        // otherwise the purchase price; for example, sale 0 and purchase 8.5 submit 8.5.
        if (!(adoptedCatalogItem is not null && CatalogNormalization.Normalize(adoptedCatalogItem.Name) == CatalogNormalization.Normalize(nameBox.Text)))
        {
            SubmitNewProductToCatalog(nameBox.Text, parsedSalePrice > 0 ? parsedSalePrice : parsedPrice);
        }
        PlaySuccessAnimation("Товар сохранен");
        // The UI refresh comes after persisting, so views are rebuilt from the updated lists.
        RefreshAll();
        ShowAction($"Товар поставщика сохранен: {supplier.Name} · {product.NameRu} · {item.PurchasePrice.Amount:0.00} TJS.");
    }

    private async void SupplierAdd_Click(object sender, RoutedEventArgs e)
    {
        // Adding suppliers needs the same direct inventory edit rights as adding supplier
        // products.
        if (!RequireDirectInventoryEdit())
        {
            return;
        }
        var name = new TextBox { Header = "Название" };
        var phone = new TextBox { Header = "Телефон" };
        var note = new TextBox { Header = "Заметка" };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(name);
        panel.Children.Add(phone);
        panel.Children.Add(note);
        var dialog = new ContentDialog
        {
            Title = "Новый поставщик",
            Content = panel,
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(name.Text))
        {
            return;
        }
        // The name is trimmed, and a blank phone or note is stored as null.
        var supplier = new Supplier(Guid.NewGuid(), storeId, name.Text.Trim(), NullIfWhiteSpace(phone.Text), NullIfWhiteSpace(note.Text), true);
        suppliers.Add(supplier);
        AddAudit(AuditAction.SupplierChanged, nameof(Supplier), supplier.Id, new { supplier.Name, supplier.Phone });
        await PersistReferenceDataChangeAsync();
        // Selects the new supplier in the list right after it is persisted.
        SuppliersList.SelectedItem = supplier;
        ShowAction($"Поставщик сохранен: {supplier.Name}.");
    }

    #endregion
}
