using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Opens a dialog that lists the product's units and edits them one at a time. Each save or
    /// delete is persisted immediately, not when the dialog closes.
    /// </summary>
    private async Task EditMeasurementsForProductAsync(Product product)
    {
        var rows = new ObservableCollection<MeasurementRow>();
        var unitList = new ListView
        {
            ItemsSource = rows,
            DisplayMemberPath = nameof(MeasurementRow.DisplayText),
            SelectionMode = ListViewSelectionMode.Single,
            Height = 180
        };
        var displayNameBox = new TextBox { Header = "Название на кассе", Width = 260 };
        var priceBox = new TextBox { Header = "Цена TJS", Text = "0", Width = 140 };
        var sellableBox = new CheckBox { Content = "Показывать на кассе", IsChecked = true };
        var saveButton = new Button { Content = "Сохранить" };
        var addButton = new Button { Content = "Новая единица" };
        var deleteButton = new Button { Content = "Удалить" };
        var currentProduct = product;

        void ReloadRows()
        {
            rows.Clear();
            foreach (var unit in currentProduct.Units)
            {
                rows.Add(new MeasurementRow(currentProduct, unit));
            }

            // Setting the selection raises SelectionChanged, which fills the editor from the first
            // unit. An empty product leaves the editor as it was.
            unitList.SelectedItem = rows.FirstOrDefault();
        }

        void ApplySelection()
        {
            if (unitList.SelectedItem is not MeasurementRow selected)
            {
                return;
            }

            displayNameBox.Text = selected.Unit.DisplayNameRu;
            // Invariant culture with "0.##" shows 12.50 as "12.5", with at most two decimals, for
            // TryParseDecimalInput to read back.
            priceBox.Text = selected.Unit.Price.Amount.ToString("0.##", CultureInfo.InvariantCulture);
            sellableBox.IsChecked = selected.Unit.IsSellable;
        }

        saveButton.Click += async (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(displayNameBox.Text))
            {
                ShowAction("Введите название единицы на кассе.");
                return;
            }

            if (!TryParseDecimalInput(priceBox.Text, out var price) || price < 0)
            {
                ShowAction("Цена единицы должна быть неотрицательным числом.");
                return;
            }

            // The returned product replaces currentProduct, so later saves and deletes build on
            // this version. The price is rounded to two places with the default to-even rule, so
            // 12.345 becomes 12.34. The factor is always one; the till checkbox sets IsSellable.
            currentProduct = AddOrUpdateProductMeasurement(currentProduct, displayNameBox.Text.Trim(), Ixroto.Domain.Money.Somoni(decimal.Round(price, 2)), decimal.One, sellableBox.IsChecked == true);
            await PersistReferenceDataChangeAsync();
            ReloadRows();
        };
        addButton.Click += (_, _) =>
        {
            // Clearing the selection makes ApplySelection return early, so the blank fields are
            // not overwritten by a row.
            unitList.SelectedItem = null;
            displayNameBox.Text = string.Empty;
            priceBox.Text = "0";
            sellableBox.IsChecked = true;
            displayNameBox.Focus(FocusState.Programmatic);
            ShowAction("Новая единица: заполните название и цену и нажмите «Сохранить».");
        };
        deleteButton.Click += async (_, _) =>
        {
            // The count check keeps every product with at least one unit, and an empty selection
            // is rejected with the same message.
            if (unitList.SelectedItem is not MeasurementRow selected || rows.Count <= 1)
            {
                ShowAction("Выберите единицу; последнюю единицу товара удалить нельзя.");
                return;
            }

            // The unit is removed by Id from a copy of the unit list. That copy is written back
            // into products so the save that follows includes it. If the product is not found
            // there, only this dialog's copy changes.
            currentProduct = currentProduct with { Units = currentProduct.Units.Where(unit => !unit.Id.Equals(selected.Unit.Id)).ToList() };
            var index = products.FindIndex(item => item.Id == currentProduct.Id);
            if (index >= 0)
            {
                products[index] = currentProduct;
            }

            await PersistReferenceDataChangeAsync();
            ReloadRows();
        };
        unitList.SelectionChanged += (_, _) => ApplySelection();

        var editorGrid = new Grid { ColumnSpacing = 8 };
        editorGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        editorGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        editorGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(priceBox, 1);
        Grid.SetColumn(sellableBox, 2);
        editorGrid.Children.Add(displayNameBox);
        editorGrid.Children.Add(priceBox);
        editorGrid.Children.Add(sellableBox);

        var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttonPanel.Children.Add(saveButton);
        buttonPanel.Children.Add(addButton);
        buttonPanel.Children.Add(deleteButton);

        var panel = new StackPanel { Spacing = 10, Width = 560 };
        panel.Children.Add(new TextBlock { Text = currentProduct.NameRu, FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        panel.Children.Add(unitList);
        panel.Children.Add(editorGrid);
        panel.Children.Add(buttonPanel);

        // Rows are loaded after the handlers are attached, so the initial selection already fills
        // the editor when the dialog opens.
        ReloadRows();
        var dialog = new ContentDialog
        {
            Title = "Единицы и цены товара",
            Content = panel,
            CloseButtonText = "Готово",
            XamlRoot = Content.XamlRoot
        };
        await dialog.ShowAsync();
        // Focus goes back to the scanner box so scanning can continue without a click.
        ScanBox.Focus(FocusState.Programmatic);
    }

    // Another copy stands in MainWindow.MeasurementsSupplierItems.cs (EditProductMeasurementsAsync, behind the products
    // panel's «Единицы измерения» button), the one built.
#if IXROTO_OTHER_VERSION
    private async void EditProduct_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDirectInventoryEdit())
        {
            return;
        }

        if ((sender as FrameworkElement)?.Tag is not Product selectedForEdit)
        {
            return;
        }

        // The product becomes the current selection before the dialog opens, so the refresh
        // afterwards works from it.
        selectedProduct = selectedForEdit;
        await EditMeasurementsForProductAsync(selectedForEdit);
        RefreshAll(ScanBox?.Text);
    }
