/*
 * Builds and runs a modal dialog that collects supplier invoice lines and, when the user confirms
 * with at least one line, passes them to SaveInvoiceAsync. A debounced search fills a catalog
 * suggestion list. Picking a suggestion finds or creates a local product, and the product
 * selection drives the active supplier offers (cheapest first), the supplier box and the price and
 * pack-count boxes. All controls, draft collections and flags are locals captured by nested
 * functions and event handlers, so each call gets its own dialog state. Adding a line validates
 * every field in one pass, and the total is refreshed after each add or remove.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    private async Task ShowNewInvoiceDialogAsync()
    {
        // SyncCatalogFromUserInputs runs before the emptiness checks, so they see the products it
        // leaves behind. With no products the user is sent to the inventory page; with no
        // suppliers only a message is shown.
        SyncCatalogFromUserInputs();
        if (products.Count == 0)
        {
            ShowAction("Сначала добавьте хотя бы один товар в справочник или импортируйте каталог.");
            await ShowInventoryPageAsync();
            return;
        }

        if (suppliers.Count == 0)
        {
            ShowAction("Сначала добавьте хотя бы одного поставщика.");
            return;
        }

        var productChoices = new ObservableCollection<InvoiceProductChoice>();
        var offerChoices = new ObservableCollection<SupplierOfferChoice>();
        var invoiceLines = new ObservableCollection<InvoiceDraftLineRow>();
        // Remembers the last piece price written automatically, so SetPiecePriceValue can tell an
        // auto-filled value, which it replaces, from a user-typed one, which it keeps.
        var lastAutoPiecePriceText = string.Empty;
        // Re-entrancy guard, set while the expiry handler rewrites the box so that the TextChanged
        // caused by its own write is ignored.
        var formattingExpiryText = false;
        // Query captured at the last user keystroke; the timer tick searches for this value rather
        // than the box's current text.
        var pendingCatalogQuery = string.Empty;

        // Debounce: each user keystroke stops and restarts this timer, so a search runs only after
        // typing pauses for 350 ms.
        var catalogSearchTimer = new Microsoft.UI.Xaml.DispatcherTimer();
        catalogSearchTimer.Interval = TimeSpan.FromMilliseconds(350);

        var searchBox = new AutoSuggestBox
        {
            PlaceholderText = "Сначала напишите название выпуска и перейдите в товар",
            Text = string.Empty,
            MinWidth = 560
        };

        // Starts unbound and is bound to invoiceCatalogSuggestions only after a search has run.
        var catalogList = new ListView
        {
            ItemsSource = null,
            DisplayMemberPath = nameof(CatalogSuggestionRow.Detail),
            MaxHeight = 150
        };

        var productList = new ListView
        {
            ItemsSource = productChoices,
            DisplayMemberPath = nameof(InvoiceProductChoice.Display),
            MaxHeight = 170,
            Header = "Все найденные товары"
        };

        var supplierBox = new ComboBox
        {
            ItemsSource = suppliers,
            DisplayMemberPath = nameof(Ixroto.Domain.Inventory.Supplier.Name),
            SelectedIndex = 0,
            MinWidth = 260
        };

        var quantityBox = new TextBox
        {
            Text = "1",
            PlaceholderText = "Кол-во"
        };

        var purchasePriceBox = new TextBox
        {
            Text = "0",
            PlaceholderText = "Закупка"
        };

        var salePriceBox = new TextBox
        {
            Text = "0",
            PlaceholderText = "Продажа POS"
        };

        var packageCountBox = new TextBox
        {
            Text = string.Empty,
            PlaceholderText = "Кол-во внутри упаковки"
        };

        var piecePriceHintBox = new TextBox
        {
            Text = string.Empty,
            PlaceholderText = "Цена продажи за 1 штуку"
        };

        var longTermExpiryButton = new ToggleButton
        {
            Content = "Долгосрочно / нет срока",
            IsChecked = false,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        var expiryBox = new TextBox
        {
            PlaceholderText = "31/12/2028"
        };

        // Default batch code is a month-day-hour-minute stamp plus the number the next line will
        // get; AddInvoiceLine renumbers it after each add.
        var batchBox = new TextBox
        {
            Text = $"INV-{DateTimeOffset.Now:MMddHHmm}-1"
        };

        var offerList = new ListView
        {
            ItemsSource = offerChoices,
            DisplayMemberPath = nameof(SupplierOfferChoice.Display),
            MaxHeight = 150
        };

        var lineList = new ListView
        {
            ItemsSource = invoiceLines,
            SelectionMode = ListViewSelectionMode.Single,
            MinHeight = 150
        };

        // Same format UpdateInvoiceLineSummary writes, shown here for an empty invoice.
        var totalText = new TextBlock { Text = "Итого: 0.00 TJS · строк 0 · поставщиков 0" };

        // Hidden until AddInvoiceLine finds problems, and its text is then replaced by the joined
        // messages. Checking the long-term toggle hides it again.
        var validationText = new TextBlock
        {
            Text = "Строка не добавлена: выберите товар, поставщика, срок годности и укажите корректную закупочную цену за 1 выпуск.",
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 212, 73, 73)),
            Margin = new Thickness(0, 8, 0, 0)
        };

        var addLineButton = new Button { Content = "Добавить строку" };
        var removeLineButton = new Button { Content = "Удалить выбранную строку" };

        // Searches for the saved query, then rebinds the suggestion list so it shows the results.
        async Task RunCatalogSearchAsync()
        {
            await SearchCatalogAsync(pendingCatalogQuery, 100);
            ApplyInvoiceCatalogSearchResult();
        }

        void ApplyInvoiceCatalogSearchResult()
        {
            // Setting null before reassigning forces the ListView to re-read the collection even
            // when the same instance is assigned again.
            catalogList.ItemsSource = null;
            catalogList.ItemsSource = invoiceCatalogSuggestions;
        }

        catalogSearchTimer.Tick += async (_, _) =>
        {
            // Stopping first makes the tick fire once per pause instead of every 350 ms while the
            // search is awaited.
            catalogSearchTimer.Stop();
            await RunCatalogSearchAsync();
        };

        searchBox.TextChanged += (_, args) =>
        {
            // Only typing starts a catalog search; programmatic writes, such as the item name set
            // after a suggestion is picked, do not.
            if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
            {
                return;
            }

            pendingCatalogQuery = searchBox.Text;
            catalogSearchTimer.Stop();
            catalogSearchTimer.Start();
        };

        // This second handler runs for every change reason, so the local product list also follows
        // text set by code.
        searchBox.TextChanged += (_, _) =>
        {
            UpdateInvoiceProductChoices();
        };

        catalogList.SelectionChanged += (_, args) =>
        {
            if (catalogList.SelectedItem is not CatalogSuggestionRow row)
            {
                return;
            }

            var item = row.Item;
            // Matches a local product by comparing normalized names. If none matches, a product is
            // made from the catalog item with unit "Штука", its reference price rounded to 2
            // places (or 0 when not positive) and its manufacturer (or empty).
            var normalized = Ixroto.Application.Catalog.CatalogNormalization.Normalize(item.Name);
            var localProduct = products.FirstOrDefault(p => Ixroto.Application.Catalog.CatalogNormalization.Normalize(p.NameRu) == normalized);
            if (localProduct is null)
            {
                localProduct = FindOrCreateProductFromSupplierItem(
                    item.Name,
                    null,
                    "Штука",
                    Ixroto.Domain.Money.Somoni(item.ReferencePrice > 0 ? decimal.Round(item.ReferencePrice, 2) : 0),
                    item.Manufacturer ?? string.Empty);
            }

            // The filter is set to the item name and the choices are rebuilt at once, so the
            // matched product can be found among productChoices before it is selected.
            searchBox.Text = item.Name;
            UpdateInvoiceProductChoices();
            var choice = productChoices.FirstOrDefault(c => c.Product.Id == localProduct.Id);
            if (choice is not null)
            {
                // Selecting raises SelectionChanged, which calls UpdateInvoiceOfferChoices and
                // overwrites the sale price and pack count from the product. The catalog item's
                // values below are applied after that, so they win when present.
                productList.SelectedItem = choice;
            }

            if (item.ReferencePrice > 0)
            {
                salePriceBox.Text = item.ReferencePrice.ToString("0.00", CultureInfo.InvariantCulture);
            }

            // A pack size of 1 or less leaves whatever count the product selection suggested.
            if (item.PackSize > 1)
            {
                packageCountBox.Text = item.PackSize.ToString(CultureInfo.InvariantCulture);
            }

            // Clearing the selection lets the same suggestion be picked again. The
            // SelectionChanged this raises carries no row, so the guard at the top returns.
            catalogList.SelectedItem = null;
            ApplyInvoiceCatalogSearchResult();
        };

        // Selection chain: product, then offers, then the first offer selects the supplier and
        // purchase price through SyncSelectedInvoiceOffer.
        productList.SelectionChanged += (_, _) => UpdateInvoiceOfferChoices();

        offerList.SelectionChanged += (_, _) => SyncSelectedInvoiceOffer();

        // The piece-price hint is recomputed whenever either of its inputs changes.
        salePriceBox.TextChanged += (_, _) => UpdatePiecePriceHint();
        packageCountBox.TextChanged += (_, _) => UpdatePiecePriceHint();

        // With no expiry required, the box is cleared and disabled and AddInvoiceLine uses
        // LongTermExpirationDate. Any shown validation message is hidden.
        longTermExpiryButton.Checked += (_, _) =>
        {
            expiryBox.IsEnabled = false;
            expiryBox.Text = string.Empty;
            expiryBox.PlaceholderText = "Срок не требуется";
            validationText.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        };

        // Unchecking re-enables the box but restores no text; the user has to type a date again.
        longTermExpiryButton.Unchecked += (_, _) =>
        {
            expiryBox.IsEnabled = true;
            expiryBox.PlaceholderText = "31/12/2028";
        };

        // Rewrites typed text through FormatExpiryDateInput and moves the caret to the end.
        // Returning when the text is unchanged also stops the loop the write would otherwise
        // start.
        expiryBox.TextChanged += (_, _) =>
        {
            if (formattingExpiryText)
            {
                return;
            }

            var formatted = FormatExpiryDateInput(expiryBox.Text);
            if (formatted == expiryBox.Text)
            {
                return;
            }

            formattingExpiryText = true;
            expiryBox.Text = formatted;
            expiryBox.Select(expiryBox.Text.Length, 0);
            formattingExpiryText = false;
        };

        addLineButton.Click += (_, _) => AddInvoiceLine();

        // Removes only the selected row and refreshes the totals; with nothing selected it does
        // nothing.
        removeLineButton.Click += (_, _) =>
        {
            if (lineList.SelectedItem is InvoiceDraftLineRow row)
            {
                invoiceLines.Remove(row);
                UpdateInvoiceLineSummary();
            }
        };

        // Initial fill with an empty filter. Selection handlers are already attached, so selecting
        // the first product also loads its offers and prices.
        UpdateInvoiceProductChoices();

        // The layout follows the numbered steps: search, pick the product and offer, enter
        // supplier, prices and expiry, then add lines.
        var panel = new StackPanel { Spacing = 8, MinWidth = 860 };
        panel.Children.Add(new TextBlock { Text = "1. Найдите товар в локальном каталоге по названию, SKU или штрихкоду и выберите его.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(searchBox);
        panel.Children.Add(catalogList);
        panel.Children.Add(new TextBlock { Text = "2. Найденный товар появится в таблице ниже, после чего выберите нужную строку.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(productList);
        panel.Children.Add(offerList);
        panel.Children.Add(new TextBlock { Text = "3. Укажите поставщика, цены и срок годности, затем добавьте строку в накладную.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(supplierBox);

        var priceRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        priceRow.Children.Add(quantityBox);
        priceRow.Children.Add(purchasePriceBox);
        priceRow.Children.Add(salePriceBox);
        priceRow.Children.Add(packageCountBox);
        priceRow.Children.Add(piecePriceHintBox);
        panel.Children.Add(priceRow);

        var expiryRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        expiryRow.Children.Add(expiryBox);
        expiryRow.Children.Add(longTermExpiryButton);
        expiryRow.Children.Add(batchBox);
        panel.Children.Add(expiryRow);

        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttonRow.Children.Add(addLineButton);
        buttonRow.Children.Add(removeLineButton);
        panel.Children.Add(buttonRow);

        panel.Children.Add(validationText);
        panel.Children.Add(new TextBlock { Text = "Строки накладной" });
        panel.Children.Add(lineList);
        panel.Children.Add(totalText);

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Новая накладная",
            PrimaryButtonText = "Сохранить накладную",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            Content = new ScrollViewer { Content = panel }
        };

        // Cancelling the click keeps the dialog open while the invoice has no lines.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (invoiceLines.Count == 0)
            {
                args.Cancel = true;
                ShowAction("Добавьте хотя бы одну строку накладной.");
            }
        };

        // Any result other than the primary button discards the draft lines without saving.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        await SaveInvoiceAsync(invoiceLines.Select(row => row.Line).ToList());

        // Keeps the previously selected product if it is still in the filtered list, otherwise
        // selects the first. The list is capped at 80 products ordered by NameRu.
        void UpdateInvoiceProductChoices()
        {
            var selectedId = (productList.SelectedItem as InvoiceProductChoice)?.Product.Id;
            productChoices.Clear();
            foreach (var product in products
                         .Where(ProductMatchesInvoiceSearch)
                         .OrderBy(p => p.NameRu)
                         .Take(80))
            {
                productChoices.Add(new InvoiceProductChoice(product));
            }

            if (productChoices.Count > 0)
            {
                productList.SelectedItem = productChoices.FirstOrDefault(c => c.Product.Id == selectedId) ?? productChoices[0];
            }
        }

        // A blank filter matches every product. Otherwise the product matches if SearchMatches
        // accepts any of the six fields: name, SKU, barcode, manufacturer, dosage or category.
        bool ProductMatchesInvoiceSearch(Ixroto.Domain.Inventory.Product product)
        {
            var filter = searchBox.Text;
            if (string.IsNullOrWhiteSpace(filter))
            {
                return true;
            }

            return new[] { product.NameRu, product.Sku, product.Barcode, product.Manufacturer, product.Dosage, product.Category }
                .Any(value => SearchMatches(value, filter));
        }

        // Lists active supplier items for the selected product, cheapest purchase price first, and
        // skips items whose supplier is not in suppliers. Each product change overwrites the sale
        // price and pack count. With no offers, the purchase price is reset to 0 while the
        // supplier box keeps its value.
        void UpdateInvoiceOfferChoices()
        {
            offerChoices.Clear();
            if (productList.SelectedItem is not InvoiceProductChoice selectedProduct)
            {
                packageCountBox.Text = string.Empty;
                piecePriceHintBox.Text = string.Empty;
                return;
            }

            var offers = supplierItems
                .Where(item => item.ProductId == selectedProduct.Product.Id && item.IsActive)
                .OrderBy(item => item.PurchasePrice.Amount);

            foreach (var item in offers)
            {
                var supplier = suppliers.FirstOrDefault(x => x.Id == item.SupplierId);
                if (supplier is not null)
                {
                    offerChoices.Add(new SupplierOfferChoice(supplier, item));
                }
            }

            salePriceBox.Text = PrimarySellPrice(selectedProduct.Product).ToString("0.00", CultureInfo.InvariantCulture);
            packageCountBox.Text = SuggestedPackageCount(selectedProduct.Product)?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

            if (offerChoices.Count > 0)
            {
                // Selecting the first, cheapest offer fills the supplier and purchase price
                // through SyncSelectedInvoiceOffer.
                offerList.SelectedIndex = 0;
            }
            else
            {
                purchasePriceBox.Text = "0";
            }

            UpdatePiecePriceHint();
        }

        // Matches the supplier box entry by Id and writes the offer's purchase price with 2
        // decimals in invariant format, the same format TryParseDecimalInput later reads.
        void SyncSelectedInvoiceOffer()
        {
            if (offerList.SelectedItem is SupplierOfferChoice offer)
            {
                supplierBox.SelectedItem = suppliers.FirstOrDefault(x => x.Id == offer.Supplier.Id);
                purchasePriceBox.Text = offer.Item.PurchasePrice.Amount.ToString("0.00", CultureInfo.InvariantCulture);
            }
        }

        // Fills the per-piece price from the sale price and pack count. Without a selected product
        // or a parseable sale price, it clears only the auto-filled value.
        void UpdatePiecePriceHint()
        {
            if (productList.SelectedItem is not InvoiceProductChoice selectedProduct
                || !TryParseDecimalInput(salePriceBox.Text, out var salePrice))
            {
                SetPiecePriceValue(string.Empty);
                return;
            }

            var suggestedPackageCount = SuggestedPackageCount(selectedProduct.Product);
            // A pack count must be a whole number above 1; otherwise the suggested count from the
            // name or units is used and written back into the box unless the user is editing it.
            if (!TryParseDecimalInput(packageCountBox.Text, out var packageCount) || packageCount <= 1 || packageCount != decimal.Truncate(packageCount))
            {
                if (suggestedPackageCount is null)
                {
                    SetPiecePriceValue(string.Empty);
                    piecePriceHintBox.PlaceholderText = "Введите кол-во внутри упаковки";
                    return;
                }

                packageCount = suggestedPackageCount.Value;
                if (packageCountBox.FocusState == FocusState.Unfocused)
                {
                    packageCountBox.Text = suggestedPackageCount.Value.ToString(CultureInfo.InvariantCulture);
                }
            }

            // Guards the int cast below; a count above int.MaxValue shows a placeholder instead of
            // a price.
            if (packageCount > int.MaxValue)
            {
                SetPiecePriceValue(string.Empty);
                piecePriceHintBox.PlaceholderText = "Слишком большое кол-во внутри";
                return;
            }

            var pieceCount = (int)packageCount;
            // The placeholder shows the recommendation even when the box holds a user-typed price
            // that SetPiecePriceValue keeps.
            var piecePrice = InvoicePriceSuggestion.FormatPiecePrice(InvoicePriceSuggestion.SuggestPiecePrice(salePrice, pieceCount));
            piecePriceHintBox.PlaceholderText = string.IsNullOrWhiteSpace(piecePrice)
                ? "Укажите цену за штуку"
                : $"Рекомендовано {piecePrice} TJS за 1 из {pieceCount}";
            SetPiecePriceValue(piecePrice);
        }

        // Overwrites the box only when it is empty or still shows the last auto value. Example:
        // auto writes "2.50", the user types "3.00"; later recalculations keep "3.00" but still
        // record the new auto value.
        void SetPiecePriceValue(string value)
        {
            if (string.IsNullOrWhiteSpace(piecePriceHintBox.Text) || string.Equals(piecePriceHintBox.Text, lastAutoPiecePriceText, StringComparison.Ordinal))
            {
                piecePriceHintBox.Text = value;
            }

            lastAutoPiecePriceText = value;
        }

        // The count parsed from name plus dosage wins when it is above 1. Otherwise the largest
        // sellable unit factor above 1 and up to 10000 is used, but only if it is whole. Factors
        // 10 and 2.5 give 10; a single factor of 2.5 gives null.
        int? SuggestedPackageCount(Ixroto.Domain.Inventory.Product product)
        {
            var nameParts = inventoryImportService.ParseProductNameParts(product.NameRu + " " + product.Dosage);
            if (nameParts.PackageCount is > 1)
            {
                return nameParts.PackageCount;
            }

            var factor = product.Units
                .Where(unit => unit.IsSellable && unit.FactorToBase > 1m && unit.FactorToBase <= 10000m)
                .Select(unit => unit.FactorToBase)
                .OrderByDescending(value => value)
                .FirstOrDefault();
            return factor > 1m && factor == decimal.Truncate(factor) ? (int)factor : null;
        }

        // Collects every validation problem first, so the user sees all of them at once, and adds
        // nothing unless the list is empty.
        void AddInvoiceLine()
        {
            validationText.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            validationText.Text = string.Empty;
            var messages = new List<string>();

            InvoiceProductChoice? product = null;
            if (productList.SelectedItem is InvoiceProductChoice selectedChoice)
            {
                product = selectedChoice;
            }
            if (product is null)
            {
                messages.Add("выберите товар из списка");
            }

            Ixroto.Domain.Inventory.Supplier? supplier = supplierBox.SelectedItem as Ixroto.Domain.Inventory.Supplier;
            if (supplier is null)
            {
                messages.Add("выберите поставщика");
            }

            if (!TryParseDecimalInput(quantityBox.Text, out var packageQuantity) || packageQuantity <= 0)
            {
                messages.Add("укажите количество больше 0");
            }

            if (!TryParseDecimalInput(purchasePriceBox.Text, out var purchasePrice) || purchasePrice < 0)
            {
                messages.Add("укажите закупочную цену 0 или больше");
            }

            if (!TryParseDecimalInput(salePriceBox.Text, out var salePrice) || salePrice <= 0)
            {
                messages.Add("укажите цену продажи в POS больше 0");
            }

            // expirationDate keeps LongTermExpirationDate unless a typed date parses and replaces
            // it.
            var longTermExpiration = longTermExpiryButton.IsChecked == true;
            var expirationDate = LongTermExpirationDate;
            if (!longTermExpiration)
            {
                if (string.IsNullOrWhiteSpace(expiryBox.Text))
                {
                    messages.Add("укажите срок годности или нажмите «Долгосрочно / нет срока»");
                }
                else if (!TryParseDisplayExpiryDate(expiryBox.Text, out expirationDate))
                {
                    messages.Add("срок годности должен быть в формате dd/mm/yyyy, например 31/12/2028");
                }
            }

            decimal? piecePrice = null;
            int? packageCount = null;
            // The pack count is optional and validated only when text is present; if given, it
            // must be a whole number from 2 up to int.MaxValue.
            if (!string.IsNullOrWhiteSpace(packageCountBox.Text))
            {
                if (!TryParseDecimalInput(packageCountBox.Text, out var enteredPackageCount)
                    || enteredPackageCount <= 1
                    || enteredPackageCount != decimal.Truncate(enteredPackageCount)
                    || enteredPackageCount > int.MaxValue)
                {
                    messages.Add("кол-во внутри упаковки должно быть целым числом больше 1");
                }
                else
                {
                    packageCount = (int)enteredPackageCount;
                }
            }

            // A piece price is accepted only together with a valid pack count, and is rounded to 2
            // places.
            if (!string.IsNullOrWhiteSpace(piecePriceHintBox.Text))
            {
                if (!TryParseDecimalInput(piecePriceHintBox.Text, out var enteredPiecePrice)
                    || enteredPiecePrice <= 0)
                {
                    messages.Add("цена за 1 штуку внутри должна быть больше 0");
                }
                else if (packageCount is null)
                {
                    messages.Add("для цены за штуку сначала укажите кол-во внутри упаковки");
                }
                else
                {
                    piecePrice = decimal.Round(enteredPiecePrice, 2);
                }
            }

            if (messages.Count > 0)
            {
                var message = "Строка не добавлена: " + string.Join("; ", messages) + ".";
                validationText.Text = message;
                validationText.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                ShowAction(message);
                return;
            }

            // Narrows product and supplier to non-null for the code below; the message check above
            // already covers both cases.
            if (product is null || supplier is null)
            {
                return;
            }

            // An empty batch box falls back to a stamped code numbered for this line.
            var batch = DefaultIfEmpty(batchBox.Text, $"INV-{DateTimeOffset.Now:MMddHHmm}-{invoiceLines.Count + 1}");
            // Example: 3 packs of 10 bought at 25 give inventory quantity 30, pack price 25.00 and
            // piece cost 2.5. Without a pack count the size is 1, so quantity stays 3 and piece
            // cost equals pack price.
            var packageSize = packageCount is > 1 ? packageCount.Value : 1m;
            var inventoryQuantity = decimal.Round(packageQuantity * packageSize, 6);
            var purchasePackagePrice = decimal.Round(purchasePrice, 2);
            var purchasePiecePrice = decimal.Round(purchasePrice / packageSize, 6);
            var line = new InvoiceDraftLine(
                product.Product,
                supplier,
                packageQuantity,
                inventoryQuantity,
                batch,
                expirationDate,
                Ixroto.Domain.Money.Somoni(purchasePackagePrice),
                Ixroto.Domain.Money.Somoni(purchasePiecePrice),
                Ixroto.Domain.Money.Somoni(decimal.Round(salePrice, 2)),
                packageCount,
                piecePrice is null ? null : Ixroto.Domain.Money.Somoni(piecePrice.Value));

            invoiceLines.Add(new InvoiceDraftLineRow(line));
            // Resets the per-line fields for the next entry and keeps product, supplier and
            // prices. Unchecking the toggle raises Unchecked, which re-enables the expiry box.
            batchBox.Text = $"INV-{DateTimeOffset.Now:MMddHHmm}-{invoiceLines.Count + 1}";
            quantityBox.Text = "1";
            expiryBox.Text = string.Empty;
            longTermExpiryButton.IsChecked = false;
            UpdateInvoiceLineSummary();
            ShowAction($"Добавлена строка накладной: {product.Product.NameRu} · {supplier.Name}.");
        }

        // The total is the sum of pack quantity times pack purchase price: lines of 3×25 and 1×10
        // give 85.00. Suppliers are counted once per distinct Id.
        void UpdateInvoiceLineSummary()
        {
            var total = invoiceLines.Sum(x => x.Line.PackageQuantity * x.Line.PurchasePackagePrice.Amount);
            var suppliersCount = invoiceLines.Select(x => x.Line.Supplier.Id).Distinct().Count();
            totalText.Text = $"Итого: {total:0.00} TJS · строк {invoiceLines.Count} · поставщиков {suppliersCount}";
        }
    }
}
