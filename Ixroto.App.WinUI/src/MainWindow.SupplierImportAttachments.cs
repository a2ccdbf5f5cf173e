using Ixroto.Application.Importing;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Windowing;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Windows.Graphics;
using Windows.UI;
using Ixroto.Infrastructure.Sqlite;
using Ixroto.Infrastructure.Http;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using QRCoder;
using System.Security.Cryptography;
using System.Text.Json;

using Path = System.IO.Path;
using WuxDataTemplate = global::Microsoft.UI.Xaml.DataTemplate;
using WuxVisibility = global::Microsoft.UI.Xaml.Visibility;
using CellValue    = DocumentFormat.OpenXml.Spreadsheet.CellValue;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async Task RunSupplierImportAsync(SupplierImportMode mode, Supplier supplier)
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Desktop
        };

        picker.FileTypeFilter.Add(".xlsx");
        picker.FileTypeFilter.Add(".xls");
        picker.FileTypeFilter.Add(".csv");

        var hWnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        // WinUI 3 desktop pickers have no core window of their own, so the picker must be tied to
        // this window's handle before it is shown, or it fails.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hWnd);

        var file = await picker.PickSingleFileAsync();

        // A null file means the picker was dismissed.
        if (file == null)
        {
            ShowAction(mode == SupplierImportMode.IncomingSupply
                ? "Импорт поставки отменен."
                : "Импорт накладной отменен.");
            return;
        }

        try
        {
            await using var stream = await file.OpenStreamForReadAsync();

            var parse = await inventoryImportService.ParseSupplierInvoiceImportAsync(
                stream,
                file.Name,
                products,
                suppliers);

            if (parse.DetectedMap.RequiresMapping)
            {
                var mappedMap = await ShowImportColumnMappingDialogAsync(parse);

                // A null map means the mapping dialog was cancelled.
                if (mappedMap == null)
                {
                    ShowAction("Импорт накладной отменен.");
                    return;
                }

                // Parses the workbook already read, using the user's column map, so the file is
                // not opened a second time.
                parse = inventoryImportService.ParseWorkbook(
                    parse.Workbook,
                    mappedMap,
                    products,
                    suppliers);
            }

            AnnotateSupplierImportRows(parse.Rows, supplier, mode);

            if (parse.Rows.Count == 0)
            {
                ShowAction("Импорт не выполнен: не найдено строк с товарами.");
                return;
            }

            var reviewOutcome = await ShowImportReviewDialogAsync(
                parse.Rows,
                parse.Warnings,
                mode == SupplierImportMode.IncomingSupply ? supplier : null,
                mode == SupplierImportMode.IncomingSupply);

            // A null outcome or an empty row list both count as a cancelled import.
            if (reviewOutcome == null || reviewOutcome.Rows.Count == 0)
            {
                ShowAction("Импорт отменен.");
                return;
            }

            var reviewedRows = reviewOutcome.Rows;
            // Rows are annotated again after review because the dialog may have changed them. The
            // partition below depends on this second annotation.
            AnnotateSupplierImportRows(reviewedRows, supplier, mode);
            var partition = inventoryImportService.PartitionSupplierImportRows(reviewedRows);
            var invoiceRows = partition.Ready;
            var warehouseRows = partition.Warehouse;
            var catalogRows = partition.Catalog;

            // An incoming supply with no quantity rows is refused rather than being recorded as a
            // price list under the wrong mode.
            if (mode == SupplierImportMode.IncomingSupply && warehouseRows.Count == 0)
            {
                var notReady = partition.HasNotReadyRows
                    ? $" Не готово строк: {partition.NotReady.Count} — {InventoryImportService.DescribeNotReadyRows(partition.NotReady)}."
                    : string.Empty;

                ShowAction("Импорт поставки не выполнен: в файле нет количества. Это похоже на прайс поставщика — импортируйте его во вкладке «Поставщики», чтобы обновить цены без склада." + notReady);
                return;
            }

            // The sales-floor choice only takes effect for an incoming supply and is ignored in
            // other modes.
            var moveToSalesFloor = mode == SupplierImportMode.IncomingSupply && reviewOutcome.MoveToSalesFloor;

            // Catalog rows are committed first. An exception from the invoice commit therefore
            // reaches the catch after the catalog commit has run.
            SupplierCatalogImportCommitResult catalogResult = catalogRows.Count > 0
                ? await CommitSupplierCatalogImportRowsAsync(catalogRows, supplier, file.Name)
                : new SupplierCatalogImportCommitResult(0, 0, 0);

            SupplierInvoiceImportCommitResult result = warehouseRows.Count > 0
                ? await CommitSupplierInvoiceImportRowsAsync(warehouseRows, supplier, file.Name, moveToSalesFloor)
                : new SupplierInvoiceImportCommitResult(0, 0, 0, 0, reviewedRows.Count - invoiceRows.Count);

            PlaySuccessAnimation(warehouseRows.Count > 0
                ? "Накладная импортирована"
                : "Прайс импортирован");

            RefreshAll();

            if (warehouseRows.Count == 0)
            {
                // Skipped rows here are the catalog skips plus the reviewed rows that are not
                // ready.
                ShowAction($"Прайс поставщика импортирован: {supplier.Name}, товаров {catalogResult.ProductsTouched}, цен {catalogResult.SupplierItemsTouched}. Остатки, накладная и долг не добавлены. Пропущено строк: {catalogResult.SkippedRows + reviewedRows.Count(row => !row.IsReady)}.");
            }
            else
            {
                var salesFloorNote = moveToSalesFloor
                    ? " Товар сразу поставлен на витрину."
                    : string.Empty;

                var catalogNote = catalogResult.SupplierItemsTouched > 0
                    ? $" Также обновлено цен поставщика без остатков: {catalogResult.SupplierItemsTouched}."
                    : string.Empty;

                // For example, 2 invoice skips, 1 catalog skip and 3 not-ready rows report 5 + 1 =
                // 6 skipped.
                var skippedTotal = result.SkippedRows
                    + catalogResult.SkippedRows
                    + partition.NotReady.Count;

                ShowAction($"Накладная импортирована: {supplier.Name}, строк {result.InvoiceLines}, партий {result.LotsAdded}, товаров {result.ProductsTouched}.{catalogNote}{salesFloorNote} Пропущено строк: {skippedTotal}.");
            }
        }
        catch (Exception ex)
        {
            ShowAction($"Импорт не выполнен: {ex.Message}");
        }
    }

    private async Task SaveAttachmentToFileAsync(string attachmentName, byte[] bytes)
    {
        try
        {
            // A blank attachment name falls back to "attachment".
            var safeName = string.IsNullOrWhiteSpace(attachmentName)
                ? "attachment"
                : attachmentName.Trim();

            var extension = Path.GetExtension(safeName);

            // The save picker needs an extension for its file-type choice, so ".bin" is used when
            // there is none. For example, "scan" is offered as "scan" with type ".bin".
            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = ".bin";
                safeName += extension;
            }

            var picker = new Windows.Storage.Pickers.FileSavePicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Desktop,
                SuggestedFileName = Path.GetFileNameWithoutExtension(safeName)
            };

            picker.FileTypeChoices.Add("Файл", new List<string> { extension });

            var hWnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hWnd);

            var file = await picker.PickSaveFileAsync();

            // Cancelling the save is silent, with no status message.
            if (file == null)
                return;

            await Windows.Storage.FileIO.WriteBytesAsync(file, bytes);

            ShowAction($"Файл сохранён: {file.Name}.");
        }
        catch (Exception ex)
        {
            ShowAction($"Не удалось сохранить файл: {ex.Message}");
        }
    }

    // Another copy stands in MainWindow.SetupAndMarketplaceDialogs.cs (CreatePharmacyAsync), the one built; this one calls a
    // tenant API this program lacks.
