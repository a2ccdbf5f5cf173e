/*
 * Builds two modal WinUI dialogs that sit between parsing a spreadsheet and saving inventory. The
 * first lets the user confirm or correct which spreadsheet column feeds each import role, plus the
 * first data row. It is skipped when the detected map offers no column choices. The second shows
 * the parsed rows in a list with an edit form bound to the selected row, and returns the edited
 * rows only if the user confirms. Within the review dialog, the local Show and Parse functions
 * pass data between the selected row and the form fields. The event handlers call them so that
 * edits, deletions and the final confirmation all act on the same observable collection.
 */
using Ixroto.Application.Importing;
using System.Collections.ObjectModel;
using System.Globalization;
using Ixroto.Application.ProductPresentation;
using Ixroto.Domain.Inventory;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns the detected map unchanged when it has no column choices, null when the user
    /// cancels, and otherwise a copy with the user's columns and first row, marked as no longer
    /// needing mapping, with full confidence.
    /// </summary>
    private async Task<DetectedColumnMap?> ConfirmColumnMappingIfNeededAsync(InventoryImportParseResult parseResult)
    {
        if (parseResult.DetectedMap.Choices.Count == 0) return parseResult.DetectedMap;

        var labels = new Dictionary<ImportColumnRole, string>
        {
            [ImportColumnRole.Name] = "Название товара",
            [ImportColumnRole.Barcode] = "Штрихкод",
            [ImportColumnRole.SalePosPrice] = "Цена продажи POS",
            [ImportColumnRole.PurchasePrice] = "Закупочная / оригинальная цена",
            [ImportColumnRole.ExpirationDate] = "Срок годности",
            [ImportColumnRole.Amount] = "Количество",
            [ImportColumnRole.Supplier] = "Поставщик",
            [ImportColumnRole.Batch] = "Партия / серия",
            [ImportColumnRole.Measurement] = "Единица / измерение",
            [ImportColumnRole.Manufacturer] = "Производитель",
            [ImportColumnRole.Category] = "Категория"
        };
        ImportColumnRole[] roles =
        [
            ImportColumnRole.Name, ImportColumnRole.Amount, ImportColumnRole.ExpirationDate,
            ImportColumnRole.SalePosPrice, ImportColumnRole.PurchasePrice, ImportColumnRole.Measurement,
            ImportColumnRole.Supplier, ImportColumnRole.Barcode, ImportColumnRole.Batch,
            ImportColumnRole.Manufacturer, ImportColumnRole.Category
        ];
        // The first option has a null column index, meaning "skip this role", so a selector left
        // on it maps that role to null.
        var options = new List<ImportColumnOption>
        {
            new(null, "Не импортировать")
        };
        // Column indexes are zero-based, but the labels show them one-based, so column 0 with
        // header "Цена" appears as "1. Цена — preview".
        options.AddRange(parseResult.DetectedMap.Choices.Select(choice =>
            new ImportColumnOption(choice.Index, $"{choice.Index + 1}. {choice.Header} — {choice.Preview}")));

        var selectors = new Dictionary<ImportColumnRole, ComboBox>();
        var panel = new StackPanel { Spacing = 10, Width = 780 };
        panel.Children.Add(new TextBlock
        {
            Text = "IXROTO не уверен в колонках. Проверьте соответствие: обязательны название, количество и срок годности. Остальные поля можно оставить «Не импортировать».",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 94, 113, 107))
        });
        foreach (var role in roles)
        {
            // All selectors share the same options list as ItemsSource, so one column may be
            // chosen for several roles.
            var box = new ComboBox { Header = labels[role], ItemsSource = options, DisplayMemberPath = nameof(ImportColumnOption.Label), Width = 740 };
            var detectedColumn = parseResult.DetectedMap.Column(role);
            // Preselects the option whose index equals the detected column; a role with no
            // detected column (null) matches the skip option, and an index not among the choices
            // also falls back to it.
            box.SelectedItem = options.FirstOrDefault(option => option.ColumnIndex == detectedColumn) ?? options[0];
            selectors[role] = box;
            panel.Children.Add(box);
        }
        var dataRowBox = new TextBox
        {
            Header = "Первая строка с товарами (номер строки Excel)",
            Text = Math.Max(1, parseResult.DetectedMap.FirstDataRow + 1).ToString(CultureInfo.InvariantCulture),
            Width = 220
        };
        panel.Children.Add(dataRowBox);

        var dialog = new ContentDialog
        {
            Title = "Настройка колонок импорта",
            Content = new ScrollViewer { Content = panel, MaxHeight = 680 },
            PrimaryButtonText = "Продолжить проверку",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;

        // Starts with every enum role except None set to null, so any role without a selector in
        // the dialog is still present in the result as unmapped.
        var columns = Enum.GetValues<ImportColumnRole>().Where(role => role != ImportColumnRole.None)
            .ToDictionary(role => role, _ => (int?)null);
        foreach (var (role, box) in selectors)
            columns[role] = (box.SelectedItem as ImportColumnOption)?.ColumnIndex;
        // Converts the typed one-based row back to zero-based: "3" gives 2, and "0" or a negative
        // number clamps to 0. Text that does not parse keeps the detected row.
        var parsedFirstRow = int.TryParse(dataRowBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var oneBased)
            ? Math.Max(0, oneBased - 1)
            : parseResult.DetectedMap.FirstDataRow;
        return parseResult.DetectedMap with
        {
            Columns = columns,
            FirstDataRow = parsedFirstRow,
            RequiresMapping = false,
            Confidence = Decimal.One
        };
    }

    /// <summary>
    /// Shows the review dialog over a copy of the parsed rows and returns those rows, with any
    /// edits and deletions, plus the "put on display" flag when the user confirms. It returns null
    /// on cancel.
    /// </summary>
    private async Task<ImportReviewOutcome?> ConfirmStructuredImportReviewAsync(
        IReadOnlyList<ImportReviewRow> parsedRows,
        IReadOnlyList<ImportWarning> warnings,
        bool requireIncomingSupply,
        Supplier? selectedSupplier)
    {
        // An ObservableCollection lets the ListView drop a row as soon as the delete handler
        // removes it.
        var reviewRows = new ObservableCollection<ImportReviewRow>(parsedRows);
        // The leading choice has a null product id and means "create a new product"; the rest are
        // the window's products sorted by Russian name.
        var matchChoices = new List<ProductMatchChoice> { new(null, "Создать новый товар") };
        matchChoices.AddRange(products.OrderBy(x => x.NameRu).Select(product => new ProductMatchChoice(product.Id, product.NameRu)));
        var summaryText = new TextBlock { Text = BuildImportReviewSummary(reviewRows, warnings), TextWrapping = TextWrapping.Wrap };
        var list = new ListView { ItemsSource = reviewRows, DisplayMemberPath = nameof(ImportReviewRow.DisplayText), SelectedIndex = 0, Height = 300, Width = 900 };
        var nameBox = new TextBox { Header = "Название" };
        var matchBox = new ComboBox { Header = "Совпадение с существующим товаром", ItemsSource = matchChoices, DisplayMemberPath = nameof(ProductMatchChoice.Label), Width = 420 };
        var salePriceBox = new TextBox { Header = "Цена продажи POS TJS" };
        var purchasePriceBox = new TextBox { Header = "Закупочная / оригинальная цена TJS" };
        var amountBox = new TextBox { Header = "Количество" };
        var expirationBox = new TextBox { Header = "Срок годности" };
        var supplierBox = new TextBox { Header = "Поставщик" };
        var measurementBox = new TextBox { Header = "Единица" };
        var characteristicsBox = new TextBox { Header = "Характеристика / дозировка" };
        var packageCountBox = new TextBox { Header = "В упаковке, шт." };
        var supplierLinkText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 94, 113, 107)),
            Visibility = selectedSupplier is null ? Visibility.Collapsed : Visibility.Visible
        };
        var addToSupplierBox = new CheckBox
        {
            Content = "Добавить/обновить этот товар у выбранного поставщика",
            Visibility = selectedSupplier is null ? Visibility.Collapsed : Visibility.Visible
        };
        var barcodeBox = new TextBox { Header = "Штрихкод" };
        var batchBox = new TextBox { Header = "Партия" };
        var manufacturerBox = new TextBox { Header = "Производитель" };
        var categoryBox = new ComboBox { Header = "Категория", ItemsSource = ProductPresentationService.Categories, IsEditable = true, Width = 260 };
        var editButton = new Button { Content = "Сохранить строку" };
        var deleteButton = new Button { Content = "Удалить строку" };
        var nextIssueButton = new Button { Content = "К следующей ошибке" };

        var editGrid = new Grid { ColumnSpacing = 10, RowSpacing = 8 };
        editGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        editGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        editGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Three equal star columns and six auto rows: fields fill rows 0–4 and row 5 holds the
        // action buttons spanning all three columns.
        for (var row = 0; row < 6; row++) editGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AddImportField(editGrid, nameBox, 0, 0);
        AddImportField(editGrid, matchBox, 0, 1);
        AddImportField(editGrid, barcodeBox, 0, 2);
        AddImportField(editGrid, salePriceBox, 1, 0);
        AddImportField(editGrid, purchasePriceBox, 1, 1);
        AddImportField(editGrid, amountBox, 1, 2);
        AddImportField(editGrid, expirationBox, 2, 0);
        AddImportField(editGrid, measurementBox, 2, 1);
        AddImportField(editGrid, batchBox, 2, 2);
        AddImportField(editGrid, supplierBox, 3, 0);
        AddImportField(editGrid, manufacturerBox, 3, 1);
        AddImportField(editGrid, categoryBox, 3, 2);
        AddImportField(editGrid, characteristicsBox, 4, 0);
        AddImportField(editGrid, packageCountBox, 4, 1);
        AddImportField(editGrid, new StackPanel
        {
            Spacing = 4,
            Children = { supplierLinkText, addToSupplierBox }
        }, 4, 2);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { editButton, deleteButton, nextIssueButton }
        };
        Grid.SetRow(actions, 5);
        Grid.SetColumnSpan(actions, 3);
        editGrid.Children.Add(actions);

        var includeIncomingBox = new CheckBox
        {
            Content = "Сразу поставить на витрину (иначе останется на складе до перемещения)",
            IsChecked = false,
            Visibility = requireIncomingSupply ? Visibility.Visible : Visibility.Collapsed
        };
        var reviewPanel = new StackPanel { Spacing = 10, Width = 920, Children = { summaryText, list, editGrid } };
        if (requireIncomingSupply) reviewPanel.Children.Add(includeIncomingBox);
        var dialog = new ContentDialog
        {
            Title = "Проверка импорта перед добавлением",
            Content = new ScrollViewer { Content = reviewPanel, MaxHeight = 720 },
            PrimaryButtonText = requireIncomingSupply ? "Добавить в склад" : "Добавить товары",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // Copies the selected row into the form fields, turning null values into empty text; with
        // no selection it leaves the fields untouched.
        void Show()
        {
            if (list.SelectedItem is not ImportReviewRow row) return;
            nameBox.Text = row.DisplayName ?? ""; salePriceBox.Text = row.SalePosPrice ?? ""; purchasePriceBox.Text = row.PurchasePrice ?? "";
            // A row whose matched product id is not in the choices, or is null, shows the "create
            // new product" choice.
            amountBox.Text = row.Amount ?? ""; matchBox.SelectedItem = row.MatchProductId is { } productId ? matchChoices.FirstOrDefault(x => x.ProductId == productId) ?? matchChoices[0] : matchChoices[0];
            expirationBox.Text = row.ExpirationDate ?? ""; supplierBox.Text = row.Supplier ?? "";
            measurementBox.Text = row.Measurement ?? ""; barcodeBox.Text = row.Barcode ?? ""; batchBox.Text = row.Batch ?? "";
            characteristicsBox.Text = row.Characteristics ?? ""; packageCountBox.Text = row.PackageCount?.ToString(CultureInfo.InvariantCulture) ?? "";
            manufacturerBox.Text = row.Manufacturer ?? ""; categoryBox.Text = row.Category ?? "";
            supplierLinkText.Text = selectedSupplier is null ? "" : $"Поставщик будет связан: {selectedSupplier.Name}";
            // Reset on every row change, so it is checked whenever a supplier was passed in,
            // whatever was ticked for the previous row.
            addToSupplierBox.IsChecked = selectedSupplier is not null;
        }
        // Writes the form back into the selected row. Name, prices, amount, expiration, supplier,
        // measurement, barcode and batch are stored as raw text. Characteristics, manufacturer and
        // category are trimmed, with blank text becoming null.
        string? Parse()
        {
            if (list.SelectedItem is not ImportReviewRow selectedRow) return null;
            selectedRow.DisplayName = nameBox.Text; selectedRow.SalePosPrice = salePriceBox.Text; selectedRow.PurchasePrice = purchasePriceBox.Text;
            selectedRow.Amount = amountBox.Text; selectedRow.MatchProductId = (matchBox.SelectedItem as ProductMatchChoice)?.ProductId;
            selectedRow.ExpirationDate = expirationBox.Text; selectedRow.Supplier = supplierBox.Text;
            selectedRow.Measurement = measurementBox.Text; selectedRow.Barcode = barcodeBox.Text; selectedRow.Batch = batchBox.Text;
            selectedRow.Characteristics = string.IsNullOrWhiteSpace(characteristicsBox.Text) ? null : characteristicsBox.Text.Trim();
            // Trims whitespace and leading zeros before parsing with invariant culture: "012"
            // gives 12, while "0" or "000" leave an empty string and give null, as does text that
            // does not parse.
            selectedRow.PackageCount = string.IsNullOrWhiteSpace(packageCountBox.Text) ? null
                : packageCountBox.Text.Trim().AsSpan().TrimStart('0').ToString() is { Length: > 0 } normalized && decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var count) ? count : null;
            selectedRow.Manufacturer = string.IsNullOrWhiteSpace(manufacturerBox.Text) ? null : manufacturerBox.Text.Trim();
            selectedRow.Category = string.IsNullOrWhiteSpace(categoryBox.Text) ? null : categoryBox.Text.Trim();
            return null;
        }
        list.SelectionChanged += (_, _) => Show();
        // Saves the form into the current row, then rebuilds the summary so its counts reflect the
        // edit.
        editButton.Click += (_, _) => { var error = Parse(); summaryText.Text = error ?? BuildImportReviewSummary(reviewRows, warnings); };
        // Removing the selected row changes the list selection, which fires SelectionChanged and
        // reloads the form for whichever row becomes selected.
        deleteButton.Click += (_, _) => { if (list.SelectedItem is ImportReviewRow row) reviewRows.Remove(row); };
        nextIssueButton.Click += (_, _) =>
        {
            // The search starts at the row after the current one and wraps around, so the current
            // row is checked last. With 5 rows, row 3 selected and an issue only at row 1, it
            // checks 4, 0 and then selects 1. Starting with no selection (-1) begins at row 0.
            var current = list.SelectedIndex + 1;
            // With an empty collection the loop does not run, so the modulo below never divides by
            // zero.
            for (var offset = 0; offset < reviewRows.Count; offset++)
            {
                var index = (current + offset) % reviewRows.Count;
                if (reviewRows[index].HasIssue)
                {
                    list.SelectedIndex = index;
                    break;
                }
            }
        };
        // Saves the form on confirm so edits to the current row are kept without pressing the save
        // button; a non-null error keeps the dialog open and shows the error in the summary.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            var error = Parse();
            summaryText.Text = error is null
                ? BuildImportReviewSummary(reviewRows, warnings)
                : error;
            if (error is not null) args.Cancel = true;
        };
        // Fills the form from the initially selected first row before the dialog opens; with no
        // rows, Show returns early.
        Show();
        var result = await dialog.ShowAsync();
        return result == ContentDialogResult.Primary
            ? new ImportReviewOutcome(reviewRows.ToList(),
                requireIncomingSupply && includeIncomingBox.IsChecked == true)
            : null;
    }
}
