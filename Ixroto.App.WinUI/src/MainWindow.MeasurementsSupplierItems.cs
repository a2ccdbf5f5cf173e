using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.Globalization;
using Ixroto.Application;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using LibVLCSharp.Shared;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI.Text;
using VirtualKey = Windows.System.VirtualKey;
using VirtualKeyModifiers = Windows.System.VirtualKeyModifiers;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async void EditProductMeasurementsAsync(object sender)
    {
        if (!RequireDirectInventoryEdit())
        {
            return;
        }

        // Only an element whose Tag holds a Product opens the editor.
        if (sender is not FrameworkElement element || element.Tag is not Product product)
        {
            return;
        }

        selectedProduct = product;
        await EditMeasurementsForProductAsync(product);
        RefreshAll(ScanBox?.Text);
    }

    private async void EditSelectedMeasurementQuantityAsync()
    {
        var quantityBox = new TextBox
        {
            Text = selectedQuantity.ToString(CultureInfo.InvariantCulture),
            Header = "Количество",
        };

        var dialog = new ContentDialog
        {
            Title = "Изменить количество",
            Content = quantityBox,
            PrimaryButtonText = "OK",
            CloseButtonText = "Отмена",
            XamlRoot = Content.XamlRoot,
        };

        // Cancel, unparsable text, zero and negatives all keep the previous quantity and show the
        // same prompt. Parsing uses the invariant culture, so the decimal separator is a dot.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary
            && decimal.TryParse(quantityBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var qty)
            && qty > 0)
        {
            selectedQuantity = qty;
            RefreshAll(ScanBox.Text);
            if (selectedProduct is not null)
            {
                ShowAction($"Количество изменено: {selectedQuantity:0.###} {UnitDisplayName(selectedProduct, selectedUnit)}.");
            }
            else
            {
                ShowAction($"Количество изменено: {selectedQuantity:0.###}.");
            }
        }
        else
        {
            ShowAction("Количество не изменено: введите число больше 0.");
        }
    }

    // Another copy stands in MainWindow.UnitsQuantitySupplierItemEdits.cs, the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Builds the units-and-prices dialog in code. rows is the working copy; Save and Delete write
    /// the whole list back through SaveMeasurements and then reload it from product.Units.
    /// </summary>
    private async Task EditMeasurementsForProductAsync(Product product)
    {
        ObservableCollection<MeasurementRow> rows = [];

        ListView unitList = new()
        {
            ItemsSource = rows,
            DisplayMemberPath = nameof(MeasurementRow.DisplayText),
            SelectionMode = ListViewSelectionMode.Single,
            Height = 180,
        };

        void LoadRows()
        {
            rows.Clear();
            // Sellable units come first, then the default scan unit, so sale units stay at the
            // top.
            foreach (ProductUnit unit in product.Units.OrderByDescending(x => x.IsSellable).ThenByDescending(x => x.IsDefaultScanUnit))
            {
                rows.Add(new MeasurementRow(unit.DisplayNameRu, unit.Price.Amount, unit.Barcode));
            }

            // A product with no units still shows one row built from its own unit name, price and
            // barcode.
            if (rows.Count == 0)
            {
                rows.Add(new MeasurementRow(product.UnitNameRu, product.Price.Amount, product.Barcode));
            }
        }

        TextBox displayNameBox = new()
        {
            Header = "Название на кассе",
            Width = 260,
        };
        TextBox priceBox = new()
        {
            Header = "Цена TJS",
            Text = "0",
            Width = 140,
        };
        CheckBox sellableBox = new()
        {
            Content = "Показывать на кассе",
            IsChecked = true,
        };

        // With no selection, for example after LoadRows clears the list, the boxes keep their
        // current text. The checkbox is never loaded from the row.
        void LoadEditor()
        {
            if (unitList.SelectedItem is not MeasurementRow row)
            {
                return;
            }
            displayNameBox.Text = row.Unit;
            priceBox.Text = row.Price.ToString("0.00", CultureInfo.InvariantCulture);
        }

        Button saveButton = new() { Content = "Сохранить" };

        Button addButton = new() { Content = "Новая единица" };

        Button deleteButton = new() { Content = "Удалить" };

        async Task SaveAsync()
        {
            try
            {
                if (unitList.SelectedItem is not MeasurementRow selected)
                {
                    ShowAction("Выберите единицу измерения для изменения.");
                    return;
                }

                var newUnit = displayNameBox.Text.Trim();
                if (string.IsNullOrWhiteSpace(newUnit)
                    || !TryParseDecimalInput(priceBox.Text, out var newPrice)
                    || newPrice < 0)
                {
                    ShowAction("Введите название единицы и корректную цену.");
                    return;
                }

                // decimal.Round uses banker's rounding, so 12.345 becomes 12.34 and 12.355 becomes
                // 12.36. Zero passes the check above; only negative prices are rejected.
                newPrice = decimal.Round(newPrice, 2);
                var selectedIndex = rows.IndexOf(selected);
                var changed = 0;
                // Every row whose name matches the selected one, ignoring case, gets the new name
                // and price, not only the selected row. With rows "кг" and "Кг", both are
                // rewritten, changed becomes 2 and the multi-variant message is shown.
                for (var index = 0; index < rows.Count; index++)
                {
                    if (!string.Equals(rows[index].Unit, selected.Unit, StringComparison.OrdinalIgnoreCase)
                        && index != selectedIndex)
                    {
                        continue;
                    }

                    // with keeps the old row's barcode and sellable flag.
                    var updatedRow = rows[index] with
                    {
                        Unit = newUnit,
                        Price = newPrice,
                    };
                    rows[index] = updatedRow;
                    changed++;
                }

                // Rows are written to the product and persisted before the list is rebuilt.
                // LoadRows clears the selection, so a row must be selected again before the next
                // Save.
                SaveMeasurements(product, rows);
                await PersistReferenceDataChangeAsync();
                LoadRows();
                ShowAction(changed > 1
                    ? $"Варианты товара обновлены: {PrimaryScanCode(product)} · {changed} шт."
                    : $"Вариант обновлен: {newUnit} · {newPrice.ToString("0.00", CultureInfo.InvariantCulture)} TJS.");
            }
            catch (Exception ex)
            {
                // A storage I/O failure gets the database-locked message; any other error shows
                // its own text.
                ShowAction(IsStorageIoFailure(ex)
                    ? "Вариант товара не сохранен: база POS заблокирована параллельным приложением. Закройте второй POS/администратор и повторите."
                    : $"Вариант товара не сохранен: {ex.Message}");
            }
        }

        void AddMeasurement()
        {
            if (unitList.SelectedItem is not MeasurementRow row)
            {
                ShowAction("Выберите существующую единицу измерения.");
                return;
            }

            // The new row copies the selected row's barcode and sellable flag. It exists only in
            // the list until Save writes it.
            rows.Add(row with
            {
                Unit = "Новая единица",
                Price = 0,
            });
            unitList.SelectedItem = rows.LastOrDefault();
            LoadEditor();
            displayNameBox.Focus(FocusState.Programmatic);
            displayNameBox.SelectAll();
        }

        async Task DeleteRowAsync()
        {
            try
            {
                if (unitList.SelectedItem is not MeasurementRow selected)
                {
                    ShowAction("Выберите единицу измерения для удаления.");
                    return;
                }

                // This check applies only when the selected row is sellable. It counts sellable
                // rows in the whole list.
                if (selected.Sellable && rows.Count(x => x.Sellable) <= 1)
                {
                    ShowAction("Нельзя удалить последнюю активную единицу. Добавьте новую единицу или отметьте её чекбоксом.");
                    return;
                }

                // Walks backwards so RemoveAt does not shift rows not yet visited. Every row
                // sharing the selected name, ignoring case, is removed.
                for (var index = rows.Count - 1; index >= 0; index--)
                {
                    if (string.Equals(rows[index].Unit, selected.Unit, StringComparison.OrdinalIgnoreCase))
                    {
                        rows.RemoveAt(index);
                    }
                }
                SaveMeasurements(product, rows);
                await PersistReferenceDataChangeAsync();
                LoadRows();
                ShowAction($"Единица скрыта из кассы: {selected.Unit}.");
            }
            catch (Exception ex)
            {
                ShowAction(IsStorageIoFailure(ex)
                    ? "Единица не удалена: база POS заблокирована параллельным приложением. Закройте второй POS/администратор и повторите."
                    : $"Единица не удалена: {ex.Message}");
            }
        }

        unitList.SelectionChanged += (_, _) => LoadEditor();
        saveButton.Click += async (_, _) => await SaveAsync();
        addButton.Click += (_, _) => AddMeasurement();
        deleteButton.Click += async (_, _) => await DeleteRowAsync();

        Grid editorRow = new()
        {
            ColumnSpacing = 8,
        };
        editorRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        editorRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        editorRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(priceBox, 1);
        Grid.SetColumn(sellableBox, 2);
        editorRow.Children.Add(displayNameBox);
        editorRow.Children.Add(priceBox);
        editorRow.Children.Add(sellableBox);

        StackPanel editorButtons = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        editorButtons.Children.Add(saveButton);
        editorButtons.Children.Add(addButton);
        editorButtons.Children.Add(deleteButton);

        StackPanel panel = new()
        {
            Width = 560,
            Spacing = 10,
        };
        panel.Children.Add(new TextBlock { Text = product.NameRu, FontSize = 18, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(unitList);
        panel.Children.Add(editorRow);
        panel.Children.Add(editorButtons);

        LoadRows();

        ContentDialog dialog = new()
        {
            Title = "Единицы и цены товара",
            Content = panel,
            CloseButtonText = "Готово",
            XamlRoot = Content.XamlRoot,
        };

        // Closing saves nothing. Save and Delete each persist as soon as they are clicked.
        await dialog.ShowAsync();
        ScanBox.Focus(FocusState.Programmatic);
    }
#endif

    private async void EditSupplierItemAsync(object sender)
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

        // Null when the linked product is no longer in products. The combo box then opens with
        // nothing selected, and Save is refused until a product is chosen.
        var linkedProduct = products.FirstOrDefault(x => x.Id == row.Item.ProductId);
        ComboBox productBox = new()
        {
            Header = "Связанный товар в IXROTO",
            ItemsSource = products.OrderBy(x => x.NameRu).ToList(),
            DisplayMemberPath = nameof(Product.NameRu),
            SelectedItem = linkedProduct,
        };
        TextBox nameBox = new()
        {
            Header = "Название у поставщика",
            Text = row.Item.ProductNameRu,
        };
        TextBox purchaseBox = new()
        {
            Header = "Закупочная цена TJS",
            Text = row.Item.PurchasePrice.Amount.ToString("0.00", CultureInfo.InvariantCulture),
        };
        TextBox priceBox = new()
        {
            Header = "Цена продажи в POS TJS",
            Text = PrimarySellPrice(linkedProduct).ToString("0.00", CultureInfo.InvariantCulture),
        };
        TextBox sellUnitBox = new()
        {
            Header = "Единица/измерение в POS",
            Text = linkedProduct?.Units.FirstOrDefault(x => x.IsSellable)?.DisplayNameRu ?? "Штука",
        };
        CheckBox activeBox = new()
        {
            Content = "Активен в каталоге поставщика",
            IsChecked = row.Item.IsActive,
        };
        TextBox reasonBox = new()
        {
            Header = "Причина/заметка к изменению",
            PlaceholderText = "Например: обновили прайс поставщика",
        };

        StackPanel panel = new()
        {
            Width = 460,
            Spacing = 10,
        };
        panel.Children.Add(productBox);
        panel.Children.Add(nameBox);
        panel.Children.Add(purchaseBox);
        panel.Children.Add(priceBox);
        panel.Children.Add(sellUnitBox);
        panel.Children.Add(activeBox);
        panel.Children.Add(reasonBox);

        ContentDialog dialog = new()
        {
            Title = $"Редактировать товар поставщика: {row.Supplier.Name}",
            Content = panel,
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
        };

        var result = await dialog.ShowAsync();
        // Cancel returns silently. The message appears only when Save was pressed with no product,
        // an empty name or a bad purchase price.
        if (result != ContentDialogResult.Primary
            || productBox.SelectedItem is not Product linkedSelectedProduct
            || string.IsNullOrWhiteSpace(nameBox.Text)
            || !TryParseDecimalInput(purchaseBox.Text, out var purchasePrice)
            || purchasePrice < 0)
        {
            if (result == ContentDialogResult.Primary)
            {
                ShowAction("Товар поставщика не сохранен: выберите товар, название и корректную закупочную цену.");
            }
            return;
        }

        var product = linkedSelectedProduct;
        // The POS price is optional. An unparsable or negative value skips the measurement update,
        // but the supplier entry is still saved. An empty unit falls back to the product's first
        // sellable unit name, then to "Штука".
        if (TryParseDecimalInput(priceBox.Text, out var posPrice) && posPrice >= 0)
        {
            var posUnit = DefaultIfEmpty(
                sellUnitBox.Text,
                product.Units.FirstOrDefault(x => x.IsSellable)?.DisplayNameRu ?? "Штука");
            product = AddOrUpdateProductMeasurement(product, posUnit, Money.Somoni(decimal.Round(posPrice, 2)), 1);
        }

        // Looked up again by Id after the dialog closes. If the entry is no longer in the list,
        // nothing more is written.
        var supplierIndex = supplierItems.FindIndex(x => x.Id == row.Item.Id);
        if (supplierIndex < 0)
        {
            ShowAction("Товар поставщика не сохранен: запись уже отсутствует.");
            return;
        }

        var previous = row.Item;
        // The audit entry records only supplier fields. PriceTjs here is the purchase price; the
        // POS price and unit set above are not part of it.
        var updated = previous with
        {
            ProductId = product.Id,
            ProductNameRu = nameBox.Text.Trim(),
            PurchasePrice = Money.Somoni(decimal.Round(purchasePrice, 2)),
            IsActive = activeBox.IsChecked == true,
        };
        supplierItems[supplierIndex] = updated;
        // A reason that is empty or only whitespace is stored as null.
        AddAudit(
            AuditAction.Updated,
            "SupplierCatalogItem",
            updated.Id,
            new
            {
                Event = "SupplierItemEdited",
                SupplierId = row.Supplier.Id,
                Supplier = row.Supplier.Name,
                Previous = new
                {
                    ProductId = previous.ProductId,
                    Product = previous.ProductNameRu,
                    PriceTjs = previous.PurchasePrice.Amount,
                    Active = previous.IsActive,
                },
                Current = new
                {
                    ProductId = updated.ProductId,
                    Product = updated.ProductNameRu,
                    PriceTjs = updated.PurchasePrice.Amount,
                    Active = updated.IsActive,
                },
                Reason = NullIfWhiteSpace(reasonBox.Text),
            });
        await PersistReferenceDataChangeAsync();
        PlaySuccessAnimation("Каталог обновлен");
        RefreshAll(null);
        ShowAction($"Товар поставщика обновлен: {row.Supplier.Name} · {updated.ProductNameRu} · закуп {updated.PurchasePrice.Amount:0.00} TJS.");
    }
}
