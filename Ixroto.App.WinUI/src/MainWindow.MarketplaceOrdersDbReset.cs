using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using Ixroto.Application;
using Ixroto.Application.Erp;
using Ixroto.Application.Catalog;
using Ixroto.Application.Reports;
using Ixroto.Application.Security;
using Ixroto.Application.Sync;
using Ixroto.Domain.Finance;
using Ixroto.Infrastructure.Http;
using Ixroto.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;
using Ixroto.Application.Suppliers;
using Ixroto.Domain.Customers;
using Ixroto.Domain.Network;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Security;
using Ixroto.Domain.Sales;
using Border = Microsoft.UI.Xaml.Controls.Border;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using QRCoder;
using Windows.Storage.Pickers;
using Windows.Graphics;
using Windows.Graphics.DirectX;
using Windows.Graphics.Printing;
using Windows.Graphics.Printing.OptionDetails;
using Windows.UI.Text;
using Windows.UI.Core;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    // Another copy stands in SaleSummaryRow.cs, the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Display row for one completed sale; every field is preformatted text, so sorting or summing
    /// needs the source values, not this record.
    /// </summary>
    public sealed record SaleSummaryRow(string Number, string Date, string Status, string Payment, string Reason, string Amount);
#endif

    /// <summary>
    /// Rebuilds the supplier order list inside host. Returns false only when loading fails, and
    /// then leaves the existing children untouched; true covers both the empty and the filled list.
    /// </summary>
    private async Task<bool> PopulateStockRequestItemsAsync(StackPanel host)
    {
        IReadOnlyList<MarketplaceOrderDto> incoming;
        try
        {
            incoming = await syncClient.ListMarketplaceOrdersAsync(50, 0, CancellationToken.None);
        }
        catch (ApiRuleException ex)
        {
            ShowAction(ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось загрузить заказы: " + ex.Message);
            return false;
        }

        // Cleared only after a successful fetch, so a failed reload keeps the previous list on
        // screen instead of blanking it.
        host.Children.Clear();
        if (incoming.Count == 0)
        {
            host.Children.Add(new TextBlock
            {
                Text = "Заказов пока нет. Выберите поставщика в каталоге «Поставщики IXROTO» и отправьте первый заказ.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = MarketplaceMutedBrush
            });
            return true;
        }

        foreach (var row in incoming)
        {
            // Statuses the switch does not know are shown as their raw server value, so a new
            // server status still renders.
            var (statusText, statusBrush) = row.Status switch
            {
                "requested" => ("Ожидает подтверждения", MarketplaceMutedBrush),
                "confirmed" => ("Подтверждён — примите поставку в IXROTO ERP → Поставщики", MarketplaceOkBrush),
                "declined" when !string.IsNullOrWhiteSpace(row.DeclineReason) => ("Отклонён: " + row.DeclineReason, MarketplaceErrorBrush),
                "declined" => ("Отклонён", MarketplaceErrorBrush),
                "cancelled" => ("Отменён", MarketplaceMutedBrush),
                _ => (row.Status, MarketplaceMutedBrush)
            };

            var content = new StackPanel { Spacing = 3 };
            content.Children.Add(new TextBlock
            {
                Text = $"{row.SupplierName} · {row.CreatedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}",
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            content.Children.Add(new TextBlock
            {
                Text = $"{row.Lines.Count} позиций · {row.Total:0.##} {row.Currency}",
                Foreground = MarketplaceMutedBrush
            });
            content.Children.Add(new TextBlock { Text = statusText, Foreground = statusBrush, TextWrapping = TextWrapping.Wrap });

            var body = new Grid { ColumnSpacing = 12 };
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            body.Children.Add(content);

            // Only orders still awaiting confirmation get a cancel button; every other status is
            // read-only here.
            if (row.Status == "requested")
            {
                var cancelButton = new Button { Content = "Отменить", VerticalAlignment = VerticalAlignment.Center };
                cancelButton.Click += async (_, _) =>
                {
                    // Disabled first so a second click cannot send a second cancel while
                    // authentication or the request is still awaiting.
                    cancelButton.IsEnabled = false;
                    // Authentication is awaited here, at click time, not when the list is built,
                    // so a session that has expired since loading is caught before the call.
                    if (!await EnsureErpAuthAsync())
                    {
                        ShowAction("Нужен вход на сервер, чтобы отменить заявку.");
                        cancelButton.IsEnabled = true;
                        return;
                    }

                    try
                    {
                        await syncClient.CancelMarketplaceOrderAsync(row.Id, CancellationToken.None);
                        ShowAction($"Заявка «{row.SupplierName}» отменена.");
                        // The whole list is rebuilt, which discards this button and its row; that
                        // is why the button is re-enabled only on the failure paths.
                        await PopulateStockRequestItemsAsync(host);
                    }
                    catch (Exception ex)
                    {
                        ShowAction("Не удалось отменить: " + ex.Message);
                        cancelButton.IsEnabled = true;
                    }
                };
                Grid.SetColumn(cancelButton, 1);
                body.Children.Add(cancelButton);
            }

            host.Children.Add(new Border
            {
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 229, 231, 235)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10),
                Child = body
            });
        }

        return true;
    }

    /// <summary>
    /// The reset requires two gates, the direct-inventory-edit permission and then the special
    /// password, and both are checked before anything is deleted.
    /// </summary>
    private async void ResetDatabaseButton_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDirectInventoryEdit())
        {
            return;
        }

        var passwordBox = new PasswordBox
        {
            Header = "Специальный пароль",
            PlaceholderText = "Введите пароль для очистки"
        };
        var confirm = new TextBlock
        {
            Text = "Это полностью очистит локальную базу (товары, остатки, продажи, возвраты, клиенты, финансы, журнал) и сбросит очередь синхронизации. Действие необратимо.",
            TextWrapping = TextWrapping.Wrap
        };
        var content = new StackPanel { Spacing = 10, Width = 380 };
        content.Children.Add(confirm);
        content.Children.Add(passwordBox);
        var dialog = new ContentDialog
        {
            Title = "Очистить базу и синхронизацию",
            Content = content,
            PrimaryButtonText = "Очистить всё",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };
        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return;
        }
        // Checked only after the dialog closes with the primary button; a wrong password aborts
        // before any data is touched.
        if (passwordBox.Password != ResetDatabasePassword)
        {
            ShowAction("Очистка отменена: неверный пароль.");
            return;
        }
        try
        {
            // The store is wiped first, and the in-memory collections are cleared only after it
            // succeeds. If the wipe throws, the collections keep their old contents and only the
            // error message is shown.
            await localStore.ResetAllAsync();
            products = [];
            suppliers = [];
            supplierItems = [];
            purchaseInvoices = [];
            lots = [];
            users = [];
            customers = [];
            financeEntries = [];
            transfers = [];
            completedSales.Clear();
            auditEvents.Clear();
            currentLines.Clear();
            heldLines.Clear();
            currentLineMovements.Clear();
            currentCartAuditEvents.Clear();
            currentDiscount = null;
            // Cleared along with the audit events so the next audit entry does not chain to a hash
            // from the deleted journal.
            previousAuditHash = null;
            // Reset so the pending-sync indicator matches the emptied sync queue.
            lastKnownPendingSyncCount = 0;
            // Runs after the reset so the emptied store is prepared again before local users are
            // recreated and the UI refreshes from it.
            await localStore.InitializeAsync();
            await EnsureAlphaLocalUsersAsync();
            RefreshAll();
            PlaySuccessAnimation("База очищена");
            SessionText.Text = "Онлайн";
            ShowAction("Локальная база и синхронизация очищены. Импортируйте товары или добавьте их через поставщика.");
        }
        catch (Exception ex)
        {
            ShowAction("Очистка не выполнена: " + ex.Message);
        }
    }

    /// <summary>
    /// Asks for confirmation and only then disables both buttons, so one transfer cannot be
    /// accepted and rejected at the same time. The buttons are re-enabled only when an exception is
    /// thrown.
    /// </summary>
    private async Task ApplyTransferDecisionAsync(Ixroto.Application.Erp.TransferDto transfer, bool accept, Microsoft.UI.Xaml.Controls.Button acceptButton, Microsoft.UI.Xaml.Controls.Button rejectButton)
    {
        var dialog = new ContentDialog
        {
            Title = accept ? "Принять перемещение?" : "Отклонить перемещение?",
            Content = new TextBlock
            {
                Text = accept
                    ? $"Принять {transfer.Lines.Count} позиций из «{transfer.SourceStoreName}»? Товар будет зачислен на остатки этой аптеки."
                    : $"Отклонить перемещение из «{transfer.SourceStoreName}»? Товар останется у отправителя.",
                TextWrapping = TextWrapping.Wrap
            },
            PrimaryButtonText = accept ? "Принять" : "Отклонить",
            CloseButtonText = "Отмена",
            DefaultButton = accept ? ContentDialogButton.Primary : ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        acceptButton.IsEnabled = false;
        rejectButton.IsEnabled = false;
        try
        {
            // If sign-in fails, the method returns with both buttons still disabled, because the
            // re-enable lines run only in the catch blocks.
            if (!await EnsureErpAuthAsync())
            {
                ShowAction("Нужен вход на сервер, чтобы обработать перемещение.");
                return;
            }
            // The accept flag selects the server action; one request type carries both accept and
            // reject.
            await syncClient.ResolveTransferAsync(transfer.Id, new Ixroto.Application.Erp.AcceptTransferRequest(accept), CancellationToken.None);
            if (accept)
            {
                PlaySuccessAnimation("Перемещение принято");
                ShowAction($"Перемещение из «{transfer.SourceStoreName}» принято: {transfer.Lines.Count} позиций зачислены на остатки.");
            }
            else
            {
                ShowAction($"Перемещение из «{transfer.SourceStoreName}» отклонено.");
            }
            // Reloaded only after a success, so the resolved transfer drops out of the list along
            // with its disabled buttons.
            await LoadErpTransfersAsync();
        }
        catch (Ixroto.Application.ApiRuleException ex)
        {
            ShowAction(ex.Message);
            acceptButton.IsEnabled = true;
            rejectButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            ShowAction($"Не удалось обработать перемещение: {ex.Message}");
            acceptButton.IsEnabled = true;
            rejectButton.IsEnabled = true;
        }
    }
}
