using System.Globalization;
using Ixroto.Application;
using Ixroto.Application.Security;
using Ixroto.Application.Sessions;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;
using Ixroto.Domain.Security;
using Microsoft.Data.Sqlite;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixroto.App.WinUI;

/// <summary>
/// Interim part of the window for the jobs of the start (sign-in, shift, dashboard, settings,
/// backups, wipe, sync). Each job's code stands in a MainWindow.N file whose other members reach,
/// through the methods they call, nearly the whole program (ERP, cameras, chat, POS, imports), so
/// those files stay out of the build until their own issues. Until then the members below are
/// verbatim copies of the job's members (each names the file and line it copies); the copy goes
/// when its file comes into the build. The handlers at the end belong to jobs whose files are all
/// out of the build: they say so, and go when their jobs come in.
/// </summary>
public sealed partial class MainWindow
{
    // ---- copy of MainWindow.CatalogHome.cs (also MainWindow.15.xaml.cs) ----
    /// <summary>
    /// 31 December 9999 is used as the expiration date for items that never expire in practice.
    /// </summary>
    private static readonly DateOnly LongTermExpirationDate = new(9999, 12, 31);

    private static readonly TimeSpan MinAutoFlushBackoff = TimeSpan.FromSeconds(30);

    private static readonly TimeSpan MaxAutoFlushBackoff = TimeSpan.FromMinutes(10);

    // ---- copy of MainWindow.CatalogHome.cs:24 (MainWindow.15.xaml.cs:40 is the older copy, with other module names) ----
    private static readonly (string Key, string Glyph, string Title, AppModule? Module)[] NavCatalog =
    [
        ("dashboard", "\uE80F", "Главная", null),
        ("products", "\uE719", "Товары", AppModule.Products),
        ("sales", "\uE7BF", "Продажи", AppModule.Sales),
        ("pos", "\uE7BD", "Касса", AppModule.Pos),
        ("purchases", "\uE7B8", "Поставки", AppModule.Purchases),
        ("inventory", "\uE8F1", "Склад", AppModule.Inventory),
        ("suppliers", "\uE8D6", "Поставщики", AppModule.Suppliers),
        ("staff", "\uE902", "Сотрудники", AppModule.Staff),
        ("chat", "\uE8BD", "Чат", null),
        ("analytics", "\uE9D9", "Аналитика и финансы", AppModule.Analytics),
        ("recommendations", "", "Рекомендации", AppModule.Analytics),
        ("erp", "\uE825", "Аптеки и склады", AppModule.Erp),
        ("cameras", "\uE714", "Камеры", AppModule.Settings),
        ("settings", "\uE713", "Настройки", AppModule.Settings),
        ("backups", "\uE74E", "Резервные копии", AppModule.Settings),
    ];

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

    // ---- copy of MainWindow.13.xaml.cs:326 (also MainWindow.10.2.xaml.cs:269) ----
    private void TogglePasswordReveal_Click(object sender, RoutedEventArgs e)
    {
        // The text is copied across before swapping, so the box that becomes visible holds the
        // same password.
        if (LoginPasswordReveal.Visibility == Visibility.Visible)
        {
            LoginPasswordBox.Password = LoginPasswordReveal.Text;
            LoginPasswordReveal.Visibility = Visibility.Collapsed;
            LoginPasswordBox.Visibility = Visibility.Visible;
            PasswordRevealIcon.Glyph = "\uE7B3";
        }
        else
        {
            LoginPasswordReveal.Text = LoginPasswordBox.Password;
            LoginPasswordBox.Visibility = Visibility.Collapsed;
            LoginPasswordReveal.Visibility = Visibility.Visible;
            PasswordRevealIcon.Glyph = "\uED1A";
        }
    }

    /// <summary>
    /// Reads whichever box is visible, since only that one has the latest input.
    /// </summary>
    private string CurrentLoginPassword =>
        LoginPasswordReveal.Visibility == Visibility.Visible ? LoginPasswordReveal.Text : LoginPasswordBox.Password;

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

