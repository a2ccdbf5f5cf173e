using System.Globalization;
using Ixroto.Application;
using Ixroto.Application.Importing;
using Ixroto.Application.Security;
using Ixroto.Application.Sessions;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;
using Ixroto.Domain.Security;
using Microsoft.Data.Sqlite;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Ixroto.Domain.Customers;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Network;

namespace Ixroto.App.WinUI;

/// <summary>
/// Interim part of the window. The jobs in the build (sign-in, shift, dashboard, settings, backups,
/// wipe, sync, the till, products, stock, suppliers and purchasing) need some members of files
/// whose other members belong to later issues (reports, ERP, cameras, face attendance, chat,
/// marketplace, staff) and reach, through the methods they call, code not in the build yet. Until
/// those files come in, the members below are verbatim copies (each names the file and line it
/// copies); a copy goes when its file comes into the build. The stand-in and the handlers at the
/// end belong to jobs whose files are all out of the build: they say so, and go when their jobs
/// come in.
/// </summary>
public sealed partial class MainWindow
{

    // ---- copy of MainWindow.16.xaml.cs:18 (also MainWindow.Bindings.cs) ----
    private sealed class CatalogSuggestionRow
    {
        public CatalogSuggestionRow(Ixroto.Application.Catalog.CatalogSearchItemDto item)
        {
            Item = item;
        }

        public Ixroto.Application.Catalog.CatalogSearchItemDto Item { get; }
        public string Name => Item.Name;

        public string Display
        {
            get
            {
                // A reference price of zero or below is left out, so only the name shows; 12.5
                // renders as "12.50 TJS".
                var display = Item.ReferencePrice > 0
                    ? $"{Item.Name} · {Item.ReferencePrice:0.00} TJS"
                    : Item.Name;
                // A pack size of 1 adds nothing; 20 appends " · №20".
                if (Item.PackSize > 1) display += $" · №{Item.PackSize}";
                if (!string.IsNullOrWhiteSpace(Item.Manufacturer)) display += $" · {Item.Manufacturer}";
                return display;
            }
        }

        /// <summary>
        /// Controls without an item template call ToString, so they show the same text as Display.
        /// </summary>
        public override string ToString() => Display;
    }

    // ---- copy of MainWindow.16.xaml.cs:50 (also MainWindow.Bindings.cs) ----
    private sealed record ImportReviewOutcome(
        List<Ixroto.Application.Importing.ImportReviewRow> Rows,
        bool MoveToSalesFloor);

    // ---- copy of MainWindow.16.xaml.cs:54 (also MainWindow.Bindings.cs) ----
    private sealed record BackupChoice(
        string Path,
        string Label);

    // ---- copy of MainWindow.43.xaml.cs:157 (MainWindow.35.2.xaml.cs:256 is the same with the default passwords blanked) ----
    private async Task ShowLoginDialogAsync()
    {
        var userBox = new TextBox { Header = "Пользователь" };
        var passwordBox = new PasswordBox { Header = "Пароль" };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = AlphaMode.IsEnabled
                ? "Введите логин и пароль. Для beta по умолчанию доступны admin / admin123 и cashier / cashier123."
                : "Введите логин и пароль. IXROTO откроет разделы по роли пользователя.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(userBox);
        panel.Children.Add(passwordBox);

        var dialog = new ContentDialog
        {
            Title = "Вход в IXROTO",
            Content = panel,
            PrimaryButtonText = "Войти",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            // Cancelling clears both session flags and reapplies role access, so every role-gated
            // section stays locked until a later sign-in.
            userLoggedIn = false;
            cashierSessionStarted = false;
            ApplyRoleAccess();
            ShowAction("Вход отменен. Система закрыта до входа пользователя.");
            return;
        }

        // The fields are passed unchecked, so empty or whitespace input also reaches the login
        // attempt.
        await TryLoginWithCredentialsAsync(userBox.Text, passwordBox.Password);
    }