#endif

    /// <summary>
    /// Changes the quantity used for the next sale line. Only positive numbers are accepted.
    /// </summary>
    private async void EditQuantity_Click(object sender, RoutedEventArgs e)
    {
        var input = new TextBox
        {
            Text = selectedQuantity.ToString(CultureInfo.InvariantCulture),
            Header = "Количество"
        };

        var dialog = new ContentDialog
        {
            Title = "Изменить количество",
            Content = input,
            PrimaryButtonText = "OK",
            CloseButtonText = "Отмена",
            XamlRoot = Content.XamlRoot
        };

        // The conditions short-circuit, so nothing is parsed after a cancel. A cancel and a bad
        // entry both end in the "not changed" message below.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary &&
            TryParseDecimalInput(input.Text, out var quantity) &&
            quantity > 0)
        {
            selectedQuantity = quantity;
            RefreshAll(ScanBox.Text);
            ShowAction(selectedProduct is null
                ? $"Количество изменено: {selectedQuantity:0.###}."
                : $"Количество изменено: {selectedQuantity:0.###} {UnitDisplayName(selectedProduct, selectedUnit)}.");
        }
        else
        {
            ShowAction("Количество не изменено: введите число больше 0.");
        }
    }

    /// <summary>
    /// Edits a supplier catalog item, can update the linked product's selling price, and records
    /// the before and after values in the audit log.
    /// </summary>
    private async void EditSupplierItem_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDirectInventoryEdit())
        {
            return;
        }

        if (SupplierItemList.SelectedItem is not SupplierItemRow row)
        {
            ShowAction("Редактирование не открыто: выберите товар поставщика.");
            return;
        }

        // The linked product may be missing. The combo box then opens with no selection and must
        // be chosen before saving.
        var linkedProduct = products.FirstOrDefault(item => item.Id == row.Item.ProductId);
        var productBox = new ComboBox
        {
            Header = "Связанный товар в IXROTO",
            ItemsSource = products.OrderBy(x => x.NameRu).ToList(),
            DisplayMemberPath = "NameRu",
            SelectedItem = linkedProduct
        };
        var nameBox = new TextBox { Header = "Название у поставщика", Text = row.Item.ProductNameRu };
        var purchasePriceBox = new TextBox
        {
            Header = "Закупочная цена TJS",
            Text = row.Item.PurchasePrice.Amount.ToString("0.00", CultureInfo.InvariantCulture)
        };
        var sellPriceBox = new TextBox
        {
            Header = "Цена продажи в POS TJS",
            Text = PrimarySellPrice(linkedProduct).ToString("0.00", CultureInfo.InvariantCulture)
        };
        var unitBox = new TextBox
        {
            Header = "Единица/измерение в POS",
            Text = linkedProduct?.Units.FirstOrDefault(x => x.IsSellable)?.DisplayNameRu ?? "Штука"
        };
        var activeBox = new CheckBox { Content = "Активен в каталоге поставщика", IsChecked = row.Item.IsActive };
        var noteBox = new TextBox
        {
            Header = "Причина/заметка к изменению",
            PlaceholderText = "Например: обновили прайс поставщика"
        };

        var panel = new StackPanel { Spacing = 10, Width = 460 };
        panel.Children.Add(productBox);
        panel.Children.Add(nameBox);
        panel.Children.Add(purchasePriceBox);
        panel.Children.Add(sellPriceBox);
        panel.Children.Add(unitBox);
        panel.Children.Add(activeBox);
        panel.Children.Add(noteBox);

        var dialog = new ContentDialog
        {
            Title = "Редактировать товар поставщика: " + row.Supplier.Name,
            Content = panel,
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        if (productBox.SelectedItem is not Product chosenProduct ||
            string.IsNullOrWhiteSpace(nameBox.Text) ||
            !TryParseDecimalInput(purchasePriceBox.Text, out var purchasePrice) ||
            purchasePrice < 0)
        {
            ShowAction("Товар поставщика не сохранен: выберите товар, название и корректную закупочную цену.");
            return;
        }

        var targetProduct = chosenProduct;
        // An unparsable or negative selling price only skips the product update. The supplier item
        // below is still saved with the product chosen in the box.
        if (TryParseDecimalInput(sellPriceBox.Text, out var sellPrice) && sellPrice >= 0)
        {
            // An empty unit field falls back to the product's first sellable unit name, or "Штука"
            // when it has none.
            var unitName = DefaultIfEmpty(unitBox.Text, targetProduct.Units.FirstOrDefault(x => x.IsSellable)?.DisplayNameRu ?? "Штука");
            targetProduct = AddOrUpdateProductMeasurement(targetProduct, unitName, Ixroto.Domain.Money.Somoni(decimal.Round(sellPrice, 2)), decimal.One);
        }

        // The row is looked up by Id only after the dialog closes. The list may have changed while
        // it was open, and a missing record aborts the save before anything is written.
        var index = supplierItems.FindIndex(item => item.Id == row.Item.Id);
        if (index < 0)
        {
            ShowAction("Товар поставщика не сохранен: запись уже отсутствует.");
            return;
        }

        // The old record is kept before the list entry is overwritten, so the audit entry can show
        // both states.
        var previous = row.Item;
        var updated = previous with
        {
            ProductId = targetProduct.Id,
            ProductNameRu = nameBox.Text.Trim(),
            PurchasePrice = Ixroto.Domain.Money.Somoni(decimal.Round(purchasePrice, 2)),
            IsActive = activeBox.IsChecked ?? false
        };
        supplierItems[index] = updated;
        AddAudit(
            AuditAction.Updated,
            "SupplierCatalogItem",
            updated.Id,
            new
            {
                Event = "SupplierItemEdited",
                SupplierId = row.Supplier.Id,
                SupplierName = row.Supplier.Name,
                Before = new
                {
                    previous.ProductId,
                    previous.ProductNameRu,
                    PurchasePrice = previous.PurchasePrice.Amount,
                    previous.IsActive
                },
                After = new
                {
                    updated.ProductId,
                    updated.ProductNameRu,
                    PurchasePrice = updated.PurchasePrice.Amount,
                    updated.IsActive
                },
                Note = NullIfWhiteSpace(noteBox.Text)
            });
        // Saving happens after both the list update and the audit entry, so they are persisted
        // together.
        await PersistReferenceDataChangeAsync();
        PlaySuccessAnimation("Каталог обновлен");
        RefreshAll(null);
        ShowAction($"Товар поставщика обновлен: {row.Supplier.Name} · {updated.ProductNameRu} · закуп {updated.PurchasePrice.Amount:0.00} TJS.");
    }
}
