/*
 * Edits one stock item in a form and hands the result back through a callback. The constructor
 * fills every control from the draft, and the scanner callback (ApplyScanned) and the photo
 * capture later overwrite some of them. Save then reads the controls back, validates them and
 * writes them into the same draft before calling onSaved and leaving the page. The photo lives in
 * photoBytes, and the extra units live in two parallel places, unitRows and unitsHost, which are
 * kept in step. The draft is only written once every check has passed, so a failed save leaves it
 * unchanged.
 */
using System.IO;
using Ixroto.Domain;
using Ixroto.Owner.Android.Pages.Pos;
using BottomSheetHelper = Ixroto.Owner.Android.BottomSheet;

namespace Ixroto.Owner.Android.Pages.Inventory;

/// <summary>
/// Карточка товара склада: фото сверху, затем название, штрихкод,
/// остаток/единицы и цены.
///
/// Дополнительные единицы задаются с коэффициентом к базовой единице и
/// своей ценой продажи.
/// </summary>
public sealed class StockItemEditorPage : ContentPage
{
    /// <summary>
    /// When an existing item is passed in, this is the same instance, so Save changes the caller's
    /// object in place before onSaved receives it.
    /// </summary>
    private readonly StockDraftItem draft;
    private readonly Action<StockDraftItem> onSaved;
    private readonly Label statusLabel;
    private readonly Entry nameEntry;
    private readonly Entry barcodeEntry;
    private readonly Entry categoryEntry;
    private readonly Entry baseUnitEntry;
    private readonly Entry quantityEntry;
    private readonly Entry costEntry;
    private readonly Entry saleEntry;
    private readonly Entry batchEntry;
    private readonly Switch salesFloorSwitch;
    private readonly DatePicker expiryPicker;
    private readonly Image photoImage;
    private readonly Label photoHint;
    private readonly VerticalStackLayout unitsHost = new() { Spacing = 8 };
    /// <summary>
    /// Holds the controls for each extra unit, in the same order as the boxes in unitsHost.
    /// AddUnitRow and the remove button always change both together, and Save reads only this list.
    /// </summary>
    private readonly List<UnitRow> unitRows = [];
    /// <summary>
    /// The working copy of the photo. It is kept apart from the draft until Save, and a null or
    /// empty array means no photo.
    /// </summary>
    private byte[]? photoBytes;

