using System.Collections.ObjectModel;
using Ixroto.Domain;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Network;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    // Another copy stands in MainWindow.IncomingInvoice.cs, the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// These rows may be placeholders with a null Product, so callers check Product before using
    /// it.
    /// </summary>
    private sealed class InvoiceProductChoice
    {
        public Product Product { get; set; } = null!;
        public string DisplayText { get; set; } = string.Empty;
    }
#endif

    // Another copy stands in MainWindow.IncomingInvoice.cs, the one built.
#if IXROTO_OTHER_VERSION
    private sealed class SupplierOfferChoice
    {
        public SupplierCatalogItem Offer { get; set; } = null!;
        public string DisplayText { get; set; } = string.Empty;
    }
#endif

    // Another copy stands in MainWindow.IncomingInvoice.cs, the one built.
#if IXROTO_OTHER_VERSION
    private sealed class InvoiceDraftLineRow
    {
        public InvoiceDraftLine Line { get; set; } = null!;
        public string DisplayText { get; set; } = string.Empty;

        public InvoiceDraftLineRow(InvoiceDraftLine line)
        {
            Line = line;
            var measurement = string.IsNullOrWhiteSpace(line.Product.MeasurementName) ? "шт." : line.Product.MeasurementName;
            DisplayText = line.Product.Key +
                $" · {line.Supplier.Name} · {line.PackageCount?.ToString() ?? "-"} шт. · " +
                $"{line.QuantityBase:0.##} {measurement} · закупка {line.PurchaseUnitCost.Amount:0.00} · POS {line.SalePrice.Amount:0.00} TJS";
        }
    }
