using System.Collections.ObjectModel;
using System.Drawing;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Ixroto.Application;
using Ixroto.Application.Reports;
using Ixroto.Application.Security;
using Ixroto.Domain;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;
using Ixroto.Domain.Security;
using Ixroto.Infrastructure.Http;
using Ixroto.Infrastructure.Sqlite;
using Ixroto.Licensing;
using LibVLCSharp.Shared;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.AppLifecycle;
using QRCoder;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT.Interop;
using Window = Microsoft.UI.Xaml.Window;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private static async Task<byte[]> ReadFromClipboardFileItemAsync(StorageFile file)
    {
        // Pixel data comes back as Bgra8, so the alpha of each pixel is every fourth byte starting
        // at offset 3.
        using var raw = await file.OpenAsync(FileAccessMode.Read);
        var decoder = await BitmapDecoder.CreateAsync(raw);
        // Width and height are each capped at 512 on their own, and the same values are used for
        // encoding.
        var transform = new BitmapTransform
        {
            ScaledWidth = Math.Min(512, decoder.PixelWidth),
            ScaledHeight = Math.Min(512, decoder.PixelHeight),
            InterpolationMode = BitmapInterpolationMode.Fant
        };
        var data = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            transform,
            ExifOrientationMode.RespectExifOrientation,
            ColorManagementMode.ColorManageToSRgb);
        var bytes = data.DetachPixelData();
        float opaque = 0;
        // This holds the largest alpha found in the image, from 0 to 255.
        for (var i = 0; i < bytes.Length; i += 4) opaque = Math.Max(opaque, bytes[i + 3]);
        // Only an image with no pixel at alpha 245 or more, nothing solid to show, gives no PNG and
        // the caller gets null; an opaque subject on a transparent background is kept.
        if (opaque < 245)
            return null;
        using var memory = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, memory);
        encoder.SetPixelData(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            transform.ScaledWidth,
            transform.ScaledHeight,
            decoder.DpiX,
            decoder.DpiY,
            bytes);
        await encoder.FlushAsync();
        // The stream is read from position 0 after the flush, with a buffer sized to the whole
        // encoded PNG.
        using var reader = new DataReader(memory.GetInputStreamAt(0));
        var png = new byte[memory.Size];
        await reader.LoadAsync((uint)memory.Size);
        reader.ReadBytes(png);
        return png;
    }

    private async void CheckoutAsync()
    {
        // This method is async void, so this flag blocks a second checkout while one is still
        // awaiting. The finally block always resets it, including on the early returns below.
        if (checkoutInFlight) return;
        if (currentLines.Count == 0)
        {
            ShowAction("Оплата не выполнена: чек пустой.");
            return;
        }
        checkoutInFlight = true;
        SetCheckoutButtonsEnabled(false);
        try
        {
            if (!await ValidateReturnCartBeforeCheckoutAsync()) return;
            var subtotal = currentLines.Aggregate(Money.Zero("TJS"), (sum, line) => sum.Add(line.LineTotal));
            // The discount is capped at the subtotal. For example, a subtotal of 80 with a
            // discount of 100 becomes a discount of 80 and 0 to pay. A cart with a subtotal of
            // zero or less gets no discount.
            var currentDiscount = this.currentDiscount is null || subtotal.Amount <= 0
                ? null
                : this.currentDiscount with { Amount = Math.Min(this.currentDiscount.Amount, subtotal.Amount) };
            var payableAmount = Math.Max(0, subtotal.Amount - (currentDiscount?.Amount ?? 0));
            // Without loan sales the full amount is paid at once. With them, the dialog sets the
            // split and returns null on cancel.
            var paymentPlan = loanSalesEnabled
                ? await ShowSalePaymentDialogAsync(payableAmount)
                : SalePaymentPlan.Paid(Money.Somoni(payableAmount));
            if (paymentPlan is null)
            {
                ShowAction("Оплата отменена.");
                return;
            }
            // The last argument marks the sale as partly unpaid whenever some debt remains.
            var transaction = saleService.Checkout(
                storeId,
                currentUser.Id,
                sessionId,
                currentLines.ToList(),
                currentDiscount,
                paymentPlan.PaidNow,
                DateTimeOffset.UtcNow,
                paymentPlan.RemainingDebt.Amount > 0);
            var saleLines = transaction.Lines.Where(line => line.Quantity > 0).ToList();
            // The stock each line took when it went into the cart (or, for a return, put back) is
            // recorded with the sale.
            var stockMovements = currentLines
                .SelectMany(line => currentLineMovements.TryGetValue(line.Id, out var movements) ? movements : [])
                .ToList();
            var saleAudit = AddAudit(
                AuditAction.SaleCompleted,
                nameof(SaleTransaction),
                transaction.Id,
                new { Total = transaction.Total.Amount, Lines = transaction.Lines.Count });
            // Audit events gathered while building the cart are saved in the same call as the sale
            // audit.
            var auditEvents = currentCartAuditEvents.Append(saleAudit).ToList();
            await localStore.RecordSaleAsync(transaction, stockMovements, auditEvents);
            // The cart and its pending movements and audit events are cleared as soon as the sale
            // is recorded, so a failure before that keeps the cart for another try.
            currentLines.Clear();
            currentLineMovements.Clear();
            currentCartAuditEvents.Clear();
            this.currentDiscount = null;
            // The debt account is written only after the sale is recorded, so it can refer to the
            // sale's id.
            if (paymentPlan.RemainingDebt.Amount > 0)
            {
                var debt = new CustomerDebtAccount(
                    Guid.NewGuid(),
                    storeId,
                    transaction.Id,
                    paymentPlan.CustomerId,
                    paymentPlan.DebtorName,
                    paymentPlan.DebtorPhone,
                    transaction.Total,
                    Money.Zero(transaction.Total.Currency),
                    transaction.Total,
                    DateTimeOffset.UtcNow,
                    null,
                    currentUser.Id);
                await operationalStore.UpsertCustomerDebtAsync(debt);
                customerDebts.Add(debt);
                // The debt is written wholly unpaid; the amount paid at the till is booked once, as a
                // payment against it. The debt list is then reloaded from the store, so the locally
                // added entry is replaced.
                if (paymentPlan.PaidNow.Amount > 0)
                {
                    await operationalStore.AddCustomerDebtPaymentAsync(new CustomerDebtPayment(
                        Guid.NewGuid(),
                        storeId,
                        debt.Id,
                        paymentPlan.PaidNow,
                        DateTimeOffset.UtcNow,
                        currentUser.Id,
                        "Оплачено при частичной продаже"));
                    customerDebts = (await operationalStore.ListCustomerDebtsAsync(storeId)).ToList();
                }
            }
            PlaySuccessAnimation(paymentPlan.RemainingDebt.Amount > 0 ? "Продано в долг" : "Оплачено");
            completedSales.Add(transaction);
            if (saleLines.Count > 0)
            {
                // When the cart had sale lines, the stored sales replace the in-memory list,
                // including the transaction added above.
                var committedSales = await localStore.ListSalesAsync(storeId);
                completedSales.Clear();
                completedSales.AddRange(committedSales);
                await EnsureReturnedStockOnSalesFloorAsync(saleLines);
            }
            RefreshAll();
            ShowAction(paymentPlan.RemainingDebt.Amount > 0
                ? $"Чек сохранен: оплачено {paymentPlan.PaidNow.Amount:0.00} TJS, долг {paymentPlan.RemainingDebt.Amount:0.00} TJS · {paymentPlan.DebtorName}."
                : $"Чек оплачен: {transaction.Total.Amount:0.00} {transaction.Total.Currency}, позиций {transaction.Lines.Count}.");
        }
        catch (Exception failure)
        {
            ShowAction($"Оплата не выполнена: {failure.Message}");
        }
        finally
        {
            checkoutInFlight = false;
            SetCheckoutButtonsEnabled(true);
        }
    }

    // Another copy stands in MainWindow.CheckoutAndComparison.cs (OpenComparison_Click), the one built.
