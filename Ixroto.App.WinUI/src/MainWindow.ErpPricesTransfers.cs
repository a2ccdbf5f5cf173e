using Ixroto.Domain.Security;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using WinUiApplication = Microsoft.UI.Xaml.Application;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private void AddPriceLine(Guid productId, string name)
    {
        // Does nothing until the price panel exists.
        if (erpPriceLinesPanel is null) return;
        // Keeps one line per product. Removal drops every entry with this Id, and the push would
        // otherwise carry two prices for one product.
        if (erpPriceItems.Any(x => x.Id == productId)) { ShowAction($"«{name}» уже в списке цен."); return; }
        var row = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, 2, 0, 2) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new TextBlock { Text = name, Foreground = Res("IxrotoTextBrush"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        var price = new TextBox { PlaceholderText = "Цена, TJS", VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(price, 1);
        row.Children.Add(price);
        var remove = new Button { Content = "✕", Padding = new Thickness(8, 4, 8, 4), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(remove, 2);
        row.Children.Add(remove);
        // Only a reference to the TextBox is kept. The price is read when the push runs, not when
        // the line is added.
        erpPriceItems.Add((productId, name, price));
        erpPriceLinesPanel.Children.Add(row);
        // The handler captures this row and productId, so ✕ removes exactly this line from both
        // the panel and the list that ApplyPricePushAsync reads.
        remove.Click += (_, _) =>
        {
            erpPriceLinesPanel.Children.Remove(row);
            erpPriceItems.RemoveAll(x => x.Id == productId);
        };
    }

    private async Task ApplyPricePushAsync()
    {
        // With no status block there is nowhere to report, so the push does nothing.
        if (erpPriceStatus is null)
        {
            return;
        }

        var items = new List<Ixroto.Application.Erp.PricePushItem>();
        foreach (var (productId, productName, priceBox) in erpPriceItems)
        {
            // The comma becomes a dot and the text is parsed with the invariant culture, so
            // "12,50" and "12.50" both give 12.50 whatever the Windows locale is. Zero and
            // negative prices fail as well. The first bad line stops the whole push, so nothing is
            // sent for any product.
            if (!decimal.TryParse((priceBox.Text ?? string.Empty).Trim().Replace(',', '.'),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out var newPrice) || newPrice <= 0)
            {
                erpPriceStatus.Foreground = Res("IxrotoWarnBrush");
                erpPriceStatus.Text = $"Укажите корректную цену для «{productName}».";
                return;
            }

            items.Add(new Ixroto.Application.Erp.PricePushItem(productId, newPrice));
        }

        // Reached only when no lines were added. Every listed line has already passed the price
        // check.
        if (items.Count == 0)
        {
            erpPriceStatus.Foreground = Res("IxrotoWarnBrush");
            erpPriceStatus.Text = "Добавьте хотя бы один товар с новой ценой.";
            return;
        }

        // Only ticked branches receive the prices. All chosen stores and items go in one request.
        var storeIds = erpPriceStoreChecks.Where(x => x.Check.IsChecked == true).Select(x => x.Id).ToList();
        if (storeIds.Count == 0)
        {
            erpPriceStatus.Foreground = Res("IxrotoWarnBrush");
            erpPriceStatus.Text = "Отметьте хотя бы одну аптеку.";
            return;
        }

        erpPriceStatus.Foreground = Res("IxrotoMutedTextBrush");
        erpPriceStatus.Text = "Применяем цены…";
        try
        {
            // Sign-in runs inside the try, so a failure while signing in is reported in the status
            // line instead of escaping the click handler.
            if (!await EnsureErpAuthAsync())
            {
                erpPriceStatus.Foreground = Res("IxrotoWarnBrush");
                erpPriceStatus.Text = "Нужен вход на сервер, чтобы применить цены.";
                return;
            }

            var result = await syncClient.PushPricesAsync(
                new Ixroto.Application.Erp.PricePushRequest(storeIds, items), CancellationToken.None);
            erpPriceStatus.Foreground = Res("IxrotoSuccessBrush");
            erpPriceStatus.Text = $"Готово: применено цен {result.TotalApplied} в {result.Stores.Count} аптеках.";
            PlaySuccessAnimation("Цены обновлены");
        }
        catch (Ixroto.Application.ApiRuleException exception)
        {
            // Rule errors from the API are shown as they come. Other failures get a "could not
            // apply prices" prefix below.
            erpPriceStatus.Foreground = Res("IxrotoDangerBrush");
            erpPriceStatus.Text = exception.Message;
        }
        catch (Exception exception)
        {
            erpPriceStatus.Foreground = Res("IxrotoDangerBrush");
            erpPriceStatus.Text = $"Не удалось применить цены: {exception.Message}";
        }
    }

    private FrameworkElement BuildTransfersSection()
    {
        var header = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 8) };
        var refresh = new Button { Content = "Обновить список" };
        // The task is discarded. LoadErpTransfersAsync reports its own errors in the status line.
        refresh.Click += (_, _) => LoadErpTransfersAsync();
        header.Children.Add(refresh);

        erpTransfersStatus = new TextBlock { Text = "Здесь появляются перемещения между складами и аптеками сети. Входящие в вашу аптеку нужно принять, чтобы товар зачислился на остатки.", Foreground = Res("IxrotoMutedTextBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        erpTransfersList = new StackPanel { Spacing = 10 };

        var sectionStack = new StackPanel();
        sectionStack.Children.Add(header);
        sectionStack.Children.Add(erpTransfersStatus);
        sectionStack.Children.Add(erpTransfersList);
        // Starts collapsed. The status text serves as the introduction until the first load.
        erpTransfersSection = new StackPanel { Visibility = Microsoft.UI.Xaml.Visibility.Collapsed };
        erpTransfersSection.Children.Add(WrapScroll(sectionStack));
        return erpTransfersSection;
    }

    private async Task LoadErpTransfersAsync()
    {
        // Guards against re-entry from the refresh button and the reload after accept or reject. A
        // second call made during a load returns at once and loads nothing. The flag is cleared in
        // finally on every path, including the early return when sign-in fails.
        if (erpTransfersLoading || erpTransfersStatus is null || erpTransfersList is null)
        {
            return;
        }

        erpTransfersLoading = true;
        erpTransfersStatus.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        erpTransfersStatus.Foreground = Res("IxrotoMutedTextBrush");
        erpTransfersStatus.Text = "Загружаем перемещения…";
        try
        {
            if (!await EnsureErpAuthAsync())
            {
                erpTransfersStatus.Foreground = Res("IxrotoWarnBrush");
                erpTransfersStatus.Text = "Нужен вход на сервер, чтобы показать перемещения сети.";
                return;
            }

            var transfers = await syncClient.GetTransfersAsync(CancellationToken.None);
            RenderErpTransfers(transfers);
        }
        catch (Exception exception)
        {
            erpTransfersStatus.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            erpTransfersStatus.Foreground = Res("IxrotoDangerBrush");
            erpTransfersStatus.Text = $"Не удалось загрузить перемещения: {exception.Message}";
        }
        finally
        {
            erpTransfersLoading = false;
        }
    }

    private void RenderErpTransfers(IReadOnlyList<Ixroto.Application.Erp.TransferDto> items)
    {
        if (erpTransfersList is null || erpTransfersStatus is null)
        {
            return;
        }

        // Counts only transfers in Requested status addressed to this store. It is updated before
        // the empty check, so an empty list clears the number from the tab.
        var awaitingMine = items.Count(IsAwaitingMyAcceptance);
        UpdateTransfersTabBadge(awaitingMine);
        erpTransfersList.Children.Clear();
        if (items.Count == 0)
        {
            erpTransfersStatus.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            erpTransfersStatus.Foreground = Res("IxrotoMutedTextBrush");
            erpTransfersStatus.Text = "Перемещений пока нет. Они создаются на вкладке «Пополнение» или в мобильном приложении.";
            return;
        }

        erpTransfersStatus.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        // Transfers waiting for this store come first, because true sorts before false in
        // descending order. Within each group the newest requests come first.
        foreach (var transfer in items.OrderByDescending(IsAwaitingMyAcceptance).ThenByDescending(x => x.RequestedAtUtc))
        {
            erpTransfersList.Children.Add(BuildTransferCard(transfer));
        }
    }

    private bool IsAwaitingMyAcceptance(Ixroto.Application.Erp.TransferDto transfer) =>
        transfer.Status == Ixroto.Domain.Network.TransferStatus.Requested
        && transfer.DestinationStoreId == storeId;

    private void UpdateTransfersTabBadge(int awaitingCount)
    {
        if (erpTabTransfersButton is not null)
        {
            // A count of zero shows the plain label.
            erpTabTransfersButton.Content = awaitingCount > 0
                ? $"Перемещения сети ({awaitingCount})"
                : "Перемещения сети";
        }
    }

    // Another copy stands in MainWindow.TransferCardsErpLaunchFaceTracking.cs, the one built.
#if IXROTO_OTHER_VERSION
    private Border BuildTransferCard(Ixroto.Application.Erp.TransferDto transfer)
    {
        var body = new StackPanel { Spacing = 8 };

        var headerRow = new Grid { ColumnSpacing = 8 };
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerRow.Children.Add(new TextBlock
        {
            Text = $"{transfer.SourceStoreName} → {transfer.DestinationStoreName}",
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            Foreground = Res("IxrotoTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        });
        var badge = MakeBadge(TransferStatusLabel(transfer.Status), TransferStatusBrushKey(transfer.Status));
        badge.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(badge, 1);
        headerRow.Children.Add(badge);
        body.Children.Add(headerRow);

        body.Children.Add(new TextBlock
        {
            Text = $"Запрошено {transfer.RequestedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm} · позиций: {transfer.Lines.Count}",
            Foreground = Res("IxrotoMutedTextBrush"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        });

        foreach (var line in transfer.Lines)
        {
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock
            {
                Text = TransferProductName(line.ProductId),
                Foreground = Res("IxrotoTextBrush"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            });
            // Converted to double only for formatting. "ед" labels base units.
            var qty = new TextBlock { Text = $"{FmtQty((double)line.QuantityBase)} ед", FontWeight = FontWeights.SemiBold, Foreground = Res("IxrotoAccentDarkBrush"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(qty, 1);
            row.Children.Add(qty);
            body.Children.Add(row);
        }

        // Only the destination store gets accept and reject, and only while the status is
        // Requested. Other stores see a waiting note for requested transfers and nothing for
        // finished ones.
        if (IsAwaitingMyAcceptance(transfer))
        {
            var buttons = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
            var accept = new Button { Content = "Принять", Style = WinUiApplication.Current.Resources["AccentButtonStyle"] as Style };
            var reject = new Button { Content = "Отклонить" };
            // Both buttons go to either handler, so one click disables the pair.
            accept.Click += (_, _) => ResolveErpTransferAsync(transfer, true, accept, reject);
            reject.Click += (_, _) => ResolveErpTransferAsync(transfer, false, accept, reject);
            buttons.Children.Add(accept);
            buttons.Children.Add(reject);
            body.Children.Add(buttons);
        }
        else if (transfer.Status == Ixroto.Domain.Network.TransferStatus.Requested)
        {
            body.Children.Add(new TextBlock
            {
                Text = $"Ожидает подтверждения аптекой «{transfer.DestinationStoreName}».",
                Foreground = Res("IxrotoMutedTextBrush"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            });
        }

        return WrapCard(body);
    }
#endif

    // Another copy stands in MainWindow.TransferCardsErpLaunchFaceTracking.cs, the one built.
#if IXROTO_OTHER_VERSION
    private string TransferProductName(Guid productId) =>
        products.FirstOrDefault(x => x.Id == productId)?.NameRu ?? "Товар " + productId.ToString("N")[..8];
#endif

    /// <summary>
    /// Statuses not listed show their enum name.
    /// </summary>
    private static string TransferStatusLabel(Ixroto.Domain.Network.TransferStatus status) => status switch
    {
        Ixroto.Domain.Network.TransferStatus.Requested => "Запрошено",
        Ixroto.Domain.Network.TransferStatus.Accepted => "Принято",
        Ixroto.Domain.Network.TransferStatus.Rejected => "Отклонено",
        Ixroto.Domain.Network.TransferStatus.Cancelled => "Отменено",
        Ixroto.Domain.Network.TransferStatus.Draft => "Черновик",
        _ => status.ToString()
    };

    private static string TransferStatusBrushKey(Ixroto.Domain.Network.TransferStatus status) => status switch
    {
        Ixroto.Domain.Network.TransferStatus.Requested => "IxrotoWarnBrush",
        Ixroto.Domain.Network.TransferStatus.Accepted => "IxrotoSuccessBrush",
        Ixroto.Domain.Network.TransferStatus.Rejected => "IxrotoDangerBrush",
        _ => "IxrotoMutedTextBrush"
    };

    // Another copy stands in MainWindow.ErpTransferDecision.cs, the one built.
#if IXROTO_OTHER_VERSION
    private async Task ResolveErpTransferAsync(Ixroto.Application.Erp.TransferDto transfer, bool accept, Button acceptButton, Button rejectButton)
    {
        // Both buttons are disabled for the duration of the call, so one transfer cannot be sent
        // twice or accepted and rejected together. After success the list is rebuilt with new
        // cards, so the finally block re-enables buttons that may no longer be on screen.
        acceptButton.IsEnabled = false;
        rejectButton.IsEnabled = false;
        try
        {
            if (accept)
            {
                await syncClient.AcceptTransferAsync(transfer.TransferId);
            }
            else
            {
                await syncClient.RejectTransferAsync(transfer.TransferId);
            }
            // If a load is already running, this reload returns immediately because of the guard,
            // and the cards stay as they were.
            await LoadErpTransfersAsync();
        }
        catch (Exception exception)
        {
            if (erpTransfersStatus is not null)
            {
                erpTransfersStatus.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                erpTransfersStatus.Foreground = Res("IxrotoDangerBrush");
                erpTransfersStatus.Text = $"Не удалось {(accept ? "принять" : "отклонить")} перемещение: {exception.Message}";
            }
        }
        finally
        {
            acceptButton.IsEnabled = true;
            rejectButton.IsEnabled = true;
        }
    }
#endif

    // Another version of adding a pharmacy, written for a store API (CreateStoreRequest with a code)
    // this program lacks; MainWindow.SetupAndMarketplaceDialogs.cs (CreatePharmacyAsync) is the one built.
#if IXROTO_OTHER_VERSION
    private async Task ShowAddPharmacyDialogAsync()
    {
        var nameBox = new TextBox { Header = "Название новой аптеки", PlaceholderText = "Например: IXROTO Pharmacy — Филиал 2" };
        var codeBox = new TextBox { Header = "Код (необязательно)", PlaceholderText = "Например: BR02" };
        var warehouseToggle = new ToggleSwitch { Header = "Это склад, а не аптека", IsOn = false };
        var error = new TextBlock { Text = "Нужен интернет: создание аптеки синхронизируется с облаком и другими устройствами.", Foreground = Res("IxrotoMutedTextBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap };
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = "Добавить аптеку", FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = Res("IxrotoTextBrush") });
        panel.Children.Add(nameBox);
        panel.Children.Add(codeBox);
        panel.Children.Add(warehouseToggle);
        panel.Children.Add(error);

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = null,
            Content = panel,
            PrimaryButtonText = "Создать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary
        };

        dialog.PrimaryButtonClick += async (sender, e) =>
        {
            // The deferral keeps the dialog open while the server call is awaited. Setting
            // e.Cancel before Complete keeps it open again, so the error text stays visible and
            // the input is kept.
            var deferral = e.GetDeferral();
            try
            {
                var name = (nameBox.Text ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(name))
                {
                    e.Cancel = true;
                    error.Foreground = Res("IxrotoWarnBrush");
                    error.Text = "Укажите название.";
                    return;
                }
                var code = (codeBox.Text ?? string.Empty).Trim();
                var isWarehouse = warehouseToggle.IsOn;
                (sender as ContentDialog)!.IsPrimaryButtonEnabled = false;
                Ixroto.Application.Stores.StoreSummary? created;
                try
                {
                    // An empty code is sent as null. The current businessId and storeId go with
                    // the request.
                    created = await syncClient.CreateStoreAsync(new Ixroto.Application.Stores.CreateStoreRequest(businessId, storeId, name, code.Length == 0 ? null : code, null, null, isWarehouse));
                }
                catch (Exception exception)
                {
                    e.Cancel = true;
                    error.Foreground = Res("IxrotoDangerBrush");
                    error.Text = exception.Message;
                    return;
                }
                // The server can also refuse without throwing. The dialog then stays open with a
                // connection hint.
                if (created is null)
                {
                    e.Cancel = true;
                    error.Foreground = Res("IxrotoDangerBrush");
                    error.Text = "Сервер не принял аптеку. Проверьте подключение к интернету.";
                    return;
                }

                // Resyncs and redraws only after the server returned the new store, so the list
                // shows it.
                await TryUseErpAuthenticatedSyncAsync();
                await RenderErpStoreCardsAsync();
                ShowAction($"{F(Lk.Saved)} · {created.Name}");
            }
            finally
            {
                (sender as ContentDialog)!.IsPrimaryButtonEnabled = true;
                deferral.Complete();
            }
        };

        await dialog.ShowAsync();
    }
#endif

    // Another version of adding an employee (another employee API, store picker and localisation);
    // MainWindow.SetupAndMarketplaceDialogs.cs (CreateEmployeeAsync) is the one built.
#if IXROTO_OTHER_VERSION
    private async Task ShowCreateEmployeeDialogAsync(Guid targetStoreId, string storeName, bool warehouse)
    {
        // The default name follows the store name. A change in the store picker overwrites
        // anything typed here.
        var nameBox = new TextBox { Header = "ФИО", PlaceholderText = "Например: Мадина Юсупова", Text = $"Сотрудник {storeName}" };
        var usernameBox = new TextBox { Header = "Логин входа", PlaceholderText = "Например: Madina" };
        var passwordBox = new PasswordBox { Header = "Временный пароль", PlaceholderText = "Например: Madina123" };
        // Index 2 preselects "Менеджер", which carries the Pharmacist role.
        var roleCombo = new ComboBox { Header = "Роль", SelectedIndex = 2, Items = { new ComboBoxItem { Content = "Администратор", Tag = UserRoles.Admin }, new ComboBoxItem { Content = "Младший клерк", Tag = UserRoles.Clerk }, new ComboBoxItem { Content = "Менеджер", Tag = UserRoles.Pharmacist }, new ComboBoxItem { Content = "Кассир", Tag = UserRoles.Cashier } } };
        var error = new TextBlock { Text = "Сотрудник сразу привязывается к этой аптеке и работает в IXROTO POS и IXROTO ERP.", Foreground = Res("IxrotoMutedTextBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap };
        // A warehouse employee gets no picker and stays bound to the targetStoreId passed in.
        var storePicker = warehouse ? null : CreateStorePicker(header: "Аптека");
        if (storePicker is not null)
        {
            storePicker.SelectionChanged += (_, _) =>
            {
                if (storePicker.SelectedItem is ComboBoxItem item)
                {
                    // Reassigns the method parameters that the submit handler captures, so the
                    // store picked here is the one sent to CreateEmployeeAsync and shown in the
                    // password dialog. The dialog title is built once and keeps the name passed
                    // in.
                    targetStoreId = (Guid)item.Tag;
                    storeName = (string)((dynamic)storePicker.SelectedItem).Content;
                    nameBox.Text = $"Сотрудник {storeName}";
                }
            };
        }

        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = $"Добавить сотрудника · {storeName}", FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = Res("IxrotoTextBrush") });
        panel.Children.Add(new TextBlock { Text = "Человек с ключом 123555 сразу получит список доступных аптек и после выбора здесь начнёт работать. Смена пароля не требуется.", Foreground = Res("IxrotoMutedTextBrush"), TextWrapping = TextWrapping.Wrap });
        if (storePicker is not null) panel.Children.Add(storePicker);
        panel.Children.Add(nameBox);
        panel.Children.Add(usernameBox);
        panel.Children.Add(passwordBox);
        panel.Children.Add(roleCombo);
        panel.Children.Add(error);

        var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Content = panel, PrimaryButtonText = "Создать сотрудника", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Primary };
        (string DisplayName, string UserName, string Password)? createdEmployee = null;
        dialog.PrimaryButtonClick += async (sender, e) =>
        {
            var deferral = e.GetDeferral();
            try
            {
                var displayName = (nameBox.Text ?? string.Empty).Trim();
                var userName = (usernameBox.Text ?? string.Empty).Trim();
                var password = passwordBox.Password ?? string.Empty;
                var role = (string)((ComboBoxItem)roleCombo.SelectedItem).Tag;
                // The password is not trimmed, so spaces count toward the 6-character minimum. The
                // name and login are trimmed first.
                if (string.IsNullOrWhiteSpace(displayName) || string.IsNullOrWhiteSpace(userName) || password.Length < 6)
                {
                    e.Cancel = true;
                    error.Foreground = Res("IxrotoWarnBrush");
                    error.Text = "Укажите ФИО, логин и временный пароль минимум 6 символов.";
                    return;
                }

                (sender as ContentDialog)!.IsPrimaryButtonEnabled = false;
                try
                {
                    await syncClient.CreateEmployeeAsync(new Ixroto.Application.Cloud.CreateEmployeeRequest(userName, displayName, role, password, targetStoreId, warehouse));
                }
                catch (Exception exception)
                {
                    e.Cancel = true;
                    error.Foreground = Res("IxrotoDangerBrush");
                    error.Text = exception.Message;
                    return;
                }

                RenderStoreCardsAsync();
                // The password card opens once this dialog has closed, as two dialogs can't be
                // open at once.
                createdEmployee = (displayName, userName, password);
                ShowAction($"{F(Lk.Saved)} · {displayName}");
            }
            finally
            {
                (sender as ContentDialog)!.IsPrimaryButtonEnabled = true;
                deferral.Complete();
            }
        };
        await dialog.ShowAsync();
        if (createdEmployee is { } employee)
        {
            await ShowTempPasswordAsync(employee.DisplayName, employee.UserName, employee.Password, storeName);
        }
    }
#endif

    private async Task ShowTempPasswordAsync(string displayName, string userName, string password, string storeName)
    {
        var panel = new StackPanel { Spacing = 14 };
        panel.Children.Add(new TextBlock { Text = "Сотрудник покажет эти данные администратору при первом входе", Foreground = Res("IxrotoMutedTextBrush"), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = $"Имя: {displayName}\nАптека: {storeName}", Foreground = Res("IxrotoTextBrush"), TextWrapping = TextWrapping.Wrap });
        var userCard = new Border { Style = WinUiApplication.Current.Resources["IxrotoCardStyle"] as Style, Padding = new Thickness(18) };
        userCard.Child = new TextBlock { Text = $"Логин: {userName}", FontSize = 26, FontWeight = FontWeights.Bold, Foreground = Res("IxrotoTextBrush"), Margin = new Thickness(0, 0, 0, 8) };
        panel.Children.Add(userCard);
        var codeCard = new Border { Style = WinUiApplication.Current.Resources["IxrotoCardStyle"] as Style, Padding = new Thickness(18) };
        codeCard.Child = new TextBlock { Text = $"Временный пароль: {password}", FontSize = 26, FontWeight = FontWeights.Bold, Foreground = Res("IxrotoAccentDarkBrush"), Margin = new Thickness(0, 0, 0, 8) };
        panel.Children.Add(codeCard);
        panel.Children.Add(new TextBlock { Text = "После входа при желании смените пароль в разделе «Безопасность».", Foreground = Res("IxrotoMutedTextBrush"), TextWrapping = TextWrapping.Wrap });
        var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Title = null, Content = panel, CloseButtonText = "Готово", DefaultButton = ContentDialogButton.Close };
        await dialog.ShowAsync();
    }

    // Another copy stands in MainWindow.TransferCardsErpLaunchFaceTracking.cs, the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Eight picks from a 32-symbol alphabet that leaves out 0, O, 1 and I, giving 32^8 = 2^40 ≈
    /// 1.1 trillion combinations. RandomNumberGenerator.GetInt32 makes each pick uniform.
    /// </summary>
    private static string GenerateTempPassword()
    {
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        return new string(Enumerable.Range(0, 8).Select(_ => chars[System.Security.Cryptography.RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());
    }
#endif

    // Another copy stands in MainWindow.TransferCardsErpLaunchFaceTracking.cs, the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Matching ignores case. Unknown values are shown as given, and null or blank shows a dash.
    /// </summary>
    private static string UrgencyLabel(string? priority) => priority?.ToLowerInvariant() switch
    {
        "critical" => "Критично",
        "high" => "Высокий",
        "medium" => "Средний",
        "low" => "Низкий",
        _ => string.IsNullOrWhiteSpace(priority) ? "—" : priority!
    };
#endif

    // Another copy stands in MainWindow.TransferCardsErpLaunchFaceTracking.cs, the one built.
#if IXROTO_OTHER_VERSION
    private static string UrgencyBrush(string? priority) => priority?.ToLowerInvariant() switch
    {
        "critical" => "IxrotoDangerBrush",
        "high" => "IxrotoWarnBrush",
        "medium" => "IxrotoAccentBrush",
        "low" => "IxrotoMutedTextBrush",
        _ => "IxrotoMutedTextBrush"
    };
#endif

    // Another copy stands in MainWindow.TransferCardsErpLaunchFaceTracking.cs, the one built.
#if IXROTO_OTHER_VERSION
    private void LaunchErpApp()
    {
        // Only owners or administrators may open ERP.
        if (!CanUseErp)
        {
            ShowAction("Раздел «Мои аптеки» доступен только владельцу или администратору.");
            return;
        }

        var erpPath = FindErpApp();
        if (erpPath is null)
        {
            ShowAction("Приложение IXROTO ERP не найдено. Обновите IXROTO — ERP устанавливается рядом с POS.");
            return;
        }

        try
        {
            // Environment entries only reach the child process when UseShellExecute is false. The
            // working directory is the executable's own folder.
            var startInfo = new ProcessStartInfo(erpPath)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(erpPath) ?? Environment.CurrentDirectory
            };
            // ProcessStartInfo.Environment starts as a copy of this process's variables. The API
            // address, device and business ids are set explicitly so ERP starts in the same
            // context.
            startInfo.Environment["IXROTO_API_URL"] = Environment.GetEnvironmentVariable("IXROTO_API_URL") ?? "https://pos-cloud.example";
            startInfo.Environment["IXROTO_DEVICE_ID"] = deviceId;
            startInfo.Environment["IXROTO_BUSINESS_ID"] = businessId.ToString();
            var storeName = Environment.GetEnvironmentVariable("IXROTO_STORE_NAME");
            if (!string.IsNullOrWhiteSpace(storeName))
            {
                startInfo.Environment["IXROTO_STORE_NAME"] = storeName;
            }

            var process = Process.Start(startInfo);
            // A null process is reported separately from a thrown exception.
            if (process is null)
            {
                ShowAction("Windows не вернул процесс IXROTO ERP.");
                return;
            }
            ShowAction("Открываю IXROTO ERP…");
        }
        catch (Exception exception)
        {
            ShowAction($"Не удалось открыть IXROTO ERP: {exception.Message}");
        }
    }
#endif

    // Another copy stands in MainWindow.TransferCardsErpLaunchFaceTracking.cs, the one built.
#if IXROTO_OTHER_VERSION
    private static string? FindErpApp()
    {
        // The first existing candidate wins, in the order given. Blank entries are skipped.
        foreach (var candidate in ErpExecutableCandidates())
        {
            if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }
#endif
}