#endif

    public async void OpenPurchaseInvoice()
    {
        if (!RequireDirectInventoryEdit())
        {
            return;
        }
        if (products.Count == 0)
        {
            ShowAction("Накладная не создана: сначала добавьте или импортируйте товары.");
            return;
        }
        if (suppliers.Count == 0)
        {
            ShowAction("Накладная не создана: сначала добавьте поставщика.");
            return;
        }

        var productChoices = new ObservableCollection<InvoiceProductChoice>();
        var offerChoices = new ObservableCollection<SupplierOfferChoice>();
        var invoiceLines = new ObservableCollection<InvoiceDraftLineRow>();
        var searchBox = new AutoSuggestBox { PlaceholderText = "Сначала найдите товар: название, штрихкод, SKU..." };
        var catalogChoices = new ObservableCollection<CatalogSuggestionRow>();
        var catalogHeader = new TextBlock
        {
            Text = "Из общего каталога (нажмите, чтобы добавить стандартный товар)",
            FontWeight = FontWeights.SemiBold,
            Visibility = Visibility.Collapsed
        };
        var catalogList = new ListView { ItemsSource = catalogChoices, DisplayMemberPath = "Display", Height = 104, Visibility = Visibility.Collapsed };
        var productList = new ListView { ItemsSource = productChoices, DisplayMemberPath = "DisplayText", SelectedIndex = 0, Height = 170 };
        var offerList = new ListView { ItemsSource = offerChoices, DisplayMemberPath = "DisplayText", SelectedIndex = 0, Height = 130 };
        var supplierBox = new ComboBox
        {
            Header = "Поставщик, если цены нет в каталоге",
            ItemsSource = suppliers.OrderBy(x => x.Name).ToList(),
            DisplayMemberPath = "Name",
            SelectedIndex = 0
        };
        var purchasePriceBox = new TextBox { Header = "Закупочная цена TJS", Text = "0" };
        var salePriceBox = new TextBox { Header = "Цена продажи в POS TJS", Text = "0" };
        var packageCountBox = new TextBox { Header = "Кол-во штук внутри упаковки", PlaceholderText = "Например 20 для №20" };
        var piecePriceHintBox = new TextBox { Header = "Цена продажи за 1 штуку внутри TJS", PlaceholderText = "Будет предложено автоматически, можно изменить" };
        var quantityBox = new TextBox { Header = "Количество упаковок / позиций на склад", Text = "1" };
        var batchBox = new TextBox { Header = "Партия", Text = $"INV-{DateTimeOffset.Now:MMddHHmm}" };
        var expiryBox = new TextBox { Header = "Срок годности партии (dd/mm/yyyy)", PlaceholderText = "31/12/2028" };
        var longTermExpiryButton = new ToggleButton
        {
            Content = "Долгосрочно / нет срока",
            HorizontalAlignment = HorizontalAlignment.Left
        };
        var directSaleCheck = new CheckBox { Content = "На витрину сразу", IsChecked = false };
        var expiryHost = new StackPanel { Spacing = 6, Children = { expiryBox, longTermExpiryButton } };
        var addButton = new Button { Content = "Добавить строку" };
        var removeButton = new Button { Content = "Удалить строку" };
        var totalText = new TextBlock { FontWeight = FontWeights.SemiBold };
        var validationText = new TextBlock
        { Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 212, 73, 73)), TextWrapping = TextWrapping.WrapWholeWords, Visibility = Visibility.Collapsed };
        var lineList = new ListView { ItemsSource = invoiceLines, DisplayMemberPath = "DisplayText", Height = 160 };
        string lastAutoPiecePriceText = string.Empty;
        bool formattingExpiryText = false;

        // Shows only active offers whose supplier is still known, cheapest package first. A
        // placeholder row with no offer always keeps the list non-empty.
        async void RefreshOffers(string? search)
        {
            Product? product = (productList.SelectedItem as InvoiceProductChoice)?.Product;
            if (product == null)
            {
                offerChoices.Clear();
                offerChoices.Add(new SupplierOfferChoice { DisplayText = "Ничего не найдено: добавьте новый товар или уточните поиск" });
                return;
            }
            var rows = await operationalStore.ListSupplierCatalogItemsAsync(storeId);
            var active = rows.Where(x => x.IsActive && x.ProductId == product.Id)
                .Select(x => new { Offer = x, Supplier = suppliers.FirstOrDefault(s => s.Id == x.SupplierId) })
                .Where(x => x.Supplier != null)
                .OrderBy(x => x.Offer.PackagePrice.Amount)
                .ToList();
            offerChoices.Clear();
            foreach (var row in active)
            {
                offerChoices.Add(new SupplierOfferChoice
                {
                    Offer = row.Offer,
                    DisplayText = $"{row.Supplier!.Name}: {row.Offer.PackagePrice.Amount:0.00} TJS / упак."
                });
            }
            if (offerChoices.Count == 0)
            {
                offerChoices.Add(new SupplierOfferChoice
                {
                    DisplayText = $"Нет предложения для: {product.NameRu}. Можно провести новую закупочную цену."
                });
            }
            offerList.SelectedIndex = 0;
        }

        void RefreshProducts()
        {
            productChoices.Clear();
            foreach (var product in products)
            {
                var barcode = barcodes.FirstOrDefault(x => x.ProductId == product.Id);
                var display = product.NameRu + " · " + product.Key + (barcode == null ? string.Empty : "\nШтрихкод: " + barcode.Value);
                productChoices.Add(new InvoiceProductChoice { Product = product, DisplayText = display });
            }
            if (productChoices.Count == 0)
            {
                productChoices.Add(new InvoiceProductChoice { DisplayText = "Ничего не найдено. Нажмите ниже: добавить новый товар с этим названием" });
            }
            productList.SelectedIndex = 0;
        }

        // The total shown is the purchase cost, quantity times unit cost. The validation checks
        // run again after every change to the rows.
        async void RefreshLines()
        {
            decimal total = 0m;
            HashSet<Guid> suppliersInCart = new();
            foreach (var line in invoiceLines)
            {
                total += line.Line.QuantityBase * line.Line.PurchaseUnitCost.Amount;
                suppliersInCart.Add(line.Line.Supplier.Id);
            }

            totalText.Text = total <= 0m
                ? "Закупочных платежей пока нет. Платежи создаются по поставщикам после строк."
                : $"Будет отдельный долг по каждому поставщику. В корзине поставщиков: {suppliersInCart.Count}. Сумма: {Money.Somoni(total).Format()}";

            var problems = await BuildPurchaseInvoiceValidationIssuesAsync();
            validationText.Text = "Проверка: " + string.Join(" · ", problems.Select(PurchaseInvoiceIssueText));
            validationText.Visibility = problems.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        void SuggestPiecePrice()
        {
            var product = (productList.SelectedItem as InvoiceProductChoice)?.Product;
            // An empty, non-numeric or non-positive count counts as 1, and then no piece price is
            // suggested.
            var count = int.TryParse(packageCountBox.Text.Trim(), out var v) && v > 0 ? v : 1;
            // Leaves the field alone once the user has typed their own piece price. An automatic
            // value can be replaced only while the text still equals the last one this method
            // wrote.
            if (piecePriceHintBox.Text.Trim().Length > 0 && piecePriceHintBox.Text != lastAutoPiecePriceText)
            {
                return;
            }
            if (product != null && count > 1 && TryParsePackagePrice(salePriceBox.Text.Replace(",", "."), out var perPackage))
            {
                // Example: a package sale price of 46.00 with a count of 20 suggests 2.30 per
                // piece.
                piecePriceHintBox.Text = (perPackage.Amount / count).ToString("0.00");
            }
            else
            {
                piecePriceHintBox.Text = string.Empty;
            }
            lastAutoPiecePriceText = piecePriceHintBox.Text;
        }

        // Every check returns early with a message, so nothing is added unless all fields are
        // valid.
        async void AddLine()
        {
            if (productList.SelectedItem is not InvoiceProductChoice { Product: not null } productChoice)
            {
                ShowAction("Ошибка закупки: выберите товар из списка или создайте новый товар поиском выше.");
                return;
            }

            var product = productChoice.Product;
            if (!TryParsePackagePrice(purchasePriceBox.Text, out var purchasePrice))
            {
                ShowAction("Ошибка закупки: проверьте, что закупочная цена за упаковку больше нуля.");
                return;
            }

            if (!TryParsePackagePrice(salePriceBox.Text, out var salePrice))
            {
                ShowAction("Ошибка цены продажи: проверьте, что цена POS больше нуля.");
                return;
            }

            int? packageCount = null;
            var packageText = packageCountBox.Text.Trim();
            if (!string.IsNullOrEmpty(packageText))
            {
                if (!int.TryParse(packageText, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var parsedPackageCount) ||
                    parsedPackageCount <= 0)
                {
                    ShowAction("Количество штук после «№» должно быть целым числом больше нуля. Пример: 20.");
                    return;
                }
                packageCount = parsedPackageCount;
            }

            Money? pieceSalePrice = null;
            // A piece price is kept only when a pack holds more than one piece. For single items a
            // typed piece price is parsed and checked, then dropped.
            var pieceSaleVisible = packageCount.HasValue && packageCount.Value > 1;
            var pieceText = piecePriceHintBox.Text.Trim();
            if (!string.IsNullOrEmpty(pieceText))
            {
                if (!TryParsePackagePrice(pieceText, out var parsedPieceSalePrice))
                {
                    ShowAction("Цена штуки должна быть числом больше нуля.");
                    return;
                }
                pieceSalePrice = parsedPieceSalePrice;
            }

            // An empty expiry means open. A non-empty expiry must be a real DD/MM/YYYY date.
            var expiryDecision = ExpiryInput.Parse(longTermExpiryButton.IsChecked == true ? string.Empty : expiryBox.Text);
            if (expiryDecision.Problem != null)
            {
                ShowAction(expiryDecision.Problem);
                return;
            }
            var batchNumber = batchBox.Text.Trim();
            if (batchNumber.Length == 0 || batchNumber.Length > 80)
            {
                ShowAction("Номер партии обязателен и должен содержать не более 80 символов.");
                return;
            }
            if (!decimal.TryParse(quantityBox.Text?.Trim(),
                    System.Globalization.NumberStyles.Number | System.Globalization.NumberStyles.AllowThousands,
                    System.Globalization.CultureInfo.InvariantCulture, out var quantity))
            {
                ShowAction("Количество должно быть числом больше нуля.");
                return;
            }
            if (quantity <= 0m)
            {
                ShowAction("Количество должно быть числом больше нуля.");
                return;
            }
            // Sums QuantityBase of the rows for this product that carry a piece count. This total
            // is compared with the product's own pack size before the new piece count is added.
            var currentPackages = invoiceLines
                .Where(row => row.Line.Product.Id == product.Id && row.Line.PackageCount.HasValue)
                .Sum(row => row.Line.QuantityBase);
            // A line is rejected when the entered piece count plus the packages already listed
            // would exceed the product's stored pack size.
            if (packageCount.HasValue && packageCount.Value + currentPackages > product.PackageCount)
            {
                ShowAction(
                    $"Для товара «{product.NameRu}» уже указано {product.PackageCount} шт. в упаковке, а в накладной упаковок суммарно {packageCount.Value + currentPackages:0.##}. Исправьте количество штук в упаковке, чтобы оставшиеся штучные позиции вошли в ту же нормальную упаковку.");
                return;
            }

            SupplierCatalogItem? catalog = null;
            Supplier supplier;
            // If catalog price/supplier is present, use supplier terms. Entering a new price
            // with a supplier is the explicit purchase-agreement path and becomes a catalog row.
            if (offerList.SelectedItem is SupplierOfferChoice { Offer: not null } offerChoice)
            {
                catalog = offerChoice.Offer;
                // An offer whose supplier is no longer loaded falls back to the first supplier in
                // the list. RefreshOffers already drops such offers, so this is only reached if
                // the list changes between steps.
                supplier = suppliers.FirstOrDefault(x => x.Id == catalog.SupplierId) ?? suppliers[0];
                // When the typed price equals the offer's amount, the offer's Money value is used
                // in its place, so unit and currency come from the catalog row.
                if (purchasePrice.Amount == catalog.PackagePrice.Amount)
                {
                    purchasePrice = catalog.PackagePrice;
                }
            }
            else
            {
                if (supplierBox.SelectedItem is not Supplier selectedSupplier)
                {
                    ShowAction("Выберите поставщика или найдите один из товаров каталога.");
                    return;
                }
                supplier = selectedSupplier;
            }

            // Unit cost is the package price spread over the pieces inside it, so 120.00 TJS for a
            // pack of 20 gives 6.00 per piece. Without a piece count the whole price is the unit
            // cost. QuantityBase is multiplied by this figure for totals and payables.
            var purchaseUnitCost = new Money(
                purchasePrice.Amount / (packageCount ?? 1m), product.BaseUnitName, purchasePrice.Currency);
            var line = new InvoiceDraftLine(supplier, product, batchNumber, expiryDecision.Date, quantity,
                purchaseUnitCost, salePrice, packageCount,
                packageCount == null ? null : purchasePrice,
                pieceSaleVisible ? pieceSalePrice : null);

            // Lines merge only when product, piece count, batch, expiry and supplier all match.
            // Any difference keeps a separate row, which later becomes its own stock lot.
            int existingIndex = invoiceLines.ToList().FindIndex(row => row.Line.Product.Id == product.Id &&
                                                                      row.Line.PackageCount == packageCount &&
                                                                      row.Line.BatchNumber == line.BatchNumber &&
                                                                      row.Line.ExpirationDate == line.ExpirationDate &&
                                                                      row.Line.Supplier.Id == line.Supplier.Id);
            if (existingIndex >= 0)
            {
                // The merged row sums the quantities but takes every price from the newest entry,
                // so a changed price silently replaces the earlier one for the whole quantity.
                invoiceLines[existingIndex] = new InvoiceDraftLineRow(new InvoiceDraftLine(
                    line.Supplier, line.Product, line.BatchNumber, line.ExpirationDate,
                    invoiceLines[existingIndex].Line.QuantityBase + line.QuantityBase,
                    line.PurchaseUnitCost,
                    line.SalePrice,
                    line.PackageCount,
                    line.PurchasePackagePrice,
                    line.PieceSalePrice));
            }
            else
            {
                invoiceLines.Add(new InvoiceDraftLineRow(line));
            }
            RefreshLines();
        }

        searchBox.TextChanged += (sender, args) =>
        {
            var search = sender.Text;
            var query = SearchRules.Key(search);
            if (query.Length == 0) { RefreshProducts(); }
            else
            {
                productChoices.Clear();
                // Caps the local matches at 200 so a very broad query does not fill the list.
                foreach (var product in products.Where(p => MatchesSearch(p, search)).Take(200))
                {
                    var barcode = barcodes.FirstOrDefault(x => x.ProductId == product.Id);
                    var display = product.NameRu + " · " + product.Key + (barcode == null ? string.Empty : "\nШтрихкод: " + barcode.Value);
                    productChoices.Add(new InvoiceProductChoice { Product = product, DisplayText = display });
                }
                if (productChoices.Count == 0) { productChoices.Add(new InvoiceProductChoice { DisplayText = "Ничего не найдено. Создайте товар (название, штрихкод), затем сразу вернитесь в накладную." }); }
                productList.SelectedIndex = 0;
            }
        };
        var catalogSearchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        string pendingCatalogQuery = string.Empty;
        // Skips the lookup when the box text has changed since the timer started. This prevents
        // showing results for text the user has already edited.
        catalogSearchTimer.Tick += async (_, _) =>
        {
            catalogSearchTimer.Stop();
            if (!string.Equals(pendingCatalogQuery.Trim(), searchBox.Text.Trim(), StringComparison.Ordinal))
            {
                return;
            }
            await LoadSharedCatalogSuggestionsAsync(pendingCatalogQuery, catalogChoices, catalogHeader, catalogList);
        };
        // This second handler on the same event drives only the shared-catalog search. The first
        // handler filters local products with no delay.
        searchBox.TextChanged += (sender, args) =>
        {
            pendingCatalogQuery = sender.Text;
            catalogSearchTimer.Stop();
            if (sender.Text.Trim().Length > 0)
            {
                catalogHeader.Text = "Ищу совпадения в общем каталоге…";
                catalogList.Visibility = Visibility.Visible;
                // A debounce, not a delay after every key: one data-plane read for the final text.
                catalogSearchTimer.Start();
            }
            else
            {
                catalogChoices.Clear();
                catalogHeader.Visibility = Visibility.Collapsed;
                catalogList.Visibility = Visibility.Collapsed;
            }
        };
        productList.SelectionChanged += (sender, args) => RefreshOffers(searchBox.Text);
        offerList.SelectionChanged += (sender, args) =>
        {
            if (offerList.SelectedItem is SupplierOfferChoice { Offer: not null } o)
            {
                supplierBox.SelectedItem = suppliers.FirstOrDefault(x => x.Id == o.Offer.SupplierId) ?? supplierBox.SelectedItem;
                // Choosing an offer overwrites both price fields and the supplier, so any values
                // typed before that are lost.
                purchasePriceBox.Text = o.Offer.PackagePrice.Amount.ToString("0.00");
                // The default POS price is the package purchase price plus 15 percent, so 40.00
                // becomes 46.00. It can still be edited before the line is added.
                salePriceBox.Text = (o.Offer.PackagePrice.Amount * 1.15m).ToString("0.00");
            }
        };

        salePriceBox.TextChanged += (_, _) => SuggestPiecePrice();
        packageCountBox.TextChanged += (_, _) => SuggestPiecePrice();

        // Long-term is only the UI form of existing NULLABLE expiry NULL. Unchecking requires a valid date, never guesses one.
        longTermExpiryButton.Checked += (_, _) => expiryBox.IsEnabled = false;
        longTermExpiryButton.Unchecked += (_, _) => expiryBox.IsEnabled = true;
        expiryBox.TextChanged += (sender, args) =>
        {
            // Stops the handler from running again when it sets the text itself.
            if (formattingExpiryText)
            {
                return;
            }
            if (expiryBox.Text.Trim().Length < 6)
            {
                return;
            }
            // Accept raw `ddmmyyyy`, while showing the slash format automatically. `ExpiryInput`
            // still performs the canonical round-trip-date validation before anything is saved.
            var digits = ExpiryInput.DigitOnly(expiryBox.Text);
            // Reformats only once exactly eight digits are present, for example 31122028 becomes
            // 31/12/2028. The caret is moved to the end so typing can continue.
            if (digits.Length == 8)
            {
                var numbers = digits;
                var formatted = $"{numbers[..2]}/{numbers[2..4]}/{numbers[4..]}";
                if (formatted != expiryBox.Text)
                {
                    formattingExpiryText = true;
                    expiryBox.Text = formatted;
                    expiryBox.SelectionStart = formatted.Length;
                    formattingExpiryText = false;
                }
            }
            var longTerm = longTermExpiryButton.IsChecked == true;
            // Runs without awaiting and is started on every edit after the length check, so
            // previews for earlier text may still be running.
            _ = PreviewBatchResolutionAsync((productList.SelectedItem as InvoiceProductChoice)?.Product, expiryBox.Text,
                batchNumber: null, fixedExpiryLotId: null, longTerm);
        };

        addButton.Click += (_, _) => AddLine();
        removeButton.Click += (_, _) =>
        {
            // Also shows the message when the list is empty. RemoveAt relies on SelectedIndex
            // matching the selected row.
            if (lineList.SelectedItem == null || invoiceLines.Count == 0) ShowAction("Выберите строку накладной.");
            else { invoiceLines.RemoveAt(lineList.SelectedIndex); RefreshLines(); }
        };

        RefreshProducts();
        RefreshOffers(null);
        RefreshLines();

        var fields = new Grid
        {
            ColumnSpacing = 10,
            RowSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
            },
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }
            }
        };
        AddImportField(fields, supplierBox, 0, 0);
        AddImportField(fields, purchasePriceBox, 0, 1);
        AddImportField(fields, salePriceBox, 1, 0);
        AddImportField(fields, quantityBox, 1, 1);
        AddImportField(fields, batchBox, 2, 0);
        AddImportField(fields, expiryHost, 2, 1);
        AddImportField(fields, packageCountBox, 3, 0);
        AddImportField(fields, piecePriceHintBox, 3, 1);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { addButton, removeButton, totalText }
        };

        var content = new StackPanel
        {
            Width = 640,
            Spacing = 10,
            Children = {
                new TextBlock
                {
                    Text = "Накладная строится быстро: найдите товар, выберите предложение поставщика, заполните количество и добавьте строку. Окно останется открытым для следующих позиций.",
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 75, 85, 99))
                },
                searchBox, catalogHeader, catalogList, productList,
                new TextBlock { Text = "Предложения поставщиков для выбранного товара", FontWeight = FontWeights.SemiBold },
                offerList, fields,
                directSaleCheck,
                validationText,
                buttons,
                new TextBlock { Text = "Строки текущей накладной", FontWeight = FontWeights.SemiBold },
                lineList
            }
        };

        var dialog = new ContentDialog
        {
            Title = "Новая приходная накладная",
            Content = new ScrollViewer { Content = content, MaxHeight = 740 },
            PrimaryButtonText = "Оприходовать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        // The deferral keeps the dialog open while the async check runs. Setting Cancel stops it
        // from closing whenever problems remain.
        dialog.PrimaryButtonClick += async (sender, args) =>
        {
            var deferral = args.GetDeferral();
            try
            {
                var issues = await BuildPurchaseInvoiceValidationIssuesAsync();
                if (issues.Count > 0)
                {
                    args.Cancel = true;
                    ShowAction("Накладная не создана: " + string.Join(" ", issues.Select(PurchaseInvoiceIssueText)));
                }
            }
            finally { deferral.Complete(); }
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        // The backup is taken before any invoice, lot or payable is written, so all of them come
        // after it.
        await CreateLocalBackupAsync("before-purchase-invoice", false);

        var lines = invoiceLines.Select(x => x.Line).ToList();
        int supplierInvoiceCount = 0;
        // Produces one invoice, one payable and one audit entry for each supplier. Lines from
        // several suppliers never share an invoice.
        foreach (var supplierGroup in lines.GroupBy(x => x.Supplier.Id))
        {
            var supplier = supplierGroup.First().Supplier;
            var purchaseLines = supplierGroup.Select(line => new PurchaseInvoiceLine(
                Guid.NewGuid(),
                line.Product.Id,
                line.BatchNumber,
                line.ExpirationDate,
                line.QuantityBase,
                line.PurchaseUnitCost,
                line.SalePrice)).ToList();
            var invoice = new PurchaseInvoice(
                Guid.NewGuid(),
                storeId,
                supplier.Id,
                $"INV-{(purchaseInvoices.Count + supplierInvoiceCount + 1):0000}",
                DateOnly.FromDateTime(DateTime.Today),
                DateTimeOffset.UtcNow,
                purchaseLines);
            purchaseInvoices.Add(invoice);
            supplierInvoiceCount++;

            foreach (var line in supplierGroup)
            {
                // Updates the supplier's existing catalog row for this product in place so its Id
                // is kept. If there is none, a new row is added.
                int productCatalogIndex = supplierItems.FindIndex(x => x.SupplierId == supplier.Id && x.ProductId == line.Product.Id);
                var offer = new SupplierCatalogItem(
                    productCatalogIndex >= 0 ? supplierItems[productCatalogIndex].Id : Guid.NewGuid(),
                    storeId,
                    supplier.Id,
                    line.Product.Id,
                    line.Product.NameRu,
                    line.PurchasePackagePrice,
                    true);
                if (productCatalogIndex >= 0) { supplierItems[productCatalogIndex] = offer; }
                else { supplierItems.Add(offer); }

                // A pack with more than one piece gets or updates a package measurement. Otherwise
                // the main sell price is changed.
                var updatedProduct = line.PackageCount is > 1
                        ? AddOrUpdateProductMeasurement(line.Product, PackageMeasurementName(line.PackageCount!.Value), line.SalePrice, line.PackageCount!.Value)
                        : UpdatePrimarySellPrice(line.Product, line.SalePrice);
                if (line.PieceSalePrice != null && line.PackageCount is > 1)
                {
                    // Builds on the product returned by the previous step so the package
                    // measurement is not lost when the piece measurement is added.
                    updatedProduct = AddOrUpdateProductMeasurement(updatedProduct, "Штука", line.PieceSalePrice.Value, 1m);
                }
                // Swaps the product in place by Id. Later lines for the same product start from
                // the stored line.Product, not from this updated copy.
                products = products.Select(x => x.Id == updatedProduct.Id ? updatedProduct : x).ToList();

                lots.Add(new InventoryLot(
                    Guid.NewGuid(),
                    storeId,
                    line.Product.Id,
                    line.BatchNumber,
                    line.ExpirationDate,
                    line.QuantityBase,
                    line.PurchaseUnitCost,
                    DateTimeOffset.UtcNow));

                // Direct sale is applied to every line as a received transfer from reserve to the
                // store floor.
                if (directSaleCheck.IsChecked == true)
                {
                    var moved = new StockTransfer(
                        Guid.NewGuid(), storeId, line.Product.Id, line.Product.NameRu,
                        StockLocation.ReserveStock, StockLocation.Store,
                        line.QuantityBase, TransferStatus.Received, DateTimeOffset.UtcNow,
                        currentUser.Id, DateTimeOffset.UtcNow);
                    await operationalStore.UpsertTransferAsync(moved);
                    transfers.Add(moved);
                }
            }

            // Totals come from QuantityBase times unit cost. Nothing is paid yet, so the
            // outstanding amount equals the total.
            var total = Money.Somoni(purchaseLines.Sum(x => x.QuantityBase * x.UnitCost.Amount));
            var payable = new SupplierPayable(Guid.NewGuid(), storeId, supplier.Id, invoice.Id, total, Money.Zero(total.Currency),
                total, InvoicePaymentStatus.Unpaid, DateTimeOffset.UtcNow, "Накладная " + invoice.Number);
            await PersistSupplierPayableWithInitialPaymentAsync(payable, supplier,
                "Накладная " + invoice.Number);

            AddAudit(AuditAction.PurchaseInvoiceCreated, "PurchaseInvoice", invoice.Id, new
            {
                Supplier = supplier.Name,
                invoice.Number,
                Lines = purchaseLines.Count,
                Total = total.Amount,
                Payable = total.Amount,
                DirectSale = directSaleCheck.IsChecked == true
            });
        }

        // Reference data is saved once after all suppliers are done. Payables are then reloaded so
        // local state matches what the store holds.
        await PersistReferenceDataChangeAsync();
        var reloadedPayables = await operationalStore.ListSupplierPayablesAsync(storeId);
        supplierPayables = reloadedPayables.ToList();
        await LoadFinanceAsync();
        PlaySuccessAnimation("Накладная готова");
        RefreshAll(null);
        // The row count is read from the dialog's collection, which still holds the lines because
        // it is never cleared.
        ShowAction($"Накладная создана: строк {invoiceLines.Count}, поставщиков {supplierInvoiceCount}. Цены POS обновлены глобально{(directSaleCheck.IsChecked == true ? ", товар сразу на витрине" : string.Empty)}.");
    }
}