    // ---- copy of MainWindow.11.xaml.cs:57 ----
    /// <summary>
    /// Pushes the offline outbox. Only one push runs at a time, only while both the user and the
    /// sync client are signed in, and not before nextAutoFlushUtc. Success clears the delay, while
    /// a reported error or an exception grows it.
    /// </summary>
    private async Task TryAutoFlushPendingAsync()
    {
        if (autoFlushBusy || !userLoggedIn || !syncClient.IsAuthenticated) return;
        if (DateTimeOffset.UtcNow < nextAutoFlushUtc) return;
        autoFlushBusy = true;
        try
        {
            var (signedIn, flushed, signInError, backedOff) = await PushPendingOutboxAsync();
            // If the push did not get signed in, the delay is cleared unless the push reports it
            // backed off itself, so the next call is not held back.
            if (!signedIn)
            {
                if (!backedOff)
                {
                    autoFlushBackoff = TimeSpan.Zero;
                    nextAutoFlushUtc = DateTimeOffset.MinValue;
                }
                return;
            }
            if (signInError is null)
            {
                autoFlushBackoff = TimeSpan.Zero;
                nextAutoFlushUtc = DateTimeOffset.MinValue;
                var summary = await localStore.GetPendingSyncSummaryAsync(storeId, CancellationToken.None);
                lastKnownPendingSyncCount = summary.PendingCount;
                SetLastSyncIndicator(summary.LastSyncedAtUtc);
                SessionText.Text = summary.PendingCount == 0 ? "Онлайн" : "Онлайн · есть неотправленные";
            }
            else
            {
                // A failed push stretches the wait: zero becomes MinAutoFlushBackoff, and each
                // further failure doubles it.
                autoFlushBackoff = NextAutoFlushBackoff(autoFlushBackoff);
                nextAutoFlushUtc = DateTimeOffset.UtcNow + autoFlushBackoff;
                var summary = await localStore.GetPendingSyncSummaryAsync(storeId, CancellationToken.None);
                lastKnownPendingSyncCount = summary.PendingCount;
                SessionText.Text = $"Офлайн · {summary.PendingCount} неотправленных";
            }
        }
        catch
        {
            autoFlushBackoff = NextAutoFlushBackoff(autoFlushBackoff);
            nextAutoFlushUtc = DateTimeOffset.UtcNow + autoFlushBackoff;
            SessionText.Text = $"Офлайн · {lastKnownPendingSyncCount} неотправленных";
        }
        finally { autoFlushBusy = false; }
    }

    /// <summary>
    /// Doubles up to the cap. With a minimum of 5 s and a maximum of 60 s the sequence is 0 → 5 →
    /// 10 → 20 → 40 → 60 → 60.
    /// </summary>
    private static TimeSpan NextAutoFlushBackoff(TimeSpan current)
    {
        if (current <= TimeSpan.Zero) return MinAutoFlushBackoff;
        return TimeSpan.FromTicks(Math.Min(current.Ticks * 2, MaxAutoFlushBackoff.Ticks));
    }