    // ---- copy of MainWindow.42.xaml.cs:13 (MainWindow.35.2.xaml.cs:45 OpenCashierSessionAsync is the same job) ----
    private async Task StartCashierSessionIfNeededAsync()
    {
        var pendingSummary = await localStore.GetPendingSyncSummaryAsync(storeId);
        var offline = AlphaMode.IsEnabled;
        var content = offline
            ? pendingSummary.PendingCount > 0
                ? $"На устройстве есть несинхронизированные операции: {pendingSummary.PendingCount}. Они сохранены локально и не будут удалены. Можно начать смену и синхронизировать позже."
                : "Смена будет открыта на этом устройстве. Если сервер доступен, IXROTO также обновит склад перед началом работы."
            : "Для работы кассира нужно подключиться к серверу, получить актуальный склад и открыть смену.";

        var dialog = new ContentDialog
        {
            Title = "Начать смену",
            Content = content,
            PrimaryButtonText = "Начать смену",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            // Cancelling keeps the shift closed, and ApplyRoleAccess hides the cashier UI until a
            // shift is opened.
            cashierSessionStarted = false;
            ApplyRoleAccess();
            ShowAction("Смена не начата. Касса скрыта до открытия смены.");
            return;
        }

        try
        {
            // Without an authenticated server session, offline mode starts a local shift and never
            // calls the server.
            if (!syncClient.IsAuthenticated && offline)
            {
                // Alpha-офлайн вход работает локально: серверную сессию не открываем.
                StartLocalCashierSession(pendingSummary.PendingCount, "Серверная сессия не открывалась: вход выполнен локально.");
                return;
            }

            var response = await syncClient.StartSessionAsync(new StartCashierSessionRequest(storeId, sessionId, deviceId, Environment.MachineName));
            // The flags are set before the snapshot and role access are applied, so
            // ApplyRoleAccess sees the shift as open.
            cashierSessionStarted = true;
            cashierSessionClosed = false;
            await ApplyServerSnapshotSafelyAsync(response.Snapshot);
            ApplyRoleAccess();
            PlaySuccessAnimation("Смена начата");
            ShowAction($"Смена начата: {response.Session.StartedAtUtc.LocalDateTime:g}. Касса готова к работе.");
            ScanBox.Focus(FocusState.Programmatic);
        }
        catch (Exception ex)
        {
            // Only offline mode falls back to a local shift when the server fails. Online, the
            // shift stays closed and the cashier UI stays hidden.
            if (offline)
            {
                // Сервер недоступен, но по сохранённому входу можно работать офлайн.
                StartLocalCashierSession(pendingSummary.PendingCount, $"Сервер недоступен: {ex.Message}");
                return;
            }

            cashierSessionStarted = false;
            ApplyRoleAccess();
            ShowAction($"Смена не начата: {ex.Message}. Кассир не может работать без подключения.");
        }
    }

    // ---- copy of MainWindow.22.xaml.cs:252 (MainWindow.2.cs:92 ChangeAdministratorPassword is the same job) ----
    private async void ChangeAdminPassword_Click(object sender, RoutedEventArgs e)
    {
        if (currentUser.Role != UserRole.Owner && currentUser.Role != UserRole.Admin)
        {
            ShowAction("Пароль администратора может менять только владелец или администратор.");
            return;
        }

        await EnsureAlphaLocalUsersAsync();
        // A user matches by id, or by the same store and a user name compared without case. The
        // stored record replaces the session copy so the hash checked below is the saved one.
        var storedUser = users.FirstOrDefault(x => x.Id == currentUser.Id || x.StoreId == storeId && x.UserName.Equals(currentUser.UserName, StringComparison.OrdinalIgnoreCase));
        if (storedUser is not null)
        {
            currentUser = storedUser;
        }

        var currentPassword = new PasswordBox
        {
            Header = "Текущий пароль"
        };
        var newPassword = new PasswordBox
        {
            Header = "Новый пароль",
            PlaceholderText = "Минимум 6 символов"
        };
        var repeatPassword = new PasswordBox
        {
            Header = "Повторите новый пароль"
        };
        var panel = new StackPanel
        {
            Spacing = 10,
            Width = 360,
            Children =
            {
                new TextBlock
                {
                    Text = $"Пользователь: {currentUser.DisplayName} ({currentUser.UserName})",
                    TextWrapping = TextWrapping.Wrap
                },
                currentPassword,
                newPassword,
                repeatPassword
            }
        };
        var dialog = new ContentDialog
        {
            Title = "Сменить пароль администратора",
            Content = panel,
            PrimaryButtonText = "Сохранить пароль",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            ShowAction("Смена пароля отменена.");
            return;
        }

        if (!PasswordHasher.Verify(currentPassword.Password, currentUser.PasswordHash) && !string.Equals(currentPassword.Password, currentUser.PasswordHash, StringComparison.Ordinal))
        {
            ShowAction("Пароль не изменен: текущий пароль указан неверно.");
            return;
        }

        // Length is counted in UTF-16 characters.
        if (newPassword.Password.Length < 6)
        {
            ShowAction("Пароль не изменен: новый пароль должен быть не короче 6 символов.");
            return;
        }

        if (!string.Equals(newPassword.Password, repeatPassword.Password, StringComparison.Ordinal))
        {
            ShowAction("Пароль не изменен: новые пароли не совпадают.");
            return;
        }

        // A new password equal to the current one is rejected.
        if (string.Equals(currentPassword.Password, newPassword.Password, StringComparison.Ordinal))
        {
            ShowAction("Пароль не изменен: новый пароль совпадает с текущим.");
            return;
        }

        // Only the hash changes. The record keeps every other field of the current user.
        var updatedUser = currentUser with { PasswordHash = PasswordHasher.Hash(newPassword.Password) };
        currentUser = updatedUser;
        // The user is updated locally and audited before the reference data is persisted. The
        // audit holds the user name, not the password.
        UpsertLocalUser(updatedUser);
        AddAudit(AuditAction.UserUpdated, "UserAccount", updatedUser.Id, new { updatedUser.UserName, Change = "AdminPasswordChanged" });
        await PersistReferenceDataChangeAsync();
        // Role access is applied again because currentUser was replaced.
        ApplyRoleAccess();
        PlaySuccessAnimation("Пароль сохранен");
        ShowAction("Пароль администратора изменен. При следующем входе используйте новый пароль.");
    }

