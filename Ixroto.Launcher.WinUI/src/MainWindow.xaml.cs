/*
 * Runs the launcher window: it registers a business or signs one in against the launcher API,
 * caches the license the server returns, sends manual payment and promo requests, and starts the
 * main app or the ERP app with license context passed in environment variables. In the background
 * it fetches the latest stable release, downloads it through a .partial file, and checks its
 * SHA-256 and detached signature. A zip package is then handed to a generated cmd script, which
 * swaps the install folder after this process exits. Handlers share mutable fields for the
 * business and store ids, the bearer token, the ready-update trio and the download guard, and all
 * of them run on the UI thread. A cashier mode saved to disk hides the setup views and puts
 * settings behind a password.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ixroto.Application.Billing;
using Ixroto.Application.Security;
using Ixroto.Domain.Billing;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Ixroto.Launcher.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive property matching. These options are
    /// used for every API request and response body, for install.json and for the device-limit
    /// error body.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Holds install state, markers, staging and previous-version folders and the signature log.
    /// Some paths further down build the same folder again from LocalApplicationData instead of
    /// using this field.
    /// </summary>
    private static readonly string IxrotoRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXROTO");
    /// <summary>
    /// The folder that the swap script moves aside and replaces on each zip update. The launcher
    /// and app executables are expected directly inside it.
    /// </summary>
    private static readonly string CanonicalInstallDir = Path.Combine(IxrotoRoot, "current");
    /// <summary>
    /// The swap script writes this file only after a successful copy, by renaming the .pending
    /// file. Its Version overrides the assembly version in CurrentLauncherVersion, and its
    /// InstallPath is the first place searched for the app executable.
    /// </summary>
    private static readonly string InstallStatePath = Path.Combine(IxrotoRoot, "install.json");
    /// <summary>
    /// The swap script's rollback branch writes the failed version into this file.
    /// ShowUpdateFailureNoticeIfAny reads it at the next start and deletes it, so the notice
    /// appears once.
    /// </summary>
    private static readonly string UpdateFailedMarkerPath = Path.Combine(IxrotoRoot, "update-failed.marker");
    /// <summary>
    /// Added to the earlier of the two cached expiry dates to get the offline deadline. For
    /// example, a license expiring on day 10 can still launch offline until day 15.
    /// </summary>
    private static readonly TimeSpan OfflineLicenseGrace = TimeSpan.FromDays(5);
    /// <summary>
    /// Compared in plain text only while no launcher-password.hash file exists and the
    /// IXROTO_LAUNCHER_ADMIN_PASSWORD variable is unset. See VerifyLauncherPassword.
    /// </summary>
    private const string DefaultLauncherPassword = "admin123";
    /// <summary>
    /// The infinite timeout keeps large update downloads from being cut off. API calls and
    /// signature fetches set their own limits with a CancellationTokenSource. SetAccessToken and
    /// RestoreSavedSession put the bearer header on this shared client, so every later request
    /// carries it, including downloads.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    /// <summary>
    /// The device id and fingerprint go with register, login, checkout, status and start-context
    /// calls. Only the device id is also passed to the launched app, as IXROTO_DEVICE_ID.
    /// </summary>
    private readonly string deviceId = DeviceIdentity.GetOrCreate();
    private readonly string machineFingerprint = MachineFingerprint.GetOrCreate();
    private readonly string deviceName = Environment.MachineName;
    private readonly LicenseCache licenseCache = new();
    private readonly string launcherModePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXROTO", "launcher-mode.txt");
    private readonly string launcherPasswordPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXROTO", "launcher-password.hash");
    /// <summary>
    /// One list is bound to PlansList, PlanCombo and the promo, extend and slot dialogs. It stays
    /// empty until a plans request succeeds, which is why several handlers reload it when Count is
    /// 0.
    /// </summary>
    private List<PlanChoice> plans = [];
    /// <summary>
    /// Filled from register, login, status, start-context or the cached license. RequireBusiness
    /// falls back to the cache when this is null and copies the store id from there as well.
    /// </summary>
    private Guid? businessId;
    private Guid? storeId;
    /// <summary>
    /// Set only by LaunchFromStartContextAsync, from the pharmacy whose id matches the store. It is
    /// passed to the app only when not blank.
    /// </summary>
    private string? storeName;
    /// <summary>
    /// The last fetched release. CheckUpdate and the auto-check always replace it. InstallUpdate
    /// and EnsureUpdatedBeforeLaunchAsync fetch only when it is still null.
    /// </summary>
    private AppReleaseDto? latestRelease;
    /// <summary>
    /// These three fields are set together once a package's hash matches, and they are cleared
    /// together by RefuseUnsignedUpdate. The install paths act only when all three are non-null and
    /// the file still exists.
    /// </summary>
    private string? readyUpdatePath;
    private string? readyUpdateVersion;
    private string? readyUpdateDownloadUrl;
    /// <summary>
    /// A single-download guard. Every download path sets it before starting and resets it in a
    /// finally block, and the auto-check and background paths return early while it is set.
    /// </summary>
    private bool updateDownloadInProgress;
    /// <summary>
    /// The last percentage computed in DownloadUpdateAsync. It is only shown in status text while a
    /// download runs.
    /// </summary>
    private double updateDownloadPercent;
    /// <summary>
    /// Keeps the repeating update timer referenced for the life of the window.
    /// </summary>
    private DispatcherQueueTimer? updateCheckTimer;
    private bool cashierLauncherMode;
    /// <summary>
    /// True after ShowView picks Auth or Payment. ApplyLauncherSurface shows those panels only when
    /// this is set and cashier mode is off.
    /// </summary>
    private bool setupUnlocked;
    private bool offlineGraceLaunchPending;
    private LauncherView currentView = LauncherView.Main;
    /// <summary>
    /// Null means no session. LaunchFromStartContextAsync sends the user to Auth in that case,
    /// before any network call.
    /// </summary>
    private string? accessToken;

    /// <summary>
    /// Selects which panel ApplyLauncherSurface reveals. Cashier mode always collapses it to Main.
    /// </summary>
    private enum LauncherView
    {
        Main,
        Auth,
        Payment
    }

    /// <summary>
    /// Order matters here. Cashier mode is loaded before the cached license, the saved session and
    /// the first ApplyLauncherSurface, so the first surface matches the mode. Old update folders
    /// are cleaned before anything searches them.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        Title = $"IXROTO by MELVIVIK - Launcher {CurrentLauncherVersion()}";
        LauncherVersionText.Text = $"Версия: {CurrentLauncherVersion()}";
        PaymentInstructionsText.Text = "Оплатите в Dushanbe City Bank на номер 900000000. После оплаты звоните +992900000000 для установки и настройки.";
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "ixroto.ico"));
        ConfigureWindowSizing();
        CleanupOldUpdateFolders();
        cashierLauncherMode = LoadCashierMode();
        // Not awaited. RunAsync turns a failure into status text, and that text can be replaced by
        // the statuses set a few lines later, or can replace them, depending on timing.
        _ = RefreshPlansAsync();
        LoadCachedLicense();
        RestoreSavedSession();
        ApplyLauncherSurface();
        SetStatus($"Готово. Launcher {CurrentLauncherVersion()}.");
        // Runs after the ready status so that a rollback notice from a failed swap is the text
        // left showing.
        ShowUpdateFailureNoticeIfAny();
        // Neither call is awaited. The auto-open only acts when the post-update flag file exists,
        // and the update check swallows all errors.
        _ = MaybeAutoOpenIxrotoAfterUpdateAsync();
        AutoCheckForUpdatesAsync();
        StartUpdateCheckTimer();
    }

    /// <summary>
    /// Sizes are logical pixels and are applied through the shared sizing helper under the
    /// "launcher" key.
    /// </summary>
    private void ConfigureWindowSizing() =>
        IxrotoWindowSizing.Apply(this, "launcher", logicalWidth: 1280, logicalHeight: 840, logicalMinWidth: 900, logicalMinHeight: 640);

    /// <summary>
    /// Read on every access, so a changed variable applies to the next call. Trailing slashes are
    /// trimmed so that paths beginning with "/api/" join with exactly one slash.
    /// </summary>
    private string ApiBase => (Environment.GetEnvironmentVariable("IXROTO_API_URL") ?? "https://launcher.example").Trim().TrimEnd('/');

    private async void RefreshPlans_Click(object sender, RoutedEventArgs e)
    {
        await RefreshPlansAsync();
    }

    /// <summary>
    /// Cashier mode goes straight to OpenIxroto_Click, which does its own update and license
    /// checks. With a usable license, the server's start-context picks the app to open. Otherwise
    /// setup begins in the Auth view.
    /// </summary>
    private async void PrimaryAction_Click(object sender, RoutedEventArgs e)
    {
        if (cashierLauncherMode)
        {
            OpenIxroto_Click(this, new RoutedEventArgs());
            return;
        }

        if (GetUsableLicense() is not null)
        {
            await LaunchFromStartContextAsync();
            return;
        }

        ShowView(LauncherView.Auth);
        SetStatus("Начните настройку: создайте аккаунт, выберите trial или оплату, затем откройте IXROTO.");
    }

    /// <summary>
    /// Entering cashier mode needs no password. Leaving it goes through Settings_Click, which asks
    /// for one.
    /// </summary>
    private void CashierMode_Click(object sender, RoutedEventArgs e)
    {
        cashierLauncherMode = true;
        setupUnlocked = false;
        SaveCashierMode(true);
        ApplyLauncherSurface();
        SetStatus("Режим кассира включен. Доступны только запуск IXROTO и обновления.");
    }

    /// <summary>
    /// The password is demanded only in cashier mode. In full mode the settings dialog opens
    /// directly.
    /// </summary>
    private async void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (cashierLauncherMode && !await RequireLauncherPasswordAsync())
        {
            return;
        }

        await ShowLauncherSettingsDialogAsync();
    }

    /// <summary>
    /// Returns true only when the primary button is pressed and the typed password verifies.
    /// Cancelling the dialog returns false without changing the status text.
    /// </summary>
    private async Task<bool> RequireLauncherPasswordAsync()
    {
        var password = new PasswordBox
        {
            Header = "Пароль администратора launcher"
        };

        var content = new StackPanel
        {
            Width = 420,
            Spacing = 10,
            Children =
            {
                password
            }
        };

        // The hint about the standard password is shown only while no hash file exists.
        if (!HasCustomLauncherPassword())
        {
            content.Children.Add(new TextBlock
            {
                Text = "Пароль launcher еще не меняли. Для выхода из режима кассира используйте стандартный пароль администратора.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 82, 97, 116))
            });
        }

        var dialog = new ContentDialog
        {
            Title = "Разблокировать настройки",
            Content = content,
            PrimaryButtonText = "Разблокировать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return false;
        }

        if (VerifyLauncherPassword(password.Password))
        {
            return true;
        }

        // The message depends on whether a custom hash exists, so a user who never changed the
        // password is pointed to the standard one.
        SetStatus(HasCustomLauncherPassword()
            ? "Настройки не открыты: неверный пароль администратора."
            : "Настройки не открыты: неверный пароль. Если его еще не меняли, используйте стандартный пароль администратора.");
        return false;
    }

    /// <summary>
    /// Edits cashier mode and the launcher password together. When a password change is requested,
    /// it is checked in a fixed order: current password, minimum length, then confirmation. Any
    /// failure returns before the mode is saved, so the checkbox change is discarded too.
    /// </summary>
    private async Task ShowLauncherSettingsDialogAsync()
    {
        var cashierMode = new CheckBox
        {
            Content = "Включить режим кассира",
            IsChecked = cashierLauncherMode
        };

        var currentPassword = new PasswordBox
        {
            Header = "Текущий пароль для смены"
        };

        var newPassword = new PasswordBox
        {
            Header = "Новый пароль launcher"
        };

        var confirmPassword = new PasswordBox
        {
            Header = "Повторите новый пароль"
        };

        var content = new StackPanel
        {
            Width = 460,
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text = cashierLauncherMode
                        ? "Настройки разблокированы. Можно вернуть полный launcher или поменять пароль."
                        : "В обычном режиме настройки открываются без пароля. Пароль нужен только для выхода из режима кассира.",
                    TextWrapping = TextWrapping.Wrap
                }
            }
        };

        if (!HasCustomLauncherPassword())
        {
            content.Children.Add(new TextBlock
            {
                Text = "Пароль launcher пока стандартный: admin123. Поменяйте его перед передачей кассиру.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 11, 122, 75))
            });
        }

        content.Children.Add(cashierMode);
        content.Children.Add(currentPassword);
        content.Children.Add(newPassword);
        content.Children.Add(confirmPassword);

        var dialog = new ContentDialog
        {
            Title = "Настройки launcher",
            Content = content,
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        // Only the new and confirm fields trigger a change. Filling in just the current-password
        // field saves the mode and leaves the password alone.
        var changePassword = !string.IsNullOrWhiteSpace(newPassword.Password) || !string.IsNullOrWhiteSpace(confirmPassword.Password);
        if (changePassword)
        {
            if (!VerifyLauncherPassword(currentPassword.Password))
            {
                SetStatus("Пароль launcher не изменен: текущий пароль неверный.");
                return;
            }

            // Counts raw characters, spaces included. A three-character password is rejected and a
            // four-character one is accepted.
            if (newPassword.Password.Length < 4)
            {
                SetStatus("Пароль launcher не изменен: минимум 4 символа.");
                return;
            }

            if (newPassword.Password != confirmPassword.Password)
            {
                SetStatus("Пароль launcher не изменен: повтор не совпадает.");
                return;
            }

            // Stores a hash produced by PasswordHasher. From then on VerifyLauncherPassword
            // ignores both the environment variable and the default.
            SaveLauncherPassword(newPassword.Password);
        }

        // Saving mode "full" here does not unlock setup. ShowView(Main) then locks setup and
        // redraws the surface.
        cashierLauncherMode = cashierMode.IsChecked == true;
        SaveCashierMode(cashierLauncherMode);
        ShowView(LauncherView.Main);
        SetStatus(changePassword
            ? "Настройки сохранены. Пароль launcher обновлен."
            : "Настройки launcher сохранены.");
    }

    /// <summary>
    /// Sends business and owner details with the device identity. On success the token is persisted
    /// and the license is cached before the credentials dialog opens, so both survive even if the
    /// window closes during the dialog.
    /// </summary>
    private async void RegisterTrial_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            var result = await PostAsync<RegisterBusinessRequest, RegisterBusinessResult>("/api/launcher/register", new RegisterBusinessRequest(
                BusinessNameBox.Text,
                OwnerNameBox.Text,
                OwnerEmailBox.Text,
                OwnerPasswordBox.Password,
                deviceName,
                deviceId,
                machineFingerprint));

            SetAccessToken(result.AccessToken);
            businessId = result.BusinessId;
            storeId = result.StoreId;
            LoginEmailBox.Text = result.OwnerEmail;
            SaveLicense(result.BusinessId, result.StoreId, result.License);
            CredentialsText.Text =
                $"admin: {result.AdminUserName} / {result.AdminTemporaryPassword}\n" +
                $"cashier: {result.CashierUserName} / {result.CashierTemporaryPassword}";
            CredentialsPanel.Visibility = Visibility.Visible;
            AuthContinueButton.Visibility = Visibility.Visible;
            SetStatus("3 месяца бесплатного trial активированы. Лицензия сохранена.");
            // Awaited, so the guide and view change below happen only after the user confirms the
            // credentials.
            await ShowTemporaryCredentialsDialogAsync(result);
            // The guide is shown unless the skip box is checked.
            if (SkipGuideBox.IsChecked != true)
            {
                GuidePanel.Visibility = Visibility.Visible;
            }

            // Stays in Auth so that the credentials panel and the continue button just made
            // visible can be seen.
            ShowView(LauncherView.Auth);
        });
    }

    private async Task ShowTemporaryCredentialsDialogAsync(RegisterBusinessResult result)
    {
        var panel = new StackPanel { Width = 520, Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = "Сохраните эти данные сейчас. Они нужны для первого входа в IXROTO.",
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.SemiBold
        });
        panel.Children.Add(new TextBox
        {
            Header = "Администратор",
            Text = $"{result.AdminUserName} / {result.AdminTemporaryPassword}",
            IsReadOnly = true
        });
        panel.Children.Add(new TextBox
        {
            Header = "Кассир",
            Text = $"{result.CashierUserName} / {result.CashierTemporaryPassword}",
            IsReadOnly = true
        });
        panel.Children.Add(new TextBlock
        {
            Text = "После запуска IXROTO администратор должен поменять пароль и настроить товары.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 82, 97, 116))
        });

        var dialog = new ContentDialog
        {
            Title = "Временные логины и пароли",
            Content = panel,
            PrimaryButtonText = "Я сохранил",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// A login with a license goes to Main. A login without one shows the subscription summary, or
    /// a prompt to pick a plan, and switches to Payment.
    /// </summary>
    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            var result = await PostAsync<LauncherLoginRequest, LauncherLoginResult>("/api/launcher/login", new LauncherLoginRequest(
                LoginEmailBox.Text,
                LoginPasswordBox.Password,
                deviceName,
                deviceId,
                machineFingerprint));

            SetAccessToken(result.AccessToken);
            businessId = result.BusinessId;
            storeId = result.StoreId;
            if (result.License is not null)
            {
                SaveLicense(result.BusinessId, result.StoreId, result.License);
                ShowView(LauncherView.Main);
            }
            else
            {
                // Subscription may be null for a business that never had one. The period end is
                // shown in local time with the "g" short date-time format.
                AccountStatusText.Text = result.OwnerName + "\n" +
                    "Доступ не активен.\n" +
                    (result.Subscription is null
                        ? "Выберите тариф и отправьте заявку на оплату."
                        : $"Статус: {SubscriptionStatusLabel(result.Subscription.Status)}; доступ до {result.Subscription.CurrentPeriodEndsAtUtc.LocalDateTime:g}\n{PharmacySlotsLabel(result.Subscription)}");
                ShowView(LauncherView.Payment);
            }

            SetStatus(result.Message);
            // Login can hide the guide when the skip box is checked but never shows it.
            if (SkipGuideBox.IsChecked == true)
            {
                GuidePanel.Visibility = Visibility.Collapsed;
            }
        });
    }

    /// <summary>
    /// Builds a dialog with its own plan picker that defaults to the main form's selection or the
    /// first plan. Nothing is sent until the user confirms, and a cashier-mode launcher refuses
    /// before any UI opens.
    /// </summary>
    private async void ValidatePromo_Click(object sender, RoutedEventArgs e)
    {
        if (cashierLauncherMode)
        {
            SetStatus("Промокоды доступны только в полном режиме launcher.");
            return;
        }

        // When plans are still empty after the reload, the combo box opens with no items and the
        // later SelectedItem check throws a message.
        if (plans.Count == 0)
        {
            await RefreshPlansAsync();
        }

        var planBox = new ComboBox
        {
            Header = "Тариф, к которому применить промокод",
            DisplayMemberPath = nameof(PlanChoice.Display),
            ItemsSource = plans,
            SelectedItem = PlanCombo.SelectedItem as PlanChoice ?? plans.FirstOrDefault()
        };
        var promoBox = new TextBox
        {
            Header = "Промокод",
            CharacterCasing = CharacterCasing.Upper,
            PlaceholderText = "Например: WELCOME10"
        };
        var hint = new TextBlock
        {
            Text = "Промокод может дать скидку, бесплатный период или пожизненный доступ. Если доступ будет бесплатным, IXROTO откроется сразу после применения.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 82, 97, 116))
        };
        var panel = new StackPanel
        {
            Width = 480,
            Spacing = 12,
            Children =
            {
                hint,
                planBox,
                promoBox
            }
        };

        var dialog = new ContentDialog
        {
            Title = "Промокод IXROTO",
            Content = panel,
            PrimaryButtonText = "Применить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        await RunAsync(async () =>
        {
            // Throwing inside RunAsync turns a missing business into status text rather than an
            // unhandled exception.
            var id = RequireBusiness();
            if (planBox.SelectedItem is not PlanChoice plan)
            {
                throw new InvalidOperationException("Выберите тариф для промокода.");
            }
            var code = promoBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                throw new InvalidOperationException("Введите промокод.");
            }

            // Sent to the same checkout endpoint as a paid order, with the code and the chosen
            // plan. The response may carry a license, a checkout link, or only a message.
            var result = await PostAsync<CheckoutRequest, CheckoutResult>("/api/launcher/checkout", new CheckoutRequest(
                id,
                plan.Id,
                code,
                "https://launcher.example/payment/success",
                "https://launcher.example/payment/cancel",
                deviceId,
                deviceName,
                machineFingerprint,
                0));

            if (result.License is not null)
            {
                // The store id comes from the field or the cached license. When neither is known,
                // the status refresh fetches one and saves the license itself.
                if ((storeId ?? licenseCache.Load()?.StoreId) is { } freshStoreId)
                {
                    SaveLicense(id, freshStoreId, result.License);
                }
                else
                {
                    await RefreshAccountStatusAsync();
                }
            }

            if (!string.IsNullOrWhiteSpace(result.CheckoutUrl))
            {
                // The link opens through the shell, which hands it to the default browser.
                Process.Start(new ProcessStartInfo
                {
                    FileName = result.CheckoutUrl,
                    UseShellExecute = true
                });
            }

            SetStatus(result.Message);
            // A promo that grants free access goes straight to the main view, so IXROTO can be
            // opened.
            if (GetUsableLicense() is not null)
            {
                ShowView(LauncherView.Main);
            }
            else
            {
                ApplyLauncherSurface();
            }
        });
    }

    /// <summary>
    /// Uses the main payment form. Blank payer name or phone is rejected inside
    /// SubmitManualPaymentRequestAsync before any request is sent.
    /// </summary>
    private async void Checkout_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            var id = RequireBusiness();
            if (PlanCombo.SelectedItem is not PlanChoice plan)
            {
                throw new InvalidOperationException("Выберите тариф.");
            }

            await SubmitManualPaymentRequestAsync(id, plan, PayerNameBox.Text, PayerPhoneBox.Text, PaymentNoteBox.Text);
        });
    }

    /// <summary>
    /// Requires a cached license file, not just a login, so a business that never got a license is
    /// sent to Auth. Plans load outside RunAsync, so load errors reach the outer catch.
    /// </summary>
    private async void ExtendPlan_Click(object sender, RoutedEventArgs e)
    {
        if (cashierLauncherMode)
        {
            SetStatus("Продление тарифа доступно только в полном режиме launcher.");
            return;
        }

        if (!licenseCache.Exists())
        {
            ShowView(LauncherView.Auth);
            SetStatus("Сначала создайте аккаунт или войдите, затем можно продлить тариф.");
            return;
        }

        try
        {
            if (plans.Count == 0)
            {
                plans = (await GetAsync<List<PlanDto>>("/api/launcher/plans")).Select(PlanChoice.From).ToList();
                PlansList.ItemsSource = plans;
                PlanCombo.ItemsSource = plans;
            }

            if (plans.Count == 0)
            {
                SetStatus("Продление недоступно: тарифы не загружены.");
                return;
            }

            var planBox = new ComboBox
            {
                Header = "Тариф для продления",
                ItemsSource = plans,
                DisplayMemberPath = nameof(PlanChoice.Display),
                SelectedIndex = Math.Max(0, PlanCombo.SelectedIndex)
            };
            var payerNameBox = new TextBox { Header = "Имя плательщика", Text = PayerNameBox.Text };
            var payerPhoneBox = new TextBox { Header = "Телефон плательщика", Text = PayerPhoneBox.Text };
            var noteBox = new TextBox { Header = "Комментарий / номер перевода", Text = PaymentNoteBox.Text };
            var panel = new StackPanel
            {
                Width = 420,
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = "Оплатите выбранный тариф в Dushanbe City Bank на номер 900000000. После оплаты отправьте заявку и звоните +992900000000.", TextWrapping = TextWrapping.Wrap },
                    planBox,
                    payerNameBox,
                    payerPhoneBox,
                    noteBox
                }
            };

            var dialog = new ContentDialog
            {
                Title = "Продлить тариф",
                Content = panel,
                PrimaryButtonText = "Продлить",
                CloseButtonText = "Отмена",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot
            };

            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }

            if (planBox.SelectedItem is not PlanChoice plan)
            {
                SetStatus("Продление отменено: выберите тариф.");
                return;
            }

            // RunAsync handles errors raised during submission. The outer catch only covers plan
            // loading and the dialog itself.
            await RunAsync(async () => await SubmitManualPaymentRequestAsync(RequireBusiness(), plan, payerNameBox.Text, payerPhoneBox.Text, noteBox.Text));
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message);
        }
    }

    /// <summary>
    /// Has the same shape as ExtendPlan_Click, but the request asks for one additional pharmacy
    /// slot. The server's approval, not this call, raises the paid slot count.
    /// </summary>
    private async void AddPharmacySlot_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (cashierLauncherMode)
            {
                SetStatus("Добавление аптеки доступно только в полном режиме launcher.");
                return;
            }

            if (!licenseCache.Exists())
            {
                ShowView(LauncherView.Auth);
                SetStatus("Сначала создайте аккаунт или войдите, затем можно добавить аптеку.");
                return;
            }

            if (plans.Count == 0)
            {
                plans = (await GetAsync<List<PlanDto>>("/api/launcher/plans")).Select(PlanChoice.From).ToList();
                PlansList.ItemsSource = plans;
                PlanCombo.ItemsSource = plans;
            }

            if (plans.Count == 0)
            {
                SetStatus("Добавление аптеки недоступно: тарифы не загружены.");
                return;
            }

            var planBox = new ComboBox
            {
                Header = "Тариф для оплаты слота аптеки",
                ItemsSource = plans,
                DisplayMemberPath = nameof(PlanChoice.Display),
                SelectedIndex = Math.Max(0, PlanCombo.SelectedIndex)
            };
            var payerNameBox = new TextBox { Header = "Имя плательщика", Text = PayerNameBox.Text };
            var payerPhoneBox = new TextBox { Header = "Телефон плательщика", Text = PayerPhoneBox.Text };
            var noteBox = new TextBox { Header = "Комментарий / номер перевода", Text = PaymentNoteBox.Text };
            var panel = new StackPanel
            {
                Width = 460,
                Spacing = 10,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Одна дополнительная аптека — 180 сомони/мес (или годовая цена выбранного тарифа). Оплатите в Dushanbe City Bank на номер 900000000. После подтверждения администратором число оплаченных аптек увеличится, и вы сможете создать аптеку.",
                        TextWrapping = TextWrapping.Wrap
                    },
                    planBox,
                    payerNameBox,
                    payerPhoneBox,
                    noteBox
                }
            };

            var dialog = new ContentDialog
            {
                Title = "Добавить аптеку (+180 сомони/мес)",
                Content = panel,
                PrimaryButtonText = "Отправить заявку",
                CloseButtonText = "Отмена",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot
            };

            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }

            if (planBox.SelectedItem is not PlanChoice plan)
            {
                SetStatus("Заявка отменена: выберите тариф.");
                return;
            }

            await RunAsync(async () => await SubmitManualPaymentRequestAsync(
                RequireBusiness(),
                plan,
                payerNameBox.Text,
                payerPhoneBox.Text,
                noteBox.Text,
                additionalPharmacySlots: 1));
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message);
        }
    }

    /// <summary>
    /// Throws on a blank payer name or phone before any network call. The reference note may be
    /// empty. The amount shown comes from the server's response and uses "0.##", so 180 prints as
    /// "180" and 179.5 as "179.5".
    /// </summary>
    private async Task SubmitManualPaymentRequestAsync(
        Guid id,
        PlanChoice plan,
        string payerName,
        string payerPhone,
        string referenceNote,
        int additionalPharmacySlots = 0)
    {
        if (string.IsNullOrWhiteSpace(payerName) || string.IsNullOrWhiteSpace(payerPhone))
        {
            throw new InvalidOperationException("Введите имя и телефон плательщика для ручного подтверждения.");
        }

        var result = await PostAsync<CreateManualPaymentRequest, ManualPaymentSubmitResult>(
            "/api/launcher/manual-payment",
            new CreateManualPaymentRequest(id, plan.Id, payerName, payerPhone, referenceNote, additionalPharmacySlots));

        // Any positive slot count switches the first line to the pharmacy-slot wording, with the
        // count shown.
        var modeText = additionalPharmacySlots > 0
            ? $"Заявка на добавление аптеки отправлена (+{additionalPharmacySlots} к оплаченным аптекам)."
            : "Заявка на оплату отправлена.";
        AccountStatusText.Text = $"{modeText}\n" +
            $"Тариф: {plan.Display}\n" +
            $"Сумма: {result.Request.Amount:0.##} {result.Request.Currency}\n" +
            $"Статус: {ManualPaymentStatusLabel(result.Request.Status)}\n" +
            "Оплата: Dushanbe City Bank 900000000\n" +
            "Установка: +992900000000";
        SetStatus(result.Message);
    }

    private async void Status_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            await RefreshAccountStatusAsync();
            SetStatus("Лицензия проверена и обновлена.");
        });
    }

    /// <summary>
    /// The store id is added to the query only when known. The device id and fingerprint are
    /// URL-escaped. The server's business and store ids replace the local ones. SaveLicense writes
    /// a short summary first, and this method then overwrites it with the fuller subscription text.
    /// </summary>
    private async Task RefreshAccountStatusAsync()
    {
        var id = RequireBusiness();
        var store = storeId is { } selectedStoreId ? $"&storeId={selectedStoreId}" : string.Empty;
        var result = await GetAsync<AccountStatusResult>(
            $"/api/launcher/status?businessId={id}&deviceId={Uri.EscapeDataString(deviceId)}&fingerprint={Uri.EscapeDataString(machineFingerprint)}{store}");
        businessId = result.Business.Id;
        storeId = result.StoreId;
        SaveLicense(result.Business.Id, result.StoreId, result.License);
        AccountStatusText.Text =
            $"{result.Business.Name}\n" +
            $"Статус: {SubscriptionStatusLabel(result.Subscription.Status)}\n" +
            $"{PharmacySlotsLabel(result.Subscription)}\n" +
            $"Доступ до: {result.Subscription.CurrentPeriodEndsAtUtc.LocalDateTime:g}\n" +
            $"Offline до: {result.License.OfflineValidUntilUtc.LocalDateTime:g}";
    }

    /// <summary>
    /// Appends the free-slot count only when it is positive. For example, 3 paid with 1
    /// complimentary gives the paid count followed by the free count in parentheses.
    /// </summary>
    private static string PharmacySlotsLabel(SubscriptionDto subscription)
    {
        var label = $"Оплачено аптек: {subscription.PharmacySlots}";
        if (subscription.ComplimentarySlots > 0)
        {
            label += $" (из них бесплатных: {subscription.ComplimentarySlots})";
        }
        return label;
    }

    /// <summary>
    /// Values not listed fall back to the enum member's name.
    /// </summary>
    private static string SubscriptionStatusLabel(SubscriptionStatus status) => status switch
    {
        SubscriptionStatus.Trial => "Пробный период",
        SubscriptionStatus.Active => "Активна",
        SubscriptionStatus.PastDue => "Просрочена оплата",
        SubscriptionStatus.Cancelled => "Отменена",
        SubscriptionStatus.Suspended => "Приостановлена",
        SubscriptionStatus.Expired => "Истекла",
        _ => status.ToString()
    };

    /// <summary>
    /// Same fallback rule as the subscription labels.
    /// </summary>
    private static string ManualPaymentStatusLabel(ManualPaymentRequestStatus status) => status switch
    {
        ManualPaymentRequestStatus.Pending => "Ожидает подтверждения",
        ManualPaymentRequestStatus.Approved => "Подтверждена",
        ManualPaymentRequestStatus.Rejected => "Отклонена",
        _ => status.ToString()
    };

    /// <summary>
    /// Always fetches a fresh release, unlike the install path. When a newer version exists and
    /// nothing is downloading, it starts the background download without awaiting it.
    /// </summary>
    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            latestRelease = await GetAsync<AppReleaseDto>("/api/launcher/releases/latest?channel=stable");
            var version = DisplayVersion(latestRelease);
            var current = CurrentLauncherVersion();
            var available = IsNewerVersion(version, current);
            ReleaseText.Text =
                $"Версия: {version}\n" +
                $"{(available ? latestRelease.IsRequired ? "Обязательное обновление" : "Рекомендуемое обновление" : "Установлена актуальная версия")}\n" +
                latestRelease.ReleaseNotes;

            if (!available)
            {
                if (!updateDownloadInProgress)
                {
                    SetUpdateProgress(0, $"У вас уже установлена версия {current}.", visible: false, busy: false);
                }

                SetStatus("IXROTO уже обновлен.");
                return;
            }

            if (updateDownloadInProgress)
            {
                SetStatus($"Найдена версия {version}. Обновление уже скачивается ({updateDownloadPercent:0}%).");
            }
            else
            {
                SetStatus($"Найдена версия {version}. Скачивание идет в фоне.");
                _ = EnsureUpdatePackageAsync(latestRelease, version);
            }
        });
    }

    /// <summary>
    /// Tries four things in order: report a running download, install an already verified package,
    /// reuse a file on disk whose hash matches, or download now in the foreground. Every install
    /// path goes through InstallOrOpenUpdateAsync, which checks the signature.
    /// </summary>
    private async void InstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            if (updateDownloadInProgress)
            {
                SetStatus($"Обновление ещё скачивается ({updateDownloadPercent:0}%). Установка станет доступна после завершения.");
                return;
            }

            if (readyUpdatePath is not null
                && readyUpdateVersion is not null
                && readyUpdateDownloadUrl is not null
                && File.Exists(readyUpdatePath))
            {
                await InstallOrOpenUpdateAsync(readyUpdatePath, readyUpdateVersion, readyUpdateDownloadUrl);
                return;
            }

            latestRelease ??= await GetAsync<AppReleaseDto>("/api/launcher/releases/latest?channel=stable");
            var version = DisplayVersion(latestRelease);
            var current = CurrentLauncherVersion();
            if (!IsNewerVersion(version, current))
            {
                ReleaseText.Text =
                    $"Версия: {version}\n" +
                    $"Установлена актуальная версия\n" +
                    latestRelease.ReleaseNotes;
                SetUpdateProgress(0, $"Обновление не требуется: установлена версия {current}.", visible: false, busy: false);
                SetStatus("IXROTO уже обновлен.");
                return;
            }

            var target = BuildUpdateTargetPath(latestRelease, version);
            // Sha256Async returns uppercase hex, so the comparison ignores case to accept a
            // lowercase hash from the server.
            var cached = File.Exists(target) && string.Equals(await Sha256Async(target), latestRelease.Sha256, StringComparison.OrdinalIgnoreCase);
            if (cached)
            {
                readyUpdatePath = target;
                readyUpdateVersion = version;
                readyUpdateDownloadUrl = latestRelease.DownloadUrl;
                await InstallOrOpenUpdateAsync(target, version, latestRelease.DownloadUrl);
                return;
            }

            SetUpdateProgress(0, $"Скачиваем версию {version}...", visible: true, busy: true);
            // Set before the download so background checks skip while this one runs. The finally
            // resets it even when the download throws, and the exception then reaches RunAsync.
            updateDownloadInProgress = true;
            try
            {
                await DownloadUpdateAsync(latestRelease.DownloadUrl, target);
            }
            finally
            {
                updateDownloadInProgress = false;
            }

            SetUpdateProgress(100, "Проверяем файл обновления...", visible: true, busy: false);
            var actual = await Sha256Async(target);
            if (!actual.Equals(latestRelease.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                SetUpdateProgress(0, "Файл обновления поврежден.", visible: false, busy: false);
                throw new InvalidOperationException("Checksum обновления не совпадает. Установка остановлена.");
            }

            await InstallOrOpenUpdateAsync(target, version, latestRelease.DownloadUrl);
        });
    }

    /// <summary>
    /// Fetches the release, updates the release text only when it is newer, and prepares the
    /// package. Returns early while a download is running.
    /// </summary>
    private async Task AutoCheckForUpdatesAsync()
    {
        try
        {
            if (updateDownloadInProgress)
            {
                return;
            }

            var release = await GetAsync<AppReleaseDto>("/api/launcher/releases/latest?channel=stable");
            latestRelease = release;
            var version = DisplayVersion(release);
            if (!IsNewerVersion(version, CurrentLauncherVersion()))
            {
                return;
            }

            ReleaseText.Text =
                $"Версия: {version}\n" +
                $"{(release.IsRequired ? "Обязательное обновление" : "Рекомендуемое обновление")}\n" +
                release.ReleaseNotes;

            await EnsureUpdatePackageAsync(release, version);
        }
        catch
        {
            // Silent: network/server hiccup must not disturb cashier workflow.
        }
    }

    /// <summary>
    /// A dispatcher timer ticks on the UI thread, so the handler can update controls directly.
    /// Every four hours another check starts.
    /// </summary>
    private void StartUpdateCheckTimer()
    {
        try
        {
            updateCheckTimer = DispatcherQueue.CreateTimer();
            updateCheckTimer.Interval = TimeSpan.FromHours(4);
            updateCheckTimer.IsRepeating = true;
            updateCheckTimer.Tick += (_, _) => _ = AutoCheckForUpdatesAsync();
            updateCheckTimer.Start();
        }
        catch
        {
            // Dispatcher timer unavailable — rely on the launch-time check only.
        }
    }

    /// <summary>
    /// The flag is deleted before the launch attempt, so a launch that keeps failing is not retried
    /// on every start. The short delay runs before the launch call.
    /// </summary>
    private async Task MaybeAutoOpenIxrotoAfterUpdateAsync()
    {
        const string flagName = "open-ixroto-after-update.flag";
        var flagPath = Path.Combine(IxrotoRoot, flagName);
        if (!File.Exists(flagPath))
        {
            return;
        }

        try
        {
            File.Delete(flagPath);
        }
        catch
        {
            // Best effort
        }

        // In full mode, auto-open happens only with a usable license. In cashier mode it always
        // goes through OpenIxroto_Click, which does its own license check.
        if (!cashierLauncherMode && GetUsableLicense() is null)
        {
            return;
        }

        try
        {
            await Task.Delay(400);
            if (cashierLauncherMode)
            {
                OpenIxroto_Click(this, new RoutedEventArgs());
            }
            else
            {
                await LaunchFromStartContextAsync();
            }
        }
        catch (Exception ex)
        {
            SetStatus($"Не удалось автоматически открыть IXROTO после обновления: {ex.Message}");
        }
    }

    /// <summary>
    /// Makes sure a verified package exists for this version. It reuses a ready package, then a
    /// file on disk whose hash matches, deletes a mismatched file, and otherwise downloads, hashes
    /// and signature-checks a fresh one. Files reused from disk have their signature checked later,
    /// in InstallOrOpenUpdateAsync.
    /// </summary>
    private async Task EnsureUpdatePackageAsync(AppReleaseDto release, string version)
    {
        if (updateDownloadInProgress)
        {
            return;
        }

        try
        {
            if (readyUpdatePath is not null
                && readyUpdateVersion == version
                && File.Exists(readyUpdatePath))
            {
                MarkUpdateReady(version);
                return;
            }

            var target = BuildUpdateTargetPath(release, version);
            if (File.Exists(target))
            {
                var existingHash = await Sha256Async(target);
                if (existingHash.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    readyUpdatePath = target;
                    readyUpdateVersion = version;
                    readyUpdateDownloadUrl = release.DownloadUrl;
                    MarkUpdateReady(version);
                    return;
                }

                // A file that fails the hash check is removed before the new download, so the
                // .partial rename in DownloadUpdateAsync does not meet an old copy.
                File.Delete(target);
            }

            updateDownloadInProgress = true;
            updateDownloadPercent = 0;
            try
            {
                SetUpdateProgress(0, $"Доступна версия {version} — скачивается...", visible: true, busy: true);
                await DownloadUpdateAsync(release.DownloadUrl, target);
                SetUpdateProgress(100, "Проверяем файл обновления...", visible: true, busy: false);
                var actualHash = await Sha256Async(target);
                if (!actualHash.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(target);
                    SetUpdateProgress(0, "Файл обновления поврежден. Попробуем скачать позже.", visible: false, busy: false);
                    return;
                }

                SetUpdateProgress(100, "Проверяем подпись обновления...", visible: true, busy: false);
                if (!await VerifyUpdateSignatureAsync(target, release.DownloadUrl))
                {
                    RefuseUnsignedUpdate(target);
                    return;
                }

                readyUpdatePath = target;
                readyUpdateVersion = version;
                readyUpdateDownloadUrl = release.DownloadUrl;
                MarkUpdateReady(version);
            }
            finally
            {
                // Cleared before the outer catch runs, so a failed download still allows a later
                // retry from the timer or the button.
                updateDownloadInProgress = false;
            }
        }
        catch
        {
            // The user can retry manually via the Установить button.
            SetUpdateProgress(0, $"Не удалось скачать версию {version} автоматически. Нажмите \"Установить\", чтобы повторить.", visible: false, busy: false);
        }
    }

    /// <summary>
    /// Both the full-mode and cashier-mode install buttons show the version, so either surface can
    /// start the install.
    /// </summary>
    private void MarkUpdateReady(string version)
    {
        SetUpdateProgress(100, $"Версия {version} скачана и проверена. Установка займет меньше минуты.", visible: true, busy: false);
        InstallUpdateButton.Content = $"Установить обновление {version}";
        CashierInstallUpdateButton.Content = $"Установить обновление {version}";
        SetStatus($"Обновление {version} готово к установке в один клик.");
    }

    /// <summary>
    /// The name comes first from the URL's fileName query value, then from the path. For example, a
    /// path ending in IXROTO-2.4.1.zip gives updates\IXROTO-2.4.1.zip. A name with no extension
    /// gets ".zip", and invalid characters become "-". A name like setup.exe keeps its extension
    /// and later takes the installer path rather than the swap.
    /// </summary>
    private static string BuildUpdateTargetPath(AppReleaseDto release, string version)
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXROTO", "updates");
        Directory.CreateDirectory(directory);
        var fileName = GetReleaseFileName(release.DownloadUrl, version);
        var extension = Path.GetExtension(fileName);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".zip";
        }

        return Path.Combine(directory, $"{SafeFileName(Path.GetFileNameWithoutExtension(fileName), $"IXROTO-{version}")}{extension}");
    }

    /// <summary>
    /// The signature is checked on every call, whatever the source of the file. A zip is extracted,
    /// located and swapped in, and the process exits. Any other extension is opened as an
    /// installer. A false result means the package was refused and deleted.
    /// </summary>
    private async Task<bool> InstallOrOpenUpdateAsync(string packagePath, string version, string downloadUrl)
    {
        SetUpdateProgress(100, "Проверяем подпись обновления...", visible: true, busy: true);
        if (!await VerifyUpdateSignatureAsync(packagePath, downloadUrl))
        {
            RefuseUnsignedUpdate(packagePath);
            return false;
        }

        if (Path.GetExtension(packagePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            SetUpdateProgress(100, $"Версия {version} скачана. Распаковываем пакет...", visible: true, busy: true);
            var stagingRoot = await ExtractToStagingAsync(packagePath, version);
            var packageRoot = ResolvePackageRoot(stagingRoot);
            // Either executable is enough to accept the package. A package with neither throws
            // before the running install is touched.
            if (FindFirstExecutable(packageRoot, "Ixroto.Launcher.WinUI.exe") is null
                && FindFirstExecutable(packageRoot, "Ixroto.App.WinUI.exe") is null)
            {
                throw new InvalidOperationException("В пакете обновления не найден Ixroto.Launcher.WinUI.exe или Ixroto.App.WinUI.exe.");
            }

            SetUpdateProgress(100, $"Версия {version} готова. Применяем обновление и перезапускаем...", visible: true, busy: false);
            LaunchSwapHelperAndExit(packageRoot, version);
            return true;
        }

        SetUpdateProgress(100, $"Версия {version} скачана. Открываем установщик...", visible: true, busy: false);
        StartUpdateProcess(packagePath);
        SetStatus($"Обновление версии {version} скачано и открыто.");
        return true;
    }

    /// <summary>
    /// The folder name combines the sanitized version and a UTC timestamp to the second. A folder
    /// with the same name from the same second is deleted first. Extraction runs on the thread pool
    /// so the window stays responsive.
    /// </summary>
    private static async Task<string> ExtractToStagingAsync(string packagePath, string version)
    {
        Directory.CreateDirectory(IxrotoRoot);
        var stagingDirectory = Path.Combine(IxrotoRoot, $"staging-{SafeFileName(version, "update")}-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}");
        if (Directory.Exists(stagingDirectory))
        {
            Directory.Delete(stagingDirectory, recursive: true);
        }

        Directory.CreateDirectory(stagingDirectory);
        await Task.Run(() => ZipFile.ExtractToDirectory(packagePath, stagingDirectory, overwriteFiles: true));
        return stagingDirectory;
    }

    /// <summary>
    /// Accepts a zip with the executables at its root or wrapped in a subfolder. When searching
    /// subfolders, the launcher executable is preferred to the app executable, and with no match
    /// the extracted folder itself is returned.
    /// </summary>
    private static string ResolvePackageRoot(string extractedDir)
    {
        if (File.Exists(Path.Combine(extractedDir, "Ixroto.Launcher.WinUI.exe"))
            || File.Exists(Path.Combine(extractedDir, "Ixroto.App.WinUI.exe")))
        {
            return extractedDir;
        }

        var match = Directory.EnumerateFiles(extractedDir, "Ixroto.Launcher.WinUI.exe", SearchOption.AllDirectories).FirstOrDefault()
            ?? Directory.EnumerateFiles(extractedDir, "Ixroto.App.WinUI.exe", SearchOption.AllDirectories).FirstOrDefault();
        return match is null ? extractedDir : Path.GetDirectoryName(match)!;
    }

    /// <summary>
    /// Hands the swap to a cmd script because the running launcher's files sit in the folder being
    /// replaced. The pending install state is written first, and the script then takes over once
    /// this process has exited.
    /// </summary>
    private void LaunchSwapHelperAndExit(string packageRoot, string version)
    {
        var pid = Environment.ProcessId;
        var helperPath = Path.Combine(IxrotoRoot, $"apply-update-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}.cmd");
        var launcherExe = Path.Combine(CanonicalInstallDir, "Ixroto.Launcher.WinUI.exe");
        var appExe = Path.Combine(CanonicalInstallDir, "Ixroto.App.WinUI.exe");
        var previousDir = Path.Combine(IxrotoRoot, $"previous-{SafeFileName(CurrentLauncherVersion(), "unknown")}-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}");
        // The failure branch of the script restarts this path as a last resort when neither
        // canonical executable exists.
        var relaunchExe = Environment.ProcessPath ?? launcherExe;
        // Stays as .pending until the copy succeeds. After a failed swap, install.json and so
        // CurrentLauncherVersion still report the old version.
        var pendingInstallState = InstallStatePath + ".pending";

        File.WriteAllText(pendingInstallState, JsonSerializer.Serialize(
            new InstallState(version, CanonicalInstallDir, DateTimeOffset.UtcNow),
            JsonOptions), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        // The script waits while tasklist piped to find still finds this PID, sleeping one second
        // per loop. PREV records whether the old install was moved aside. If that move fails, it
        // jumps to restoreold and leaves the current folder alone. Robocopy exit codes of 8 or
        // more mean copy errors and lead to undo, which removes the partial copy and moves the old
        // folder back. Success promotes the pending state, removes staging and older previous-*
        // folders, and relaunches. The script deletes itself last.
        var script =
            $@"@echo off
setlocal
:waitloop
tasklist /FI ""PID eq {pid}"" 2>nul | find ""{pid}"" >nul
if not errorlevel 1 (
    timeout /t 1 /nobreak >nul
    goto waitloop
)
set PREV=0
if not exist ""{CanonicalInstallDir}"" goto :copynew
move /y ""{CanonicalInstallDir}"" ""{previousDir}"" >nul
if errorlevel 1 goto :restoreold
set PREV=1
:copynew
robocopy ""{packageRoot}"" ""{CanonicalInstallDir}"" /E /NFL /NDL /NJH /NJS /NC /NS /R:3 /W:1 >nul
if %errorlevel% GEQ 8 goto :undo
move /y ""{pendingInstallState}"" ""{InstallStatePath}"" >nul
rmdir /s /q ""{packageRoot}"" 2>nul
for /d %%D in (""{IxrotoRoot}\previous-*"") do if /i not ""%%~fD""==""{previousDir}"" rmdir /s /q ""%%D"" 2>nul
if exist ""{launcherExe}"" (
    start """" ""{launcherExe}""
) else (
    if exist ""{appExe}"" start """" ""{appExe}""
)
goto :done
:undo
if exist ""{CanonicalInstallDir}"" rmdir /s /q ""{CanonicalInstallDir}""
if ""%PREV%""==""1"" move /y ""{previousDir}"" ""{CanonicalInstallDir}"" >nul
:restoreold
del ""{pendingInstallState}"" 2>nul
echo {version}> ""{UpdateFailedMarkerPath}""
if exist ""{launcherExe}"" (
    start """" ""{launcherExe}""
) else (
    if exist ""{appExe}"" (
        start """" ""{appExe}""
    ) else (
        if exist ""{relaunchExe}"" start """" ""{relaunchExe}""
    )
)
:done
del ""%~f0""";
        // Written without a byte order mark, since cmd.exe would read those bytes as part of the
        // first command.
        File.WriteAllText(helperPath, script, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        // Runs hidden with its working directory at the root, outside the folder the script moves.
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{helperPath}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = IxrotoRoot
        });

        SetStatus($"Обновление {version} применяется. Программа перезапустится автоматически.");
        // The script's wait loop polls for this process to end, so the app exits right after
        // starting it.
        Microsoft.UI.Xaml.Application.Current.Exit();
    }

    /// <summary>
    /// Shell execution opens non-zip packages through their associated handler. A null process is
    /// turned into an error that the caller's handler reports.
    /// </summary>
    private static void StartUpdateProcess(string fileName)
    {
        var process = Process.Start(new ProcessStartInfo(fileName)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(fileName) ?? Environment.CurrentDirectory
        });
        if (process is null)
        {
            throw new InvalidOperationException("Windows не вернул процесс установщика.");
        }
    }

    /// <summary>
    /// Prefers the shallowest match by counting separators, with ties broken by path ignoring case.
    /// An executable one folder deep wins over the same name two folders deep.
    /// </summary>
    private static string? FindFirstExecutable(string root, string executableName) =>
        Directory.EnumerateFiles(root, executableName, SearchOption.AllDirectories)
            .OrderBy(path => path.Count(ch => ch == Path.DirectorySeparatorChar || ch == Path.AltDirectorySeparatorChar))
            .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

    /// <summary>
    /// Path.GetFileName on the query value drops any folder part, so "dir/pkg.zip" becomes
    /// "pkg.zip". The path segment is unescaped, so "%20" becomes a space. A relative or unparsable
    /// URL falls through to the version-based name.
    /// </summary>
    private static string GetReleaseFileName(string downloadUrl, string version)
    {
        if (Uri.TryCreate(downloadUrl, UriKind.Absolute, out var uri))
        {
            var fileNameFromQuery = GetQueryValue(uri.Query, "fileName");
            if (!string.IsNullOrWhiteSpace(fileNameFromQuery))
            {
                return Path.GetFileName(fileNameFromQuery);
            }

            var fileName = Path.GetFileName(uri.LocalPath);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                return Uri.UnescapeDataString(fileName);
            }
        }

        // With no usable name in the URL, the name is built from the version, for example
        // "IXROTO-2.4.1.zip".
        return $"IXROTO-{version}.zip";
    }

    /// <summary>
    /// Keys are unescaped and compared ignoring case, the first match wins, and parts without '='
    /// are skipped. For example, "?a=1&amp;fileName=My+Pkg.zip" returns "My Pkg.zip", because '+'
    /// becomes a space before unescaping.
    /// </summary>
    private static string? GetQueryValue(string query, string key)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return null;
        }

        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = part.Split('=', 2);
            if (pair.Length == 2 && string.Equals(Uri.UnescapeDataString(pair[0]), key, StringComparison.OrdinalIgnoreCase))
            {
                return Uri.UnescapeDataString(pair[1].Replace("+", " "));
            }
        }

        return null;
    }

    /// <summary>
    /// Replaces each invalid file-name character with '-', so "2.4:1" becomes "2.4-1". Blank input,
    /// before or after trimming, returns the fallback.
    /// </summary>
    private static string SafeFileName(string value, string fallback)
    {
        var result = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        foreach (var ch in Path.GetInvalidFileNameChars())
        {
            result = result.Replace(ch, '-');
        }

        return string.IsNullOrWhiteSpace(result) ? fallback : result;
    }

    /// <summary>
    /// Streams into a .partial file and moves it into place only after the byte count checks out,
    /// so the target path never holds a half-written file. Headers are read first so the body
    /// arrives as a stream rather than being buffered in memory.
    /// </summary>
    private async Task DownloadUpdateAsync(string downloadUrl, string target)
    {
        var partial = target + ".partial";
        if (File.Exists(partial))
        {
            File.Delete(partial);
        }

        using var response = await http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        // May be null when the server sends no Content-Length. In that case progress shows bytes
        // only, and SetUpdateProgress makes the bar indeterminate.
        var totalBytes = response.Content.Headers.ContentLength;
        var downloadedBytes = 0L;

        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var destination = File.Create(partial))
        {
            var buffer = new byte[96 * 1024];

            while (true)
            {
                var read = await source.ReadAsync(buffer);
                if (read == 0)
                {
                    break;
                }

                await destination.WriteAsync(buffer.AsMemory(0, read));
                downloadedBytes += read;

                if (totalBytes is > 0)
                {
                    // For example, 50 MB received of 200 MB gives 25. Clamping keeps the value in
                    // range if the server sends more than it announced.
                    var percent = Math.Clamp(downloadedBytes * 100d / totalBytes.Value, 0, 100);
                    updateDownloadPercent = percent;
                    SetUpdateProgress(percent, $"Скачивание обновления: {percent:0}% ({FormatBytes(downloadedBytes)} из {FormatBytes(totalBytes.Value)})", visible: true, busy: true);
                }
                else
                {
                    SetUpdateProgress(0, $"Скачивание обновления: {FormatBytes(downloadedBytes)}", visible: true, busy: true);
                }
            }
        }

        // A short read is rejected only when a length was announced. A download without
        // Content-Length is accepted at whatever size arrived, and the hash check is left to catch
        // problems.
        if (totalBytes is > 0 && downloadedBytes != totalBytes.Value)
        {
            File.Delete(partial);
            throw new InvalidOperationException($"Загрузка неполная: получено {FormatBytes(downloadedBytes)} из {FormatBytes(totalBytes.Value)}. Повторите попытку.");
        }

        if (File.Exists(target))
        {
            File.Delete(target);
        }

        File.Move(partial, target);
    }

    /// <summary>
    /// Downloads the .sig sidecar and verifies the package hash against the release signing key.
    /// Returns false on a missing, unreadable or invalid signature so the caller can refuse
    /// the update. All outcomes are logged to %LocalAppData%\IXROTO\update-signature.log.
    /// </summary>
    private async Task<bool> VerifyUpdateSignatureAsync(string packagePath, string downloadUrl)
    {
        try
        {
            byte[] digest;
            await using (var stream = File.OpenRead(packagePath))
            {
                // The digest is taken from the file's own bytes and passed to the verifier as raw
                // bytes, separate from the hex hash comparison done by the callers.
                digest = await SHA256.HashDataAsync(stream);
            }

            var signatureText = await FetchSignatureAsync(downloadUrl);
            if (signatureText is null)
            {
                LogUpdateSecurityEvent($"Update REFUSED: signature file missing or unreadable for {downloadUrl}.");
                return false;
            }

            if (!ReleaseSignatureVerifier.Verify(digest, signatureText))
            {
                LogUpdateSecurityEvent($"Update REFUSED: ECDSA signature verification failed for {downloadUrl} (sha256={Convert.ToHexString(digest)}).");
                return false;
            }

            LogUpdateSecurityEvent($"Update signature OK for {downloadUrl} (sha256={Convert.ToHexString(digest)}).");
            return true;
        }
        catch (Exception ex)
        {
            LogUpdateSecurityEvent($"Update REFUSED: signature check error for {downloadUrl}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Fetches the .sig sidecar, trying up to two times. Returns null when the signature file
    /// is absent (HTTP 404), empty, or could not be read on any attempt.
    /// </summary>
    private async Task<string?> FetchSignatureAsync(string downloadUrl)
    {
        // A 404 returns null at once without retrying. Other error statuses and exceptions move on
        // to the next attempt, each limited to 15 seconds, and the body is trimmed before use.
        var signatureUrl = BuildSignatureUrl(downloadUrl);
        const int attempts = 2;

        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var response = await http.GetAsync(signatureUrl, cts.Token);

                if (!response.IsSuccessStatusCode)
                {
                    LogUpdateSecurityEvent($"Signature fetch failed: HTTP {(int)response.StatusCode} for {signatureUrl} (attempt {attempt}).");
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        return null;
                    }
                }
                else
                {
                    var text = (await response.Content.ReadAsStringAsync(cts.Token)).Trim();
                    return text.Length == 0 ? null : text;
                }
            }
            catch (Exception ex)
            {
                LogUpdateSecurityEvent($"Signature fetch error for {signatureUrl} (attempt {attempt}): {ex.Message}");
            }
        }

        return null;
    }

    private static string BuildSignatureUrl(string downloadUrl)
    {
        // Query strings must be preserved:
        // "pkg.zip?x=..." -> "pkg.zip.sig?x=...".
        var queryIndex = downloadUrl.IndexOf('?');
        if (queryIndex >= 0)
        {
            return downloadUrl[..queryIndex] + ".sig" + downloadUrl[queryIndex..];
        }

        return downloadUrl + ".sig";
    }

    /// <summary>
    /// Deletes the package so no later check reuses it from disk, then clears the ready trio and
    /// resets both button labels. A failed delete is only logged.
    /// </summary>
    private void RefuseUnsignedUpdate(string packagePath)
    {
        try
        {
            if (File.Exists(packagePath))
            {
                File.Delete(packagePath);
            }
        }
        catch (Exception ex)
        {
            LogUpdateSecurityEvent($"Failed to delete refused update package {packagePath}: {ex.Message}");
        }

        readyUpdatePath = null;
        readyUpdateVersion = null;
        readyUpdateDownloadUrl = null;
        InstallUpdateButton.Content = "Установить";
        CashierInstallUpdateButton.Content = "Скачать и установить";
        SetUpdateProgress(0, "Обновление не прошло проверку подписи и было отклонено. Попробуем позже.", visible: true, busy: false);
        SetStatus("Обновление не прошло проверку подписи и было отклонено. Попробуем позже.");
    }

    /// <summary>
    /// Each line is prefixed with a local timestamp in round-trip "O" format. Any I/O error is
    /// swallowed.
    /// </summary>
    private static void LogUpdateSecurityEvent(string message)
    {
        try
        {
            Directory.CreateDirectory(IxrotoRoot);
            var logPath = Path.Combine(IxrotoRoot, "update-signature.log");
            File.AppendAllText(logPath, $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch
        {
            // best effort logging
        }
    }

    /// <summary>
    /// The marker is deleted right after it is read, so the notice shows once. An empty marker
    /// gives the generic message without a version.
    /// </summary>
    private void ShowUpdateFailureNoticeIfAny()
    {
        try
        {
            if (!File.Exists(UpdateFailedMarkerPath))
            {
                return;
            }

            var version = File.ReadAllText(UpdateFailedMarkerPath).Trim();
            File.Delete(UpdateFailedMarkerPath);
            var text = string.IsNullOrWhiteSpace(version)
                ? "Обновление не удалось — работает прежняя версия."
                : $"Обновление до версии {version} не удалось — работает прежняя версия.";

            SetUpdateProgress(0, text, visible: true, busy: false);
            SetStatus(text);
        }
        catch
        {
            // Best effort marker cleanup.
        }
    }

    /// <summary>
    /// The bar is indeterminate only while busy with a percentage of 0 or less, as in a download of
    /// unknown length. The value is always clamped to 0–100.
    /// </summary>
    private void SetUpdateProgress(double percent, string message, bool visible, bool busy)
    {
        UpdateProgressPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        UpdateProgressText.Text = message;
        UpdateProgressRing.IsActive = busy;
        UpdateProgressBar.IsIndeterminate = busy && percent <= 0;
        UpdateProgressBar.Value = Math.Clamp(percent, 0, 100);
    }

    /// <summary>
    /// Takes the first run of two to four dotted numbers. "v2.4.1-beta" gives "2.4.1". A bare "7",
    /// a null or a blank value gives "0.0.0", which is never newer than any installed version.
    /// </summary>
    private static string DisplayVersion(AppReleaseDto release)
    {
        var raw = release.Version?.Trim() ?? string.Empty;
        var match = System.Text.RegularExpressions.Regex.Match(raw, @"\d+(?:\.\d+){1,3}");
        return match.Success ? match.Value : "0.0.0";
    }

    /// <summary>
    /// Used for the title, status text and every version comparison. install.json wins, then the
    /// assembly version cut to three parts, then "1.0.0". An unreadable install.json falls back
    /// silently.
    /// </summary>
    private static string CurrentLauncherVersion()
    {
        var installedVersion = ReadInstallState()?.Version;
        if (!string.IsNullOrWhiteSpace(installedVersion))
        {
            return installedVersion;
        }

        return typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    }

    private static InstallState? ReadInstallState()
    {
        try
        {
            if (!File.Exists(InstallStatePath))
            {
                return null;
            }

            return JsonSerializer.Deserialize<InstallState>(File.ReadAllText(InstallStatePath), JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// An unparsable candidate is never newer, and an unparsable current version is treated as
    /// older. Because NormalizeVersion always produces three or four numeric parts, parsing fails
    /// mainly for parts too large for an int. For example, "2.4" against "2.4.0" compares equal, so
    /// it is not newer.
    /// </summary>
    private static bool IsNewerVersion(string candidate, string current)
    {
        if (!Version.TryParse(NormalizeVersion(candidate), out var candidateVersion))
        {
            return false;
        }

        if (!Version.TryParse(NormalizeVersion(current), out var currentVersion))
        {
            return true;
        }

        return candidateVersion.CompareTo(currentVersion) > 0;
    }

    /// <summary>
    /// Accepts a single number too, so "7" becomes "7.0.0" and "2.4" becomes "2.4.0". Four parts
    /// are kept as they are.
    /// </summary>
    private static string NormalizeVersion(string value)
    {
        var match = System.Text.RegularExpressions.Regex.Match(value?.Trim() ?? string.Empty, @"\d+(?:\.\d+){0,3}");
        var raw = match.Success ? match.Value : "0.0.0";
        var parts = raw.Split('.', StringSplitOptions.RemoveEmptyEntries).ToList();
        while (parts.Count < 3)
        {
            parts.Add("0");
        }

        return string.Join('.', parts.Take(4));
    }

    /// <summary>
    /// Two best-effort passes. Over the subfolders of updates, it keeps the two most recently
    /// written folders not ending in ".staging" and any folder that is a prefix of the running
    /// executable's folder, and deletes the rest. A folder it cannot delete gets a
    /// .delete-next-launch file written into it.
    /// </summary>
    private static void CleanupOldUpdateFolders()
    {
        var current = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        try
        {
            var updatesRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXROTO", "updates");
            if (Directory.Exists(updatesRoot))
            {
                // Folders ending in ".staging" never enter this set, so they are removed unless
                // the running executable lives under one.
                var keep = Directory.EnumerateDirectories(updatesRoot)
                    .Where(path => !path.EndsWith(".staging", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(Directory.GetLastWriteTimeUtc)
                    .Take(2)
                    .Select(path => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                foreach (var dir in Directory.EnumerateDirectories(updatesRoot))
                {
                    var full = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    if (keep.Contains(full) || current.StartsWith(full, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    try
                    {
                        Directory.Delete(dir, recursive: true);
                    }
                    catch
                    {
                        File.WriteAllText(Path.Combine(dir, ".delete-next-launch"), DateTimeOffset.UtcNow.ToString("O"));
                    }
                }
            }
        }
        catch
        {
            // cleanup is best effort
        }

        // previous-* and staging-* folders pile up after every update: keep the most recent
        // previous-* folder and remove the others once they are older than a week.
        try
        {
            if (!Directory.Exists(IxrotoRoot))
            {
                return;
            }

            var cutoffUtc = DateTime.UtcNow.AddDays(-7);
            // Previous-* folders are sorted newest first and the newest is always skipped,
            // whatever its age. For example, folders aged 1, 10 and 20 days lose the 10- and
            // 20-day ones. Every staging-* folder older than seven days is a candidate too.
            var candidates = Directory.EnumerateDirectories(IxrotoRoot, "previous-*")
                .OrderByDescending(Directory.GetLastWriteTimeUtc)
                .ToList()
                .Skip(1)
                .Concat(Directory.EnumerateDirectories(IxrotoRoot, "staging-*"))
                .Where(path => Directory.GetLastWriteTimeUtc(path) < cutoffUtc);

            foreach (var dir in candidates)
            {
                var full = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (current.StartsWith(full, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    Directory.Delete(dir, recursive: true);
                }
                catch
                {
                    // best effort
                }
            }
        }
        catch
        {
            // cleanup is best effort
        }
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the unit is GB. 500 gives "500 B", 1536
    /// gives "1.5 KB", and two terabytes stay "2048.0 GB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] suffixes = ["B", "KB", "MB", "GB"];
        double value = bytes;
        var suffixIndex = 0;
        while (value >= 1024 && suffixIndex < suffixes.Length - 1)
        {
            value /= 1024;
            suffixIndex++;
        }

        return suffixIndex == 0 ? $"{bytes} {suffixes[suffixIndex]}" : $"{value:0.0} {suffixes[suffixIndex]}";
    }

    /// <summary>
    /// Needs a saved token before any network call. The server's start-context returns the
    /// business, store, license and route: "erp" in any letter case opens ERP, and anything else
    /// opens the main app. Network-type failures fall back to the offline grace license.
    /// </summary>
    private async Task LaunchFromStartContextAsync()
    {
        if (accessToken is null)
        {
            ShowView(LauncherView.Auth);
            SetStatus("Войдите, чтобы открыть IXROTO. Вход сохраняется на этом компьютере — повторять его каждый раз не нужно.");
            return;
        }

        try
        {
            var id = RequireBusiness();
            var context = await GetAsync<LauncherStartContextResult>($"/api/launcher/start-context?businessId={id}&deviceId={Uri.EscapeDataString(deviceId)}&fingerprint={Uri.EscapeDataString(machineFingerprint)}");
            businessId = context.Business.Id;
            storeId = context.StoreId;
            // Stays null when no listed pharmacy matches the returned store id, and then no store
            // name is passed to the app.
            storeName = context.Pharmacies.FirstOrDefault(x => x.Id == context.StoreId)?.Name;
            SaveLicense(context.Business.Id, context.StoreId, context.License);

            if (string.Equals(context.Route, "erp", StringComparison.OrdinalIgnoreCase))
            {
                OpenErp_Click(this, new RoutedEventArgs());
            }
            else
            {
                OpenIxroto_Click(this, new RoutedEventArgs());
            }
        }
        catch (DeviceLimitException ex)
        {
            await ShowDeviceLimitDialogAsync(ex);
        }
        catch (SessionExpiredException)
        {
            SetAccessToken(null);
            ShowView(LauncherView.Auth);
            SetStatus("Сессия истекла — войдите заново. После входа сессия сохранится на этом компьютере.");
        }
        catch (Exception ex) when (IsTransientNetworkFailure(ex))
        {
            if (TryGetOfflineGraceLicense(out var graceUntil) is { } graceLicense)
            {
                // ??= keeps ids this session already knows and fills only the missing ones from
                // the cache.
                businessId ??= graceLicense.BusinessId;
                storeId ??= graceLicense.StoreId;
                // This flag is read and cleared by OpenIxroto_Click. It makes that launch skip the
                // pre-launch update check and accept the grace license in place of a usable one.
                offlineGraceLaunchPending = true;
                SetStatus($"Нет связи с сервером — IXROTO запускается в автономном режиме (лицензия действительна до {graceUntil.LocalDateTime:g}).");
                OpenIxroto_Click(this, new RoutedEventArgs());
                return;
            }

            ShowView(LauncherView.Auth);
            SetStatus($"Запуск невозможен: нет связи с сервером и нет действующей локальной лицензии. {ex.Message}");
        }
        catch (Exception ex)
        {
            ShowView(LauncherView.Auth);
            SetStatus($"Запуск невозможен: {ex.Message}");
        }
    }

    /// <summary>
    /// Connection errors, timeouts from the 20-second tokens and 5xx server replies count as
    /// transient. A 4xx reply does not, so a 403 without a device_limit body goes to the generic
    /// branch instead of offline mode.
    /// </summary>
    private static bool IsTransientNetworkFailure(Exception ex) =>
        ex is HttpRequestException or OperationCanceledException or ServerHttpException { StatusCode: >= HttpStatusCode.InternalServerError };

    /// <summary>
    /// A cache read that throws counts as no license. Worked example: ValidUntil on day 30 and
    /// OfflineValidUntil on day 12 give an anchor of day 12 and grace until day 17. The cached
    /// license is returned even when GetUsableLicense would reject it.
    /// </summary>
    private CachedLicense? TryGetOfflineGraceLicense(out DateTimeOffset graceUntil)
    {
        graceUntil = default;
        CachedLicense? cached;
        try
        {
            cached = licenseCache.Load();
        }
        catch
        {
            return null;
        }

        if (cached is null)
        {
            return null;
        }

        // The offline grace period starts at the earlier of the two license expiry dates.
        var anchor = cached.ValidUntilUtc <= cached.OfflineValidUntilUtc
            ? cached.ValidUntilUtc
            : cached.OfflineValidUntilUtc;
        graceUntil = anchor + OfflineLicenseGrace;
        if (DateTimeOffset.UtcNow > graceUntil)
        {
            return null;
        }

        return cached;
    }

    /// <summary>
    /// Returns true to go on launching the installed version and false when an update install has
    /// started and the process is exiting. A failed release fetch or a version that is not newer
    /// returns true, so the app still opens offline or without an update.
    /// </summary>
    private async Task<bool> EnsureUpdatedBeforeLaunchAsync()
    {
        if (latestRelease is null)
        {
            try
            {
                latestRelease = await GetAsync<AppReleaseDto>("/api/launcher/releases/latest?channel=stable");
            }
            catch
            {
                return true;
            }
        }

        var version = DisplayVersion(latestRelease);
        if (!IsNewerVersion(version, CurrentLauncherVersion()))
        {
            return true;
        }

        if (updateDownloadInProgress)
        {
            SetStatus("Устанавливаем обновление перед запуском...");
            // Waits at most 300,000 ms, which is five minutes, in 500 ms steps. After that it goes
            // on whether or not the download finished.
            for (var waitedMs = 0; updateDownloadInProgress && waitedMs < 300000; waitedMs += 500)
            {
                await Task.Delay(500);
            }
        }

        if (readyUpdatePath is null || readyUpdateVersion != version || !File.Exists(readyUpdatePath))
        {
            SetStatus("Устанавливаем обновление перед запуском...");
            await EnsureUpdatePackageAsync(latestRelease, version);
        }

        if (readyUpdatePath is not null
            && readyUpdateVersion is not null
            && readyUpdateDownloadUrl is not null
            && File.Exists(readyUpdatePath))
        {
            try
            {
                Directory.CreateDirectory(IxrotoRoot);
                // The flag is written before installing so the relaunched launcher opens IXROTO on
                // its own (see MaybeAutoOpenIxrotoAfterUpdateAsync).
                var flagPath = Path.Combine(IxrotoRoot, "open-ixroto-after-update.flag");
                File.WriteAllText(flagPath, DateTimeOffset.UtcNow.ToString("O"));
            }
            catch
            {
                // Best-effort only.
            }

            SetStatus("Устанавливаем обновление и перезапускаем IXROTO...");
            // Also returns true when a non-zip installer was opened through the shell, so the
            // launch is dropped and the installer is left to run. An exception here, such as a
            // package missing both executables, reaches OpenIxroto_Click's catch.
            var installed = await InstallOrOpenUpdateAsync(readyUpdatePath, readyUpdateVersion, readyUpdateDownloadUrl);
            if (installed)
            {
                return false;
            }

            try
            {
                // The install was refused, so the flag is removed. Without this, a later normal
                // start would auto-open IXROTO unexpectedly.
                File.Delete(Path.Combine(IxrotoRoot, "open-ixroto-after-update.flag"));
            }
            catch
            {
                // No-op.
            }

            return true;
        }

        SetStatus("Не удалось загрузить обновление — запускаем текущую версию.");
        return true;
    }

    /// <summary>
    /// The offline flag is read and cleared first so it applies to this launch only. The grace
    /// license is considered only on that offline path. Otherwise the update check runs first and
    /// may end the process before anything is launched.
    /// </summary>
    private async void OpenIxroto_Click(object sender, RoutedEventArgs e)
    {
        var offlineFallback = offlineGraceLaunchPending;
        offlineGraceLaunchPending = false;
        var graceUntil = default(DateTimeOffset);
        var hasGraceLicense = offlineFallback && TryGetOfflineGraceLicense(out graceUntil) is not null;
        try
        {
            if (!offlineFallback && !await EnsureUpdatedBeforeLaunchAsync())
            {
                return;
            }

            var appLaunch = FindIxrotoApp();
            if (appLaunch is null)
            {
                const string message = "IXROTO App не найден. Проверьте обновления, установочный пакет или соберите Ixroto.App.WinUI.";
                SetStatus(message);
                await ShowLaunchFailureAsync(message, IxrotoAppSearchDiagnostics());
                return;
            }

            // Without a usable license, the offline grace license can only let the launch through
            // when this call came from the offline fallback.
            var licenseAvailable = GetUsableLicense() is not null;
            if (!licenseAvailable && !hasGraceLicense)
            {
                ShowView(LauncherView.Auth);
                SetStatus("Сначала начните настройку: создайте аккаунт или войдите и активируйте trial/оплату.");
                return;
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = appLaunch.FileName,
                Arguments = appLaunch.Arguments,
                UseShellExecute = appLaunch.UseShellExecute,
                WorkingDirectory = appLaunch.WorkingDirectory
            };
            // Every launch target found uses UseShellExecute false, so the license environment
            // reaches the child process.
            ApplyLaunchEnvironment(startInfo);
            var process = Process.Start(startInfo);
            if (process is null)
            {
                throw new InvalidOperationException("Windows не вернул процесс запуска.");
            }

            SetStatus(offlineFallback && hasGraceLicense
                ? $"Нет связи с сервером — IXROTO запущена в автономном режиме (лицензия действительна до {graceUntil.LocalDateTime:g})."
                : licenseCache.Exists() ? $"IXROTO запущен: {appLaunch.DisplayPath}" : $"IXROTO запущен в режиме разработки: {appLaunch.DisplayPath}");
        }
        catch (Exception ex)
        {
            var message = $"IXROTO не запущен: {ex.Message}";
            SetStatus(message);
            await ShowLaunchFailureAsync("IXROTO не запущен.", ex.Message);
        }
    }

    /// <summary>
    /// Unlike the main app, this path has no update check and no offline grace. It needs a license
    /// that is usable right now.
    /// </summary>
    private async void OpenErp_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var launch = FindIxrotoErpApp();
            if (launch is null)
            {
                const string message = "IXROTO ERP не найден. Соберите Ixroto.Erp.WinUI или установите обновление.";
                SetStatus(message);
                await ShowLaunchFailureAsync(message, IxrotoErpSearchDiagnostics());
                return;
            }

            if (GetUsableLicense() is null)
            {
                ShowView(LauncherView.Auth);
                SetStatus("Сначала активируйте аккаунт, затем открывайте ERP.");
                return;
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = launch.FileName,
                Arguments = launch.Arguments,
                UseShellExecute = launch.UseShellExecute,
                WorkingDirectory = launch.WorkingDirectory
            };
            ApplyLaunchEnvironment(startInfo);
            var process = Process.Start(startInfo);
            if (process is null)
            {
                throw new InvalidOperationException("Windows не вернул процесс запуска.");
            }

            SetStatus($"ERP запущен: {launch.DisplayPath}");
        }
        catch (Exception ex)
        {
            SetStatus($"ERP не запущен: {ex.Message}");
            await ShowLaunchFailureAsync("ERP не запущен.", ex.Message);
        }
    }

    /// <summary>
    /// Selects the first plan, or clears the selection when the server returns none. Errors only
    /// reach the status text through RunAsync.
    /// </summary>
    private async Task RefreshPlansAsync()
    {
        await RunAsync(async () =>
        {
            var rows = await GetAsync<List<PlanDto>>("/api/launcher/plans");
            plans = rows.Select(PlanChoice.From).ToList();
            PlansList.ItemsSource = plans;
            PlanCombo.ItemsSource = plans;
            PlanCombo.SelectedIndex = plans.Count > 0 ? 0 : -1;
            SetStatus("Тарифы загружены.");
        });
    }

    /// <summary>
    /// Copies the ids from the cache at startup without checking expiry. Whether the license is
    /// usable is decided later by GetUsableLicense each time a surface is drawn or an app is
    /// launched.
    /// </summary>
    private void LoadCachedLicense()
    {
        var cached = licenseCache.Load();
        if (cached is null)
        {
            return;
        }

        businessId = cached.BusinessId;
        storeId = cached.StoreId;
        AccountStatusText.Text =
            $"Локальная лицензия найдена.\n" +
            $"Business: {cached.BusinessId}\n" +
            $"Действует до: {cached.ValidUntilUtc.LocalDateTime:g}\n" +
            $"Offline до: {cached.OfflineValidUntilUtc.LocalDateTime:g}";
        ApplyLauncherSurface();
    }

    /// <summary>
    /// Every server reply that carries a license goes through this method. It updates the in-memory
    /// ids, stamps the save time in UTC, rewrites the account text and redraws the surface so the
    /// primary button reflects the new license.
    /// </summary>
    private void SaveLicense(Guid id, Guid storeGuid, LicenseResponse license)
    {
        businessId = id;
        storeId = storeGuid;
        licenseCache.Save(new CachedLicense(
            id,
            storeGuid,
            license.Token,
            license.ValidUntilUtc,
            license.OfflineValidUntilUtc,
            DateTimeOffset.UtcNow));
        AccountStatusText.Text =
            $"Business: {id}\n" +
            $"Store: {storeGuid}\n" +
            $"Доступ до: {license.ValidUntilUtc.LocalDateTime:g}\n" +
            $"Offline до: {license.OfflineValidUntilUtc.LocalDateTime:g}";
        ApplyLauncherSurface();
    }

    /// <summary>
    /// Cashier mode forces Main. Choosing Auth or Payment unlocks setup, and choosing Main locks it
    /// again.
    /// </summary>
    private void ShowView(LauncherView view)
    {
        if (cashierLauncherMode && view != LauncherView.Main)
        {
            view = LauncherView.Main;
        }

        currentView = view;
        setupUnlocked = view != LauncherView.Main;
        ApplyLauncherSurface();
    }

    /// <summary>
    /// Returns without changes when PrimaryActionButton is not set. Cashier mode shows the hero and
    /// cashier panels. Full mode shows Auth or Payment only when setup is unlocked and that view is
    /// current, and otherwise the hero and main panels.
    /// </summary>
    private void ApplyLauncherSurface()
    {
        if (PrimaryActionButton is null)
        {
            return;
        }

        if (cashierLauncherMode)
        {
            currentView = LauncherView.Main;
            setupUnlocked = false;
        }

        var ready = GetUsableLicense() is not null;
        PrimaryActionButton.Content = ready ? "Открыть IXROTO" : "Начать настройку";
        CashierModeButton.Content = cashierLauncherMode ? "Режим кассира включен" : "Режим кассира";

        var setupVisible = !cashierLauncherMode && setupUnlocked;
        var authVisible = setupVisible && currentView == LauncherView.Auth;
        var paymentVisible = setupVisible && currentView == LauncherView.Payment;
        var mainVisible = !cashierLauncherMode && !authVisible && !paymentVisible;

        HeroPanel.Visibility = cashierLauncherMode || mainVisible ? Visibility.Visible : Visibility.Collapsed;
        MainPanel.Visibility = mainVisible ? Visibility.Visible : Visibility.Collapsed;
        CashierOnlyPanel.Visibility = cashierLauncherMode ? Visibility.Visible : Visibility.Collapsed;
        AuthPanel.Visibility = authVisible ? Visibility.Visible : Visibility.Collapsed;
        PaymentPanel.Visibility = paymentVisible ? Visibility.Visible : Visibility.Collapsed;

        TariffButton.Visibility = cashierLauncherMode ? Visibility.Collapsed : Visibility.Visible;
        // Here login means a known business id or a license file, not a valid token. A payment
        // form can therefore show while the server would answer 401.
        var loggedIn = IsLoggedIn();
        PaymentLoginHint.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;
        PaymentFormPanel.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Counts an in-memory business id or a cached license file, whatever the token state or
    /// expiry.
    /// </summary>
    private bool IsLoggedIn() => businessId is not null || licenseCache.Exists();

    private async void OpenPayment_Click(object sender, RoutedEventArgs e)
    {
        if (cashierLauncherMode)
        {
            SetStatus("Тарифы и оплата доступны только в полном режиме launcher.");
            return;
        }

        ShowView(LauncherView.Payment);
        SetStatus(IsLoggedIn()
            ? "Выберите тариф и отправьте заявку на оплату."
            : "Сначала войдите в аккаунт, затем отправьте заявку на оплату.");

        if (plans.Count == 0)
        {
            await RefreshPlansAsync();
        }
    }

    private void OpenAuth_Click(object sender, RoutedEventArgs e)
    {
        if (cashierLauncherMode)
        {
            SetStatus("Вход и регистрация доступны только в полном режиме launcher.");
            return;
        }

        ShowView(LauncherView.Auth);
        SetStatus("Войдите в аккаунт или создайте новый бизнес.");
    }

    private void BackToMain_Click(object sender, RoutedEventArgs e)
    {
        ShowView(LauncherView.Main);
    }

    private void AuthContinue_Click(object sender, RoutedEventArgs e)
    {
        ShowView(LauncherView.Main);
        SetStatus("Аккаунт готов. Откройте IXROTO, когда будете готовы.");
    }

    private void SelectPlan_Click(object sender, RoutedEventArgs e)
    {
        // Plan rows carry their PlanChoice as DataContext. Clicks from anything else are ignored.
        if (sender is Button { DataContext: PlanChoice plan })
        {
            PlanCombo.SelectedItem = plan;
            SetStatus($"Выбран тариф: {plan.Display}. Заполните данные плательщика и отправьте заявку.");
        }
    }

    /// <summary>
    /// Reloads the cache on each call, so an expiry passing while the window is open takes effect
    /// at the next check. Both dates must be in the future. A license valid for 30 more days whose
    /// offline date has passed is not usable.
    /// </summary>
    private CachedLicense? GetUsableLicense()
    {
        var cached = licenseCache.Load();
        if (cached is null)
        {
            return null;
        }

        var now = DateTimeOffset.UtcNow;
        return cached.ValidUntilUtc >= now && cached.OfflineValidUntilUtc >= now ? cached : null;
    }

    /// <summary>
    /// Only the text "cashier", trimmed and compared ignoring case, turns the mode on. A missing or
    /// unreadable file means full mode.
    /// </summary>
    private bool LoadCashierMode()
    {
        try
        {
            return File.Exists(launcherModePath)
                && string.Equals(File.ReadAllText(launcherModePath).Trim(), "cashier", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Turning the mode off writes "full" rather than deleting the file.
    /// </summary>
    private void SaveCashierMode(bool enabled)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(launcherModePath)!);
        File.WriteAllText(launcherModePath, enabled ? "cashier" : "full");
    }

    /// <summary>
    /// With a hash file present, the trimmed contents go to PasswordHasher.Verify and any exception
    /// counts as a mismatch. Without the file, the input is compared exactly with the environment
    /// variable, or with the default when that is unset.
    /// </summary>
    private bool VerifyLauncherPassword(string password)
    {
        if (File.Exists(launcherPasswordPath))
        {
            try
            {
                return PasswordHasher.Verify(password, File.ReadAllText(launcherPasswordPath).Trim());
            }
            catch
            {
                return false;
            }
        }

        var expectedPassword = Environment.GetEnvironmentVariable("IXROTO_LAUNCHER_ADMIN_PASSWORD") ?? DefaultLauncherPassword;
        return password == expectedPassword;
    }

    private bool HasCustomLauncherPassword() => File.Exists(launcherPasswordPath);

    private void SaveLauncherPassword(string password)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(launcherPasswordPath)!);
        File.WriteAllText(launcherPasswordPath, PasswordHasher.Hash(password));
    }

    /// <summary>
    /// Fills storeId from the cache as a side effect. It throws a message meant for the status line
    /// when neither memory nor cache knows a business.
    /// </summary>
    private Guid RequireBusiness()
    {
        if (businessId is not null)
        {
            return businessId.Value;
        }

        var cached = licenseCache.Load();
        if (cached is not null)
        {
            businessId = cached.BusinessId;
            storeId = cached.StoreId;
            return cached.BusinessId;
        }

        throw new InvalidOperationException("Сначала войдите или зарегистрируйте бизнес.");
    }

    /// <summary>
    /// In-memory ids take priority over the cached license. License enforcement is always
    /// requested, and the business and store ids are set only when known. Shell-executed targets
    /// get no variables at all.
    /// </summary>
    private void ApplyLaunchEnvironment(ProcessStartInfo startInfo)
    {
        if (startInfo.UseShellExecute)
        {
            // Environment variables cannot be passed through ShellExecute.
            return;
        }

        var cached = licenseCache.Load();
        var effectiveBusinessId = businessId ?? cached?.BusinessId;
        var effectiveStoreId = storeId ?? cached?.StoreId;

        startInfo.Environment["IXROTO_API_URL"] = ApiBase;
        startInfo.Environment["IXROTO_DEVICE_ID"] = deviceId;
        startInfo.Environment["IXROTO_REQUIRE_LICENSE"] = "true";
        if (!string.IsNullOrWhiteSpace(storeName))
        {
            startInfo.Environment["IXROTO_STORE_NAME"] = storeName!;
        }

        if (effectiveBusinessId is not null)
        {
            startInfo.Environment["IXROTO_BUSINESS_ID"] = effectiveBusinessId.Value.ToString();
        }

        if (effectiveStoreId is not null)
        {
            startInfo.Environment["IXROTO_STORE_ID"] = effectiveStoreId.Value.ToString();
        }
    }

    /// <summary>
    /// The catch order matters. Timeouts show a server-not-responding message, an expired session
    /// clears the token and opens Auth outside cashier mode, device limits show a dialog, and
    /// connection errors name ApiBase. Anything else, including ServerHttpException with its status
    /// and body, lands in the last catch. The busy ring is always reset.
    /// </summary>
    private async Task RunAsync(Func<Task> operation)
    {
        try
        {
            BusyRing.IsActive = true;
            await operation();
        }
        catch (OperationCanceledException)
        {
            SetStatus("Сервер не отвечает. Проверьте интернет-соединение и повторите.");
        }
        catch (SessionExpiredException ex)
        {
            SetAccessToken(null);
            if (!cashierLauncherMode)
            {
                ShowView(LauncherView.Auth);
            }

            SetStatus(ex.Message);
        }
        catch (DeviceLimitException ex)
        {
            await ShowDeviceLimitDialogAsync(ex);
        }
        catch (HttpRequestException ex)
        {
            SetStatus($"Нет связи с сервером ({ApiBase}): {ex.Message}");
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message);
        }
        finally
        {
            BusyRing.IsActive = false;
        }
    }

    /// <summary>
    /// Blank input clears the header and the stored session. Any other token is trimmed, put on the
    /// shared client and saved for the next start.
    /// </summary>
    private void SetAccessToken(string? token)
    {
        accessToken = string.IsNullOrWhiteSpace(token) ? null : token.Trim();
        http.DefaultRequestHeaders.Authorization = accessToken is null
            ? null
            : new AuthenticationHeaderValue("Bearer", accessToken);

        if (accessToken is null)
        {
            LauncherSessionStore.Clear();
        }
        else
        {
            LauncherSessionStore.Save(accessToken);
        }
    }

    /// <summary>
    /// The restored token is not checked here. The first API call answering 401 raises
    /// SessionExpiredException, and that handler clears it.
    /// </summary>
    private void RestoreSavedSession()
    {
        var saved = LauncherSessionStore.Load();
        if (saved is not null)
        {
            accessToken = saved;
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", saved);
        }
    }

    /// <summary>
    /// Each API call gets its own 20-second limit. When it runs out, the cancellation surfaces as
    /// OperationCanceledException, which RunAsync and IsTransientNetworkFailure both treat as a
    /// timeout.
    /// </summary>
    private async Task<TResponse> GetAsync<TResponse>(string path)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var response = await http.GetAsync(ApiBase + path, cts.Token);
        return await ReadResponseAsync<TResponse>(response);
    }

    private async Task<TResponse> PostAsync<TRequest, TResponse>(string path, TRequest request)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var response = await http.PostAsJsonAsync(ApiBase + path, request, JsonOptions, cts.Token);
        return await ReadResponseAsync<TResponse>(response);
    }

    /// <summary>
    /// The body is read before the status is examined so the 403 and error paths can use it. A 401
    /// always becomes SessionExpiredException. A 403 becomes DeviceLimitException only with a
    /// device_limit body and otherwise falls through as ServerHttpException. A literal JSON null
    /// body throws.
    /// </summary>
    private static async Task<TResponse> ReadResponseAsync<TResponse>(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new SessionExpiredException();
        }

        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            var limit = ParseDeviceLimitError(body);
            if (limit is not null)
            {
                throw limit;
            }
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new ServerHttpException(response.StatusCode, $"{(int)response.StatusCode}: {body}");
        }

        return JsonSerializer.Deserialize<TResponse>(body, JsonOptions)
            ?? throw new InvalidOperationException("API returned an empty response.");
    }

    /// <summary>
    /// Uses the server's message when present. Otherwise it builds one with Max, or with 3 when Max
    /// is 0 or less. A body that is not JSON returns null, so the caller raises the generic server
    /// error.
    /// </summary>
    private static DeviceLimitException? ParseDeviceLimitError(string body)
    {
        try
        {
            var envelope = JsonSerializer.Deserialize<DeviceLimitErrorBody>(body, JsonOptions);
            if (envelope is null || !string.Equals(envelope.Error, "device_limit", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var message = !string.IsNullOrWhiteSpace(envelope.Message)
                ? envelope.Message
                : $"Достигнут лимит устройств ({(envelope.Max > 0 ? envelope.Max : 3)}). Отключите одно из устройств в DORUADMIN или обратитесь в поддержку.";
            return new DeviceLimitException(message);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Mirrors the JSON error body with Web naming, so camelCase keys bind to these properties.
    /// </summary>
    private sealed record DeviceLimitErrorBody(string Error, int Max, string Message);

    private sealed class DeviceLimitException(string message) : Exception(message);

    private sealed class SessionExpiredException() : Exception("Сессия истекла. Войдите снова, чтобы продолжить.");

    /// <summary>
    /// Derives from InvalidOperationException so generic catch blocks still handle it. StatusCode
    /// lets IsTransientNetworkFailure pick out 5xx replies.
    /// </summary>
    private sealed class ServerHttpException(HttpStatusCode statusCode, string message) : InvalidOperationException(message)
    {
        public HttpStatusCode StatusCode { get; } = statusCode;
    }

    /// <summary>
    /// The status text is set before the dialog opens, so the message remains even when ShowAsync
    /// fails.
    /// </summary>
    private async Task ShowDeviceLimitDialogAsync(DeviceLimitException ex)
    {
        SetStatus(ex.Message);
        var dialog = new ContentDialog
        {
            Title = "Лимит устройств IXROTO",
            Content = new TextBlock
            {
                Text = $"{ex.Message}\n\nЭтот компьютер новый для вашего аккаунта, а все места уже заняты другими ПК. Уже работающие кассы продолжают работать как обычно.\n\nЧто можно сделать:\n• отключить неиспользуемый компьютер в DORUADMIN (раздел «Устройства»);\n• или позвонить в поддержку — мы поможем освободить место.",
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 460
            },
            CloseButtonText = "Понятно",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };

        try
        {
            await dialog.ShowAsync();
        }
        catch
        {
            // Inline status text already conveys the same message.
        }
    }

    /// <summary>
    /// Wrapped in a scroll viewer capped at 360 pixels so that long path-diagnostic lists stay
    /// readable.
    /// </summary>
    private async Task ShowLaunchFailureAsync(string title, string detail)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new ScrollViewer
            {
                Content = new TextBlock
                {
                    Text = detail,
                    TextWrapping = TextWrapping.WrapWholeWords
                },
                MaxHeight = 360
            },
            CloseButtonText = "Закрыть",
            XamlRoot = Content.XamlRoot
        };

        await dialog.ShowAsync();
    }

    private void SetStatus(string message) => StatusText.Text = message;

    /// <summary>
    /// Returns uppercase hex with no separators. Callers compare it with the server's value
    /// ignoring case.
    /// </summary>
    private static async Task<string> Sha256Async(string path)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Returns the first candidate executable that exists and marks build-output paths as
    /// development. When none exists, it falls back to "dotnet run" on a project file found by
    /// walking up from the launcher folder.
    /// </summary>
    private static IxrotoLaunchTarget? FindIxrotoApp()
    {
        foreach (var candidate in IxrotoAppExecutableCandidates())
        {
            if (File.Exists(candidate))
            {
                return new IxrotoLaunchTarget(
                    candidate,
                    string.Empty,
                    Path.GetDirectoryName(candidate) ?? AppContext.BaseDirectory,
                    UseShellExecute: false,
                    IsDevelopment: IsDevelopmentPath(candidate));
            }
        }

        var project = FindIxrotoAppProject();
        if (project is not null)
        {
            // The repo root is taken as two levels above the project folder, for example
            // src\Ixroto.App.WinUI gives the root, so "dotnet run" runs from there.
            var repoRoot = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(project)!, "..", ".."));
            return new IxrotoLaunchTarget("dotnet", $"run --project \"{project}\"", repoRoot, UseShellExecute: false, IsDevelopment: true);
        }

        return null;
    }

    private static IxrotoLaunchTarget? FindIxrotoErpApp()
    {
        foreach (var candidate in IxrotoErpExecutableCandidates())
        {
            if (File.Exists(candidate))
            {
                return new IxrotoLaunchTarget(
                    candidate,
                    string.Empty,
                    Path.GetDirectoryName(candidate) ?? AppContext.BaseDirectory,
                    UseShellExecute: false,
                    IsDevelopment: IsErpDevelopmentPath(candidate));
            }
        }

        var project = FindIxrotoErpProject();
        if (project is not null)
        {
            var repoRoot = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(project)!, "..", ".."));
            return new IxrotoLaunchTarget("dotnet", $"run --project \"{project}\"", repoRoot, UseShellExecute: false, IsDevelopment: true);
        }

        return null;
    }

    /// <summary>
    /// Each candidate is made into a full path and de-duplicated ignoring case, since locations
    /// such as the base folder and the canonical folder may coincide. The sequence is lazy, so the
    /// search stops at the first existing file.
    /// </summary>
    private static IEnumerable<string> IxrotoAppExecutableCandidates()
    {
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in RawIxrotoAppExecutableCandidates())
        {
            var full = Path.GetFullPath(candidate);
            if (seen.Add(full))
            {
                yield return full;
            }
        }
    }

    private static IEnumerable<string> IxrotoErpExecutableCandidates()
    {
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in RawIxrotoErpExecutableCandidates())
        {
            var full = Path.GetFullPath(candidate);
            if (seen.Add(full))
            {
                yield return full;
            }
        }
    }

    /// <summary>
    /// Search order: recorded install path, canonical folder, next to the launcher, under
    /// %LocalAppData%\IXROTO, newest exe under updates\, then each parent folder including build
    /// outputs.
    /// </summary>
    private static IEnumerable<string> RawIxrotoAppExecutableCandidates()
    {
        var installedDir = ReadInstallState()?.InstallPath;
        if (!string.IsNullOrWhiteSpace(installedDir))
        {
            yield return Path.Combine(installedDir, "Ixroto.App.WinUI.exe");
        }

        yield return Path.Combine(CanonicalInstallDir, "Ixroto.App.WinUI.exe");

        string baseDir = AppContext.BaseDirectory;
        yield return Path.Combine(baseDir, "Ixroto.App.WinUI.exe");
        yield return Path.Combine(baseDir, "Ixroto.App.WinUI", "Ixroto.App.WinUI.exe");

        string localAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXROTO");
        yield return Path.Combine(localAppData, "Ixroto.App.WinUI.exe");
        yield return Path.Combine(localAppData, "app", "Ixroto.App.WinUI.exe");

        string updates = Path.Combine(localAppData, "updates");
        if (Directory.Exists(updates))
        {
            // Among executables under updates, the most recently written is tried first.
            foreach (var updateCandidate in Directory
                         .EnumerateFiles(updates, "Ixroto.App.WinUI.exe", SearchOption.AllDirectories)
                         .OrderByDescending(File.GetLastWriteTimeUtc))
            {
                yield return updateCandidate;
            }
        }

        // Walks up to the drive root, with four candidates per level: the level itself, an app
        // subfolder, and the Debug and Release build outputs.
        var current = new DirectoryInfo(baseDir);
        while (current is not null)
        {
            yield return Path.Combine(current.FullName, "Ixroto.App.WinUI.exe");
            yield return Path.Combine(current.FullName, "Ixroto.App.WinUI", "Ixroto.App.WinUI.exe");
            yield return Path.Combine(current.FullName, "src", "Ixroto.App.WinUI", "bin", "Debug", "net9.0-windows10.0.19041.0", "Ixroto.App.WinUI.exe");
            yield return Path.Combine(current.FullName, "src", "Ixroto.App.WinUI", "bin", "Release", "net9.0-windows10.0.19041.0", "Ixroto.App.WinUI.exe");
            current = current.Parent;
        }
    }

    private static string? FindIxrotoAppProject()
    {
        for (DirectoryInfo? current = new DirectoryInfo(AppContext.BaseDirectory); current is not null; current = current.Parent)
        {
            var candidate = Path.Combine(current.FullName, "src", "Ixroto.App.WinUI", "Ixroto.App.WinUI.csproj");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Unlike the app search, this one starts at the launcher's own folder. install.json and the
    /// canonical install folder are not consulted.
    /// </summary>
    private static IEnumerable<string> RawIxrotoErpExecutableCandidates()
    {
        string baseDir = AppContext.BaseDirectory;
        yield return Path.Combine(baseDir, "Ixroto.Erp.WinUI.exe");
        yield return Path.Combine(baseDir, "Ixroto.Erp.WinUI", "Ixroto.Erp.WinUI.exe");

        string localAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXROTO");
        yield return Path.Combine(localAppData, "Ixroto.Erp.WinUI.exe");
        yield return Path.Combine(localAppData, "erp", "Ixroto.Erp.WinUI.exe");

        string updates = Path.Combine(localAppData, "updates");
        if (Directory.Exists(updates))
        {
            foreach (var updateCandidate in Directory
                         .EnumerateFiles(updates, "Ixroto.Erp.WinUI.exe", SearchOption.AllDirectories)
                         .OrderByDescending(File.GetLastWriteTimeUtc))
            {
                yield return updateCandidate;
            }
        }

        var current = new DirectoryInfo(baseDir);
        while (current is not null)
        {
            yield return Path.Combine(current.FullName, "Ixroto.Erp.WinUI.exe");
            yield return Path.Combine(current.FullName, "Ixroto.Erp.WinUI", "Ixroto.Erp.WinUI.exe");
            yield return Path.Combine(current.FullName, "src", "Ixroto.Erp.WinUI", "bin", "Debug", "net9.0-windows10.0.19041.0", "Ixroto.Erp.WinUI.exe");
            yield return Path.Combine(current.FullName, "src", "Ixroto.Erp.WinUI", "bin", "Release", "net9.0-windows10.0.19041.0", "Ixroto.Erp.WinUI.exe");
            current = current.Parent;
        }
    }

    private static string? FindIxrotoErpProject()
    {
        for (DirectoryInfo? current = new DirectoryInfo(AppContext.BaseDirectory); current is not null; current = current.Parent)
        {
            var candidate = Path.Combine(current.FullName, "src", "Ixroto.Erp.WinUI", "Ixroto.Erp.WinUI.csproj");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// The match is bounded by separators, so only a build output under src\Ixroto.App.WinUI\bin
    /// counts as development.
    /// </summary>
    private static bool IsDevelopmentPath(string path) =>
        path.Contains($"{Path.DirectorySeparatorChar}src{Path.DirectorySeparatorChar}Ixroto.App.WinUI{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase);

    private static bool IsErpDevelopmentPath(string path) =>
        path.Contains($"{Path.DirectorySeparatorChar}src{Path.DirectorySeparatorChar}Ixroto.Erp.WinUI{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lists the first 25 de-duplicated candidates, each marked by whether it exists, followed by
    /// the development project result.
    /// </summary>
    private static string IxrotoAppSearchDiagnostics()
    {
        var lines = new System.Text.StringBuilder();
        lines.AppendLine("Проверенные пути:");
        foreach (var candidate in IxrotoAppExecutableCandidates().Take(25))
        {
            lines.AppendLine($"{(File.Exists(candidate) ? "✓" : "×")} {candidate}");
        }

        var project = FindIxrotoAppProject();
        lines.AppendLine(project is null ? "× Ixroto.App.WinUI.csproj не найден для dev запуска." : $"✓ Dev project: {project}");
        return lines.ToString();
    }

    private static string IxrotoErpSearchDiagnostics()
    {
        var lines = new System.Text.StringBuilder();
        lines.AppendLine("Проверенные пути ERP:");
        foreach (var candidate in IxrotoErpExecutableCandidates().Take(25))
        {
            lines.AppendLine($"{(File.Exists(candidate) ? "OK" : "--")} {candidate}");
        }

        var project = FindIxrotoErpProject();
        lines.AppendLine(project is null ? "-- Ixroto.Erp.WinUI.csproj не найден для dev запуска." : $"OK Dev project: {project}");
        return lines.ToString();
    }

    /// <summary>
    /// Serialized with the Web options, so install.json uses camelCase keys. UpdatedAtUtc is
    /// written by the launcher, and the script only renames the file.
    /// </summary>
    private sealed record InstallState(string Version, string InstallPath, DateTimeOffset UpdatedAtUtc);
}
