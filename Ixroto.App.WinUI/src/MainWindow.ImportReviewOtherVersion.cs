/*
 * Two modal review dialogs let the user check and correct imported product rows before they are
 * added. Each copies the parsed rows into an observable collection bound to a list and shows an
 * edit form for the selected row. Local functions load the row into the form on selection and
 * write the form back on save, refreshing the summary text each time. Save, delete and the primary
 * button all act on the row currently selected. The richer dialog also offers matching to existing
 * products, jumping to the next row with errors and a storefront option; the flexible one offers
 * only a plain edit panel.
 */
using Ixroto.Application.Importing;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Windows.Graphics;
using Windows.System;
using Windows.UI;
using Windows.UI.Notifications;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using LibVLCSharp.Shared;
using Ixroto.Application.ProductPresentation;
using Ixroto.Application.Suppliers;
using Ixroto.Infrastructure.Http;
using Ixroto.Domain.Inventory;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using QRCoder;
using Windows.Media.Core;
using Windows.Storage.Pickers;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Returns null when the dialog is closed any way other than the primary button. Otherwise it
    /// returns the remaining rows and the storefront choice. Edits from the form are written into
    /// the row instances taken from parsedRows, and deletions only shrink the dialog's own
    /// collection.
    /// </summary>
    private async Task<ImportReviewOutcome?> ShowImportReviewAsync(
        IReadOnlyList<ImportReviewRow> parsedRows,
        IReadOnlyList<ImportWarning> warnings,
        bool requireIncomingSupply,
        Supplier? selectedSupplier)
    {
        // Deleting a row removes it from this collection and leaves the caller's parsedRows list
        // unchanged.
        var reviewRows = new ObservableCollection<ImportReviewRow>(parsedRows);
        // The first choice carries a null ProductId and stands for creating a new product.
        // LoadSelected relies on it being at index 0.
        var matchChoices = new List<ProductMatchChoice>
        {
            new(null, "Создать новый товар")
        };
        // Existing products follow, sorted by their NameRu value.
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
        // Both this note and the supplier checkbox are shown only when a supplier was passed in.
        var supplierLinkText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 94, 113, 107)), Visibility = selectedSupplier == null ? Visibility.Collapsed : Visibility.Visible };
        var addToSupplierBox = new CheckBox
        {
            Content = "Добавить/обновить этот товар у выбранного поставщика",
            Visibility = selectedSupplier == null ? Visibility.Collapsed : Visibility.Visible
        };
        var barcodeBox = new TextBox { Header = "Штрихкод" };
        var batchBox = new TextBox { Header = "Партия" };
        var manufacturerBox = new TextBox { Header = "Производитель" };
        var categoryBox = new ComboBox { Header = "Категория", IsEditable = true, ItemsSource = ProductPresentationService.Categories, Width = 260 };
        // Fields fill rows 0–4 of a 3-column grid, and row 5 holds the action buttons. The calls
        // below pass the row first and then the column.
        const int maxColumns = 3;
        const int rowCount = 6;
        var fieldGrid = new Grid { ColumnSpacing = 10, RowSpacing = 8 };
        for (var column = 0; column < maxColumns; column++)
        {
            fieldGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        for (var row = 0; row < rowCount; row++)
        {
            fieldGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        AddImportField(fieldGrid, nameBox, 0, 0);
        AddImportField(fieldGrid, matchBox, 0, 1);
        AddImportField(fieldGrid, barcodeBox, 0, 2);
        AddImportField(fieldGrid, salePriceBox, 1, 0);
        AddImportField(fieldGrid, purchasePriceBox, 1, 1);
        AddImportField(fieldGrid, amountBox, 1, 2);
        AddImportField(fieldGrid, expirationBox, 2, 0);
        AddImportField(fieldGrid, measurementBox, 2, 1);
        AddImportField(fieldGrid, batchBox, 2, 2);
        AddImportField(fieldGrid, supplierBox, 3, 0);
        AddImportField(fieldGrid, manufacturerBox, 3, 1);
        AddImportField(fieldGrid, categoryBox, 3, 2);
        AddImportField(fieldGrid, characteristicsBox, 4, 0);
        AddImportField(fieldGrid, packageCountBox, 4, 1);
        AddImportField(fieldGrid, new StackPanel
        {
            Spacing = 4,
            Children = { supplierLinkText, addToSupplierBox }
        }, 4, 2);
        var saveButton = new Button { Content = "Сохранить строку" };
        var deleteButton = new Button { Content = "Удалить строку" };
        var nextErrorButton = new Button { Content = "К следующей ошибке" };
        var editActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        editActions.Children.Add(saveButton);
        editActions.Children.Add(deleteButton);
        editActions.Children.Add(nextErrorButton);
        Grid.SetRow(editActions, 5);
        Grid.SetColumnSpan(editActions, 3);
        fieldGrid.Children.Add(editActions);

        // Shown and added to the content only for incoming-supply imports. It starts unchecked, so
        // by default the goods stay in the warehouse.
        var addToStoreBox = new CheckBox
        {
            Content = "Сразу поставить на витрину (иначе останется на складе до перемещения)",
            IsChecked = false,
            Visibility = requireIncomingSupply ? Visibility.Visible : Visibility.Collapsed
        };

        var content = new StackPanel { Spacing = 10, Width = 920 };
        content.Children.Add(summaryText);
        content.Children.Add(list);
        content.Children.Add(fieldGrid);
        if (requireIncomingSupply)
        {
            content.Children.Add(addToStoreBox);
        }

        var dialog = new ContentDialog
        {
            Title = "Проверка импорта перед добавлением",
            Content = new ScrollViewer { Content = content, MaxHeight = 720 },
            PrimaryButtonText = requireIncomingSupply ? "Добавить в склад" : "Добавить товары",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        // Copies the selected row into the form, and does nothing when no row is selected. Because
        // it runs on every SelectionChanged, any unsaved form edits are replaced when the
        // selection moves.
        void LoadSelected()
        {
            if (list.SelectedItem is not ImportReviewRow row)
            {
                return;
            }

            nameBox.Text = row.Name;
            salePriceBox.Text = row.SalePrice?.ToString() ?? "";
            purchasePriceBox.Text = row.PurchasePrice?.ToString() ?? "";
            amountBox.Text = row.Amount.ToString();
            expirationBox.Text = row.ExpirationDate;
            supplierBox.Text = row.SupplierName;
            measurementBox.Text = row.MeasurementUnit;
            characteristicsBox.Text = row.ActiveSubstance;
            packageCountBox.Text = row.PackageCount;
            barcodeBox.Text = row.Barcode;
            batchBox.Text = row.Note;
            manufacturerBox.Text = row.Note2;
            categoryBox.Text = row.Category;
            // If the row's matched id is not among the loaded products, FirstOrDefault yields null
            // and the combo shows no selection. A later save then stores a null match.
            matchBox.SelectedItem = row.MatchedProductId == null
                ? matchChoices[0]
                : matchChoices.FirstOrDefault(choice => choice.ProductId == row.MatchedProductId);
            summaryText.Text = BuildImportReviewSummary(reviewRows, warnings);
        }

        // Writes the form back into the selected row and returns false when nothing is selected.
        // Both the next-error button and the primary button use that result to decide whether to
        // continue.
        bool SaveSelected()
        {
            if (list.SelectedItem is not ImportReviewRow row)
            {
                return false;
            }

            row.Name = nameBox.Text.Trim();
            row.SalePrice = ParseNullableComma(salePriceBox.Text);
            row.PurchasePrice = ParseNullableComma(purchasePriceBox.Text);
            // Negative quantities are clamped, so "-3" is stored as 0.
            row.Amount = Math.Max(0, ParseDecimalComma(amountBox.Text));
            row.ExpirationDate = expirationBox.Text.Trim();
            row.SupplierName = supplierBox.Text.Trim();
            row.MeasurementUnit = measurementBox.Text.Trim();
            row.ActiveSubstance = characteristicsBox.Text.Trim();
            row.PackageCount = packageCountBox.Text.Trim();
            row.Barcode = barcodeBox.Text.Trim();
            row.Note = batchBox.Text.Trim();
            row.Note2 = manufacturerBox.Text.Trim();
            row.Category = categoryBox.Text.Trim();
            // If there is no selection, or the "new product" choice is selected, the id becomes
            // null.
            row.MatchedProductId = matchBox.SelectedItem is ProductMatchChoice choice ? choice.ProductId : null;
            summaryText.Text = BuildImportReviewSummary(reviewRows, warnings);
            return true;
        }

        // Saves first so that pending edits are not lost when the selection moves.
        void SelectNextErrorAfterSave()
        {
            if (!SaveSelected())
            {
                return;
            }
            // Looks for the next row with errors after the current one, then wraps to search from
            // the start. For example, with 5 rows, index 2 selected and errors on rows 1 and 4,
            // the result is 4. With errors only on row 1, the first query finds nothing and the
            // wrap returns 1. If only the current row has errors, the wrap finds that same row.
            var nextIndex = reviewRows
                .Select((row, index) => new { row, index })
                .Skip(Math.Max(0, reviewRows.IndexOf((ImportReviewRow)list.SelectedItem!) + 1))
                .FirstOrDefault(item => item.row.Errors.Count > 0)?.index
                ?? reviewRows.Select((row, index) => new { row, index }).FirstOrDefault(item => item.row.Errors.Count > 0)?.index;
            if (nextIndex != null)
            {
                // Changing the index raises SelectionChanged, which reloads the form through
                // LoadSelected.
                list.SelectedIndex = nextIndex.Value;
            }
        }

        list.SelectionChanged += (_, _) => LoadSelected();
        saveButton.Click += (_, _) => SaveSelected();
        deleteButton.Click += (_, _) =>
        {
            if (list.SelectedItem is not ImportReviewRow row)
            {
                return;
            }
            reviewRows.Remove(row);
            summaryText.Text = BuildImportReviewSummary(reviewRows, warnings);
            // Keeps the index within 0..Count-1. For example, with 2 rows left and an index of 5,
            // the result is 1. When the list becomes empty, Min(-1, 0) gives -1 and clears the
            // selection.
            list.SelectedIndex = Math.Min(reviewRows.Count - 1, Math.Max(0, list.SelectedIndex));
        };
        nextErrorButton.Click += (_, _) =>
        {
            SelectNextErrorAfterSave();
        };
        // Saves the pending edits before the dialog closes. When no row is selected, for example
        // after every row was deleted, the close is cancelled and the dialog stays open.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (!SaveSelected())
            {
                args.Cancel = true;
            }
        };
        // Fills the form for the initially selected index 0 before the dialog is shown.
        LoadSelected();

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return null;
        }

        // The checkbox counts only for incoming-supply imports. Otherwise the result is always
        // false.
        var addToStore = requireIncomingSupply && addToStoreBox.IsChecked == true;
        return new ImportReviewOutcome(reviewRows.ToList(), addToStore);
    }

    /// <summary>
    /// A simpler variant with a single column of fields and no product matching, category or
    /// next-error navigation. It returns the remaining rows on the primary button and null
    /// otherwise.
    /// </summary>
    private async Task<List<FlexibleImportReviewRow>?> ShowFlexibleImportReviewAsync(
        List<FlexibleImportReviewRow> parsedRows,
        IReadOnlyList<string> warnings)
    {
        var reviewRows = new ObservableCollection<FlexibleImportReviewRow>(parsedRows);
        var summaryText = new TextBlock { Text = BuildImportReviewSummary(reviewRows, warnings), TextWrapping = TextWrapping.Wrap };
        var list = new ListView { ItemsSource = reviewRows, DisplayMemberPath = nameof(FlexibleImportReviewRow.DisplayText), SelectedIndex = 0, Height = 260, Width = 760 };
        var nameBox = new TextBox { Header = "Название" };
        var salePriceBox = new TextBox { Header = "Цена продажи POS TJS" };
        var purchasePriceBox = new TextBox { Header = "Оригинальная / закупочная цена TJS" };
        var amountBox = new TextBox { Header = "Количество" };
        var expirationBox = new TextBox { Header = "Срок годности" };
        var supplierBox = new TextBox { Header = "Поставщик" };
        var measurementBox = new TextBox { Header = "Единица" };
        var barcodeBox = new TextBox { Header = "Штрихкод" };
        var batchBox = new TextBox { Header = "Партия" };
        var editButton = new Button { Content = "Сохранить строку" };
        var deleteButton = new Button { Content = "Удалить строку" };
        var editPanel = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                nameBox,
                salePriceBox,
                purchasePriceBox,
                amountBox,
                expirationBox,
                supplierBox,
                measurementBox,
                barcodeBox,
                batchBox,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { editButton, deleteButton }
                }
            }
        };
        var content = new StackPanel { Spacing = 10, Width = 780 };
        content.Children.Add(summaryText);
        content.Children.Add(list);
        content.Children.Add(editPanel);
        var scroller = new ScrollViewer
        {
            Content = content,
            MaxHeight = 680
        };
        var dialog = new ContentDialog
        {
            Title = "Проверка импорта",
            Content = scroller,
            PrimaryButtonText = "Добавить в склад",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // Mirrors the richer dialog's loader over the smaller field set. It does nothing without a
        // selection and overwrites unsaved form text on each selection change.
        void LoadSelected()
        {
            if (list.SelectedItem is not FlexibleImportReviewRow row)
            {
                return;
            }
            nameBox.Text = row.Name;
            salePriceBox.Text = row.SalePrice?.ToString() ?? "";
            purchasePriceBox.Text = row.PurchasePrice?.ToString() ?? "";
            amountBox.Text = row.Amount.ToString();
            expirationBox.Text = row.ExpirationDate;
            supplierBox.Text = row.SupplierName;
            measurementBox.Text = row.MeasurementUnit;
            barcodeBox.Text = row.Barcode;
            batchBox.Text = row.Note;
            summaryText.Text = BuildImportReviewSummary(reviewRows, warnings);
        }

        // Writes the form back into the selected row, trimming text and clamping a negative
        // quantity to 0. It returns false without a selection.
        bool SaveSelected()
        {
            if (list.SelectedItem is not FlexibleImportReviewRow row)
            {
                return false;
            }
            row.Name = nameBox.Text.Trim();
            row.SalePrice = ParseNullableComma(salePriceBox.Text);
            row.PurchasePrice = ParseNullableComma(purchasePriceBox.Text);
            row.Amount = Math.Max(0, ParseDecimalComma(amountBox.Text));
            row.ExpirationDate = expirationBox.Text.Trim();
            row.SupplierName = supplierBox.Text.Trim();
            row.MeasurementUnit = measurementBox.Text.Trim();
            row.Barcode = barcodeBox.Text.Trim();
            row.Note = batchBox.Text.Trim();
            summaryText.Text = BuildImportReviewSummary(reviewRows, warnings);
            return true;
        }

        list.SelectionChanged += (_, _) => LoadSelected();
        editButton.Click += (_, _) => SaveSelected();
        deleteButton.Click += (_, _) =>
        {
            if (list.SelectedItem is not FlexibleImportReviewRow row)
            {
                return;
            }
            reviewRows.Remove(row);
            summaryText.Text = BuildImportReviewSummary(reviewRows, warnings);
            // Same clamping as in the richer dialog. For example, deleting the only row leaves
            // Count 0 and sets the index to -1.
            list.SelectedIndex = Math.Min(reviewRows.Count - 1, Math.Max(0, list.SelectedIndex));
        };
        // The save result is ignored here, so the dialog still closes without a selection and may
        // return an empty list.
        dialog.PrimaryButtonClick += (_, _) => SaveSelected();
        LoadSelected();

        // The awaited result is compared only to Primary. Any other result, including the close
        // button, yields null.
        var result = await dialog.ShowAsync();
        return result == ContentDialogResult.Primary ? reviewRows.ToList() : null;
    }
}