    // ---- copy of MainWindow.22.xaml.cs:43 (MainWindow.16.2.xaml.cs:169 Backups_Click is the same job) ----
    private async void RestoreLocalBackup_Click(object sender, RoutedEventArgs e)
    {
        if (currentUser.Role != UserRole.Owner && currentUser.Role != UserRole.Admin)
        {
            ShowAction("Резервные копии доступны только администратору или владельцу.");
            return;
        }

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXROTO", "backups");
        Directory.CreateDirectory(folder);
        // Newest copies come first, ordered by file creation time.
        var choices = Directory.EnumerateFiles(folder, "*.db")
            .OrderByDescending(File.GetCreationTimeUtc)
            .Select(path => new BackupChoice(path, BackupLabel(path)))
            .ToList();
        // Labels are listed in the same order as choices, so SelectedIndex maps directly to a
        // backup path.
        var list = new ListView
        {
            ItemsSource = choices.Select(x => x.Label).ToList(),
            Height = 260
        };
        var panel = new StackPanel
        {
            Spacing = 10,
            Width = 560,
            Children =
            {
                new TextBlock
                {
                    Text = "IXROTO создает копии перед синхронизацией, после синхронизации и при запуске. Перед восстановлением будет создана еще одна защитная копия текущей базы.",
                    TextWrapping = TextWrapping.Wrap
                },
                list
            }
        };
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

        // Restore goes ahead only with the second button and a selected row that still indexes
        // into choices.
        if (result != ContentDialogResult.Secondary || list.SelectedIndex < 0 || list.SelectedIndex >= choices.Count) return;

        var confirmation = new ContentDialog
        {
            Title = "Восстановить локальную базу?",
            Content = "Текущая локальная база будет заменена выбранной копией. Перед заменой IXROTO сохранит текущую базу в backup.",
            PrimaryButtonText = "Восстановить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };
        if (await confirmation.ShowAsync() != ContentDialogResult.Primary) return;

        try
        {
            // A safety copy of the current database is made before the overwrite, so a bad restore
            // can itself be undone from this same list.
            await CreateLocalBackupAsync("before-restore", false);
            // Pooled SQLite connections can keep the database file open, so the pools are cleared
            // before the copy overwrites it and before the store is opened again.
            SqliteConnection.ClearAllPools();
            File.Copy(choices[list.SelectedIndex].Path, localDbPath, true);
            // The store is opened again on the restored file so the in-memory state matches it.
            await InitializeOfflineStoreAsync();
            PlaySuccessAnimation("База восстановлена");
            ShowAction($"Локальная база восстановлена из копии: {Path.GetFileName(choices[list.SelectedIndex].Path)}.");
        }
        catch (Exception error)
        {
            ShowAction($"Восстановление не выполнено: {error.Message}");
        }
    }

    // ---- copy of MainWindow.19.2.xaml.cs:125 (also MainWindow.27.xaml.cs:82) ----
    private async void ShowDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        // No try/catch surrounds this method, so an exception from the store or the dialog escapes
        // this async void handler.
        var summary = await localStore.GetPendingSyncSummaryAsync(storeId, CancellationToken.None);

        var text =
            $"Локальная БД: {localDbPath}\n" +
            $"API: {Environment.GetEnvironmentVariable("IXROTO_API_URL") ?? "https://pos-api.example"}\n" +
            $"Business: {businessId}\n" +
            $"Store: {storeId}\n" +
            $"Session: {sessionId}\n" +
            $"Device: {deviceId}\n" +
            $"Пользователь: {currentUser.DisplayName} / {currentUser.Role}\n" +
            $"Смена кассира: {(cashierSessionStarted ? "активна" : "не активна")}, закрыта: {cashierSessionClosed}\n" +
            $"Товаров: {products.Count}, партий: {lots.Count}, поставщиков: {suppliers.Count}\n" +
            $"Чеков в памяти: {completedSales.Count}, аудит: {auditEvents.Count}, pending outbox на устройстве: {summary.PendingCount}, failed: {summary.FailedCount}, last sync: {summary.LastSyncedAtUtc?.LocalDateTime.ToString("g") ?? "нет"}";

        var dialog = new ContentDialog
        {
            Title = "Диагностика IXROTO",
            Content = new ScrollViewer
            {
                Content = new TextBlock { Text = text, TextWrapping = TextWrapping.WrapWholeWords },
                MaxHeight = 420
            },
            CloseButtonText = "Закрыть",
            XamlRoot = this.Content.XamlRoot
        };

        await dialog.ShowAsync();
        ShowAction("Диагностика открыта.");
    }

    // ---- copy of MainWindow.26.2.xaml.cs:187 (also MainWindow.32.xaml.cs:87) ----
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

    // ---- copy of MainWindow.19.2.xaml.cs:52 ----
    private async void DeleteFinanceEntry_Click(object sender, RoutedEventArgs e)
    {
        // Only a clicked element whose Tag holds a FinanceEntry triggers a delete; any other
        // sender is ignored.
        if ((sender as FrameworkElement)?.Tag is not FinanceEntry entry)
        {
            return;
        }

        try
        {
            // The list is reloaded only after the delete succeeds. If the delete or the reload
            // throws, the message is shown and the list may stay as it was.
            await operationalStore.DeleteFinanceEntryAsync(entry.Id, CancellationToken.None);
            await LoadFinanceAsync();
            ShowAction("Запись удалена.");
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось удалить запись: " + ex.Message);
        }
    }

