using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Graphics.Printing;
using Windows.Graphics.Imaging;
using Windows.Devices.Enumeration;
using Windows.Devices.Scanners;
using Windows.Devices.PointOfService;
using Windows.UI;
using Microsoft.Win32;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using WinRT.Interop;
using ServiceBarcodeScanner = Windows.Devices.PointOfService.BarcodeScanner;
using Windows.Graphics.Display;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    // Another copy stands in MainWindow.DebtSettlement.cs (SelectCustomerDebtAsync), the one built.
#if IXROTO_OTHER_VERSION
    private async Task<CustomerDebtAccount?> ChooseCustomerDebtAsync()
    {
        // An empty cache is treated as not yet loaded, so a store with no debts is queried again
        // on every call.
        if (customerDebts.Count == 0)
        {
            customerDebts = (await operationalStore.ListCustomerDebtsAsync(storeId)).ToList();
            RefreshCustomerDebtRows();
        }

        // Список показывает только долги с положительным остатком, чтобы нулевые хвосты не закрывались заново
        var rows = CustomerDebtRows.Where(x => x.Debt.RemainingAmount.Amount > 0).ToList();
        if (rows.Count == 0)
        {
            ShowAction("Открытых долгов покупателей нет.");
            return null;
        }

        var searchBox = new AutoSuggestBox { PlaceholderText = "Поиск должника: имя, телефон, сумма" };
        var visibleRows = new ObservableCollection<CustomerDebtRow>(rows);
        var list = new ListView { ItemsSource = visibleRows, DisplayMemberPath = "DisplayText", SelectedIndex = 0, Height = 280, Width = 540 };
        searchBox.TextChanged += (sender, args) =>
        {
            // Filtering always starts from the full positive-balance list, not the currently
            // visible rows, so clearing the search text restores every debt.
            var filteredRows = ReturnExchangeService.FilterCustomerDebts(rows, searchBox.Text);
            visibleRows.Clear();
            foreach (var row in filteredRows)
                visibleRows.Add(row);
            // Re-select the first match after each filter change so Enter on the primary button
            // always picks a visible row; -1 when nothing matches.
            list.SelectedIndex = visibleRows.Count == 0 ? -1 : 0;
        };

        var panel = new StackPanel { Spacing = 10, Width = 560 };
        panel.Children.Add(searchBox);
        panel.Children.Add(list);
        var dialog = new ContentDialog
        {
            Title = "Выберите долг покупателя",
            Content = panel,
            PrimaryButtonText = "Далее",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // The selection is read after the dialog closes; if the filter left the list empty,
        // SelectedIndex is -1 and this returns null just like Cancel.
        return await dialog.ShowAsync() == ContentDialogResult.Primary && list.SelectedItem is CustomerDebtRow row ? row.Debt : null;
    }
#endif

    private async void ChangePhoto_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not Product product) return;
        var picker = new Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { ".png", ".jpg", ".jpeg" } };
        // WinUI 3 desktop pickers need the owner window handle before they are shown; without it
        // the picker call fails.
        InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var file = await picker.PickSingleFileAsync();
        if (file is null) return;
        try
        {
            var imagePath = CopyProductImage(product.Id, file.Path);
            var index = products.FindIndex(x => x.Id == product.Id);
            // The list and the store are updated only when the copy produced a path and the
            // product is still in the loaded list; the screen is refreshed either way.
            if (imagePath is not null && index >= 0)
            {
                // Product is replaced through a with-expression, keeping the favorite flag, so
                // only the image path changes.
                products[index] = products[index] with { ImagePath = imagePath };
                await localStore.SetProductPresentationAsync(product.Id, products[index].IsFavorite, imagePath);
            }
            RefreshAll(ScanBox?.Text);
            ShowAction($"Фото для «{product.NameRu}» обновлено.");
        }
        catch (Exception error)
        {
            ShowAction($"Не удалось сохранить фото: {error.Message}");
        }
    }

    private async Task<StorageFile?> PickExportFileAsync(string typeName, string extension)
    {
        var picker = new FileSavePicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary, SuggestedFileName = $"ixroto-report-{DateTimeOffset.Now:yyyyMMdd-HHmm}" };
        picker.FileTypeChoices.Add(typeName, new List<string> { extension });
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        return await picker.PickSaveFileAsync();
    }

    // Another version of reading an import file (through a spreadsheet reader this program lacks); the
    // built import reads files with the importing service (ImportInventoryFromFile, MainWindow.FileImportGrayFrames.cs).
#if IXROTO_OTHER_VERSION
    private async Task<FlexibleImportParseResult> ParseFlexibleInventoryFileAsync(StorageFile file)
    {
        var extension = Path.GetExtension(file.Name).ToLowerInvariant();
        // The extension is lower-cased first, so ".XLSX" and ".Csv" are accepted too.
        if (extension == ".xlsx")
            await using (var stream = await file.OpenStreamForReadAsync())
                return ParseFlexibleExcel(stream, file.Name);

        if (extension == ".csv")
            return ParseFlexibleGridRows(ReadCsvGrid(await FileIO.ReadTextAsync(file)), file.Name);

        // Any other extension, including none, is rejected with a message shown to staff.
        throw new InvalidOperationException("Поддерживаются файлы .xlsx и .csv.");
    }
#endif
}
