/*
 * Attaches event handlers to controls and collections that other MainWindow code builds and passes
 * in. The lambdas capture them, so each dialog's state lives in these closures for as long as the
 * handlers stay attached. The comparison pickers refill two product lists from the shared products
 * collection. The import review editors copy the selected row into edit boxes, write edits back on
 * Apply or on the primary button, and keep the dialog open while any row is not ready. The
 * remaining helpers format expiry input, validate a payment before closing, and filter a debt
 * list; each call adds handlers again, so call each helper once per dialog.
 */
using Ixroto.Application.Importing;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Ixroto.Domain.Inventory;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Keeps two product pickers in step: the second list never offers the product picked in the
    /// first, so a product is not compared with itself.
    /// </summary>
    private void WireComparisonChoices(
        TextBox firstSearch,
        TextBox secondSearch,
        ObservableCollection<Product> firstChoices,
        ObservableCollection<Product> secondChoices,
        ListView firstBox,
        ListView secondBox)
    {
        // Rebuilds one list with matching products, dropping avoidId if given, sorted by NameRu
        // and capped at 80. It reselects the previous product by Id when that product survives the
        // new filter, and otherwise selects the first entry.
        void FillChoices(ObservableCollection<Product> target, string filter, Guid? avoidId = null)
        {
            // The selection is read before Clear, which empties the list and so loses the selected
            // item.
            var selected = (target == firstChoices ? firstBox.SelectedItem : secondBox.SelectedItem) as Product;
            var selectedId = selected?.Id;
            target.Clear();

            foreach (var product in products
                .Where(product => (!avoidId.HasValue || product.Id != avoidId.Value) && ProductMatches(product, filter))
                .OrderBy(product => product.NameRu)
                .Take(80))
            {
                target.Add(product);
            }

            var box = target == firstChoices ? firstBox : secondBox;
            // An empty result leaves the box with no selection rather than indexing target[0].
            if (target.Count > 0)
            {
                box.SelectedItem = target.FirstOrDefault(product => product.Id == selectedId) ?? target[0];
            }
        }

        // Refilling the first list changes firstBox's selection, which raises the SelectionChanged
        // handler below and so also refreshes the second list.
        firstSearch.TextChanged += (_, _) => FillChoices(firstChoices, firstSearch.Text);
        secondSearch.TextChanged += (_, _) => FillChoices(secondChoices, secondSearch.Text, (firstBox.SelectedItem as Product)?.Id);
        // Re-filtering the second list on every first-list change drops the newly picked product
        // from the second list and moves its selection off it.
        firstBox.SelectionChanged += (_, _) => FillChoices(secondChoices, secondSearch.Text, (firstBox.SelectedItem as Product)?.Id);
    }

    /// <summary>
    /// Adds one comparison row whose two bar values scale each metric's absolute value against the
    /// larger of the two. For example, 30 and -60 give maxAbs 60, so the bars come from Percent(30,
    /// 60) and Percent(60, 60). When both metrics are zero, both bars are 0 and Percent is not
    /// called with a zero divisor.
    /// </summary>
    private void AddComparisonMetric(Product first, Product second, string metric, string firstValue, string secondValue, decimal firstMetric, decimal secondMetric, string winner, string recommendation)
    {
        var maxAbs = Math.Max(Math.Abs(firstMetric), Math.Abs(secondMetric));
        CompareMetricRows.Add(new ComparisonMetricRow(
            metric,
            ShortProductName(first.NameRu),
            ShortProductName(second.NameRu),
            firstValue,
            secondValue,
            $"Лучше: {winner}",
            maxAbs <= 0m ? 0d : Percent(Math.Abs(firstMetric), maxAbs),
            maxAbs <= 0m ? 0d : Percent(Math.Abs(secondMetric), maxAbs),
            recommendation));
    }

    private void WireImportReviewEditor(
        ContentDialog dialog,
        ListView list,
        ObservableCollection<ImportReviewRow> reviewRows,
        IReadOnlyList<ImportWarning> warnings,
        TextBlock summaryText,
        bool requireIncomingSupply,
        Supplier? selectedSupplier,
        TextBox nameBox,
        TextBox salePriceBox,
        TextBox purchasePriceBox,
        TextBox amountBox,
        TextBox expirationBox,
        TextBox supplierBox,
        TextBox measurementBox,
        TextBox barcodeBox,
        TextBox batchBox,
        TextBox manufacturerBox,
        ComboBox categoryBox,
        TextBox characteristicsBox,
        TextBox packageCountBox,
        CheckBox addToSupplierBox,
        TextBlock supplierLinkText,
        ComboBox matchBox,
        List<ProductMatchChoice> matchChoices,
        Button applyButton,
        Button removeButton,
        Button nextErrorButton)
    {
        // Copies the selected row into the edit controls; with no selection, for example while a
        // row is being replaced or removed, it leaves them untouched.
        void LoadSelectedRow()
        {
            if (list.SelectedItem is not ImportReviewRow row)
            {
                return;
            }

            nameBox.Text = row.Name;
            salePriceBox.Text = row.SalePriceText;
            purchasePriceBox.Text = row.PurchasePriceText;
            amountBox.Text = row.AmountText;
            expirationBox.Text = row.ExpirationText;
            supplierBox.Text = row.SupplierName;
            measurementBox.Text = row.Measurement;
            barcodeBox.Text = row.Barcode;
            batchBox.Text = row.BatchNumber;
            manufacturerBox.Text = row.Manufacturer;
            categoryBox.Text = row.Category;
            characteristicsBox.Text = row.Characteristics;
            packageCountBox.Text = row.PackageCountText;

            // Supplier controls are only filled when the import targets a supplier; the checkbox
            // can only be changed for ready rows.
            if (selectedSupplier is not null)
            {
                addToSupplierBox.IsChecked = row.ShouldAddToSupplierCatalog;
                addToSupplierBox.IsEnabled = row.IsReady;
                // Picks one of three messages: the row is already in this supplier's catalog, the
                // row will become a new product, or it matched an existing product missing from
                // the catalog.
                supplierLinkText.Text = row.IsLinkedToSelectedSupplier
                    ? "Товар уже есть у поставщика «" + selectedSupplier.Name + "». Можно обновить закупочную цену."
                    : !row.MatchedProductId.HasValue || row.ForceCreateNewProduct
                        ? "Новый товар будет добавлен поставщику «" + selectedSupplier.Name + "»."
                        : "Товар найден в IXROTO, но не в каталоге «" + selectedSupplier.Name + "». Оставьте галочку, чтобы добавить его поставщику.";
            }

            // A row with no MatchedProductId selects a choice whose ProductId is also null. If no
            // choice matches, the first choice is used, so matchChoices must not be empty.
            matchBox.SelectedItem = matchChoices.FirstOrDefault(choice => choice.ProductId == row.MatchedProductId) ?? matchChoices[0];
        }

        // The row is edited in place, so removing and reinserting it at the same index makes the
        // list show the new values. Removal drops the selection, which is restored afterwards;
        // this raises LoadSelectedRow again, so the boxes show the trimmed, saved values.
        void ReplaceRow(ImportReviewRow row)
        {
            var index = reviewRows.IndexOf(row);
            if (index < 0)
            {
                return;
            }

            reviewRows.RemoveAt(index);
            reviewRows.Insert(index, row);
            list.SelectedIndex = index;
        }

        void SaveSelectedRow()
        {
            if (list.SelectedItem is not ImportReviewRow row)
            {
                return;
            }

            row.Name = nameBox.Text.Trim();
            row.SalePriceText = salePriceBox.Text.Trim();
            row.PurchasePriceText = purchasePriceBox.Text.Trim();
            row.AmountText = amountBox.Text.Trim();
            row.ExpirationText = expirationBox.Text.Trim();
            row.SupplierName = DefaultIfEmpty(supplierBox.Text, "Excel импорт");
            row.Measurement = DefaultIfEmpty(measurementBox.Text, "Штука");
            row.Barcode = barcodeBox.Text.Trim();
            row.BatchNumber = batchBox.Text.Trim();
            row.Manufacturer = manufacturerBox.Text.Trim();
            // The ?? guard covers a ComboBox whose Text is null.
            row.Category = (categoryBox.Text ?? string.Empty).Trim();
            row.Characteristics = characteristicsBox.Text.Trim();
            row.PackageCountText = packageCountBox.Text.Trim();

            var choice = matchBox.SelectedItem as ProductMatchChoice;
            // No choice, or a choice without a ProductId, means the row will create a new product;
            // otherwise it is treated as a manual match.
            row.ForceCreateNewProduct = !(choice?.ProductId).HasValue;
            row.MatchedProductId = choice?.ProductId;
            if (row.ForceCreateNewProduct)
            {
                row.MatchKind = ImportMatchKind.NewProduct;
                row.MatchText = "Новый товар";
            }
            else if (choice is not null)
            {
                row.MatchKind = ImportMatchKind.Manual;
                row.MatchText = "Выбран вручную: " + choice.Label;
            }

            // Row status is recomputed against the current products before supplier state is
            // refreshed. ReplaceRow runs last, so the list shows the final values.
            inventoryImportService.RefreshRowStatus(row, products);
            if (selectedSupplier is not null)
            {
                row.ShouldAddToSupplierCatalog = addToSupplierBox.IsChecked == true;
                // The refresh uses the incoming-supply rules when stock is being received and the
                // price-list rules otherwise.
                RefreshSupplierImportRowState(row, selectedSupplier, requireIncomingSupply ? SupplierImportMode.IncomingSupply : SupplierImportMode.PriceList, false);
            }

            ReplaceRow(row);
        }

        list.SelectionChanged += (_, _) => LoadSelectedRow();

        applyButton.Click += (_, _) =>
        {
            SaveSelectedRow();
            summaryText.Text = BuildImportReviewSummary(reviewRows, warnings);
        };

        removeButton.Click += (_, _) =>
        {
            if (list.SelectedItem is not ImportReviewRow row)
            {
                return;
            }

            // The previous neighbour is computed before removal. For example, removing index 3 of
            // 5 selects index 2, and removing index 0 selects the row that moves up to 0. The Min
            // clamp keeps the index in range.
            var nextIndex = Math.Max(0, list.SelectedIndex - 1);
            reviewRows.Remove(row);
            if (reviewRows.Count > 0)
            {
                list.SelectedIndex = Math.Min(nextIndex, reviewRows.Count - 1);
            }

            summaryText.Text = BuildImportReviewSummary(reviewRows, warnings);
        };

        nextErrorButton.Click += (_, _) =>
        {
            // This always finds the first not-ready row in list order, so repeated clicks stay on
            // that row until it is fixed or removed.
            var errorRow = reviewRows.FirstOrDefault(row => !row.IsReady);
            if (errorRow is not null)
            {
                list.SelectedItem = errorRow;
                summaryText.Text = "Выбрана строка с ошибкой. Исправьте ее или удалите.";
                return;
            }

            summaryText.Text = requireIncomingSupply
                ? "Ошибок нет. Можно импортировать приходную накладную."
                : "Ошибок нет. Можно добавлять товары в склад.";
        };

        dialog.PrimaryButtonClick += (_, args) =>
        {
            // Saving first means edits not yet applied with the Apply button still count. Setting
            // Cancel keeps the dialog open and selects the first failing row.
            SaveSelectedRow();
            var notReady = reviewRows.Where(row => !row.IsReady).ToList();
            if (notReady.Count > 0)
            {
                args.Cancel = true;
                list.SelectedItem = notReady[0];
                var readyCount = reviewRows.Count - notReady.Count;
                summaryText.Text = $"Не добавлено: исправьте или удалите {notReady.Count} строк(и) с ошибками. Причины: {InventoryImportService.DescribeNotReadyRows(notReady)}. Готовых строк: {readyCount}.";
                return;
            }

            // An incoming supply needs at least one row with a positive quantity, so an empty list
            // also keeps the dialog open here. Without requireIncomingSupply, an empty list lets
            // the dialog close.
            if (requireIncomingSupply && !reviewRows.Any(row => inventoryImportService.HasPositiveQuantity(row)))
            {
                args.Cancel = true;
                summaryText.Text = "Для прихода на склад нужна хотя бы одна строка с количеством. Похоже на прайс поставщика — импортируйте его во вкладке «Поставщики», чтобы обновить цены без склада.";
            }
        };
    }

    /// <summary>
    /// A static, reduced form of the editor above. It uses fewer fields and no product matching or
    /// supplier catalog, takes its status from BuildImportRowStatus and its readiness from
    /// IsImportRowReady, and blocks closing on the first row that isn't ready.
    /// </summary>
    private static void WireFlexibleImportReviewEditor(
        ContentDialog dialog,
        ListView list,
        ObservableCollection<FlexibleImportReviewRow> reviewRows,
        IReadOnlyList<string> warnings,
        TextBlock summaryText,
        TextBox nameBox,
        TextBox salePriceBox,
        TextBox purchasePriceBox,
        TextBox amountBox,
        TextBox expirationBox,
        TextBox supplierBox,
        TextBox measurementBox,
        TextBox barcodeBox,
        TextBox batchBox,
        Button applyButton,
        Button removeButton)
    {
        void LoadSelectedRow()
        {
            if (list.SelectedItem is not FlexibleImportReviewRow row)
            {
                return;
            }

            nameBox.Text = row.Name;
            salePriceBox.Text = row.SalePriceText;
            purchasePriceBox.Text = row.PurchasePriceText;
            amountBox.Text = row.AmountText;
            expirationBox.Text = row.ExpirationText;
            supplierBox.Text = row.SupplierName;
            measurementBox.Text = row.Measurement;
            barcodeBox.Text = row.Barcode;
            batchBox.Text = row.BatchNumber;
        }

        void ReplaceRow(FlexibleImportReviewRow row)
        {
            var index = reviewRows.IndexOf(row);
            if (index < 0)
            {
                return;
            }

            reviewRows.RemoveAt(index);
            reviewRows.Insert(index, row);
            list.SelectedIndex = index;
        }

        void SaveSelectedRow()
        {
            if (list.SelectedItem is not FlexibleImportReviewRow row)
            {
                return;
            }

            row.Name = nameBox.Text.Trim();
            row.SalePriceText = salePriceBox.Text.Trim();
            row.PurchasePriceText = purchasePriceBox.Text.Trim();
            row.AmountText = amountBox.Text.Trim();
            row.ExpirationText = expirationBox.Text.Trim();
            row.SupplierName = DefaultIfEmpty(supplierBox.Text, "Excel импорт");
            row.Measurement = DefaultIfEmpty(measurementBox.Text, "Штука");
            row.Barcode = barcodeBox.Text.Trim();
            row.BatchNumber = batchBox.Text.Trim();
            // The status must be rebuilt before ReplaceRow so the reinserted row shows the new
            // status.
            row.Status = BuildImportRowStatus(row);
            ReplaceRow(row);
        }

        list.SelectionChanged += (_, _) => LoadSelectedRow();

        applyButton.Click += (_, _) =>
        {
            SaveSelectedRow();
            summaryText.Text = BuildImportReviewSummary(reviewRows, warnings);
        };

        removeButton.Click += (_, _) =>
        {
            if (list.SelectedItem is not FlexibleImportReviewRow row)
            {
                return;
            }

            var nextIndex = Math.Max(0, list.SelectedIndex - 1);
            reviewRows.Remove(row);
            if (reviewRows.Count > 0)
            {
                list.SelectedIndex = Math.Min(nextIndex, reviewRows.Count - 1);
            }

            summaryText.Text = BuildImportReviewSummary(reviewRows, warnings);
        };

        dialog.PrimaryButtonClick += (_, args) =>
        {
            SaveSelectedRow();
            var errorRow = reviewRows.FirstOrDefault(row => !IsImportRowReady(row));
            if (errorRow is not null)
            {
                args.Cancel = true;
                list.SelectedItem = errorRow;
                summaryText.Text = "Есть строка с ошибкой. Исправьте ее или удалите перед импортом.";
            }
        };
    }

    /// <summary>
    /// Reformats expiry input as the user types.
    /// </summary>
    private static void AttachExpiryDateFormatting(TextBox expiryBox)
    {
        // Assigning Text inside the handler raises TextChanged again; this flag makes that nested
        // call return at once instead of recursing.
        var formattingExpiryText = false;
        expiryBox.TextChanged += (_, _) =>
        {
            if (formattingExpiryText)
            {
                return;
            }

            var formatted = FormatExpiryDateInput(expiryBox.Text);
            // Already formatted text needs no assignment, which also stops the handler from
            // looping.
            if (formatted == expiryBox.Text)
            {
                return;
            }

            formattingExpiryText = true;
            expiryBox.Text = formatted;
            // Replacing Text moves the caret, so it is put back at the end where typing continues.
            expiryBox.Select(expiryBox.Text.Length, 0);
            formattingExpiryText = false;
        };
    }

    /// <summary>
    /// Runs both checks on every primary click so all problems show at once. For example, an amount
    /// of "0" with a bad date gives two messages joined by "; ", and the dialog stays open.
    /// </summary>
    private static void AttachPaymentValidation(ContentDialog dialog, TextBox amountBox, TextBox dateBox, TextBlock errorText)
    {
        dialog.PrimaryButtonClick += (_, args) =>
        {
            var errors = new List<string>();
            if (!TryParseDecimalInput(amountBox.Text, out var amount) || amount <= 0m)
            {
                errors.Add("укажите сумму больше 0");
            }

            if (!TryParseOperationDate(dateBox, out DateTimeOffset _, out var dateError))
            {
                errors.Add(dateError);
            }

            if (errors.Count > 0)
            {
                errorText.Text = "Оплата не сохранена: " + string.Join("; ", errors) + ".";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
        };
    }

    /// <summary>
    /// Rebuilds the visible debt rows from the full list each time the search text changes,
    /// matching on debtor, remaining amount or created text. The first match is selected; with no
    /// match the list is left empty and no row is selected.
    /// </summary>
    private static void AttachDebtSearch(AutoSuggestBox searchBox, List<CustomerDebtRow> rows, ObservableCollection<CustomerDebtRow> visibleRows, ListView list)
    {
        searchBox.TextChanged += (_, _) =>
        {
            var filter = searchBox.Text;
            visibleRows.Clear();
            foreach (var row in rows.Where(row =>
                SearchMatches(row.DebtorText, filter) ||
                SearchMatches(row.RemainingText, filter) ||
                SearchMatches(row.CreatedText, filter)))
            {
                visibleRows.Add(row);
            }

            if (visibleRows.Count > 0)
            {
                list.SelectedIndex = 0;
            }
        };
    }
}