    // ---- copy of MainWindow.10.xaml.cs:225 (MainWindow.8.2.xaml.cs:140 repeats it) ----
    private void RefreshDashboardRows()
    {
        var now = DateTimeOffset.UtcNow;
        // The day comes from the UTC date, so near midnight it can differ from the local day used
        // for expiry reminders.
        var today = DateOnly.FromDateTime(now.Date);
        var report = reportService.DailySales(today, completedSales);
        var cashierCount = users.Count(x => x.StoreId == storeId && x.IsActive && x.Role == UserRole.Cashier);
        // Stock at or below 5 base units counts as low, including products with no lots at all
        // (stock 0).
        var lowStock = products
            .Select(product => new { Product = product, Stock = lots.Where(lot => lot.ProductId == product.Id).Sum(lot => lot.QuantityBase) })
            .Where(x => x.Stock <= 5)
            .OrderBy(x => x.Stock)
            .Take(8)
            .ToList();

        DashboardMetrics.Clear();
        DashboardMetrics.Add(new DashboardMetricRow("Выручка сегодня", $"{report.NetSales.Amount:0.00} TJS", "по оплаченным чекам", "Revenue"));
        DashboardMetrics.Add(new DashboardMetricRow("Продажи", report.ReceiptCount.ToString(CultureInfo.InvariantCulture), "чеков сегодня", "Sales"));
        DashboardMetrics.Add(new DashboardMetricRow("Товары", products.Count.ToString(CultureInfo.InvariantCulture), "наименований", "Products"));
        DashboardMetrics.Add(new DashboardMetricRow("Низкий остаток", lowStock.Count.ToString(CultureInfo.InvariantCulture), "товаров до 5 баз. ед.", "LowStock"));
        DashboardMetrics.Add(new DashboardMetricRow("Кассиры", cashierCount.ToString(CultureInfo.InvariantCulture), "активных аккаунтов", "Cashiers"));
        DashboardMetrics.Add(new DashboardMetricRow("Pending sync", lastKnownPendingSyncCount.ToString(CultureInfo.InvariantCulture), "ожидает отправки", "Sync"));

        DashboardRecentSales.Clear();
        foreach (var sale in completedSales.OrderByDescending(x => x.CompletedAtUtc).Take(8))
        {
            var firstLine = sale.Lines.FirstOrDefault();
            var (total, currency) = SafeSaleTotal(sale);
            DashboardRecentSales.Add(new DashboardTableRow(
                sale.CompletedAtUtc.LocalDateTime.ToString("dd.MM HH:mm", CultureInfo.InvariantCulture),
                firstLine?.ProductNameRu ?? "Чек",
                $"{sale.Lines.Count} поз.",
                $"{total:0.00} {currency}"));
        }
        // A placeholder row is shown so the table is never empty.
        if (DashboardRecentSales.Count == 0)
            DashboardRecentSales.Add(new DashboardTableRow("-", "Продаж пока нет", "0", "0.00 TJS"));

        DashboardLowStock.Clear();
        foreach (var item in lowStock)
        {
            DashboardLowStock.Add(new DashboardTableRow(
                item.Product.Sku,
                item.Product.NameRu,
                $"{item.Stock:0.###}",
                NextExpiration(item.Product.Id)?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "нет партии"));
        }
        if (DashboardLowStock.Count == 0)
            DashboardLowStock.Add(new DashboardTableRow("-", "Критичных остатков нет", "-", "-"));
    }

    // ---- copy of MainWindow.13.xaml.cs:607 (also MainWindow.10.2.xaml.cs:409) ----
    internal static (decimal Amount, string Currency) SafeSaleTotal(SaleTransaction sale)
    {
        // Only IxrotoDomainException falls back to the recount. Any other exception from Total
        // goes to the caller.
        try { return (sale.Total.Amount, sale.Total.Currency); }
        catch (IxrotoDomainException)
        {
            var total = 0m;
            // If Total cannot be computed, it is rebuilt from the lines. Service lines add
            // nothing, return lines subtract price × quantity, and all others add it. Example: 3 ×
            // 10.00 plus a return of 1 × 5.00 with a 2.00 discount gives 30 − 5 − 2 = 23.00.
            foreach (var line in sale.Lines) total += line.Kind switch { SaleLineKind.Service => 0m, SaleLineKind.Return => -line.UnitPrice.Amount * line.Quantity, _ => line.UnitPrice.Amount * line.Quantity };
            total -= sale.Discount?.Amount ?? 0m;
            // The recount is rounded to 2 decimals and takes its currency from Paid, not from the
            // lines.
            return (Math.Round(total, 2), sale.Paid.Currency);
        }
    }

