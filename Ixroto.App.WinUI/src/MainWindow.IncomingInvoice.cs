using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using WinUiImage = Microsoft.UI.Xaml.Controls.Image;
using System.Runtime.InteropServices;
using Windows.Media.Core;
using Ixroto.Application.Catalog;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Network;
using Ixroto.Domain.Sales;
using Ixroto.Domain;
using Ixroto.Infrastructure.Http;
using Ixroto.Licensing;
using VlcCore = global::LibVLCSharp.Shared.Core;
using VlcMedia = global::LibVLCSharp.Shared.Media;
using VlcMediaPlayer = global::LibVLCSharp.Shared.MediaPlayer;
using UiWindow = Microsoft.UI.Xaml.Window;
using Windows.Foundation;
using Windows.UI;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : UiWindow
{
    // Another version's member (for a Product with CareAttributes); nothing in this program calls it.
#if IXROTO_OTHER_VERSION
    private static double GetProduceVolume(Product product)
    {
        // An explicit care attribute wins when it parses above 0.5. Values of 0.5 or less fall
        // through to the name.
        if (product.CareAttributes.TryGetValue("produce_volume", out var raw) &&
            double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) &&
            parsed > .5)
            return parsed;
        // Takes the first number followed by кг or kg in the Russian name, so "Картофель 2,5 кг"
        // gives 2.5. With no match, or a value of 0.5 or less, the result is 40.0.
        var match = Regex.Match(product.NameRu, @"(\d+[,.]?\d*)\s*(?:кг|kg)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        return match.Success && double.TryParse(match.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > .5 ? value : 40.0;
    }
#endif

    private sealed class InvoiceProductChoice
    {
        public InvoiceProductChoice(Product product, string display)
        {
            Product = product;
            DisplayText = display;
        }
        public Product Product { get; }
        public string DisplayText { get; }
    }

    /// <summary>
    /// Item is null only for the manual entry. HasCatalogPrice is false then and Price is the
    /// product's last purchase cost.
    /// </summary>
    private sealed class SupplierOfferChoice
    {
        public SupplierOfferChoice(Supplier supplier, SupplierCatalogItem? item, string displayText, bool hasCatalogPrice, decimal price)
        {
            Supplier = supplier;
            Item = item;
            DisplayText = displayText;
            HasCatalogPrice = hasCatalogPrice;
            Price = price;
        }
        public Supplier Supplier { get; }
        public SupplierCatalogItem? Item { get; }
        public string DisplayText { get; }
        public bool HasCatalogPrice { get; }
        public decimal Price { get; }
    }

    /// <summary>
    /// One form line as validated in AddLine. Prices are per package as entered; derived values are
    /// per base unit.
    /// </summary>
    private sealed class InvoiceDraftLine
    {
        public InvoiceDraftLine(
            Supplier supplier,
            Product product,
            decimal quantity,
            Money purchasePackagePrice,
            Money salePrice,
            int? packageCount,
            Money? pieceSalePrice,
            string batchNumber,
            DateOnly? expirationDate)
        {
            Supplier = supplier;
            Product = product;
            Quantity = quantity;
            PurchasePackagePrice = purchasePackagePrice;
            // Cost is stored per base unit. A pack bought at 60 TJS holding 20 pieces costs 3 TJS
            // per piece. A blank count or a count of 1 keeps the package price as the unit cost.
            PurchaseUnitCost = packageCount is > 1
                ? new Money(purchasePackagePrice.Amount / packageCount.Value, purchasePackagePrice.Currency)
                : purchasePackagePrice;
            SalePrice = salePrice;
            PackageCount = packageCount;
            PieceSalePrice = pieceSalePrice;
            BatchNumber = batchNumber;
            ExpirationDate = expirationDate;
        }
        public Supplier Supplier { get; }
        public Product Product { get; }
        public decimal Quantity { get; }
        public Money PurchasePackagePrice { get; }
        public Money PurchaseUnitCost { get; }
        public Money SalePrice { get; }
        public int? PackageCount { get; }
        public Money? PieceSalePrice { get; }
        public string BatchNumber { get; }
        public DateOnly? ExpirationDate { get; }
        /// <summary>
        /// Stock quantity in base units: 5 packs of 20 give 100. Multiplied by PurchaseUnitCost it
        /// gives back quantity times package price, 100 × 3 = 5 × 60 = 300.
        /// </summary>
        public decimal QuantityBase => Quantity * (PackageCount is > 1 ? PackageCount.Value : 1);
    }

    private sealed class InvoiceDraftLineRow
    {
        public InvoiceDraftLineRow(InvoiceDraftLine line) => Line = line;
        public InvoiceDraftLine Line { get; }
        public string DisplayText => $"{Line.Product.NameRu} — {Line.Supplier.Name}: {Line.Quantity:0.###} {UnitLabel(Line.Product.BaseUnit)}; упаковка {Line.PurchasePackagePrice.Format()} → {Line.SalePrice.Format()}";
    }

    private static bool TryReadPositiveInt(TextBox source, out int value) =>
        int.TryParse(source.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value > 0;

    /// <summary>
    /// Equal counts always give the same name, so repeat receipts of the same pack size use the
    /// same measurement name.
    /// </summary>
    private static string PackageMeasurementName(int unitsInPackage) => unitsInPackage == 16 ? "Блистер (16 шт)" : $"Упаковка №{unitsInPackage}";

    private async Task RunInvoice()
    {
        if (!RequireDirectInventoryEdit()) return;
        if (products.Count == 0) { ShowAction("Накладная не создана: сначала добавьте или импортируйте товары."); return; }
        if (suppliers.Count == 0) { ShowAction("Накладная не создана: сначала добавьте поставщика."); return; }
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
        var catalogList = new ListView
        {
            ItemsSource = catalogChoices,
            DisplayMemberPath = "Display",
            Height = 104,
            Visibility = Visibility.Collapsed
        };
        var productList = new ListView { ItemsSource = productChoices, DisplayMemberPath = "DisplayText", SelectedIndex = 0, Height = 170 };
        var offerList = new ListView { ItemsSource = offerChoices, DisplayMemberPath = "DisplayText", SelectedIndex = 0, Height = 130 };
        var supplierBox = new ComboBox { Header = "Поставщик, если цены нет в каталоге", ItemsSource = suppliers.OrderBy(x => x.Name).ToList(), DisplayMemberPath = "Name", SelectedIndex = 0 };
        var purchasePriceBox = new TextBox { Header = "Закупочная цена TJS", Text = "0" };
        var salePriceBox = new TextBox { Header = "Цена продажи в POS TJS", Text = "0" };
        var packageCountBox = new TextBox { Header = "Кол-во штук внутри упаковки", PlaceholderText = "Например 20 для №20" };
        var piecePriceHintBox = new TextBox { Header = "Цена продажи за 1 штуку внутри TJS", PlaceholderText = "Будет предложено автоматически, можно изменить" };
        var quantityBox = new TextBox { Header = "Количество упаковок / позиций на склад", Text = "1" };
        var batchBox = new TextBox { Header = "Партия", Text = $"INV-{DateTimeOffset.Now:MMddHHmm}" };
        var expiryBox = new TextBox { Header = "Срок годности партии (dd/mm/yyyy)", PlaceholderText = "31/12/2028" };
        var longTermExpiryButton = new ToggleButton { Content = "Долгосрочно / нет срока", HorizontalAlignment = HorizontalAlignment.Left };
        var expiryPanel = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                expiryBox,
                longTermExpiryButton
            }
        };
        var transferCheck = new CheckBox { Content = "На витрину сразу", IsChecked = false };
        var addLine = new Button { Content = "Добавить строку" };
        var removeLine = new Button { Content = "Удалить строку" };
        var totalText = new TextBlock { FontWeight = FontWeights.SemiBold };
        var validationText = new TextBlock { Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 212, 73, 73)), TextWrapping = TextWrapping.WrapWholeWords, Visibility = Visibility.Collapsed };
        var lineList = new ListView { ItemsSource = invoiceLines, DisplayMemberPath = "DisplayText", Height = 160 };
        // Holds the last piece price filled in automatically, so a value the operator typed is
        // never overwritten.
        string lastAutoPiecePriceText = string.Empty;
        // Setting Text inside TextChanged raises the event again. This flag stops that nested call
        // from reformatting.
        bool formattingExpiryText = false;
        var form = new Grid { ColumnSpacing = 10, RowSpacing = 8 };
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AddImportField(form, supplierBox, 0, 0);
        AddImportField(form, purchasePriceBox, 0, 1);
        AddImportField(form, salePriceBox, 1, 0);
        AddImportField(form, quantityBox, 1, 1);
        AddImportField(form, batchBox, 2, 0);
        AddImportField(form, expiryPanel, 2, 1);
        AddImportField(form, packageCountBox, 3, 0);
        AddImportField(form, piecePriceHintBox, 3, 1);
        var totalPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { addLine, removeLine, totalText } };
        var panel = new StackPanel { Spacing = 10, Width = 640, Children = { new TextBlock { Text = "Накладная строится быстро: найдите товар, выберите предложение поставщика, заполните количество и добавьте строку. Окно останется открытым для следующих позиций.", Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 75, 85, 99)) }, searchBox, catalogHeader, catalogList, productList, new TextBlock { Text = "Предложения поставщиков для выбранного товара", FontWeight = FontWeights.SemiBold }, offerList, form, transferCheck, validationText, totalPanel, new TextBlock { Text = "Строки текущей накладной", FontWeight = FontWeights.SemiBold }, lineList } };
        searchBox.TextChanged += (_, args) => UpdateInventoryAutoCompleteSuggestions(searchBox, productChoices, args.Reason);
        var catalogSearchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        string pendingCatalogQuery = string.Empty;
        catalogSearchTimer.Tick += (_, _) =>
        {
            catalogSearchTimer.Stop();
            var q = Normalize(pendingCatalogQuery);
            // The catalog is loaded for a barcode or SKU, or for a category match, also tried
            // after Latin-to-Cyrillic transliteration. A category match alone counts only while
            // neither local matches nor catalog rows are shown.
            bool canLoadCatalog = q.Length >= 2
                && (StandardProductCatalog.BarcodeFormat.IsMatch(q) || StandardProductCatalog.SkuFormat.IsMatch(q)
                    || (StandardProductCatalog.Categories.Any(category =>
                            StandardProductCatalog.SearchCategory(q, category)
                            || StandardProductCatalog.SearchCategory(StandardProductCatalog.TransliterateLatinToCyrillic(q), category))
                        && !System.Linq.Enumerable.Any(productChoices)
                        && !catalogChoices.Any()));
            _ = InvoiceCatalogSearchAsync(pendingCatalogQuery, catalogChoices, catalogHeader, catalogList, canLoadCatalog);
        };
        searchBox.TextChanged += (_, args) =>
        {
            var query = Normalize(searchBox.Text);
            // Short queries and text set by code, for example by picking a suggestion, cancel any
            // pending search and hide the catalog panel.
            if (query.Length < 2 || args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
            {
                catalogSearchTimer.Stop();
                catalogChoices.Clear();
                catalogHeader.Visibility = Visibility.Collapsed;
                catalogList.Visibility = Visibility.Collapsed;
                return;
            }
            pendingCatalogQuery = searchBox.Text;
            // Stopping before starting restarts the 300 ms wait, so only the last keystroke in a
            // burst triggers a catalog search.
            catalogSearchTimer.Stop();
            catalogSearchTimer.Start();
        };

        void RefreshOffers()
        {
            offerChoices.Clear();
            if (productList.SelectedItem is not InvoiceProductChoice product) return;
            // Only active catalog items are shown, highest package price first, so index 0 selects
            // the most expensive offer. Items whose supplier is not in `suppliers` are skipped.
            foreach (var item in supplierItems.Where(x => x.ProductId == product.Product.Id && x.IsActive).OrderByDescending(x => x.PurchasePrice.Amount))
            {
                var supplier = suppliers.FirstOrDefault(x => x.Id == item.SupplierId);
                if (supplier is null) continue;
                offerChoices.Add(new SupplierOfferChoice(supplier, item, $"{supplier.Name} — {item.PurchasePrice.Format()}", true, item.PurchasePrice.Amount));
            }
            // The manual entry is always appended, so the list is never empty for a selected
            // product. It falls back to suppliers[0], which the earlier supplier check guarantees
            // exists.
            offerChoices.Add(new SupplierOfferChoice(SelectedSupplier() ?? suppliers[0], null, "Указать поставщика вручную", false, ReferencePurchasePrice(product.Product.Id)));
            if (offerList.Items.Count > 0) offerList.SelectedIndex = 0;
        }

        void RefreshProductChoices()
        {
            FillInvoiceProductChoices(productChoices, searchBox.Text);
            if (productList.Items.Count > 0) productList.SelectedIndex = 0;
            RefreshOffers();
        }

        void AddLine()
        {
            if (productList.SelectedItem is not InvoiceProductChoice choice || offerList.SelectedItem is not SupplierOfferChoice offer)
            { validationText.Text = "Выберите товар и предложение поставщика."; validationText.Visibility = Visibility.Visible; return; }
            if (!TryParseMoney(purchasePriceBox.Text, out var purchase) || purchase.Amount <= 0) { validationText.Text = "Укажите положительную закупочную цену."; validationText.Visibility = Visibility.Visible; return; }
            if (!TryParseMoney(salePriceBox.Text, out var sale) || sale.Amount <= 0) { validationText.Text = "Укажите положительную цену продажи."; validationText.Visibility = Visibility.Visible; return; }
            if (!decimal.TryParse(quantityBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var quantity) || quantity <= 0) { validationText.Text = "Количество должно быть больше нуля."; validationText.Visibility = Visibility.Visible; return; }
            int? packageCount = null;
            if (!string.IsNullOrWhiteSpace(packageCountBox.Text))
            {
                // A blank count means the item is received as single units. A filled count must be
                // an integer above 1.
                if (!TryReadPositiveInt(packageCountBox, out var parsedPackageCount) || parsedPackageCount <= 1)
                { validationText.Text = "Кол-во штук в упаковке: целое число больше 1, например 20 для №20."; validationText.Visibility = Visibility.Visible; return; }
                packageCount = parsedPackageCount;
            }
            Money? pieceSale = null;
            if (!string.IsNullOrWhiteSpace(piecePriceHintBox.Text))
            {
                if (!TryParseMoney(piecePriceHintBox.Text, out var parsedPiece) || parsedPiece.Amount <= 0)
                { validationText.Text = "Цена за штуку внутри должна быть положительной, например 2.5 TJS."; validationText.Visibility = Visibility.Visible; return; }
                pieceSale = parsedPiece;
            }
            var batchText = batchBox.Text.Trim();
            if (string.IsNullOrEmpty(batchText))
            {
                validationText.Text = "Укажите номер партии для точного учёта и возвратов.";
                validationText.Visibility = Visibility.Visible;
                return;
            }
            DateOnly? batchExpiry = null;
            if (!string.IsNullOrWhiteSpace(expiryBox.Text))
            {
                if (expiryBox.Text.EndsWith(".", StringComparison.Ordinal))
                {
                    validationText.Text = "Срок годности ещё не завершён: введите ДД/ММ/ГГГГ или выберите долгосрочно.";
                    validationText.Visibility = Visibility.Visible;
                    return;
                }
                // A typed date and the long-term toggle cannot both be set.
                if (longTermExpiryButton.IsChecked == true)
                {
                    validationText.Text = "Для партии с датой укажите ДД/ММ/ГГГГ или отключите бирку «Долгосрочно / нет срока».";
                    validationText.Visibility = Visibility.Visible;
                    return;
                }
                // Today's date is accepted and earlier dates are rejected.
                if (!TryParseDisplayExpiryDate(expiryBox.Text, out var parsedExpiry) || parsedExpiry < DateOnly.FromDateTime(DateTime.Today))
                {
                    validationText.Text = "Срок партии: 31/12/2028 от сегодняшней даты, либо бирка «Долгосрочно / нет срока».";
                    validationText.Visibility = Visibility.Visible;
                    return;
                }
                batchExpiry = parsedExpiry;
            }
            else if (longTermExpiryButton.IsChecked != true)
            {
                validationText.Text = "Укажите срок годности существующей партии или включите «Долгосрочно / нет срока».";
                validationText.Visibility = Visibility.Visible;
                return;
            }
            // A manual offer takes the supplier from the combo box. A catalog offer keeps its own
            // supplier whatever the combo box shows.
            var lineSupplier = !offer.HasCatalogPrice && supplierBox.SelectedItem is Supplier manualSupplier ? manualSupplier : offer.Supplier;
            invoiceLines.Add(new InvoiceDraftLineRow(new InvoiceDraftLine(lineSupplier, choice.Product, quantity, purchase, sale, packageCount, pieceSale, batchText, batchExpiry)));
            validationText.Visibility = Visibility.Collapsed;
            // Running total in base units times unit cost, equal to quantity times package price.
            var decimalTotal = invoiceLines.Sum(x => x.Line.QuantityBase * x.Line.PurchaseUnitCost.Amount);
            totalText.Text = $"Строк: {invoiceLines.Count}; ориентировочная сумма закупки: {new Money(decimalTotal, "TJS").Format()}";
            // Resetting the sale price to 0 makes the piece-price handlers return early, so the
            // cleared fields are not refilled.
            salePriceBox.Text = "0";
            piecePriceHintBox.Text = string.Empty;
            packageCountBox.Text = string.Empty;
            quantityBox.Text = "1";
            // The suffix keeps default batch numbers distinct when several lines are added within
            // the same minute. The purchase price and supplier stay filled for the next line.
            batchBox.Text = $"INV-{DateTimeOffset.Now:MMddHHmm}-{invoiceLines.Count + 1}";
            expiryBox.Text = "31/12/2028";
            longTermExpiryButton.IsChecked = false;
            searchBox.Focus(FocusState.Programmatic);
        }

        productList.SelectionChanged += (_, _) => RefreshOffers();
        // Only catalog offers fill the purchase price. The manual entry has no Item, so the box
        // keeps whatever was last typed.
        offerList.SelectionChanged += (_, _) =>
        {
            if (offerList.SelectedItem is SupplierOfferChoice offer && offer.Item is not null)
                purchasePriceBox.Text = offer.Item.PurchasePrice.Amount.ToString("0.##", CultureInfo.InvariantCulture);
        };
        salePriceBox.TextChanged += (_, _) =>
        {
            if (!TryParseMoney(salePriceBox.Text, out var salePackageMoney) || salePackageMoney.Amount <= 0)
                return;
            if (!TryReadPositiveInt(packageCountBox, out var unitsInPack))
                return;
            var suggestedPiece = new Money(salePackageMoney.Amount / unitsInPack, "TJS");
            var piece = suggestedPiece.Amount.ToString("0.##", CultureInfo.InvariantCulture);
            // The suggestion is written only when the box is empty, not a positive number, or
            // still shows the previous suggestion. For example, a 50 TJS pack of 20 suggests 2.5.
            if (double.TryParse(piecePriceHintBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var currentPiece) &&
                currentPiece > 0 && currentPiece.ToString("0.##", CultureInfo.InvariantCulture) != lastAutoPiecePriceText)
                return;
            lastAutoPiecePriceText = piece;
            piecePriceHintBox.Text = piece;
        };
        // Same rule as the sale price handler, so changing either field refreshes the suggestion.
        // A count of 1 is accepted here, although AddLine rejects it.
        packageCountBox.TextChanged += (_, _) =>
        {
            if (!TryParseMoney(salePriceBox.Text, out var salePackageMoney) || salePackageMoney.Amount <= 0)
                return;
            if (!TryReadPositiveInt(packageCountBox, out var unitsInPack))
                return;
            var suggestedPiece = new Money(salePackageMoney.Amount / unitsInPack, "TJS");
            var piece = suggestedPiece.Amount.ToString("0.##", CultureInfo.InvariantCulture);
            if (double.TryParse(piecePriceHintBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var currentPiece) &&
                currentPiece > 0 && currentPiece.ToString("0.##", CultureInfo.InvariantCulture) != lastAutoPiecePriceText)
                return;
            lastAutoPiecePriceText = piece;
            piecePriceHintBox.Text = piece;
        };
        longTermExpiryButton.Checked += (_, _) => expiryBox.Text = string.Empty;
        longTermExpiryButton.Unchecked += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(expiryBox.Text))
                expiryBox.Text = "31/12/2028";
        };
        expiryBox.TextChanged += (_, _) =>
        {
            if (formattingExpiryText) return;
            // Keeps at most 8 digits and inserts slashes, so "31122028" becomes "31/12/2028". The
            // caret is moved to the end after rewriting.
            var digits = new string((expiryBox.Text ?? string.Empty).Where(char.IsDigit).Take(8).ToArray());
            var formatted = digits.Length <= 2
                ? digits
                : digits.Length <= 4
                  ? digits[..2] + "/" + digits[2..]
                  : digits.Length <= 6
                    ? digits[..2] + "/" + digits[2..4] + "/" + digits[4..]
                    : digits[..2] + "/" + digits[2..4] + "/" + digits[4..8];
            if (!string.Equals(expiryBox.Text, formatted, StringComparison.Ordinal))
            {
                formattingExpiryText = true;
                expiryBox.Text = formatted;
                expiryBox.SelectionStart = formatted.Length;
                formattingExpiryText = false;
            }

            // Only the day and month ranges are checked while typing. The full date, and that it
            // is not in the past, is checked in AddLine.
            if (digits.Length >= 2)
            {
                var day = int.Parse(digits[..2], CultureInfo.InvariantCulture);
                if (day < 1 || day > 31) { validationText.Text = "День в дате дд/мм/гггг должен быть от 01 до 31."; validationText.Visibility = Visibility.Visible; return; }
            }
            if (digits.Length >= 4)
            {
                var month = int.Parse(digits[2..4], CultureInfo.InvariantCulture);
                if (month < 1 || month > 12) { validationText.Text = "Месяц в дате дд/мм/гггг должен быть от 01 до 12."; validationText.Visibility = Visibility.Visible; return; }
            }
            validationText.Visibility = Visibility.Collapsed;
        };
        addLine.Click += (_, _) => AddLine();
        removeLine.Click += (_, _) => { if (lineList.SelectedIndex >= 0) invoiceLines.RemoveAt(lineList.SelectedIndex); totalText.Text = string.Empty; };
        RefreshProductChoices();

        var dialog = new ContentDialog
        {
            Title = "Новая приходная накладная",
            Content = new ScrollViewer { Content = panel, MaxHeight = 740 },
            PrimaryButtonText = "Оприходовать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // Pressing confirm with no lines first tries to add the form as a line. If validation
            // fails, closing is cancelled so the message stays visible.
            if (invoiceLines.Count == 0) { AddLine(); if (invoiceLines.Count == 0) args.Cancel = true; }
        };
        // Closing or cancelling the dialog discards all draft lines without saving anything.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Runs after the dialog is confirmed and before any list or store is changed.
        await CreateLocalBackupAsync("before-purchase-invoice");
        int createdInvoices = 0;
        // Lines are grouped by supplier Id, so one confirmation creates one invoice, one payable
        // and one audit entry per supplier. Invoice lines carry base-unit quantity and per-unit
        // cost, not the package figures typed in the form.
        foreach (var supplierGroup in invoiceLines.Select(x => x.Line).GroupBy(x => x.Supplier.Id))
        {
            var supplier = supplierGroup.First().Supplier;
            var invoiceId = Guid.NewGuid();
            var lines = supplierGroup.Select(line => new PurchaseInvoiceLine(
                Guid.NewGuid(), invoiceId, line.Product.Id, line.BatchNumber, line.ExpirationDate ?? LongTermExpirationDate, line.QuantityBase,
                line.PurchaseUnitCost, line.SalePrice)).ToList();
            // The number counts existing invoices plus those created in this loop. With 12
            // existing invoices, the second supplier here gets INV-0014.
            var invoice = new PurchaseInvoice(invoiceId, storeId, supplier.Id,
                $"INV-{purchaseInvoices.Count + createdInvoices + 1:0000}", DateOnly.FromDateTime(DateTime.Today), DateTimeOffset.UtcNow, lines);
            purchaseInvoices.Add(invoice);
            createdInvoices++;
            foreach (var line in supplierGroup)
            {
                var itemIndex = supplierItems.FindIndex(x => x.SupplierId == supplier.Id && x.ProductId == line.Product.Id);
                // The supplier catalog entry is upserted with the package price, not the unit
                // cost, and is marked active. An existing entry keeps its Id, so it is replaced
                // rather than duplicated.
                var item = new SupplierCatalogItem(itemIndex >= 0 ? supplierItems[itemIndex].Id : Guid.NewGuid(), storeId, supplier.Id, line.Product.Id, line.Product.NameRu, line.PurchasePackagePrice, true);
                if (itemIndex >= 0) supplierItems[itemIndex] = item; else supplierItems.Add(item);
                // Страница «Товары» редактирует `products`, поэтому приходы обязаны обновлять
                // эту же карточку.
                var updatedProduct = line.PackageCount is > 1
                    ? AddOrUpdateProductMeasurement(line.Product, PackageMeasurementName(line.PackageCount.Value), line.SalePrice, line.PackageCount.Value)
                    : UpdatePrimarySellPrice(line.Product, line.SalePrice);
                // A piece price is only applied when the line has a package. It is stored as a
                // measurement of 1 unit.
                if (line.PieceSalePrice is { } pieceSale && line.PackageCount is > 1)
                    updatedProduct = AddOrUpdateProductMeasurement(updatedProduct, "Штука", pieceSale, 1);
                // The list is rebuilt, so any code holding the old `products` list does not see
                // this change.
                products = products.Select(x => x.Id == updatedProduct.Id ? updatedProduct : x).ToList();
                // The lot uses the same base-unit quantity and unit cost as the invoice line, so
                // stock and invoice totals agree.
                lots.Add(new InventoryLot(Guid.NewGuid(), storeId, line.Product.Id, line.BatchNumber, line.ExpirationDate ?? LongTermExpirationDate, line.QuantityBase, line.PurchaseUnitCost, DateTimeOffset.UtcNow));
                // The checkbox applies to every line of every supplier. Each transfer is written
                // to the store here, one line at a time, while reference data is saved only after
                // the loop.
                if (transferCheck.IsChecked == true)
                {
                    var transfer = new StockTransfer(Guid.NewGuid(), storeId, line.Product.Id, line.Product.NameRu,
                        StockLocation.Warehouse, StockLocation.Sales, line.QuantityBase, TransferStatus.Completed, DateTimeOffset.UtcNow,
                        currentUser.Id, DateTimeOffset.UtcNow);
                    await operationalStore.UpsertTransferAsync(transfer);
                    transfers.Add(transfer);
                }
            }
            // Recomputed from the invoice lines in base units and always labelled in somoni. The
            // payable starts with nothing paid, the full total outstanding and Open status.
            var total = Money.Somoni(lines.Sum(line => line.QuantityBase * line.UnitCost.Amount));
            var payable = new SupplierPayable(Guid.NewGuid(), storeId, supplier.Id, invoice.Id, total,
                Money.Zero(total.Currency), total, InvoicePaymentStatus.Open, DateTimeOffset.UtcNow, $"Накладная {invoice.Number}");
            await PersistSupplierPayableWithInitialPaymentAsync(payable, supplier, $"Накладная {invoice.Number}");
            AddAudit(AuditAction.PurchaseInvoiceCreated, nameof(PurchaseInvoice), invoice.Id, new { supplier.Name, invoice.Number, lines = lines.Count, total = total.Amount, finalCost = total.Amount, transfer = transferCheck.IsChecked == true });
        }
        // Runs once after all supplier groups. Payables are then reloaded from the store so the
        // in-memory list matches what was persisted.
        await PersistReferenceDataChangeAsync();
        supplierPayables = (await operationalStore.ListSupplierPayablesAsync(storeId)).ToList();
        await LoadFinanceAsync();
        PlaySuccessAnimation("Накладная готова");
        RefreshAll();
        // The first count is lines across all suppliers and the second is invoices created.
        ShowAction($"Накладная создана: строк {invoiceLines.Count}, поставщиков {createdInvoices}. Цены POS обновлены глобально{(transferCheck.IsChecked == true ? ", товар сразу на витрине" : string.Empty)}.");
    }
}