    // ---- copy of MainWindow.ReportsAnalytics.cs:14 ----
    private string PurchaseSummaryText()
    {
        if (purchaseInvoices.Count == 0)
            return "Накладных пока нет. Выберите поставщика и создайте первую закупку — товар поступит на склад.";

        // Sums quantity times unit cost over every line of every invoice. The total is always
        // labelled TJS, whatever currency the costs carry.
        decimal total = purchaseInvoices.Sum(i => i.Lines.Sum(l => l.QuantityBase * l.UnitCost.Amount));
        return $"Накладных: {purchaseInvoices.Count} · общая закупка {total:0.00} TJS. Новый приход поступает на склад и появляется в кассе после перемещения на витрину.";
    }

    // ---- copy of MainWindow.ReportsAnalytics.cs:175 ----
    private string MeasurementSummary(Product product)
    {
        var sellable = product.Units.Where(x => x.IsSellable).Select(x => $"{x.DisplayNameRu} {x.Price.Amount:0.00}");
        return string.Join(" / ", sellable);
    }

    // ---- copy of MainWindow.ReportsAnalytics.cs:198 ----
    private decimal ReferencePurchasePrice(Guid productId)
    {
        // Uses the cheapest active supplier price at the time of the report, not the cost at the
        // time of sale. Returns 0 when no active item exists.
        var supplierCost = supplierItems
            .Where(x => x.ProductId == productId && x.IsActive)
            .Select(x => x.PurchasePrice.Amount)
            .DefaultIfEmpty(0m)
            .Min();

        return supplierCost;
    }

    // ---- copy of MainWindow.ReportsAnalytics.cs:211 ----
    private DateOnly? NextExpiration(Guid productId)
    {
        // Ignores empty lots and long-term dates. Returns null when no lot qualifies.
        return lots
            .Where(x => x.ProductId == productId && x.QuantityBase > 0 && !IsLongTermExpiration(x.ExpirationDate))
            .OrderBy(x => x.ExpirationDate)
            .Select(x => (DateOnly?)x.ExpirationDate)
            .FirstOrDefault();
    }

    /// <summary>
    /// Stands in for MainWindow.ReportsAnalytics.cs:29 RefreshReportsAndAnalytics, which fills the
    /// reports panel; the panel comes in with the reports job. Here the report list shows the
    /// day's receipts.
    /// </summary>
    private void RefreshReportsAndAnalytics()
    {
        var daily = reportService.DailySales(DateOnly.FromDateTime(DateTimeOffset.UtcNow.Date), completedSales);
        ReportRows.Clear();
        ReportRows.Add($"Сегодня: чеков {daily.ReceiptCount}, выручка {daily.NetSales.Amount:0.00} {daily.NetSales.Currency}");
    }

    // ---- copy of MainWindow.Features.cs:194 ----
    private async void MoveToFloor(object sender, RoutedEventArgs ea)
    {
        if (!RequireDirectInventoryEdit()) return;
        if ((sender as FrameworkElement)?.Tag is not Product product) return;
        // Only stock not already on the sales floor can be moved.
        var available = TotalStock(product.Id) - SalesFloorQuantity(product.Id);
        if (available <= 0) { ShowAction($"«{product.NameRu}» уже на витрине."); return; }

        TextBox quantityBox = new() { Header = "Количество на витрину (баз. ед.)", Text = available.ToString("0.###", CultureInfo.InvariantCulture) };
        ContentDialog dialog = new() { Title = $"На витрину: {product.NameRu}", Content = quantityBox, PrimaryButtonText = "Переместить", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Primary, XamlRoot = Content.XamlRoot };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // The entered amount is capped at what is available. Entering 50 when 12 are available
        // moves 12.
        var amount = Math.Min(ParseDecimal(quantityBox.Text), available);
        if (amount <= 0) { ShowAction("Перемещение отменено: укажите положительное количество."); return; }
        try
        {
            var now = DateTimeOffset.UtcNow;
            var transfer = new StockTransfer(Guid.NewGuid(), storeId, product.Id, product.NameRu, StockLocation.Warehouse, StockLocation.SalesFloor, amount, TransferStatus.Completed, now, currentUser.Id, now);
            // The transfer is added to the in-memory list only after the store accepts it. If the
            // upsert fails, the local list stays unchanged.
            await operationalStore.UpsertTransferAsync(transfer, CancellationToken.None);
            transfers.Add(transfer);
            await PersistReferenceDataChangeAsync();
            // The current scan text is passed so the refreshed list keeps its filter.
            RefreshAll(ScanBox?.Text);
            ShowAction($"«{product.NameRu}»: {amount:0.###} перемещено на витрину. Теперь доступно в кассе.");
        }
        catch (Exception ex)
        {
            ShowAction($"Не удалось переместить: {ex.Message}");
        }
    }

    // ---- copy of MainWindow.36.2.xaml.cs:27 ----
    private enum SupplierImportMode { CatalogOnly, IncomingSupply }

    // ---- copy of MainWindow.8.xaml.cs:37 ----
    private const int RecoInsightsWindowDays = 30;

