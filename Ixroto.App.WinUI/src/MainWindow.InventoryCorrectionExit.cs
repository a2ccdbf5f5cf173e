/*
 * Implements three window actions: a password-recovery notice, an exit gate, and a dialog that
 * corrects one product and one of its inventory lots. The exit gate reads a pending-sync summary
 * from localStore. It may run SynchronizePendingEventsAsync and then re-reads the summary before
 * allowing the close. The correction reads and replaces records in the in-memory products and lots
 * lists, writes an audit entry, persists the change and then refreshes the UI. Outcomes are
 * reported to the user through ShowAction.
 */
using Ixroto.Application;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shows a fixed informational dialog; no account data is read or changed.
    /// </summary>
    private async void ForgotPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            Title = "Восстановление пароля",
            Content = "Alpha 2.0 работает локально. Для сброса пароля обратитесь к администратору аптеки — он может пересоздать пользователя в разделе «Сотрудники».",
            CloseButtonText = "Понятно",
            XamlRoot = Content.XamlRoot
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Returns true when exit may proceed and false when the window should stay open; the caller
    /// decides what to do with the answer.
    /// </summary>
    private async Task<bool> ConfirmPendingSyncBeforeExitAsync()
    {
        PendingSyncSummary summary;
        try
        {
            summary = await localStore.GetPendingSyncSummaryAsync(storeId, CancellationToken.None);
        }
        catch
        {
            // If the pending summary cannot be read, exit is allowed rather than trapping the user
            // behind a store failure.
            return true;
        }

        // The cashier branch applies even with zero pending events when a session is marked
        // started, and it offers no way to leave without syncing.
        if (userLoggedIn
            && currentUser.Role == UserRole.Cashier
            && (cashierSessionStarted || summary.PendingCount > 0))
        {
            var cashierDialog = new ContentDialog
            {
                Title = "Закрытие смены кассира",
                Content = $"Перед выходом кассир должен отправить локальные операции и закрыть смену на сервере. Ожидает отправки: {summary.PendingCount}.",
                PrimaryButtonText = "Синхронизировать и закрыть",
                CloseButtonText = "Остаться в IXROTO",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot
            };
            if (await cashierDialog.ShowAsync() != ContentDialogResult.Primary)
            {
                ShowAction("Выход отменен: кассир должен закрыть смену через синхронизацию.");
                return false;
            }

            await SynchronizePendingEventsAsync(true);
            // The store is re-read instead of trusting the sync call. Exit needs both zero pending
            // events and a cleared session flag. For example, going from 3 pending to 0 while
            // cashierSessionStarted is still true returns false.
            var afterSync = await localStore.GetPendingSyncSummaryAsync(storeId, CancellationToken.None);
            var closed = afterSync.PendingCount == 0 && !cashierSessionStarted;
            if (!closed)
                ShowAction($"IXROTO остался открыт: смена или pending sync еще не закрыты. Ожидает отправки: {afterSync.PendingCount}.");
            return closed;
        }

        // Reached by non-cashiers, and by cashiers with no open session and nothing pending; with
        // nothing pending the window closes without a dialog.
        if (summary.PendingCount <= 0)
            return true;

        var syncDialog = new ContentDialog
        {
            Title = "Есть несинхронизированные данные",
            Content = $"На этом устройстве есть локальные операции, которых еще нет в центральной базе: {summary.PendingCount}. Лучше синхронизировать перед выходом.",
            PrimaryButtonText = "Синхронизировать",
            SecondaryButtonText = "Выйти без синхронизации",
            CloseButtonText = "Остаться",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        var result = await syncDialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            await SynchronizePendingEventsAsync(false);
            // Exit happens only if the sync emptied the queue; a partial sync keeps the window
            // open without a ShowAction message.
            return (await localStore.GetPendingSyncSummaryAsync(storeId, CancellationToken.None)).PendingCount == 0;
        }

        // The Close button, or dismissing the dialog (result None), cancels the exit.
        if (result != ContentDialogResult.Secondary)
        {
            ShowAction("Выход отменен. Данные остаются на этом устройстве и ждут синхронизации.");
            return false;
        }

        var exitWithoutSync = new ContentDialog
        {
            Title = "Выйти без синхронизации?",
            Content = "IXROTO сохранит данные на этом компьютере, но центральная база, другие устройства и отчеты не увидят эти операции до следующей синхронизации.",
            PrimaryButtonText = "Понимаю, выйти",
            CloseButtonText = "Остаться и синхронизировать",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };
        if (await exitWithoutSync.ShowAsync() == ContentDialogResult.Primary)
        {
            // The count shown is the one read before any dialog was opened.
            ShowAction($"Выход без синхронизации: {summary.PendingCount} событий сохранены локально и будут отправлены позже.");
            return true;
        }

        ShowAction("Выход отменен. Нажмите «Синхронизировать», когда сервер доступен.");
        return false;
    }

    private async void CorrectInventoryButton_Click(object sender, RoutedEventArgs e)
    {
        // Stops here if RequireDirectInventoryEdit returns false.
        if (!RequireDirectInventoryEdit())
            return;

        if (lots.Count == 0)
        {
            ShowAction("Коррекция не выполнена: на складе нет партий.");
            return;
        }

        var selectedRow = InventoryList.SelectedItem as InventoryRow;
        // With no selected row, the lot with the earliest ExpirationDate is used; First cannot
        // throw because the list was checked for emptiness above.
        var lot = selectedRow?.Lot ?? lots.OrderBy(x => x.ExpirationDate).First();
        var product = products.FirstOrDefault(item => item.Id == lot.ProductId);
        if (product is null)
        {
            ShowAction("Коррекция не выполнена: товар для партии не найден.");
            return;
        }

        var nameBox = new TextBox { Header = "Название товара", Text = product.NameRu };
        // A null barcode or category is shown as an empty box, and an empty box is later saved
        // back as null through NullIfWhiteSpace.
        var barcodeBox = new TextBox { Header = "Штрихкод", Text = product.Barcode ?? string.Empty };
        var manufacturerBox = new TextBox { Header = "Производитель", Text = product.Manufacturer };
        var categoryBox = new TextBox { Header = "Категория", Text = product.Category ?? string.Empty };
        var batchBox = new TextBox { Header = "Партия", Text = lot.BatchNumber };
        var expiryBox = new TextBox
        {
            Header = "Срок годности dd/mm/yyyy",
            Text = lot.ExpirationDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
        };
        var quantityBox = new TextBox
        {
            Header = "Количество (" + UnitDisplayName(product, product.BaseUnit) + ")",
            Text = lot.QuantityBase.ToString("0.###", CultureInfo.InvariantCulture)
        };
        var costBox = new TextBox
        {
            Header = "Закупочная цена за баз. ед. TJS",
            Text = lot.UnitCost.Amount.ToString("0.00", CultureInfo.InvariantCulture)
        };
        var hint = new TextBlock
        {
            Text = selectedRow is null
                ? "Строка не была выбрана, открыта ближайшая партия. Для точной коррекции выберите нужную партию в списке."
                : "Изменения сохранятся сразу в локальную базу и попадут в синхронизацию.",
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 75, 85, 99)),
            TextWrapping = TextWrapping.WrapWholeWords
        };

        var panel = new StackPanel { Spacing = 10, Width = 520 };
        panel.Children.Add(hint);
        panel.Children.Add(nameBox);
        panel.Children.Add(barcodeBox);
        panel.Children.Add(manufacturerBox);
        panel.Children.Add(categoryBox);
        panel.Children.Add(batchBox);
        panel.Children.Add(expiryBox);
        panel.Children.Add(quantityBox);
        panel.Children.Add(costBox);

        // Setting expiryBox.Text inside the handler raises TextChanged again; this flag makes that
        // nested call return at once.
        var formattingExpiryText = false;
        expiryBox.TextChanged += (_, _) =>
        {
            if (formattingExpiryText)
                return;

            // Keeps at most the first eight digits and inserts slashes as they arrive: "311"
            // becomes "31/1", and "31122028" becomes "31/12/2028". Any other characters the user
            // types are dropped.
            var digits = new string(expiryBox.Text.Where(char.IsDigit).Take(8).ToArray());
            var formatted = digits.Length switch
            {
                <= 2 => digits,
                <= 4 => digits[..2] + "/" + digits[2..],
                _ => digits[..2] + "/" + digits[2..4] + "/" + digits[4..]
            };
            // When the text is already in this form, nothing is reassigned, so the caret is not
            // moved.
            if (formatted == expiryBox.Text)
                return;

            formattingExpiryText = true;
            expiryBox.Text = formatted;
            // Moves the caret to the end so typing continues after the inserted slash.
            expiryBox.SelectionStart = formatted.Length;
            formattingExpiryText = false;
        };

        var dialog = new ContentDialog
        {
            Title = "Коррекция товара и партии",
            Content = new ScrollViewer { Content = panel, MaxHeight = 680 },
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            ShowAction("Коррекция отменена.");
            return;
        }

        // The rules here are a non-blank name and batch, a parseable date, and non-negative
        // numbers. Any failure shows the same date-format message.
        if (string.IsNullOrWhiteSpace(nameBox.Text)
            || string.IsNullOrWhiteSpace(batchBox.Text)
            || !TryParseDisplayExpiryDate(expiryBox.Text, out var expirationDate)
            || !TryParseDecimalInput(quantityBox.Text, out var quantity)
            || !TryParseDecimalInput(costBox.Text, out var unitCost)
            || quantity < 0
            || unitCost < 0)
        {
            ShowAction("Коррекция не сохранена: срок годности должен быть в формате dd/mm/yyyy, например 31/12/2028.");
            return;
        }

        // The indexes are looked up again because the lists could change while the dialog was
        // awaited; the earlier product and lot references may no longer be in them.
        var productIndex = products.FindIndex(item => item.Id == product.Id);
        if (productIndex < 0)
        {
            ShowAction("Коррекция не сохранена: товар уже отсутствует.");
            return;
        }

        var lotIndex = lots.FindIndex(item => item.Id == lot.Id);
        if (lotIndex < 0)
        {
            ShowAction("Коррекция не сохранена: партия уже отсутствует.");
            return;
        }

        // The with expressions build new records, so product and lot keep their old values for the
        // audit entry below.
        var updatedProduct = product with
        {
            NameRu = nameBox.Text.Trim(),
            Barcode = NullIfWhiteSpace(barcodeBox.Text),
            Manufacturer = manufacturerBox.Text.Trim(),
            Category = NullIfWhiteSpace(categoryBox.Text)
        };
        // The previous quantity is also kept for the audit entry.
        var previousQuantity = lot.QuantityBase;
        var updatedLot = lot with
        {
            BatchNumber = batchBox.Text.Trim(),
            ExpirationDate = expirationDate,
            QuantityBase = decimal.Round(quantity, 3),
            UnitCost = Money.Somoni(decimal.Round(unitCost, 2))
        };

        // The new records replace the old ones in place, and selectedProduct is pointed at the new
        // product so later actions use the edited values.
        products[productIndex] = updatedProduct;
        lots[lotIndex] = updatedLot;
        selectedProduct = updatedProduct;
        // The audit entry is keyed by lot id and records before/after pairs for quantity, batch,
        // expiry and cost; product field changes appear only as the new name.
        AddAudit(AuditAction.Updated, "InventoryLot", lot.Id, new
        {
            Product = updatedProduct.NameRu,
            QuantityBefore = previousQuantity,
            QuantityAfter = updatedLot.QuantityBase,
            BatchBefore = lot.BatchNumber,
            BatchAfter = updatedLot.BatchNumber,
            ExpirationBefore = lot.ExpirationDate,
            ExpirationAfter = updatedLot.ExpirationDate,
            UnitCostBefore = lot.UnitCost.Amount,
            UnitCostAfter = updatedLot.UnitCost.Amount
        });
        // The change is persisted before the UI refresh and the success message, so the message
        // follows the save.
        await PersistReferenceDataChangeAsync();
        PlaySuccessAnimation("Коррекция сохранена");
        RefreshAll(null);
        ShowAction($"Коррекция сохранена: {updatedProduct.NameRu}, партия {updatedLot.BatchNumber}, остаток {updatedLot.QuantityBase:0.###}.");
    }
}