#if IXROTO_OTHER_VERSION
    private async Task OpenCreatePharmacyDialogAsync()
    {
        // The role check comes before the server sign-in, so users without the role are never
        // asked to log in.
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
        var typeCombo = new ComboBox { Header = "Тип", HorizontalAlignment = HorizontalAlignment.Stretch };
        typeCombo.Items.Add(new ComboBoxItem { Content = "Аптека", Tag = "pharmacy" });
        typeCombo.Items.Add(new ComboBoxItem { Content = "Склад", Tag = "warehouse" });
        typeCombo.SelectedIndex = 0;
        var errorText = new TextBlock
        {
            Foreground = Res("IxrotoDangerBrush"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = WuxVisibility.Collapsed
        };

        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(nameBox);
        content.Children.Add(typeCombo);
        content.Children.Add(errorText);

        var dialog = new ContentDialog
        {
            Title = "Новая аптека или склад",
            Content = content,
            PrimaryButtonText = "Создать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        dialog.PrimaryButtonClick += async (_, args) =>
        {
            errorText.Text = "";
            errorText.Visibility = WuxVisibility.Collapsed;
            var name = nameBox.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(name))
            {
                errorText.Visibility = WuxVisibility.Visible;
                errorText.Text = "Укажите название.";
                // Cancelling keeps the dialog open so the name can be corrected.
                args.Cancel = true;
                return;
            }
            var deferral = args.GetDeferral();
            try
            {
                await tenantApi.CreatePharmacyAsync(
                    name,
                    (typeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "pharmacy");
            }
            catch (Exception ex)
            {
                errorText.Visibility = WuxVisibility.Visible;
                errorText.Text = ex.Message;
                // The server error is shown inside the dialog, which stays open.
                args.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };

        // The chain is reloaded only when the dialog closes through the create button.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;
        await LoadChainAsync();
    }
#endif
}
