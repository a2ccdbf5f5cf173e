using Ixroto.Application;
using Ixroto.Application.Erp;
using Ixroto.Application.Suppliers;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    // Another copy stands in MainWindow.MarketplaceOrdersDbReset.cs (PopulateStockRequestItemsAsync), the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Returns false when loading fails and leaves the current list on screen. Returns true on
    /// success, including when there are no orders.
    /// </summary>
    private async Task<bool> RefreshSupplierMarketplaceOrdersAsync(StackPanel host)
    {
        IReadOnlyList<MarketplaceOrderDto> marketplaceOrders;
        try
        {
            marketplaceOrders = await syncClient.ListMarketplaceOrdersAsync(50, 0);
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

        // Children are cleared only after a successful fetch, so an error never blanks the panel.
        host.Children.Clear();
        if (marketplaceOrders.Count == 0)
        {
            host.Children.Add(new TextBlock { Text = "Заказов пока нет. Выберите поставщика в каталоге «Поставщики IXROTO» и отправьте первый заказ.", TextWrapping = TextWrapping.Wrap, Foreground = MarketplaceMutedBrush });
            return true;
        }

        foreach (var order in marketplaceOrders)
        {
            var body = new StackPanel { Spacing = 3 };
            body.Children.Add(new TextBlock { Text = $"{order.SupplierName} · {order.CreatedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}", FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            body.Children.Add(new TextBlock { Text = $"{order.Lines.Count} позиций · {order.Total:0.##} {order.Currency}", Foreground = MarketplaceMutedBrush });
            // An unknown status code is shown as is, in the muted colour. A decline reason is
            // appended only when it is not blank.
            var (statusText, statusBrush) = order.Status switch
            {
                "requested" => ("Ожидает подтверждения", (SolidColorBrush)MarketplaceMutedBrush),
                "confirmed" => ("Подтверждён — примите поставку в IXROTO ERP → Поставщики", (SolidColorBrush)MarketplaceOkBrush),
                "declined" => ("Отклонён" + (string.IsNullOrWhiteSpace(order.DeclineReason) ? "" : ": " + order.DeclineReason), (SolidColorBrush)MarketplaceErrorBrush),
                "cancelled" => ("Отменён", (SolidColorBrush)MarketplaceMutedBrush),
                _ => (order.Status, (SolidColorBrush)MarketplaceMutedBrush),
            };
            body.Children.Add(new TextBlock { Text = statusText, Foreground = statusBrush, TextWrapping = TextWrapping.Wrap });

            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(body);
            // Only orders still awaiting confirmation get a cancel button.
            if (order.Status == "requested")
            {
                var cancelButton = new Button { Content = "Отменить", VerticalAlignment = VerticalAlignment.Center };
                var current = order;
                cancelButton.Click += async (s, _) => await CancelSupplierMarketplaceOrderAsync(current, cancelButton);
                Grid.SetColumn(cancelButton, 1);
                row.Children.Add(cancelButton);
            }

            host.Children.Add(new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromArgb(255, 229, 231, 235)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10),
                Child = row,
            });
        }
        return true;
    }
#endif

    // Another copy stands in MainWindow.MarketplaceOrdersDbReset.cs, the one built.
#if IXROTO_OTHER_VERSION
    private async void ResetDatabaseButton_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDirectInventoryEdit())
        {
            return;
        }
        var passwordInput = new PasswordBox { Header = "Специальный пароль", PlaceholderText = "Введите пароль для очистки" };
        var passwordHost = new StackPanel { Spacing = 10, Width = 380 };
        passwordHost.Children.Add(new TextBlock { Text = "Это полностью очистит локальную базу (товары, остатки, продажи, возвраты, клиенты, финансы, журнал) и сбросит очередь синхронизации. Действие необратимо.", TextWrapping = TextWrapping.Wrap });
        passwordHost.Children.Add(passwordInput);
        // Close is the default button, so pressing Enter cancels the wipe.
        var confirmation = new ContentDialog { Title = "Очистить базу и синхронизацию", Content = passwordHost, PrimaryButtonText = "Очистить всё", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Close, XamlRoot = Content.XamlRoot };
        if (await confirmation.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        // The password is checked only after the dialog closes, so a wrong entry aborts before
        // anything is deleted.
        if (passwordInput.Password != ResetDatabasePassword)
        {
            ShowAction("Очистка отменена: неверный пароль.");
            return;
        }

        // If ResetAllAsync throws, the in-memory lists stay as they were. A failure in a later
        // step leaves them already emptied.
        try
        {
            await localStore.ResetAllAsync();
            // The in-memory caches are cleared after the store reset so the refresh does not show
            // rows that no longer exist in the database.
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
            // This is reset together with the wiped journal.
            previousAuditHash = null;
            // Zero matches the sync queue that was just dropped.
            lastKnownPendingSyncCount = 0;
            // This runs on the emptied store before local users are recreated and before
            // RefreshAll rebuilds the screens.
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
#endif

    private async Task ResolveErpTransferAsync(TransferDto transfer, bool accept, Button acceptButton, Button rejectButton)
    {
        var confirmation = new ContentDialog
        {
            Title = accept ? "Принять перемещение?" : "Отклонить перемещение?",
            Content = new TextBlock { Text = accept ? $"Принять {transfer.Lines.Count} позиций из «{transfer.SourceStoreName}»? Товар будет зачислен на остатки этой аптеки." : $"Отклонить перемещение из «{transfer.SourceStoreName}»? Товар останется у отправителя.", TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = accept ? "Принять" : "Отклонить",
            CloseButtonText = "Отмена",
            DefaultButton = accept ? ContentDialogButton.Primary : ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };
        if (await confirmation.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // Both buttons are disabled while the request runs to block a second submit. Every failure
        // path enables them again.
        acceptButton.IsEnabled = false;
        rejectButton.IsEnabled = false;
        try
        {
            if (!await EnsureErpAuthAsync())
            {
                ShowAction("Нужен вход на сервер, чтобы обработать перемещение.");
                acceptButton.IsEnabled = true;
                rejectButton.IsEnabled = true;
                return;
            }
            await syncClient.ResolveTransferAsync(transfer.Id, new AcceptTransferRequest(accept), CancellationToken.None);
            if (accept)
            {
                PlaySuccessAnimation("Перемещение принято");
                ShowAction($"Перемещение из «{transfer.SourceStoreName}» принято: {transfer.Lines.Count} позиций зачислены на остатки.");
            }
            else
            {
                ShowAction($"Перемещение из «{transfer.SourceStoreName}» отклонено.");
            }
            // On success the buttons stay disabled, because reloading the list replaces them.
            await LoadErpTransfersAsync();
        }
        catch (ApiRuleException ex)
        {
            ShowAction(ex.Message);
            acceptButton.IsEnabled = true;
            rejectButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось обработать перемещение: " + ex.Message);
            acceptButton.IsEnabled = true;
            rejectButton.IsEnabled = true;
        }
    }
}