    public StockItemEditorPage(StockDraftItem? existing, Action<StockDraftItem> onSaved)
    {
        // A null argument starts a fresh draft. The title below checks the argument, not the
        // draft, to tell a new item from an edit.
        draft = existing ?? new StockDraftItem();
        this.onSaved = onSaved;
        // Starting from the draft's photo means a save without a new capture writes the same bytes
        // back.
        photoBytes = draft.PhotoBytes;

        Title = existing == null ? "Новый товар" : "Товар";
        BackgroundColor = Theme.Background;

        statusLabel = UI.Muted(string.Empty);

        // Фото сверху, остальное редактирование идёт под картинкой.
        photoImage = new Image { Aspect = Aspect.AspectFill, HeightRequest = 132, WidthRequest = 132 };
        photoHint = new Label
        {
            Text = "＋ Фото",
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Primary,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };

        var photoBox = new Border
        {
            BackgroundColor = Theme.PrimarySoft,
            StrokeThickness = 0,
            HeightRequest = 132,
            WidthRequest = 132,
            HorizontalOptions = LayoutOptions.Center,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 18 },
            Content = new Grid { Children = { photoHint, photoImage } },
        };
        // Tapping anywhere on the square starts the capture flow. The hint and the image share one
        // grid cell, and RenderPhoto makes just one of them visible.
        photoBox.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await CapturePhotoAsync()) });
        RenderPhoto();

        nameEntry = UI.Entry("Название товара", draft.Name);
        barcodeEntry = UI.Entry("Штрихкод (необязательно)", draft.Barcode ?? string.Empty);

        // Штрихкод сканируется тем же сканером, что на кассе: распознанные поля
        // подставляются разом. Кнопка — на одном ряду с полем штрихкода.
        var scanButton = UI.IconButton("\uF206", Colors.White, Theme.Primary, 48, 24);
        // ApplyScanned is passed as a callback and runs only if the scanner reports a product.
        scanButton.Clicked += async (_, _) => await ScannerPage.ShowForProductAsync(this, ApplyScanned);
        var barcodeRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
        };
        barcodeRow.Add(barcodeEntry, 0, 0);
        barcodeRow.Add(scanButton, 1, 0);

        categoryEntry = UI.Entry("Категория (необязательно)", draft.Category ?? string.Empty);
        // A blank stored unit shows "Штука", the same fallback Save uses for a blank field.
        baseUnitEntry = UI.Entry("Базовая единица", string.IsNullOrWhiteSpace(draft.BaseUnitName) ? "Штука" : draft.BaseUnitName);
        // Uses the invariant culture with up to three decimals, so 2.5 becomes "2.5" and 3 becomes
        // "3". A quantity of zero or less is shown as "1".
        quantityEntry = UI.Entry("Количество", draft.Quantity > 0 ? draft.Quantity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "1");
        quantityEntry.Keyboard = Keyboard.Numeric;
        // A sale price of zero or less is shown as an empty field, not as "0".
        saleEntry = UI.Entry("Цена продажи (POS), TJS", draft.SalePrice > 0 ? draft.SalePrice.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : string.Empty);
        saleEntry.Keyboard = Keyboard.Numeric;
        // The pattern is > 0 treats both null and zero as a blank field.
        costEntry = UI.Entry("Закупочная цена, TJS (необязательно)", draft.CostPrice is > 0 ? draft.CostPrice.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : string.Empty);
        costEntry.Keyboard = Keyboard.Numeric;
        batchEntry = UI.Entry("Партия (необязательно)", draft.Batch ?? string.Empty);
        salesFloorSwitch = new Switch { IsToggled = draft.ToSalesFloor, OnColor = Theme.Primary, VerticalOptions = LayoutOptions.Center };

        expiryPicker = new DatePicker
        {
            Date = draft.Expiration.ToDateTime(TimeOnly.MinValue),
            Format = "dd.MM.yyyy",
            BackgroundColor = Colors.White,
            TextColor = Theme.TextPrimary,
            HeightRequest = 48,
        };

        // Уже существующие единицы возвращаются строками редактора — без них
        // сохранение пустого набора сбросило бы их.
        foreach (var persisted in draft.Units)
        {
            // Each stored unit keeps its factor, price and "sellable at the till" flag.
            AddUnitRow(persisted.Name, persisted.FactorToBase, persisted.Price, persisted.IsSellable);
        }

        var addUnitButton = UI.SoftButton("+ Единица (напр. Упаковка)");
        addUnitButton.Clicked += (_, _) =>
        {
            // A new unit starts with a factor of 1 and the base sale price, so it is first priced
            // like one base unit. If the parsed value is 0 or less, AddUnitRow leaves the price
            // field blank.
            Formats.TryParseDecimal(saleEntry.Text, out var basePrice);
            AddUnitRow(string.Empty, 1, basePrice, true);
        };

        var saveButton = UI.PrimaryButton("Готово");
        saveButton.HeightRequest = 52;
        saveButton.Clicked += (_, _) => Save();

        var content = new VerticalStackLayout
        {
            Padding = new Thickness(16, 20, 16, 24),
            Spacing = 14,
            Children =
            {
                // Фото товара — сверху в той же карточке, что и название.
                UI.Card(new VerticalStackLayout
                {
                    Spacing = 12,
                    Children =
                    {
                        photoBox,
                        nameEntry,
                        barcodeRow,
                        categoryEntry,
                    },
                }),
                UI.Card(new VerticalStackLayout
                {
                    Spacing = 10,
                    Children =
                    {
                        UI.TitleWithIcon("\uE1A1" /* wallet */, Theme.AccentEmerald, Theme.AccentEmeraldSoft, "Остаток и цены"),
                        baseUnitEntry,
                        LabeledRow("Количество", quantityEntry),
                        LabeledRow("Срок годности", expiryPicker),
                        saleEntry,
                        costEntry,
                        batchEntry,
                        SalesFloorRow(),
                    },
                }),
                UI.Card(new VerticalStackLayout
                {
                    Spacing = 10,
                    Children =
                    {
                        UI.TitleWithIcon("\uE574" /* boxes-stacked */, Theme.AccentIndigo, Theme.AccentIndigoSoft, "Дополнительные единицы"),
                        UI.Muted("Напр. «Упаковка»: сколько базовых единиц в ней (коэффициент) и её цена продажи."),
                        unitsHost,
                        addUnitButton,
                    },
                }),
                saveButton,
            },
        };

        // Status is pinned to the bottom, while the form above scrolls.
        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
            },
        };
        // The star row takes all the space left by the auto-sized status row, so the status stays
        // visible while the form scrolls.
        root.Add(new ScrollView { Content = content }, 0, 0);
        root.Add(new VerticalStackLayout
        {
            Children =
            {
                new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") },
                new Border
                {
                    BackgroundColor = Colors.White,
                    StrokeThickness = 0,
                    Padding = new Thickness(14, 10),
                    Content = statusLabel,
                },
            },
        }, 0, 1);
        Content = root;
    }

    private View SalesFloorRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 10,
        };
        grid.Add(new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label { Text = "Сразу на витрину", FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary },
                UI.Muted("Иначе останется на складе до перемещения"),
            },
        }, 0, 0);
        grid.Add(salesFloorSwitch, 1, 0);
        return grid;
    }

    /// <summary>
    /// If a bottom sheet is open, the back press closes only that sheet. The page itself goes back
    /// only when TryDismissCurrent returns false.
    /// </summary>
    protected override bool OnBackButtonPressed()
        => BottomSheetHelper.TryDismissCurrent() || base.OnBackButtonPressed();

    // ---------- labelled rows ----------

    private static View LabeledRow(string label, View field)
    {
        // The 1.1 : 1.4 star split gives the label about 44% of the width left after spacing, and
        // the field about 56%.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(1.1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1.4, GridUnitType.Star)),
            },
            ColumnSpacing = 10,
        };
        grid.Add(new Label { Text = label, FontSize = 16, TextColor = Theme.TextPrimary, VerticalOptions = LayoutOptions.Center }, 0, 0);
        grid.Add(field, 1, 0);
        return grid;
    }

    // ---------- photo ----------

    private void RenderPhoto()
    {
        // Matches only a non-null array with at least one byte, so an empty array shows the hint
        // just as null does.
        if (photoBytes is { Length: > 0 })
        {
            // The stream factory captures this local, not the field. A later change to photoBytes
            // therefore cannot change what this source reads, and every call to the factory opens
            // a new stream over the same array.
            var bytes = photoBytes;
            photoImage.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
            photoImage.IsVisible = true;
            photoHint.IsVisible = false;
            return;
        }

        photoImage.IsVisible = false;
        photoHint.IsVisible = true;
    }

    private void ApplyScanned(Ixroto.Domain.ScannedProduct product)
    {
        // Each field is overwritten only when the scan has a non-blank value, so anything the user
        // typed survives a partial scan.
        if (!string.IsNullOrWhiteSpace(product.Barcode))
        {
            barcodeEntry.Text = product.Barcode;
        }

        if (!string.IsNullOrWhiteSpace(product.Name))
        {
            nameEntry.Text = product.Name;
        }

        if (!string.IsNullOrWhiteSpace(product.Category))
        {
            categoryEntry.Text = product.Category;
        }

        if (!string.IsNullOrWhiteSpace(product.Unit))
        {
            baseUnitEntry.Text = product.Unit;
        }

        if (!string.IsNullOrWhiteSpace(product.Batch))
        {
            batchEntry.Text = product.Batch;
        }

        // Prices are nullable here, and only a value that is present replaces the field, written
        // with the same "0.##" invariant format as the constructor.
        if (product.SalePrice is { } sale)
        {
            saleEntry.Text = sale.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        if (product.CostPrice is { } cost)
        {
            costEntry.Text = cost.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Срок годности из кода подставляется, только если лёг в допустимый
        // диапазон пикера; иначе остаётся прежняя дата — потом правится руками.
        if (product.Expiration is { } expiration)
        {
            var expirationDate = expiration.ToDateTime(TimeOnly.MinValue);
            // Both bounds are inclusive. The picker's default range applies, since the constructor
            // never sets MinimumDate or MaximumDate.
            if (expirationDate >= expiryPicker.MinimumDate && expirationDate <= expiryPicker.MaximumDate)
            {
                expiryPicker.Date = expirationDate;
            }
        }

        // The status is chosen in order: extra fields found, then no barcode, then barcode only. A
        // scan with a barcode and no extras reports "Штрихкод подставлен.", while a scan with
        // neither reports "Код не распознан.".
        SetStatus(product.HasExtras
            ? "Данные из кода подставлены — проверьте и дополните."
            : string.IsNullOrWhiteSpace(product.Barcode)
                ? "Код не распознан."
                : "Штрихкод подставлен.");
    }

    private async Task CapturePhotoAsync()
    {
        // A null result ends the flow with the photo and the status unchanged.
        var bytes = await ProofPhotoCapture.CaptureAsync(this);
        if (bytes == null)
        {
            return;
        }

        // Редактор необязательный: при ошибке остаётся исходное фото.
        try
        {
            // On success the edited bytes replace the captured ones. If the editor throws, bytes
            // still holds the captured image.
            bytes = await PhotoEditorPage.EditAsync(this, bytes);
        }
        catch
        {
            // исходное фото уже есть
        }

        // Only the page's copy changes here, and the draft receives it in Save.
        photoBytes = bytes;
        RenderPhoto();
        SetStatus("Фото добавлено.");
    }

    private void AddUnitRow(string name, decimal factor, decimal price, bool sellable)
    {
        // This local shadows the field of the same name, so inside this method nameEntry means the
        // unit's name field.
        var nameEntry = UI.Entry("Название", name);
        // Like the quantity, the factor uses up to three invariant decimals, so 12 shows as "12"
        // and 0.25 as "0.25". A price of 0 or less shows as blank.
        var factorEntry = UI.Entry("Коэфф.", factor.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
        factorEntry.Keyboard = Keyboard.Numeric;
        var priceEntry = UI.Entry("Цена TJS", price > 0 ? price.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : string.Empty);
        priceEntry.Keyboard = Keyboard.Numeric;
        var sellableSwitch = new Switch { IsToggled = sellable, OnColor = Theme.Primary, VerticalOptions = LayoutOptions.Center };
        var removeButton = UI.IconButton("\uE872", Theme.AccentRose, Theme.AccentRoseSoft, 44, 20);

        var topRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
        };
        topRow.Add(nameEntry, 0, 0);
        topRow.Add(removeButton, 1, 0);

        var bottomRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
        };
        bottomRow.Add(factorEntry, 0, 0);
        bottomRow.Add(priceEntry, 1, 0);
        bottomRow.Add(new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label { Text = "Касса", FontSize = 11, TextColor = Theme.TextSecondary, HorizontalOptions = LayoutOptions.Center },
                sellableSwitch,
            },
        }, 2, 0);

        var box = new Border
        {
            BackgroundColor = Theme.Field,
            StrokeThickness = 0,
            Padding = 10,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children = { topRow, bottomRow },
            },
        };

        // The handler closes over this row and its box, so the button removes exactly its own unit
        // from both unitRows and unitsHost.
        var row = new UnitRow { Name = nameEntry, Factor = factorEntry, Price = priceEntry, Sellable = sellableSwitch, View = box };
        removeButton.Clicked += (_, _) =>
        {
            unitRows.Remove(row);
            unitsHost.Children.Remove(box);
        };
        unitRows.Add(row);
        unitsHost.Children.Add(box);
    }

    // ---------- save ----------

    private void Save()
    {
        // Checks run in order, and the first failure sets the status and returns before any draft
        // field is assigned.
        var name = nameEntry.Text?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            SetStatus("Укажите название товара.");
            return;
        }

        // Both a parse failure and a quantity of zero or less reject the save.
        if (!Formats.TryParseDecimal(quantityEntry.Text, out var quantity) || quantity <= 0)
        {
            SetStatus("Укажите количество больше нуля.");
            return;
        }

        // Zero is accepted as a sale price, and only negative or unparsable text fails.
        if (!Formats.TryParseDecimal(saleEntry.Text, out var sale) || sale < 0)
        {
            SetStatus("Укажите цену продажи (0 или больше).");
            return;
        }

        // A blank cost field saves as null. Only non-blank text is parsed and must be zero or
        // more.
        decimal? cost = null;
        if (!string.IsNullOrWhiteSpace(costEntry.Text))
        {
            if (!Formats.TryParseDecimal(costEntry.Text, out var parsedCost) || parsedCost < 0)
            {
                SetStatus("Закупочная цена не принята.");
                return;
            }
            cost = parsedCost;
        }

        var units = new List<StockIntakeUnit>();
        // Rows are read in display order, and one invalid row stops the whole save. A row named
        // "Упаковка" with factor "0", for example, fails with factor <= 0.
        foreach (var row in unitRows)
        {
            var rowName = row.Name.Text?.Trim();
            var factorOk = Formats.TryParseDecimal(row.Factor.Text, out var factor);
            var priceOk = Formats.TryParseDecimal(row.Price.Text, out var unitPrice);
            if (string.IsNullOrWhiteSpace(rowName) || !factorOk || factor <= 0 || !priceOk || unitPrice < 0)
            {
                SetStatus("Каждая единица: название, коэффициент больше нуля и неотрицательная цена.");
                return;
            }
            units.Add(new StockIntakeUnit(rowName, factor, unitPrice, row.Sellable.IsToggled));
        }

        // All checks have passed at this point, so every field below is assigned together.
        draft.Name = name;
        draft.Barcode = string.IsNullOrWhiteSpace(barcodeEntry.Text) ? null : barcodeEntry.Text.Trim();
        draft.Category = string.IsNullOrWhiteSpace(categoryEntry.Text) ? null : categoryEntry.Text.Trim();
        // A blank base unit falls back to "Штука", the same default the constructor shows.
        draft.BaseUnitName = string.IsNullOrWhiteSpace(baseUnitEntry.Text) ? "Штука" : baseUnitEntry.Text.Trim();
        draft.Quantity = quantity;
        draft.SalePrice = sale;
        draft.CostPrice = cost;
        draft.Batch = string.IsNullOrWhiteSpace(batchEntry.Text) ? null : batchEntry.Text.Trim();
        // The picker's Date is nullable, and a null value saves as today.
        draft.Expiration = DateOnly.FromDateTime(expiryPicker.Date ?? DateTime.Today);
        // The list replaces the stored units entirely. Removing every row therefore saves an empty
        // set, which is why the constructor loads the stored units as rows.
        draft.Units = units;
        draft.PhotoBytes = photoBytes;
        draft.ToSalesFloor = salesFloorSwitch.IsToggled;

        // The callback receives the updated draft before the page is popped. PopAsync is started
        // without being awaited.
        onSaved(draft);
        Navigation.PopAsync();
    }

    /// <summary>
    /// The single status label shows only the most recent message.
    /// </summary>
    private void SetStatus(string message) => statusLabel.Text = message;

    /// <summary>
    /// Groups one unit's controls so Save can read its name, factor, price and sellable flag
    /// without searching the visual tree.
    /// </summary>
    private sealed class UnitRow
    {
        public required Entry Name;
        public required Entry Factor;
        public required Entry Price;
        public required Switch Sellable;
        public required View View;
    }
}
