using Microsoft.Data.Sqlite;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixroto.Application;
using Ixroto.Application.Erp;
using Ixroto.Domain;
using Ixroto.Domain.Sales;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async void ManualDiscount_Click(object sender, RoutedEventArgs e)
    {
        if (!discountFeatureEnabled)
        {
            ShowAction("Скидка скрыта в настройках администратора.");
            return;
        }

        // The subtotal is summed from the current lines in TJS; an empty receipt gives zero and
        // the dialog is not shown.
        var subtotal = currentLines.Aggregate(Money.Zero("TJS"), (sum, line) => sum.Add(line.LineTotal));
        if (subtotal.Amount <= 0)
        {
            ShowAction("Скидка не применена: чек пустой.");
            return;
        }

        var amountBox = new TextBox
        {
            Header = $"Сумма скидки, TJS (макс. {subtotal.Amount:0.00})",
            Text = (currentDiscount?.Amount ?? 0m).ToString("0.##", CultureInfo.InvariantCulture)
        };
        var reasonBox = new TextBox
        {
            Header = "Причина скидки",
            Text = currentDiscount?.Reason ?? string.Empty
        };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(amountBox);
        panel.Children.Add(reasonBox);
        var dialog = new ContentDialog
        {
            Title = "Ручная скидка",
            Content = panel,
            PrimaryButtonText = "Применить",
            SecondaryButtonText = "Убрать скидку",
            CloseButtonText = "Отмена",
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Secondary)
        {
            currentDiscount = null;
            RefreshAll(ScanBox.Text);
            ShowAction("Скидка убрана.");
            return;
        }

        if (result != ContentDialogResult.Primary)
        {
            ShowAction("Скидка не изменена.");
            return;
        }

        // The amount is parsed with the invariant culture, so the decimal separator is a dot. The
        // limit is the receipt subtotal, so the discount can never make the total negative.
        if (!decimal.TryParse(amountBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount < 0 || amount > subtotal.Amount)
        {
            ShowAction($"Скидка не применена: введите сумму от 0 до {subtotal.Amount:0.00} TJS.");
            return;
        }

        // A zero amount removes the discount, the same as the secondary button, and no reason is
        // asked for.
        if (amount == 0)
        {
            currentDiscount = null;
            RefreshAll(ScanBox.Text);
            ShowAction("Скидка убрана.");
            return;
        }

        var reason = reasonBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(reason))
        {
            ShowAction("Скидка не применена: укажите причину.");
            return;
        }

        // The amount is rounded to two decimals only after validation, so 12.345 is stored as
        // 12.34 (banker's rounding) and is still within the subtotal.
        currentDiscount = new Discount(decimal.Round(amount, 2), reason);
        // Only applying a discount is audited here; removing one writes no audit event.
        currentCartAuditEvents.Add(AddAudit(AuditAction.DiscountApplied, "SaleTransaction", sessionId, new { currentDiscount.Amount, currentDiscount.Reason }));
        RefreshAll(ScanBox.Text);
        ShowAction($"Скидка применена вручную: {currentDiscount.Amount:0.00} TJS.");
    }

    // Another copy stands in MainWindow.TransfersDiscount.cs, the one built.
#if IXROTO_OTHER_VERSION
    private async Task ApplyReplenishmentAsync()
    {
        if (erpReplenishApplyButton is null || erpReplenishStatus is null || erpWarehouseCombo is null) return;
        if ((erpWarehouseCombo.SelectedItem as ComboBoxItem)?.Tag is not Guid warehouseId) return;

        // Only checked rows with a positive suggested quantity are sent, so a checked row whose
        // suggestion is zero is left out.
        var lines = erpReplenishChecks
            .Where(x => x.Item1.IsChecked == true && x.Item3.SuggestQtyBase > 0)
            .Select(x => new ApplyReplenishmentTransferLine(x.Item2, x.Item3.ProductId, x.Item3.SuggestQtyBase))
            .ToList();
        if (lines.Count == 0)
        {
            ShowAction("Отметьте хотя бы одну позицию для отправки.");
            return;
        }

        // The button stays disabled during the request to stop a double send. The failure paths
        // restore it through UpdateReplenishApplyState, and the success path relies on the reload.
        erpReplenishApplyButton.IsEnabled = false;
        try
        {
            var result = await syncClient.ApplyReplenishmentAsync(new ApplyReplenishmentRequest(warehouseId, lines), CancellationToken.None);
            // Zero transfers created is treated as a warning, not an error, and the server message
            // is added when there is one.
            if (result.TransfersCreated == 0)
            {
                erpReplenishStatus.Foreground = Res("IxrotoWarnBrush");
                erpReplenishStatus.Text = string.IsNullOrWhiteSpace(result.Message)
                    ? "Ничего не отправлено — проверьте выбранные позиции."
                    : "Ничего не отправлено — проверьте выбранные позиции. " + result.Message;
                UpdateReplenishApplyState();
                return;
            }

            var message = $"Отправлено (перемещений: {result.TransfersCreated}, позиций: {result.LinesCreated}). "
                + "Каждая аптека должна принять перемещение во вкладке \"Перемещения сети\" (или в мобильном приложении).";
            PlaySuccessAnimation("Отправлено со склада");
            ShowAction(message);
            // This call is not awaited, so the transfers list reloads in the background while the
            // replenishment list is reloaded.
            LoadErpTransfersAsync();
            await LoadReplenishmentAsync();
            erpReplenishStatus.Visibility = Visibility.Visible;
            erpReplenishStatus.Foreground = Res("IxrotoSuccessBrush");
            erpReplenishStatus.Text = message;
        }
        catch (ApiRuleException ex)
        {
            erpReplenishStatus.Foreground = Res("IxrotoDangerBrush");
            erpReplenishStatus.Text = ex.Message;
            UpdateReplenishApplyState();
        }
        catch (Exception ex)
        {
            erpReplenishStatus.Foreground = Res("IxrotoDangerBrush");
            erpReplenishStatus.Text = "Не удалось отправить: " + ex.Message;
            UpdateReplenishApplyState();
        }
    }
