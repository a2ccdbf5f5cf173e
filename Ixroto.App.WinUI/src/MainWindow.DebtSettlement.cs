/*
 * Runs four user flows from the main window: opening a chat photo in an external viewer, choosing
 * an open customer debt from a searchable dialog, recording a payment against a supplier payable,
 * and attaching a photo to a product. Each flow reports its outcome through ShowAction and catches
 * its own exceptions instead of passing them on. A supplier payment is stored first, then a
 * matching expense entry and an audit record, and after that the payables and finance data are
 * reloaded so the screens show the new balance.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using QRCoder;
using Ixroto.Domain;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Sales;
using Microsoft.UI.Xaml.Input;
using Ixroto.Infrastructure.Http;
using Ixroto.Infrastructure.Sqlite;
using Windows.Media.Devices;
using Windows.System;
using WindowsColor = Windows.UI.Color;
using Windows.Devices.Enumeration;
using Ixroto.Domain.Inventory;
using System.Collections.Concurrent;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using System.Text.Json;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Writes the attachment bytes to a temp file, makes sure the file is treated as an image, and
    /// asks the shell to open it. Every failure ends as a message to the user, not an exception.
    /// </summary>
    private async Task OpenChatAttachmentAsync(string? attachmentName, Guid attachmentId, byte[] bytes)
    {
        try
        {
            // Path.GetExtension returns an empty string for an empty name, so a null or
            // extensionless name falls back to ".jpg".
            var extension = Path.GetExtension(attachmentName ?? string.Empty);
            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = ".jpg";
            }

            // The name is built from the attachment id in N format, so opening the same attachment
            // again writes over the same temp file instead of adding a new one.
            var tempFilePath = Path.Combine(Path.GetTempPath(), $"ixroto-chat-photo-{attachmentId:N}{extension}");
            await File.WriteAllBytesAsync(tempFilePath, bytes);

            var file = await global::Windows.Storage.StorageFile.GetFileFromPathAsync(tempFilePath);
            // If Windows does not report an image content type, the file is renamed to .jpg so the
            // launcher offers an image viewer. ReplaceExisting overwrites a leftover file that
            // already has that name.
            if (string.IsNullOrEmpty(file.ContentType) ||
                !file.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                await file.RenameAsync($"ixroto-chat-photo-{attachmentId:N}.jpg", NameCollisionOption.ReplaceExisting);
            }

            // LaunchFileAsync returns false when no app accepted the file. That case gets its own
            // message because no exception is thrown.
            var launched = await Windows.System.Launcher.LaunchFileAsync(file);
            if (!launched)
            {
                ShowAction("Не удалось открыть фото во внешнем просмотрщике.");
            }
        }
        catch (Exception ex)
        {
            ShowAction($"Не удалось открыть фото: {ex.Message}");
        }
    }
    /// <summary>
    /// Returns the chosen debt, or null when no debt has money left or the user cancels.
    /// </summary>
    private async Task<Ixroto.Domain.Finance.CustomerDebtAccount?> SelectCustomerDebtAsync()
    {
        // Reloads from the store only while the cached list is empty. A non-empty cache is used as
        // it is, even if it is stale.
        if (customerDebts.Count == 0)
        {
            customerDebts = (await operationalStore.ListCustomerDebtsAsync(storeId)).ToList();
            RefreshCustomerDebtRows();
        }

        // Only debts with a positive remaining amount are offered. A fully paid debt with a
        // remaining amount of 0 is skipped.
        var rows = CustomerDebtRows
            .Where(x => x.Debt.RemainingAmount.Amount > 0)
            .ToList();
        if (rows.Count == 0)
        {
            ShowAction("Открытых долгов покупателей нет.");
            return null;
        }

        var search = new AutoSuggestBox { PlaceholderText = "Поиск должника: имя, телефон, сумма" };
        var visibleRows = new ObservableCollection<CustomerDebtRow>(rows);
        var list = new ListView
        {
            ItemsSource = visibleRows,
            DisplayMemberPath = nameof(CustomerDebtRow.DisplayText),
            SelectedIndex = 0,
            Height = 280,
            Width = 540
        };
        // Each keystroke rebuilds the visible list from the full snapshot, using
        // CustomerDebtRow.Matches. If nothing matches, no row is selected again, so pressing Далее
        // then returns null.
        search.TextChanged += (_, _) =>
        {
            var query = search.Text?.Trim();
            visibleRows.Clear();
            foreach (var row in string.IsNullOrWhiteSpace(query)
                         ? rows
                         : rows.Where(row => row.Matches(query)))
            {
                visibleRows.Add(row);
            }

            if (visibleRows.Count > 0)
            {
                list.SelectedIndex = 0;
            }
        };

        var panel = new StackPanel { Spacing = 10, Width = 560 };
        panel.Children.Add(search);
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

        return await dialog.ShowAsync() == ContentDialogResult.Primary
            ? (list.SelectedItem as CustomerDebtRow)?.Debt
            : null;
    }

    /// <summary>
    /// Asks for an amount, date and note, then records the payment and an expense for the store's
    /// current user.
    /// </summary>
    private async Task SettleSupplierPayableAsync(SupplierPayable payable, string supplierText, string invoiceText)
    {
        if (payable.RemainingAmount.Amount <= 0)
        {
            ShowAction("Эта накладная уже оплачена.");
            return;
        }

        // Filled in with the whole remaining amount in invariant format, so a remaining 1250.5
        // shows as "1250.50".
        var amountBox = new TextBox
        {
            Header = "Сумма оплаты (TJS)",
            Text = payable.RemainingAmount.Amount.ToString("0.00", CultureInfo.InvariantCulture)
        };
        var dateBox = CreateSlashDateBox("Дата оплаты", null);
        var noteBox = new TextBox { Header = "Заметка" };
        var errorText = new TextBlock
        {
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 212, 73, 73)),
            TextWrapping = TextWrapping.WrapWholeWords,
            Visibility = Visibility.Collapsed
        };

        var panel = new StackPanel { Spacing = 10, Width = 420 };
        panel.Children.Add(new TextBlock
        {
            Text = $"{supplierText} · {invoiceText}: остаток {payable.RemainingAmount.Amount:0.00} {payable.RemainingAmount.Currency}",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(amountBox);
        panel.Children.Add(dateBox);
        panel.Children.Add(noteBox);
        panel.Children.Add(errorText);

        var dialog = new ContentDialog
        {
            Title = "Оплата поставщику",
            Content = panel,
            PrimaryButtonText = "Оплатить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // Validation runs inside the click handler so that setting e.Cancel keeps the dialog open
        // and shows the error, rather than closing with bad input.
        dialog.PrimaryButtonClick += (_, e) =>
        {
            if (!TryParseDecimalInput(amountBox.Text, out var amount) || amount <= 0)
            {
                e.Cancel = true;
                errorText.Text = "Введите корректную сумму больше нуля.";
                errorText.Visibility = Visibility.Visible;
                return;
            }

            if (!TryParseOperationDate(dateBox, out DateTimeOffset _, out var error))
            {
                e.Cancel = true;
                errorText.Text = error;
                errorText.Visibility = Visibility.Visible;
            }
        };

        // The values are parsed again after the dialog closes because the handler does not keep
        // them. If parsing fails here, the method returns without a message.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary ||
            !TryParseDecimalInput(amountBox.Text, out var paymentAmount) ||
            !TryParseOperationDate(dateBox, out var occurredAt, out _))
        {
            return;
        }

        // Caps overpayment. Entering 300 against a remaining 250 records 250, which is then
        // rounded to 2 decimals below.
        paymentAmount = Math.Min(paymentAmount, payable.RemainingAmount.Amount);
        // Lets the catch block tell the user whether the payment itself was stored before a later
        // step failed.
        var paymentSaved = false;
        try
        {
            var payment = new SupplierPayment(
                Guid.NewGuid(),
                storeId,
                payable.SupplierId,
                payable.PurchaseInvoiceId,
                Money.Somoni(decimal.Round(paymentAmount, 2)),
                occurredAt,
                currentUser.Id,
                NullIfWhiteSpace(noteBox.Text));
            await operationalStore.AddSupplierPaymentAsync(payment);
            paymentSaved = true;
            // The expense uses the payment's amount, note and time, so the finance ledger matches
            // the supplier payment.
            await operationalStore.AddFinanceEntryAsync(new FinanceEntry(
                Guid.NewGuid(),
                storeId,
                FinanceEntryKind.Expense,
                $"Оплата поставщику: {supplierText}",
                payment.Amount,
                payment.Note,
                payment.OccurredAtUtc,
                currentUser.Id));
            AddAudit(
                AuditAction.Created,
                nameof(SupplierPayment),
                payment.Id,
                new
                {
                    Event = "SupplierPaymentAdded",
                    payable.SupplierId,
                    payable.PurchaseInvoiceId,
                    Amount = payment.Amount.Amount,
                    payment.OccurredAtUtc,
                    payment.Note
                });
            // Payables are reloaded before LoadFinanceAsync so the remaining amounts include the
            // new payment.
            supplierPayables = (await operationalStore.ListSupplierPayablesAsync(storeId)).ToList();
            await LoadFinanceAsync();
            PlaySuccessAnimation("Поставщик оплачен");
            ShowAction($"Оплачено поставщику: {paymentAmount:0.00} TJS.");
        }
        catch (Exception ex)
        {
            ShowAction(paymentSaved
                ? $"Оплата поставщику сохранена, но запись расхода или обновление данных не завершены: {ex.Message}"
                : $"Оплата поставщику не сохранена: {ex.Message}");
        }
    }

    /// <summary>
    /// The product comes from the Tag of the clicked element. Any other sender, or a Tag that is
    /// not a Product, is ignored.
    /// </summary>
    private async void AttachProductPhotoAsync(object? sender)
    {
        if ((sender as FrameworkElement)?.Tag is not Product product)
        {
            return;
        }

        var picker = new FileOpenPicker
        {
            FileTypeFilter = { ".png", ".jpg", ".jpeg" }
        };
        // In a desktop WinUI app the picker must be bound to the window handle before it is shown.
        var windowHandle = WindowNative.GetWindowHandle(this);
        InitializeWithWindow.Initialize(picker, windowHandle);

        var selectedFile = await picker.PickSingleFileAsync();
        if (selectedFile is null)
        {
            return;
        }

        try
        {
            // If CopyProductImage returns null, or the product is no longer in the list, nothing
            // is changed, but the refresh below still runs.
            var storedPath = CopyProductImage(product.Id, selectedFile.Path);
            var index = products.FindIndex(x => x.Id == product.Id);
            if (storedPath is not null && index >= 0)
            {
                // The record is replaced with a with-expression. The current IsFavorite flag is
                // passed again so that persisting the image path keeps it.
                products[index] = products[index] with { ImagePath = storedPath };
                await localStore.SetProductPresentationAsync(
                    product.Id,
                    products[index].IsFavorite,
                    storedPath);
            }

            // Passes the current scan text so the refreshed view keeps the user's filter.
            RefreshAll(ScanBox?.Text);
            ShowAction($"Фото для «{product.NameRu}» обновлено.");
        }
        catch (Exception ex)
        {
            ShowAction($"Не удалось сохранить фото: {ex.Message}");
        }
    }
}
