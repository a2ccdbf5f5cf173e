using Ixroto.Application.Importing;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixroto.Domain.Inventory;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Ixroto.App.WinUI
{
    public sealed partial class MainWindow
    {
        private async Task ImportSupplierFileAsync(SupplierImportMode mode, Supplier supplier)
        {
            var picker = new FileOpenPicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            };
            picker.FileTypeFilter.Add(".xlsx");
            picker.FileTypeFilter.Add(".xls");
            picker.FileTypeFilter.Add(".csv");
            // WinUI 3 desktop pickers need the owner window handle, or showing them fails.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));

            var file = await picker.PickSingleFileAsync();
            // A null file means the picker was closed without a choice.
            if (file == null)
            {
                ShowAction(mode == SupplierImportMode.IncomingSupply ? "Импорт поставки отменен." : "Импорт накладной отменен.");
                return;
            }

            try
            {
                await using var stream = await file.OpenStreamForReadAsync();
                var parsed = await inventoryImportService.ParseSupplierInvoiceImportAsync(
                    stream,
                    file.Name,
                    products,
                    suppliers,
                    CancellationToken.None);

                if (parsed.DetectedMap.RequiresMapping)
                {
                    var map = await ShowImportColumnMappingDialogAsync(parsed);
                    if (map == null)
                    {
                        ShowAction("Импорт накладной отменен.");
                        return;
                    }

                    // Re-parsing reuses the already loaded workbook with the user's column map, so
                    // the file stream is not read a second time.
                    parsed = inventoryImportService.ParseWorkbook(parsed.Workbook, map, products, suppliers);
                }

                AnnotateSupplierImportRows(parsed.Rows, supplier, mode);
                // Checked after annotation, so an empty result stops before any dialog is shown.
                if (parsed.Rows.Count == 0)
                {
                    ShowAction("Импорт не выполнен: не найдено строк с товарами.");
                    return;
                }

                var outcome = await ShowImportReviewDialogAsync(
                    parsed.Rows,
                    parsed.Warnings,
                    mode == SupplierImportMode.IncomingSupply ? supplier : null,
                    mode == SupplierImportMode.IncomingSupply);
                // A dismissed dialog and a review that leaves no rows are both treated as a
                // cancel, and nothing is saved.
                if (outcome == null || outcome.Rows.Count == 0)
                {
                    ShowAction("Импорт отменен.");
                    return;
                }

                var reviewedRows = outcome.Rows;
                // Rows are annotated again because the review dialog returns its own row set,
                // which may have been edited; partitioning must see the supplier and mode on these
                // rows, not the parsed ones.
                AnnotateSupplierImportRows(reviewedRows, supplier, mode);
                var partition = inventoryImportService.PartitionSupplierImportRows(reviewedRows);
                var readyRows = partition.Ready;
                var warehouseRows = partition.Warehouse;
                var catalogRows = partition.Catalog;

                // A supply import with no quantity-bearing rows is refused rather than saved as
                // prices, and the message steers the user to the supplier tab; not-ready rows are
                // listed so they can be corrected.
                if (mode == SupplierImportMode.IncomingSupply && warehouseRows.Count == 0)
                {
                    var notReadyNote = partition.HasNotReadyRows
                        ? $" Не готово строк: {partition.NotReady.Count} — {InventoryImportService.DescribeNotReadyRows(partition.NotReady)}."
                        : string.Empty;
                    ShowAction("Импорт поставки не выполнен: в файле нет количества. Это похоже на прайс поставщика — импортируйте его во вкладке «Поставщики», чтобы обновить цены без склада." + notReadyNote);
                    return;
                }

                // Moving stock to the sales floor applies only to incoming supply, even if the
                // dialog's flag is set in another mode.
                var moveToSalesFloor = mode == SupplierImportMode.IncomingSupply && outcome.MoveToSalesFloor;

                // Only the default import mode commits catalog rows; in IncomingSupply mode
                // price-only rows produce no catalog writes, and the zero result keeps the summary
                // counts defined.
                var catalogResult = mode == default(SupplierImportMode) && catalogRows.Count > 0
                    ? await CommitSupplierCatalogImportRowsAsync(catalogRows, supplier, file.Name)
                    : new SupplierCatalogImportCommitResult(0, 0, 0);

                // When nothing reaches the warehouse, the placeholder result counts every reviewed
                // row that is not ready as skipped, so the price-list summary still has a skip
                // figure.
                var invoiceResult = warehouseRows.Count > 0
                    ? await CommitSupplierInvoiceImportRowsAsync(warehouseRows, supplier, file.Name, moveToSalesFloor)
                    : new SupplierInvoiceImportCommitResult(0, 0, 0, 0, reviewedRows.Count - readyRows.Count);

                PlaySuccessAnimation(warehouseRows.Count > 0 ? "Накладная импортирована" : "Прайс импортирован");
                RefreshAll(null);

                if (warehouseRows.Count == 0)
                {
                    ShowAction($"Прайс поставщика импортирован: {supplier.Name}, товаров {catalogResult.ProductsTouched}, цен {catalogResult.SupplierItemsTouched}. Остатки, накладная и долг не добавлены. Пропущено строк: {catalogResult.SkippedRows + reviewedRows.Count(row => !row.IsReady)}.");
                }
                else
                {
                    var salesFloorNote = moveToSalesFloor ? " Товар сразу поставлен на витрину." : string.Empty;
                    var catalogNote = catalogResult.SupplierItemsTouched > 0
                        ? $" Также обновлено цен поставщика без остатков: {catalogResult.SupplierItemsTouched}."
                        : string.Empty;
                    ShowAction($"Накладная импортирована: {supplier.Name}, строк {invoiceResult.InvoiceLines}, партий {invoiceResult.LotsAdded}, товаров {invoiceResult.ProductsTouched}.{catalogNote}{salesFloorNote} Пропущено строк: {invoiceResult.SkippedRows + catalogResult.SkippedRows}.");
                }
            }
            catch (Exception ex)
            {
                ShowAction("Импорт не выполнен: " + ex.Message);
            }
        }

        // Another copy stands in MainWindow.SetupAndMarketplaceDialogs.cs (CreatePharmacyAsync), the one built.
#if IXROTO_OTHER_VERSION
        private async Task AddPharmacyAsync()
        {
            // Role check comes before the server sign-in, so users without rights are never
            // prompted to log in.
            if (!CanUseErp)
            {
                ShowAction("Добавление аптеки доступно только владельцу или администратору.");
                return;
            }

            if (!await EnsureErpAuthAsync())
            {
                ShowAction("Нужен вход на сервер, чтобы создать аптеку.");
                return;
            }

            var nameBox = new TextBox { Header = "Название" };
            var typeCombo = new ComboBox
            {
                Header = "Тип",
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            typeCombo.Items.Add(new ComboBoxItem { Content = "Аптека", Tag = "pharmacy" });
            typeCombo.Items.Add(new ComboBoxItem { Content = "Склад", Tag = "warehouse" });
            typeCombo.SelectedIndex = 0;

            var errorText = new TextBlock
            {
                Foreground = Res("IxrotoDangerBrush"),
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed,
            };

            var panel = new StackPanel { Spacing = 10 };
            panel.Children.Add(nameBox);
            panel.Children.Add(typeCombo);
            panel.Children.Add(errorText);

            var dialog = new ContentDialog
            {
                Title = "Новая аптека или склад",
                Content = panel,
                PrimaryButtonText = "Создать",
                CloseButtonText = "Отмена",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot,
            };
            // Validation runs in the primary button handler, which can keep the dialog open and
            // show errorText instead of closing on bad input.
            dialog.PrimaryButtonClick += (sender, args) =>
                OnCreateLocationPrimaryButtonClick(sender, args, nameBox, typeCombo, errorText);

            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                return;

            // The chain is reloaded only after a confirmed create, so the new location appears in
            // the list.
            await LoadChainAsync();
        }
#endif
    }
}