    // ---- copy of MainWindow.ReportsAnalytics.cs:211 (also MainWindow.SalesReports.cs:174) ----
    private DateOnly? NextExpiration(Guid productId)
    {
        // Ignores empty lots and long-term dates. Returns null when no lot qualifies.
        return lots
            .Where(x => x.ProductId == productId && x.QuantityBase > 0 && !IsLongTermExpiration(x.ExpirationDate))
            .OrderBy(x => x.ExpirationDate)
            .Select(x => (DateOnly?)x.ExpirationDate)
            .FirstOrDefault();
    }

    // ---- copy of MainWindow.ImportFlexible.cs:755 ----
    internal static bool IsLongTermExpiration(DateOnly expirationDate)
        => expirationDate >= LongTermExpirationDate;

    internal static string FormatExpirationDate(DateOnly expirationDate)
        => IsLongTermExpiration(expirationDate)
            ? "Долгосрочно"
            : expirationDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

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
    /// <summary>
    /// Stands in for MainWindow.10.xaml.cs:36 RefreshAll, which refreshes every panel; the panels
    /// of this build are the dashboard and the status line.
    /// </summary>
    private void RefreshAll(string? filter = null)
    {
        RefreshDashboardRows();
        ActionFeedbackText.Text = lastActionMessage;
    }

    // ---- Handlers InitializeLayoutElements wires for jobs whose files are not in the build yet ----

    private void LaterJob(string job) =>
        ShowAction($"«{job}» ещё не подключено в этой сборке IXROTO.");

