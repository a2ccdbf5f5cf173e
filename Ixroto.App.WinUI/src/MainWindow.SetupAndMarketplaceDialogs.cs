using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Ixroto.Application;
using Ixroto.Application.Erp;
using Ixroto.Application.Sessions;
using Ixroto.Application.Suppliers;
using Ixroto.Infrastructure.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    // ─── Многоаптечная карточки: справочники ───
    private async Task CreatePharmacyAsync()
    {
        TextBox nameBox = new() { Header = "Название аптеки или склада", PlaceholderText = "Например: Аптека №18" };
        ComboBox typeCombo = new() { Header = "Тип", MinWidth = 200 };
        typeCombo.Items.Add(new ComboBoxItem { Content = "Аптека", Tag = "pharmacy" });
        typeCombo.Items.Add(new ComboBoxItem { Content = "Склад", Tag = "warehouse" });
        typeCombo.SelectedIndex = 0;
        TextBlock errorText = new() { Foreground = MarketplaceErrorBrush, Visibility = Visibility.Collapsed };
        ContentDialog dialog = new()
        {
            Title = "Новая аптека или склад",
            PrimaryButtonText = "Создать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content?.XamlRoot,
            Content = new StackPanel { Spacing = 10, Width = 360, Children = { nameBox, typeCombo, errorText } }
        };
        dialog.PrimaryButtonClick += async (s, args) =>
        {
            // The handler awaits a server call, so the deferral keeps the dialog open until it
            // finishes; without it the dialog would close first and a later args.Cancel would have
            // no effect. Completing it in the outer finally means the dialog is released on every
            // path, including validation failure.
            ContentDialogButtonClickDeferral deferral = args.GetDeferral();
            try
            {
                string name = nameBox.Text?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(name))
                {
                    errorText.Text = "Укажите название.";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                    return;
                }
                // With no selection the type falls back to "pharmacy"; the same string chooses the
                // node kind and the success message.
                string type = (typeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "pharmacy";
                Domain.Network.PharmacyNodeKind kind = type == "warehouse" ? Domain.Network.PharmacyNodeKind.Warehouse : Domain.Network.PharmacyNodeKind.Pharmacy;
                // Disabled for the duration of the request so a repeated press cannot send a
                // second create; re-enabled in finally whether it succeeds or fails.
                dialog.IsPrimaryButtonEnabled = false;
                errorText.Visibility = Visibility.Collapsed;
                try
                {
                    PharmacyDto created = await syncClient.CreatePharmacyAsync(
                        new CreatePharmacyRequest(null, null, name, kind, type), CancellationToken.None);
                    PlaySuccessAnimation(type == "warehouse" ? "Склад создан" : "Аптека создана");
                    ShowAction($"Создано: {created.Name}. Обновляю сеть…");
                }
                catch (ApiRuleException ex)
                {
                    errorText.Text = ex.Message;
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                catch (Exception ex)
                {
                    errorText.Text = "Не удалось создать: " + ex.Message;
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                finally
                {
                    dialog.IsPrimaryButtonEnabled = true;
                }
            }
            finally
            {
                deferral.Complete();
            }
        };
        await dialog.ShowAsync();
    }

    private async Task CreateEmployeeAsync(Guid targetStoreId)
    {
        TextBox loginBox = new() { Header = "Логин", PlaceholderText = "cashier2" };
        TextBox passwordBox = new() { Header = "Пароль", PlaceholderText = "Задайте пароль" };
        ComboBox roleCombo = new() { Header = "Роль", MinWidth = 240 };
        roleCombo.Items.Add(new ComboBoxItem { Content = "Администратор", Tag = Domain.UserRole.Administrator });
        roleCombo.Items.Add(new ComboBoxItem { Content = "Кассир", Tag = Domain.UserRole.Pharmacist });
        roleCombo.SelectedIndex = 1;
        TextBox displayBox = new() { Header = "Отображаемое имя", PlaceholderText = "Кассир №2" };
        TextBlock errorText = new() { Foreground = MarketplaceErrorBrush, Visibility = Visibility.Collapsed };
        // Set only after the server accepts the employee, so a non-null value after the dialog
        // closes means creation succeeded.
        UserManagementDto? created = null;
        string? createdPassword = null;
        ContentDialog dialog = new()
        {
            Title = "Новый сотрудник",
            PrimaryButtonText = "Создать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content?.XamlRoot,
            Content = new StackPanel { Spacing = 10, Width = 360, Children = { loginBox, passwordBox, roleCombo, displayBox, errorText } }
        };
        dialog.PrimaryButtonClick += async (s, args) =>
        {
            ContentDialogButtonClickDeferral deferral = args.GetDeferral();
            try
            {
                string login = loginBox.Text?.Trim() ?? string.Empty;
                // Surrounding spaces are dropped, so the password saved is the trimmed text.
                string password = passwordBox.Text?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password))
                {
                    errorText.Text = "Логин и пароль обязательны.";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                    return;
                }
                // The tag is boxed, so it is unboxed as a nullable enum; with no selection the
                // role falls back to Pharmacist, the one shown as the cashier.
                Domain.UserRole role = (roleCombo.SelectedItem as ComboBoxItem)?.Tag as Domain.UserRole? ?? Domain.UserRole.Pharmacist;
                // An empty display name falls back to the login.
                string displayName = string.IsNullOrWhiteSpace(displayBox.Text) ? login : displayBox.Text.Trim();
                dialog.IsPrimaryButtonEnabled = false;
                errorText.Visibility = Visibility.Collapsed;
                try
                {
                    created = await syncClient.CreateEmployeeAsync(
                        new CreateStoreUserRequest(targetStoreId, login, displayName, password, role),
                        CancellationToken.None);
                    // Assigned right after created, so whenever created is non-null the password
                    // is too, which the null-forgiving operator below relies on.
                    createdPassword = password;
                }
                catch (ApiRuleException ex)
                {
                    errorText.Text = ex.Message;
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                catch (Exception ex)
                {
                    errorText.Text = "Не удалось создать сотрудника: " + ex.Message;
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                finally
                {
                    dialog.IsPrimaryButtonEnabled = true;
                }
            }
            finally
            {
                deferral.Complete();
            }
        };
        await dialog.ShowAsync();
        if (created is not null)
        {
            // После создания сразу проваливаемся в настройку сотрудника, где
            // можно завести карту и/или лицо для входа.
            await OpenEmployeeSettingsAsync(created, createdPassword!);
        }
    }

    // ─── Лицо: запись образов с встроенной камеры ───
    private async Task EnrollFaceAsync()
    {
        // Sets both the progress bar maximum and the denominator in the counter text.
        const int requiredSamples = 10;
        IReadOnlyList<Domain.Security.UserAccount> users = this.users;
        List<Domain.Security.UserAccount> employees = users
            .Where(u => u.StoreId == storeId && u.IsActive)
            .Where(u => u.Id != currentUser.Id)
            .ToList();
        if (employees.Count == 0)
        {
            ShowAction("В аптеке нет сотрудников: сначала заведите их в настройках.");
            return;
        }
        // Snapshot of enrolled templates, kept in step locally after each capture or deletion
        // rather than reloaded.
        IReadOnlyList<FaceTemplateRecord> enrolledNow = await FaceStore.ListFaceTemplatesAsync(CancellationToken.None);

        ComboBox employeeBox = new() { Header = "Сотрудник", MinWidth = 320 };
        foreach (Domain.Security.UserAccount u in employees)
        {
            employeeBox.Items.Add(new ComboBoxItem
            {
                Content = $"{u.DisplayName}{(enrolledNow.Any(r => r.UserId == u.Id) ? " · лицо записано" : string.Empty)}",
                Tag = u.Id
            });
        }
        employeeBox.SelectedIndex = 0;

        TextBlock enrollmentState = new() { Foreground = MarketplaceMutedBrush, TextWrapping = TextWrapping.Wrap };

        StackPanel stage = new() { Spacing = 8, Width = 420 };
        ProgressBar progressBar = new() { Maximum = requiredSamples, Value = 0 };
        TextBlock progressText = new() { Text = $"0/{requiredSamples}", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
        TextBlock guidance = new() { Foreground = MarketplaceMutedBrush, TextWrapping = TextWrapping.Wrap };
        stage.Children.Add(employeeBox);
        stage.Children.Add(enrollmentState);
        stage.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children = { progressBar, progressText }
        });
        stage.Children.Add(guidance);

        ContentDialog dialog = new()
        {
            Title = "Face ID — записать лицо",
            PrimaryButtonText = "Записать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content?.XamlRoot,
            Content = stage
        };

        void UpdateState()
        {
            if (employeeBox.SelectedIndex < 0) { enrollmentState.Text = string.Empty; dialog.IsSecondaryButtonEnabled = false; return; }
            // SelectedIndex maps straight onto employees because the combo items were added in the
            // same order and are never reordered.
            Domain.Security.UserAccount selected = employees[employeeBox.SelectedIndex];
            FaceTemplateRecord? record = enrolledNow.FirstOrDefault(r => r.UserId == selected.Id);
            // The delete button is enabled only when a record exists for the selected employee.
            if (record is null) { enrollmentState.Text = "Лицо ещё не записано."; dialog.IsSecondaryButtonEnabled = false; return; }
            enrollmentState.Text = $"Лицо записано {record.UpdatedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm} " +
                  $"({record.Templates.Descriptors.Count} образцов). Повторная запись заменит данные.";
            dialog.IsSecondaryButtonEnabled = true;
        }
        employeeBox.SelectionChanged += (a, b) => UpdateState();
        UpdateState();

        dialog.PrimaryButtonClick += (s, args) =>
        {
            // Cancel is always set, so the dialog stays open while capturing. The capture starts
            // only once it is assigned to faceEnrollment, and a second click is ignored while one
            // is still assigned.
            args.Cancel = true;
            if (employeeBox.SelectedIndex < 0 || faceEnrollment is not null) return;
            Domain.Security.UserAccount selected = employees[employeeBox.SelectedIndex];
            FaceEnrollmentCapture capture = new(selected.Id, selected.DisplayName, DispatcherQueue)
            {
                OnProgress = (captured, text) =>
                {
                    progressBar.Value = captured;
                    progressText.Text = $"{captured}/{requiredSamples}";
                    guidance.Text = text;
                },
                OnFailed = message =>
                {
                    guidance.Text = message;
                    dialog.IsPrimaryButtonEnabled = true;
                    employeeBox.IsEnabled = true;
                }
            };
            // OnCompleted is assigned after construction because it reads capture.UserId and
            // capture.DisplayName, and a local cannot be referenced inside its own object
            // initializer.
            capture.OnCompleted = () =>
            {
                // On completion the bar is forced full regardless of the last reported count.
                progressBar.Value = requiredSamples;
                progressText.Text = $"{requiredSamples}/{requiredSamples}";
                guidance.Text = $"Готово! Лицо сотрудника «{capture.DisplayName}» записано.";
                dialog.IsPrimaryButtonEnabled = true;
                employeeBox.IsEnabled = true;
                dialog.IsSecondaryButtonEnabled = true;
                // Replaces this user's entry in the local snapshot instead of reloading it, so the
                // status line shows the new sample count at once; the timestamp comes from this
                // machine's clock.
                enrolledNow = enrolledNow
                    .Where(r => r.UserId != capture.UserId)
                    .Append(new FaceTemplateRecord(
                        capture.UserId, capture.DisplayName,
                        new Application.FaceRecognition.PersonTemplates(
                            capture.UserId, capture.Samples),
                        DateTimeOffset.UtcNow))
                    .ToList();
                UpdateState();
                ShowAction($"Лицо записано: {capture.DisplayName}.");
            };
            dialog.IsPrimaryButtonEnabled = false;
            dialog.IsSecondaryButtonEnabled = false;
            employeeBox.IsEnabled = false;
            guidance.Text = "Смотрите в камеру…";
            progressBar.Value = 0;
            progressText.Text = $"0/{requiredSamples}";
            // Assigned last, after the controls are reset and locked.
            faceEnrollment = capture;
        };
        dialog.SecondaryButtonText = "Удалить запись";
        dialog.SecondaryButtonClick += async (s, args) =>
        {
            args.Cancel = true;   // остаёмся в диалоге до явной кнопки Отмена
            if (employeeBox.SelectedIndex < 0) return;
            Domain.Security.UserAccount selected = employees[employeeBox.SelectedIndex];
            try
            {
                await FaceStore.DeleteFaceTemplatesAsync(selected.Id, CancellationToken.None);
                // Marks the stored face templates as changed after a deletion.
                faceTemplatesDirty = true;
                enrolledNow = enrolledNow.Where(r => r.UserId != selected.Id).ToList();
                UpdateState();
                guidance.Text = $"Данные лица сотрудника «{selected.DisplayName}» удалены.";
                ShowAction($"Данные лица удалены: {selected.DisplayName}.");
            }
            catch (Exception ex)
            {
                guidance.Text = "Не удалось удалить данные лица: " + ex.Message;
            }
        };
        // Closing the dialog in any way flags a pending capture as cancelled and clears
        // faceEnrollment, so the guard above lets the next dialog start a new capture.
        dialog.Closed += (a, b) =>
        {
            FaceEnrollmentCapture? pending = faceEnrollment;
            if (pending is not null) { pending.Cancelled = true; faceEnrollment = null; }
        };
        await dialog.ShowAsync();
    }

    // ─── Маркетплейс: выбор поставщика ───
    // Окончательный выбор поставщика всегда за пользователем: диалог перечисляет
    // поставщиков, но ничего не выбирает сам. Без нажатия на поставщика диалог
    // возвращает null.
    private async Task<MarketplaceSupplierDto?> PickMarketplaceSupplierAsync(IReadOnlyList<MarketplaceSupplierDto> suppliers)
    {
        MarketplaceSupplierDto? picked = null;
        // Declared before the buttons because their click handlers capture it; it is still null
        // while the handlers are attached, hence the null-conditional Hide.
        ContentDialog? dialog = null;
        StackPanel list = new() { Spacing = 6, Width = 420 };
        // With an empty list the dialog offers only Cancel and the method returns null.
        foreach (MarketplaceSupplierDto current in suppliers)
        {
            Button button = new() { Content = current.Name, HorizontalAlignment = HorizontalAlignment.Stretch };
            // Each closure captures its own current, since a foreach variable is fresh per
            // iteration. Hide ends ShowAsync, and picked keeps the clicked supplier.
            button.Click += (a, b) =>
            {
                picked = current;
                dialog?.Hide();
            };
            list.Children.Add(button);
        }
        dialog = new()
        {
            Title = "Выберите поставщика",
            CloseButtonText = "Отмена",
            XamlRoot = Content?.XamlRoot,
            Content = new ScrollViewer { MaxHeight = 420, Content = list }
        };
        await dialog.ShowAsync();
        return picked;
    }

    // Another copy stands in MainWindow.FieldsAndSmallHelpers.cs, the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Offer is fixed per entry; only Quantity can change, and the order total is derived from it.
    /// </summary>
    private sealed class MarketplaceOfferEntry
    {
        public MarketplaceOfferEntry(MarketplaceOfferDto offer, decimal quantity)
            => (Offer, Quantity) = (offer, quantity);

        public MarketplaceOfferDto Offer { get; }
        public decimal Quantity { get; set; }
    }
#endif

    // Возвращает true, если контактные данные сохранены.
    private async Task<bool> EditContactAsync()
    {
        TextBox addressBox = new()
        {
            Header = "Адрес аптеки",
            PlaceholderText = "Например: г. Душанбе, ул. Айни, 12",
            Text = contactAddress
        };
        TextBox phoneBox = new()
        {
            Header = "Телефон",
            PlaceholderText = "+992 900 123 456",
            Text = contactPhone
        };
        TextBlock errorText = new()
        {
            Text = "Права на редактирование контактов пока нет — нужно мягкое подтверждение вакансии.",
            Foreground = MarketplaceErrorBrush,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };
        ContentDialog dialog = new()
        {
            Title = "Изменить контактные данные",
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content?.XamlRoot,
            Content = new StackPanel { Spacing = 10, Children = { addressBox, phoneBox, errorText } }
        };
        bool saved = false;
        dialog.PrimaryButtonClick += async (s, args) =>
        {
            errorText.Visibility = Visibility.Collapsed;
            // Checked before taking a deferral because this path is synchronous and Cancel takes
            // effect directly.
            if (string.IsNullOrWhiteSpace(addressBox.Text) || string.IsNullOrWhiteSpace(phoneBox.Text))
            {
                errorText.Text = "Заполните и адрес, и телефон.";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }
            ContentDialogButtonClickDeferral deferral = args.GetDeferral();
            try
            {
                await syncClient.UpdateStoreContactAsync(
                    storeId,
                    new Ixroto.Application.Suppliers.UpdateStoreContactRequest(addressBox.Text.Trim(), phoneBox.Text.Trim()),
                    CancellationToken.None);
                // Set only once the server accepts the change; this is what the method returns.
                saved = true;
            }
            catch (ApiRuleException ex)
            {
                errorText.Text = ex.Message;
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            catch (Exception ex)
            {
                errorText.Text = "Не удалось сохранить контакты: " + ex.Message;
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };
        await dialog.ShowAsync();
        return saved;
    }

    // ─── Маркетплейс: состав заказа ───
    private async Task ShowMarketplaceOrderAsync(MarketplaceSupplierDto supplier, List<MarketplaceOfferEntry> entries)
    {
        decimal? minOrderTotal = supplier.MinOrderTotal;
        TextBlock totalText = new() { FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
        TextBlock minTotalHint = new()
        {
            Foreground = MarketplaceErrorBrush,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };
        TextBox noteBox = new() { Header = "Комментарий для поставщика", AcceptsReturn = true };
        TextBlock errorText = new()
        {
            Foreground = MarketplaceErrorBrush,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };

        // Sum of quantity times unit price per line, e.g. 3 × 12.50 + 2 × 4.00 = 45.50.
        decimal Total() => entries.Sum(entry => entry.Quantity * entry.Offer.UnitPrice);
        void UpdateTotal()
        {
            decimal total = Total();
            // "0.##" keeps at most two decimals and drops trailing zeros, so 45.50 shows as "45.5"
            // and 45.00 as "45".
            totalText.Text = $"Итого: {total:0.##} TJS";
            // The hint appears only when the supplier has a minimum and the total is above zero
            // but below it: with a minimum of 100, 45.50 shows it, while 0 and exactly 100 do not.
            // With no minimum it never appears.
            if (minOrderTotal is decimal min && total > 0m && total < min)
            {
                minTotalHint.Text = $"Минимальная сумма заказа у этого поставщика — {min:0.##} TJS. Добавьте позиции.";
                minTotalHint.Visibility = Visibility.Visible;
                return;
            }
            minTotalHint.Visibility = Visibility.Collapsed;
        }

        StackPanel lines = new() { Spacing = 4 };
        foreach (MarketplaceOfferEntry entry in entries)
        {
            lines.Children.Add(new TextBlock
            {
                Text = $"{entry.Offer.Name} × {entry.Quantity:0.##}",
                TextWrapping = TextWrapping.Wrap
            });
        }

        ContentDialog dialog = new()
        {
            Title = $"Заказ у поставщика {supplier.Name}",
            CloseButtonText = "Закрыть",
            XamlRoot = Content?.XamlRoot,
            Content = new StackPanel
            {
                Spacing = 10,
                Width = 420,
                Children = { lines, totalText, minTotalHint, noteBox, errorText }
            }
        };
        // The lines and total are computed once, before showing; nothing here recomputes them
        // while the dialog is open.
        UpdateTotal();
        await dialog.ShowAsync();
    }
}