#endif

    private async void Backups_Click(object sender, RoutedEventArgs e)
    {
        // Only owners and admins may create or restore backups.
        if (currentUser.Role is not (UserRole.Owner or UserRole.Admin))
        {
            ShowAction("Резервные копии доступны только администратору или владельцу.");
            return;
        }

        var backupDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXROTO", "backups");
        // CreateDirectory does nothing if the folder already exists, so the first open on a new
        // machine shows an empty list instead of throwing.
        Directory.CreateDirectory(backupDirectory);
        // Newest copies come first, ordered by file creation time rather than by name.
        var backups = Directory.EnumerateFiles(backupDirectory, "*.db")
            .OrderByDescending(path => File.GetCreationTimeUtc(path))
            .Select(path => new BackupChoice(path, BackupLabel(path)))
            .ToList();

        var list = new ListView
        {
            ItemsSource = backups.Select(x => x.Label).ToList(),
            Height = 260
        };
        var panel = new StackPanel { Spacing = 10, Width = 560 };
        panel.Children.Add(new TextBlock
        {
            Text = "IXROTO создает копии перед синхронизацией, после синхронизации и при запуске. Перед восстановлением будет создана еще одна защитная копия текущей базы.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(list);
        var dialog = new ContentDialog
        {
            Title = "Резервные копии SQLite",
            Content = panel,
            PrimaryButtonText = "Создать копию",
            SecondaryButtonText = "Восстановить выбранную",
            CloseButtonText = "Закрыть",
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            await CreateLocalBackupAsync("manual", false);
            PlaySuccessAnimation("Копия создана");
            ShowAction("Резервная копия локальной базы создана.");
            return;
        }

        // Closing the dialog, or restoring with nothing selected, does nothing; the bounds check
        // keeps the index inside the backups snapshot.
        if (result != ContentDialogResult.Secondary || list.SelectedIndex < 0 || list.SelectedIndex >= backups.Count) return;

        var confirm = new ContentDialog
        {
            Title = "Восстановить локальную базу?",
            Content = "Текущая локальная база будет заменена выбранной копией. Перед заменой IXROTO сохранит текущую базу в backup.",
            PrimaryButtonText = "Восстановить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };
        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

        try
        {
            // The safety copy of the current database is made before anything is replaced, so a
            // failed or unwanted restore can be undone from the list.
            await CreateLocalBackupAsync("before-restore", false);
            // Pooled SQLite connections can keep the database file open, so the pools are cleared
            // before the file is overwritten; otherwise the copy can fail because the file is in
            // use.
            SqliteConnection.ClearAllPools();
            // The selected index is read again after the awaits; the list is the same dialog's
            // ListView, so it still matches the backups snapshot taken when the dialog opened.
            File.Copy(backups[list.SelectedIndex].Path, localDbPath, true);
            // The store is reinitialized from the restored file so the window stops working on
            // state read from the replaced database.
            await InitializeOfflineStoreAsync();
            PlaySuccessAnimation("База восстановлена");
            ShowAction("Локальная база восстановлена из копии: " + Path.GetFileName(backups[list.SelectedIndex].Path) + ".");
        }
        catch (Exception ex)
        {
            ShowAction("Восстановление не выполнено: " + ex.Message);
        }
    }
}