    private void AcceptCustomerDebtPayment_Click(object sender, RoutedEventArgs e) => LaterJob("Оплата долга клиента");
    private void AddFinanceEntry_Click(object sender, RoutedEventArgs e) => LaterJob("Финансовая запись");
    private void AddPharmacyFromSettings_Click(object sender, RoutedEventArgs e) => LaterJob("Добавить аптеку");
    private void AddProduct_Click(object sender, RoutedEventArgs e) => LaterJob("Новый товар");
    private void AddSupplierItem_Click(object sender, RoutedEventArgs e) => LaterJob("Товар поставщика");
    private void AddSupplier_Click(object sender, RoutedEventArgs e) => LaterJob("Новый поставщик");
    private void AddTransfer_Click(object sender, RoutedEventArgs e) => LaterJob("Перемещение");
    private void ApplyDiscount_Click(object sender, RoutedEventArgs e) => LaterJob("Скидка");
    private void CartQtyMinus_Click(object sender, RoutedEventArgs e) => LaterJob("Корзина");
    private void CartQtyPlus_Click(object sender, RoutedEventArgs e) => LaterJob("Корзина");
    private void CartRemove_Click(object sender, RoutedEventArgs e) => LaterJob("Корзина");
    private void CatalogList_SelectionChanged(object sender, SelectionChangedEventArgs e) { }
    private void CatalogNextPage_Click(object sender, RoutedEventArgs e) => LaterJob("Каталог кассы");
    private void CatalogPrevPage_Click(object sender, RoutedEventArgs e) => LaterJob("Каталог кассы");
    private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e) { }
    private void Checkout_Click(object sender, RoutedEventArgs e) => LaterJob("Оплата чека");
    private void ClearCart_Click(object sender, RoutedEventArgs e) => LaterJob("Корзина");
    private void CompareProducts_Click(object sender, RoutedEventArgs e) => LaterJob("Сравнение товаров");
    private void CreatePurchaseInvoice_Click(object sender, RoutedEventArgs e) => LaterJob("Приходная накладная");
    private void CsvImport_Click(object sender, RoutedEventArgs e) => LaterJob("Импорт остатков");
    private void DeleteFinanceEntry_Click(object sender, RoutedEventArgs e) => LaterJob("Финансовая запись");
    private void EditInventoryMeasurements_Click(object sender, RoutedEventArgs e) => LaterJob("Единицы измерения");
    private void EditProductMeasurements_Click(object sender, RoutedEventArgs e) => LaterJob("Единицы измерения");
    private void EditSupplierItem_Click(object sender, RoutedEventArgs e) => LaterJob("Товар поставщика");
    private void EnterStock_Click(object sender, RoutedEventArgs e) => LaterJob("Приём товара");
    private void ExpiryReminderAdd_Click(object sender, RoutedEventArgs e) => LaterJob("Сроки годности");
    private void ExportExcelReport_Click(object sender, RoutedEventArgs e) => LaterJob("Отчёт Excel");
    private void ExportPdfReport_Click(object sender, RoutedEventArgs e) => LaterJob("Отчёт PDF");
    private void ImportIncomingPurchaseInvoice_Click(object sender, RoutedEventArgs e) => LaterJob("Импорт накладной");
    private void ImportSupplierInvoice_Click(object sender, RoutedEventArgs e) => LaterJob("Импорт прайса поставщика");
    private void InventoryCorrection_Click(object sender, RoutedEventArgs e) => LaterJob("Коррекция остатка");
    private void InventoryList_SelectionChanged(object sender, SelectionChangedEventArgs e) { }
    private void MoveToFloor_Click(object sender, RoutedEventArgs e) => LaterJob("На витрину");
    private void NewReceipt_Click(object sender, RoutedEventArgs e) => LaterJob("Новый чек");
    private void NewSale_Click(object sender, RoutedEventArgs e) => LaterJob("Новая продажа");
    private void OpenCustomerDebtPaymentFromPos_Click(object sender, RoutedEventArgs e) => LaterJob("Оплата долга клиента");
    private void OpenErpNetwork_Click(object sender, RoutedEventArgs e) => LaterJob("Сеть аптек (ERP)");
    private void OpenMarketplace_Click(object sender, RoutedEventArgs e) => LaterJob("Маркетплейс");
    private void OwnerWithdrawal_Click(object sender, RoutedEventArgs e) => LaterJob("Изъятие владельцем");
    private void PairPhoneScanner_Click(object sender, RoutedEventArgs e) => LaterJob("Телефон как сканер");
    private void PaySupplierDebt_Click(object sender, RoutedEventArgs e) => LaterJob("Оплата поставщику");
    private void PickProductImage_Click(object sender, RoutedEventArgs e) => LaterJob("Фото товара");
    private void PosChat_Click(object sender, RoutedEventArgs e) => LaterJob("Чат");
    private void ProductSearch_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args) { }
    private void RefreshCashierAdmin_Click(object sender, RoutedEventArgs e) => LaterJob("Кассиры");
    private void RemoveSupplierItem_Click(object sender, RoutedEventArgs e) => LaterJob("Товар поставщика");
    private void ReturnFromHistory_Click(object sender, RoutedEventArgs e) => LaterJob("Возврат");
    private void ReturnSelected_Click(object sender, RoutedEventArgs e) => LaterJob("Возврат");
    private void ScanBox_QuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args) => LaterJob("Поиск и сканирование товара");
    private void ScanBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args) { }
    private void Search_Click(object sender, RoutedEventArgs e) => LaterJob("Поиск и сканирование товара");
    private void SupplierInfo_Click(object sender, RoutedEventArgs e) => LaterJob("Карточка поставщика");
    private void SupplierItemSearch_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args) { }
    private void SupplierList_SelectionChanged(object sender, SelectionChangedEventArgs e) { }
    private void ToggleFavorite_Click(object sender, RoutedEventArgs e) => LaterJob("Избранное");
    private void TransactionSummary_Click(object sender, RoutedEventArgs e) => LaterJob("Итог операций");
    private void Users_Click(object sender, RoutedEventArgs e) => LaterJob("Сотрудники");
}