#if IXROTO_OTHER_VERSION
    private async void ComparePriceHistory_Click(object sender, RoutedEventArgs e)
    {
        if (products.Count < 2)
        {
            ShowAction("Сравнение недоступно: нужно минимум два товара.");
            return;
        }
        var choices = new ObservableCollection<Product>();
        var secondChoices = new ObservableCollection<Product>();
        void FillChoices(ObservableCollection<Product> target, string value, Guid? excludedProductId)
            => FillFilteredProductChoices(target, value, excludedProductId);
        var firstSearch = new TextBox { Header = "Первый товар", PlaceholderText = "Поиск: название, штрихкод, SKU, производитель" };
        var secondSearch = new TextBox { Header = "Второй товар", PlaceholderText = "Поиск: название, штрихкод, SKU, производитель" };
        var firstBox = new ListView { ItemsSource = choices, DisplayMemberPath = nameof(Product.NameRu), SelectedIndex = 0, Height = 190, Width = 460 };
        var secondBox = new ListView { ItemsSource = secondChoices, DisplayMemberPath = nameof(Product.NameRu), SelectedIndex = 0, Height = 190, Width = 460 };
        var panel = new StackPanel { Spacing = 10, Width = 480 };
        panel.Children.Add(firstSearch); panel.Children.Add(firstBox); panel.Children.Add(secondSearch); panel.Children.Add(secondBox);
        firstSearch.TextChanged += (_, _) => FillChoices(choices, firstSearch.Text, null);
        // The second list leaves out the product picked in the first, and it is refilled when the
        // first selection changes.
        secondSearch.TextChanged += (_, _) => FillChoices(secondChoices, secondSearch.Text, (firstBox.SelectedItem as Product)?.Id);
        firstBox.SelectionChanged += (_, _) => FillChoices(secondChoices, secondSearch.Text, (firstBox.SelectedItem as Product)?.Id);
        FillChoices(choices, string.Empty, null);
        // This runs after the first list is filled, so the exclusion uses that list's current
        // selection.
        FillChoices(secondChoices, string.Empty, (firstBox.SelectedItem as Product)?.Id);
        var dialog = new ContentDialog { Title = "Сравнение товаров", Content = panel, PrimaryButtonText = "Сравнить", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Primary, XamlRoot = Content.XamlRoot };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary
            && firstBox.SelectedItem is Product first
            && secondBox.SelectedItem is Product second
            && first.Id != second.Id)
        {
            FillProductComparison(first, second);
            ShowPanel("analytics");
        }
        else if (firstBox.SelectedItem is Product && secondBox.SelectedItem is Product)
            ShowAction("Сравнение не выполнено: выберите два разных товара.");
    }
#endif
}