    // ---- copy of MainWindow.18.2.xaml.cs:212 ----
    private async void DeleteCustomer_OnClick(object? sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag holds a Customer can trigger a delete; anything else is ignored
        // silently.
        if ((sender as FrameworkElement)?.Tag is not Customer customer) return;

        try
        {
            await operationalStore.DeleteCustomerAsync(customer.Id, CancellationToken.None);
            // The list is reloaded from the store rather than edited in place, so it always
            // matches what was actually deleted.
            await LoadCustomersAsync();
            ShowAction($"Клиент «{customer.Name}» удалён.");
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось удалить клиента: " + ex.Message);
        }
    }

    // ---- copy of MainWindow.35.2.xaml.cs:126 ----
    private async void ToggleFavorite_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not Ixroto.Domain.Inventory.Product product) return;

        var index = products.FindIndex(p => p.Id == product.Id);
        if (index < 0) return;

        // Products are records; the list entry is replaced with a copy rather than mutated, and
        // the in-memory toggle stays even if saving fails below.
        var updated = products[index] with { IsFavorite = !products[index].IsFavorite };
        products[index] = updated;

        try
        {
            // Image path is passed back unchanged because this call writes both presentation
            // fields together.
            await localStore.SetProductPresentationAsync(updated.Id, updated.IsFavorite, updated.ImagePath, CancellationToken.None);
        }
        catch (Exception ex)
        {
            ShowAction($"Не удалось сохранить избранное: {ex.Message}");
        }

        // Runs after a failed save too, so the screen shows the toggled state and the later
        // message overwrites the error text.
        RefreshAll(ScanBox?.Text);
        ShowAction(updated.IsFavorite
            ? $"«{updated.NameRu}» добавлен в избранное."
            : $"«{updated.NameRu}» убран из избранного.");
    }

    // ---- copy of MainWindow.25.2.xaml.cs:18 ----
    /// <summary>
    /// Проводит чек, присланный с телефона: списывает остатки, оформляет возвраты,
    /// сохраняет продажу в журнал и, если оплата в долг, записывает долг.
    /// </summary>
    private async Task<PhoneSaleAck> ApplyPhoneSaleAsync(PhoneSaleDto sale)
    {
        // Snapshot of the lot list, restored in the catch below so a failure anywhere after a FIFO
        // deduction leaves in-memory stock as it was before this receipt.
        var lotsBefore = lots.ToList();
        try
        {
            // The receipt id becomes the transaction id, so a resend of an already recorded
            // receipt is acknowledged as a duplicate without touching stock again.
            if (completedSales.Any(existing => existing.Id == sale.Id))
            {
                return PhoneSaleAck.Duplicate;
            }

            var now = DateTimeOffset.UtcNow;
            // A receipt without a completion time is dated now; this same "now" stamps every stock
            // movement.
            var completedAt = sale.CompletedAtUtc == default ? now : sale.CompletedAtUtc;
            var isRefund = string.Equals(sale.PaymentMethod, "Refund", StringComparison.OrdinalIgnoreCase);
            var lines = new List<SaleLine>();
            var movements = new List<InventoryMovement>();
            var warnings = new List<string>();
            List<SaleTransaction>? history = null;

            foreach (var dto in sale.Lines ?? Array.Empty<PhoneSaleLineDto>())
            {
                var name = string.IsNullOrWhiteSpace(dto.ProductName) ? "Товар с телефона" : dto.ProductName.Trim();
                if (dto.Quantity <= 0m)
                {
                    warnings.Add($"«{name}»: некорректное количество, позиция пропущена");
                    continue;
                }

                var product = products.FirstOrDefault(p => p.Id == dto.ProductId);
                if (product is null)
                {
                    // Lookup falls back from id to exact name, then to the first catalogue name
                    // containing the phone's name, so a short name can match an unrelated product.
                    product = string.IsNullOrWhiteSpace(dto.ProductName)
                        ? null
                        : products.FirstOrDefault(p => string.Equals(p.NameRu?.Trim(), dto.ProductName.Trim(), StringComparison.OrdinalIgnoreCase))
                          ?? products.FirstOrDefault(p => p.NameRu is not null && p.NameRu.Contains(dto.ProductName.Trim(), StringComparison.OrdinalIgnoreCase));
                }

                var unit = product is null ? UnitKind.Piece : ResolvePhoneSaleUnit(product, dto);
                // A base quantity sent by the phone wins; otherwise it is derived, e.g. 2 packs at
                // factor 10 gives 20; unknown products count as 1:1 pieces.
                var quantityBase = dto.QuantityBase > 0m
                    ? dto.QuantityBase
                    : dto.Quantity * (product is null ? 1m : UnitFactorToBase(product, unit));
                // A refund payment method turns every line into a return, whatever each line's own
                // kind says.
                var isReturn = isRefund || string.Equals(dto.Kind, "Return", StringComparison.OrdinalIgnoreCase);

                var line = new SaleLine(
                    Guid.NewGuid(),
                    product?.Id ?? dto.ProductId,
                    product?.NameRu ?? name,
                    unit,
                    dto.Quantity,
                    quantityBase,
                    Money.Somoni(dto.UnitPrice),
                    isReturn ? SaleLineKind.Return : SaleLineKind.Sale);

                if (isReturn)
                {
                    // The sales history is loaded at most once per receipt, and only when the
                    // first return line appears.
                    history ??= (await localStore.ListSalesAsync(storeId, CancellationToken.None)).ToList();
                    // A return with no matching earlier sale line is dropped entirely, so it never
                    // appears on the saved transaction.
                    var sourceLine = FindRefundableSourceLine(history, line.ProductId, dto.Quantity);
                    if (sourceLine is null)
                    {
                        warnings.Add($"возврат «{line.ProductNameRu}» пропущен: исходная продажа не найдена");
                        continue;
                    }

                    line = line with { SourceSaleLineId = sourceLine.Id };
                    if (product is not null)
                    {
                        try
                        {
                            movements.AddRange(ApplyReturn(product, line));
                        }
                        catch (Exception ex)
                        {
                            // The return line is still saved when restocking fails; the stock gap
                            // is only reported as a warning.
                            warnings.Add($"«{line.ProductNameRu}»: возврат записан, но остатки не изменены ({ex.Message})");
                        }
                    }

                    lines.Add(line);
                    continue;
                }

                // Unknown products are still sold and charged, but no stock is deducted for them.
                if (product is null)
                {
                    warnings.Add($"«{name}»: товар не найден в справочнике, остатки не изменены");
                    lines.Add(line);
                }
                else
                {
                    try
                    {
                        var deduction = inventoryService.DeductFifo(
                            product,
                            lots,
                            unit,
                            dto.Quantity,
                            InventoryMovementReason.Sale,
                            null,
                            currentUser.Id,
                            now,
                            true);
                        // Each deduction works on the lots left by the previous line, so two lines
                        // of one product draw down the same batches in order.
                        lots = deduction.UpdatedLots.ToList();
                        movements.AddRange(deduction.Movements);
                    }
                    catch (Exception ex)
                    {
                        warnings.Add($"«{product.NameRu}»: остатки не списаны ({ex.Message})");
                    }

                    lines.Add(line);
                }
            }

            // A receipt where every line was skipped is not saved; the collected warnings become
            // the failure message.
            if (lines.Count == 0)
            {
                throw new IxrotoDomainException(warnings.Count > 0 ? string.Join("; ", warnings) : "в чеке нет ни одной позиции");
            }

            var subtotal = lines.Aggregate(Money.Zero("TJS"), (total, saleLine) => total + saleLine.LineTotal);
            // The discount is rounded to 2 places and capped at the subtotal, e.g. 50 on a 30
            // subtotal becomes 30.
            var discount = sale.Discount > 0m && subtotal.Amount > 0m
                ? new Discount(Math.Min(decimal.Round(sale.Discount, 2), subtotal.Amount), "Скидка с телефона")
                : null;

            var transaction = saleService.Checkout(
                storeId,
                currentUser.Id,
                sessionId,
                lines,
                discount,
                Money.Somoni(decimal.Round(sale.Paid, 2)),
                completedAt,
                true) with { Id = sale.Id };

            var audit = AddAudit(
                AuditAction.Created,
                "SaleTransaction",
                transaction.Id,
                new { Total = transaction.Total.Amount, Lines = transaction.Lines.Count, Channel = "phone", sale.PaymentMethod });

            await localStore.RecordSaleAsync(transaction, movements, [audit], CancellationToken.None);
            completedSales.Add(transaction);

            // Debt is written after the sale is saved; if it fails the sale stays recorded and
            // staff are told to enter the debt by hand.
            if (sale.PaymentMethod is not null && sale.PaymentMethod.StartsWith("Debt:", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    await RecordPhoneDebtAsync(sale, transaction);
                }
                catch (Exception ex)
                {
                    warnings.Add($"долг НЕ записан ({ex.Message}) — оформите его вручную");
                }
            }

            var returnedLines = transaction.Lines.Where(saleLine => saleLine.Kind == SaleLineKind.Return).ToList();
            if (returnedLines.Count > 0)
            {
                // After a return the in-memory sales are reloaded from the journal so later
                // returns see the updated state of the original lines.
                var reloaded = await localStore.ListSalesAsync(storeId, CancellationToken.None);
                completedSales.Clear();
                completedSales.AddRange(reloaded);
                await EnsureReturnedStockOnSalesFloorAsync(returnedLines);
            }

            RefreshAll(ScanBox?.Text);
            PlaySuccessAnimation(isRefund ? "Возврат с телефона" : "Продажа с телефона");
            var notes = warnings.Count > 0 ? $" Внимание: {string.Join("; ", warnings)}." : string.Empty;
            ShowAction($"Продажа с телефона: {transaction.Lines.Count} поз. · {transaction.Total.Amount:0.##} TJS.{notes}");
            return PhoneSaleAck.Persisted;
        }
        catch (Exception ex)
        {
            // Stock is rolled back, but anything already written to the journal before the failure
            // stays.
            lots = lotsBefore;
            ShowAction($"Продажа с телефона не сохранена: {ex.Message}");
            return PhoneSaleAck.Failed;
        }
    }

    // ---- copy of MainWindow.3.xaml.cs:700 ----
    // После коммита импорта прикладывает файлы строк к созданному товару. Строка может ссылаться
    // по штрихкоду или по названию, как показывает обзор; надёжно сопоставляются только однозначные совпадения.
    private async Task AttachEnterStockPhotosAsync(
        IReadOnlyList<ImportReviewRow> committed,
        IReadOnlyDictionary<ImportReviewRow, string> rowPhotos)
    {
        foreach (var row in committed)
        {
            if (!rowPhotos.TryGetValue(row, out var photoPath) || string.IsNullOrWhiteSpace(photoPath))
            {
                continue;
            }
            var barcode = row.Barcode?.Trim();
            var name = row.Name?.Trim();
            Product product = null;
            if (!string.IsNullOrWhiteSpace(barcode))
            {
                // Matching tries the barcode first and falls back to the trimmed Russian name.
                // Both comparisons ignore case. Zero or several matches leave the row without a
                // photo, so an ambiguous row never gets someone else's image.
                var matches = products.Where(p => string.Equals(p.Barcode, barcode, StringComparison.OrdinalIgnoreCase)).ToList();
                if (matches.Count == 1)
                {
                    product = matches[0];
                }
            }
            if (product is null && !string.IsNullOrWhiteSpace(name))
            {
                var matches = products.Where(p => string.Equals(p.NameRu?.Trim(), name, StringComparison.OrdinalIgnoreCase)).ToList();
                if (matches.Count == 1)
                {
                    product = matches[0];
                }
            }
            if (product is null)
            {
                continue;
            }
            // The product came from this list, so its index is found. The list holds records, and
            // a new record replaces the old entry by index.
            var index = products.FindIndex(p => p.Id == product.Id);
            var stored = CopyProductImage(product.Id, photoPath);
            // When the image copy returns null, the in-memory product is left unchanged.
            if (stored is null)
            {
                continue;
            }
            products[index] = product with { ImagePath = stored };
            // A failure to persist is swallowed; the in-memory product keeps the new image path
            // for this session.
            try
            {
                await localStore.SetProductPresentationAsync(product.Id, product.IsFavorite, stored);
            }
            catch
            {
            }
        }
    }

    // ---- copy of MainWindow.26.xaml.cs:16 ----
    private async void ImportInventoryFromFile()
    {
        if (!RequireDirectInventoryEdit()) return;

        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            FileTypeFilter = { ".xlsx", ".xls", ".csv" }
        };
        // A WinUI 3 desktop picker needs the window handle before it can be shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var file = await picker.PickSingleFileAsync();
        if (file == null)
        {
            ShowAction("Импорт отменен.");
            return;
        }

        try
        {
            await using (var stream = await file.OpenStreamForReadAsync())
            {
                var parse = await inventoryImportService.ParseInventoryImportAsync(stream, file.Name, products, suppliers, CancellationToken.None);
                if (parse.DetectedMap.RequiresMapping)
                {
                    var map = await ShowImportColumnMappingDialogAsync(parse);
                    if (map == null)
                    {
                        ShowAction("Импорт отменен.");
                        return;
                    }
                    // This re-parses the already loaded workbook with the user's mapping, without
                    // reading the file again.
                    parse = inventoryImportService.ParseWorkbook(parse.Workbook, map, products, suppliers);
                }

                if (parse.Rows.Count == 0)
                {
                    ShowAction("Импорт не выполнен: не найдено строк с товарами.");
                    return;
                }

                var review = await ShowImportReviewDialogAsync(parse.Rows, parse.Warnings, null, false);
                // A review with no rows left counts as a cancel, like closing the dialog.
                if (review == null || review.Rows.Count == 0)
                {
                    ShowAction("Импорт отменен.");
                    return;
                }

                var result = await CommitFlexibleImportRowsAsync(review.Rows, file.Name, false);
                PlaySuccessAnimation("Excel импортирован");
                RefreshAll(null);
                ShowAction($"Импорт завершен: товаров {result.ProductsTouched} (новых {result.CreatedProducts}, обновлено {result.UpdatedProducts}), партий {result.LotsAdded}, поставщиков {result.SuppliersTouched}. Пропущено строк: {result.SkippedRows}.");
            }
        }
        catch (Exception ex)
        {
            ShowAction("Импорт не выполнен: " + ex.Message);
        }
    }

    // ---- copy of MainWindow.34.xaml.cs:36 ----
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

    // ---- copy of MainWindow.12.xaml.cs:27 ----
    /// <summary>
    /// Price of the first sellable unit. If no unit is sellable, the base price is used, and a null
    /// product gives 0, so callers never get null.
    /// </summary>
    private static decimal PrimarySellPrice(Ixroto.Domain.Inventory.Product? product) =>
        product?.Units.FirstOrDefault(x => x.IsSellable)?.Price.Amount ?? product?.BasePrice.Amount ?? 0m;

    // ---- copy of MainWindow.12.xaml.cs:34 ----
    /// <summary>
    /// Returns a new product and leaves the given one unchanged. It works on a copy of Units and
    /// keeps BasePrice equal to the new sale price.
    /// </summary>
    private static Ixroto.Domain.Inventory.Product UpdatePrimarySellPrice(Ixroto.Domain.Inventory.Product product, Ixroto.Domain.Money salePrice)
    {
        var units = product.Units.ToList();
        var sellableIndex = units.FindIndex(x => x.IsSellable);
        if (sellableIndex >= 0)
        {
            units[sellableIndex] = units[sellableIndex] with { Price = salePrice };
        }
        else
        {
            // If no unit is sellable, one is added on the base unit with factor 1, so
            // PrimarySellPrice then returns the new price.
            units.Add(new Ixroto.Domain.Inventory.ProductUnit(
                Guid.NewGuid(),
                product.Id,
                product.BaseUnit,
                UnitLabel(product.BaseUnit),
                1m,
                true,
                salePrice));
        }

        return product with { BasePrice = salePrice, Units = units };
    }

    // ---- copy of MainWindow.12.xaml.cs:63 ----
    /// <summary>
    /// Tries SUP-NNNN from the product count plus one upward, checking uniqueness
    /// case-insensitively. With 42 products the first try is SUP-0043.
    /// </summary>
    private string NextSupplierSku()
    {
        for (var number = products.Count + 1; number < products.Count + 10_000; number++)
        {
            var sku = $"SUP-{number:0000}";
            if (products.All(x => !string.Equals(x.Sku, sku, StringComparison.OrdinalIgnoreCase)))
            {
                return sku;
            }
        }

        // Reached only after 9,999 candidates are all taken.
        return $"SUP-{Guid.NewGuid():N}".Substring(0, CatalogPageSize).ToUpperInvariant();
    }

    // ---- copy of MainWindow.12.xaml.cs:567 ----
    private static string? NullIfWhiteSpace(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    // ---- copy of MainWindow.12.xaml.cs:573 ----
    /// <summary>
    /// Whitespace-only imported values keep the existing field. Other values are trimmed.
    /// </summary>
    private static string DefaultIfEmpty(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    // ---- copy of MainWindow.12.xaml.cs:317 ----
    /// <summary>
    /// The payable is always stored as fully unpaid. Any initial payment is then added as a
    /// separate payment plus a finance outflow, so it is counted once, in the payments.
    /// </summary>
    private async Task PersistSupplierPayableWithInitialPaymentAsync(Ixroto.Domain.Finance.SupplierPayable payable, Ixroto.Domain.Inventory.Supplier supplier, string? note)
    {
        var initialPaid = payable.PaidAmount;
        var normalizedPayable = payable with
        {
            PaidAmount = Ixroto.Domain.Money.Zero(payable.OriginalAmount.Currency),
            RemainingAmount = payable.OriginalAmount,
            Status = Ixroto.Domain.Finance.InvoicePaymentStatus.Unpaid,
        };

        // The payable is written before the payment that refers to its invoice id.
        await operationalStore.UpsertSupplierPayableAsync(normalizedPayable, CancellationToken.None);
        // No payment or finance entry is written for zero.
        if (initialPaid.Amount <= 0)
        {
            return;
        }

        var payment = new Ixroto.Domain.Finance.SupplierPayment(
            Guid.NewGuid(),
            storeId,
            supplier.Id,
            payable.PurchaseInvoiceId,
            initialPaid,
            DateTimeOffset.UtcNow,
            currentUser.Id,
            note);

        await operationalStore.AddSupplierPaymentAsync(payment, CancellationToken.None);
        // The finance entry uses the payment's own timestamp so the two records line up.
        await operationalStore.AddFinanceEntryAsync(new Ixroto.Domain.Finance.FinanceEntry(
            Guid.NewGuid(),
            storeId,
            Ixroto.Domain.Finance.FinanceEntryKind.Outcome,
            $"Оплата поставщику: {supplier.Name}",
            initialPaid,
            note,
            payment.OccurredAtUtc,
            currentUser.Id), CancellationToken.None);
    }

    // ---- copy of MainWindow.12.xaml.cs:1200 ----
    private static void AddImportField(Microsoft.UI.Xaml.Controls.Grid grid, Microsoft.UI.Xaml.FrameworkElement element, int row, int column)
    {
        // Row and column are set before the element is added to the grid.
        Microsoft.UI.Xaml.Controls.Grid.SetRow(element, row);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    // ---- Handlers InitializeLayoutElements wires for jobs whose files are not in the build yet ----

    private void LaterJob(string job) =>
        ShowAction($"«{job}» ещё не подключено в этой сборке IXROTO.");

    private void CompareProducts_Click(object sender, RoutedEventArgs e) => LaterJob("Сравнение товаров");
    private void ExportExcelReport_Click(object sender, RoutedEventArgs e) => LaterJob("Отчёт Excel");
    private void ExportPdfReport_Click(object sender, RoutedEventArgs e) => LaterJob("Отчёт PDF");
    private void AddPharmacyFromSettings_Click(object sender, RoutedEventArgs e) => LaterJob("Добавить аптеку");
    private void OpenErpNetwork_Click(object sender, RoutedEventArgs e) => LaterJob("Сеть аптек (ERP)");
    private void OpenMarketplace_Click(object sender, RoutedEventArgs e) => LaterJob("Маркетплейс");
    private void PosChat_Click(object sender, RoutedEventArgs e) => LaterJob("Чат");
    private void RefreshCashierAdmin_Click(object sender, RoutedEventArgs e) => LaterJob("Кассиры");
    private void TransactionSummary_Click(object sender, RoutedEventArgs e) => LaterJob("Итог операций");
    private void Users_Click(object sender, RoutedEventArgs e) => LaterJob("Сотрудники");
}
