/*
 * A settings screen is built entirely in code: the constructor takes shared services from
 * AppServices and stacks six cards in a scrolling column above a status line that is always
 * visible. Each card wires its own button handlers. Almost every handler catches its own
 * exceptions and reports progress, results and errors through SetStatus into the one bottom label.
 * OnAppearing subscribes to queue, scanner-link and updater events and refreshes the badges and
 * the update block; OnDisappearing removes the same handlers. The update block remembers which
 * updater state it was drawn for, so progress ticks during a download change only the bar and its
 * caption.
 */
using Microsoft.Maui.Controls;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Ixroto.Owner.Android.Pages.Pos;
using MauiColor = Microsoft.Maui.Graphics.Color;

namespace Ixroto.Owner.Android.Pages.More;

public sealed class SettingsPage : ContentPage
{
    /// <summary>
    /// Services are resolved once in the constructor and shared by every card builder and button
    /// handler below.
    /// </summary>
    private readonly SessionState session;
    private readonly ApiClient api;
    private readonly SnapshotStore snapshots;
    private readonly OfflineQueue queue;
    private readonly ScannerBridge scanner;
    private readonly AppUpdater updater;
    /// <summary>
    /// The single status line that SetStatus overwrites; each new message replaces the previous
    /// one.
    /// </summary>
    private readonly Label statusLabel;
    /// <summary>
    /// Rebuilt from scratch by RefillQueueBadges each time it runs, so it never accumulates stale
    /// badges.
    /// </summary>
    private readonly HorizontalStackLayout queueBadges = new() { Spacing = 8 };
    /// <summary>
    /// Only its Content is swapped when the link status changes, so the card layout around it stays
    /// put.
    /// </summary>
    private readonly ContentView bridgeBadgeHost = new() { VerticalOptions = LayoutOptions.Center };
    /// <summary>
    /// Its Content is replaced by BuildUpdateArea whenever a full rebuild is needed.
    /// </summary>
    private readonly ContentView updateArea = new();
    /// <summary>
    /// The updater state the current updateArea content was built for; it stays null until the
    /// first RefreshUpdateArea, so that first call always takes the full-rebuild path.
    /// </summary>
    private UpdateState? updateAreaState;
    // Живая полоска загрузки: пока идёт скачивание или проверка, обновляются
    // только она и подпись, а не весь блок.
    private ProgressBar? updateProgressBar;
    /// <summary>
    /// Set only by the downloading/verifying layout and cleared by every other layout, so it is
    /// non-null only while that layout is on screen.
    /// </summary>
    private Label? updateProgressLabel;

    public SettingsPage()
    {
        // All six services must be assigned before the cards are built, because UpdatesCard and
        // DataCard read updater and queue while the constructor is still running.
        session = AppServices.Get<SessionState>();
        api = AppServices.Get<ApiClient>();
        snapshots = AppServices.Get<SnapshotStore>();
        queue = AppServices.Get<OfflineQueue>();
        scanner = AppServices.Get<ScannerBridge>();
        updater = AppServices.Get<AppUpdater>();
        Title = "Настройки";
        BackgroundColor = Theme.Background;

        // Created before the cards so the label exists by the time any handler calls SetStatus.
        statusLabel = UI.Muted("Готово.");
        // Two rows: the star row takes the remaining height for the scrolling cards, and the auto
        // row is sized to the status strip.
        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Star },     // контент прокручивается
                new RowDefinition { Height = GridLength.Auto }      // статус всегда на виду
            }
        };
        // Each card builder runs exactly once, here, so handlers and captured entries live for the
        // life of the page.
        root.Add(new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Microsoft.Maui.Thickness(16, 22, 16, 24),
                Spacing = 14,
                Children =
                {
                    ServerCard(), ScannerCard(), SecurityCard(), UpdatesCard(), DataCard(), AboutCard()
                }
            }
        }, 0, 0);
        // Строка статуса под прокруткой: видна при любой прокрутке.
        root.Add(new VerticalStackLayout
        {
            Children =
            {
                new BoxView { HeightRequest = 1, BackgroundColor = MauiColor.FromArgb("#EDF1F5") },
                new Border
                {
                    BackgroundColor = Microsoft.Maui.Graphics.Colors.White,
                    StrokeThickness = 0,
                    Padding = new Microsoft.Maui.Thickness(14, 10),
                    Content = statusLabel
                }
            }
        }, 0, 1);
        // The root grid becomes the page content only after both rows are filled.
        Content = root;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Removing before adding leaves exactly one subscription even if OnAppearing runs twice
        // without OnDisappearing; removing a handler that is not attached does nothing.
        queue.StatusChanged -= SetStatus;
        queue.StatusChanged += SetStatus;
        scanner.LinkStatusChanged -= RefreshBridgeBadge;
        scanner.LinkStatusChanged += RefreshBridgeBadge;
        updater.StateChanged -= OnUpdaterStateChanged;
        updater.StateChanged += OnUpdaterStateChanged;
        // Events are not received while the page is hidden, so the badges and the update block are
        // re-read from the services here.
        RefreshBridgeBadge();
        RefillQueueBadges();
        // Состояние обновления могло измениться, пока страница была скрыта.
        RefreshUpdateArea();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Detaches from the shared services so that a hidden page stops reacting to their events
        // and is no longer referenced by their delegates.
        queue.StatusChanged -= SetStatus;
        scanner.LinkStatusChanged -= RefreshBridgeBadge;
        updater.StateChanged -= OnUpdaterStateChanged;
    }

    // Нижний лист перехватывает «назад» через BottomSheet.TryDismissCurrent.
    protected override bool OnBackButtonPressed()
        => BottomSheet.TryDismissCurrent() || base.OnBackButtonPressed();

    private View ServerCard()
    {
        // Prefilled with the stored address; the field is edited freely and nothing is saved until
        // the user presses save.
        var apiEntry = UI.Entry("Адрес сервера, например pos-server.example", session.ApiUrl);
        apiEntry.Keyboard = Microsoft.Maui.Keyboard.Url;
        var test = UI.SoftButton("Проверить связь");
        // Probes the address typed in the form without saving it. A non-success reply shows its
        // numeric code (for example, a 503 answer becomes "HTTP 503"). Network errors land in the
        // catch, which matters because this is an async void event handler.
        test.Clicked += async (_, _) =>
        {
            var url = Formats.NormalizeApiUrl(apiEntry.Text);
            SetStatus($"Проверяем {url}...");
            try
            {
                // Uses the shared HttpClient directly, not an authorized request, so the health
                // check carries no session token.
                using var response = await ApiClient.Http.GetAsync($"{url}/api/health");
                SetStatus(response.IsSuccessStatusCode ? "Сервер доступен."
                    : $"Сервер ответил с ошибкой: HTTP {(int)response.StatusCode}.");
            }
            catch (Exception ex) { SetStatus($"Сервер недоступен: {Formats.Friendly(ex)}"); }
        };

        var save = UI.PrimaryButton("Сохранить адрес");
        // Saves with no connectivity check and writes the normalized form back into the entry, so
        // the field shows exactly what was stored.
        save.Clicked += (_, _) =>
        {
            var url = Formats.NormalizeApiUrl(apiEntry.Text);
            session.ApiUrl = url;
            apiEntry.Text = url;
            SetStatus($"Адрес сервера сохранён: {url}");
        };

        return UI.Card(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UI.TitleWithIcon("\uE429", Theme.AccentTeal, Theme.AccentTealSoft, "Сервер"),
                UI.Muted("Меняйте адрес только по инструкции поддержки IXROTO."),
                apiEntry,
                new Grid
                {
                    ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
                    ColumnSpacing = 8,
                    Children = { { test, 0, 0 }, { save, 1, 0 } }
                }
            }
        });
    }

    private View ScannerCard()
    {
        // Both fields start from the bridge's saved values, not from anything typed earlier on
        // another page instance.
        var hostEntry = UI.Entry("IP ПК, например 192.168.43.20:51337", scanner.SavedHost);
        var tokenEntry = UI.Entry("Код связи с ПК", scanner.SavedToken);

        var test = UI.SoftButton("Проверить");
        test.Clicked += async (_, _) =>
        {
            // Null text becomes null after the conditional Trim, and IsNullOrWhiteSpace then
            // treats it the same as blank input.
            var host = hostEntry.Text?.Trim();
            var token = tokenEntry.Text?.Trim();
            if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(token))
            {
                SetStatus("Укажите IP ПК и код связи.");
                return;
            }

            // Сохраняем сразу и проверяем по тому, что в форме; прежние
            // источники адреса и кода возвращаются после проверки.
            Preferences.Default.Set("pcScannerHost", host);
            Preferences.Default.Set("pcScannerToken", token);
            // The bridge's current host and token sources are kept so they can be put back
            // afterwards; meanwhile TestConnectionAsync reads the two form fields at the moment it
            // asks.
            var previousHost = scanner.HostProvider;
            var previousToken = scanner.TokenProvider;
            scanner.HostProvider = () => hostEntry.Text;
            scanner.TokenProvider = () => tokenEntry.Text;
            try
            {
                SetStatus("Проверяем связь с ПК...");
                // Only the message is used; the success flag is discarded, and the link badge
                // learns the outcome through LinkStatusChanged instead.
                var (_, message) = await scanner.TestConnectionAsync();
                SetStatus(message);
            }
            catch (Exception ex) { SetStatus($"Проверка не удалась: {Formats.Friendly(ex)}"); }
            finally
            {
                // Restored in finally, so a thrown test still leaves the bridge on its previous
                // host and token sources.
                scanner.HostProvider = previousHost;
                scanner.TokenProvider = previousToken;
            }
        };

        // Поиск в сети: сначала широковещательный запрос, затем перебор
        // подсети с сохранённым кодом связи.
        var discover = UI.SoftButton("Найти ПК в сети");
        discover.ImageSource = new FontImageSource { FontFamily = "MaterialIcons", Glyph = "\uE8B6", Color = Theme.Primary, Size = 20 };
        discover.ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 8);
        // Tries a broadcast lookup first and falls back to a subnet scan only when it returns
        // null. A host that is found is saved and then tested with the same temporary provider
        // swap that the test button uses.
        discover.Clicked += async (_, _) =>
        {
            try
            {
                SetStatus("Ищем ПК в сети...");
                // With CancellationToken.None the page itself never cancels or times out the
                // search; any limit comes from the bridge.
                var found = await scanner.DiscoverDesktopAsync(System.Threading.CancellationToken.None);
                if (found is null)
                {
                    SetStatus("ПК не отвечает на broadcast, сканируем подсеть...");
                    // The subnet scan uses the bridge's saved token, not whatever is currently
                    // typed in the token field.
                    found = await scanner.ScanSubnetForDesktopAsync(scanner.SavedToken, System.Threading.CancellationToken.None);
                }
                if (found is null)
                {
                    SetStatus("ПК не найден. Убедитесь, что IXROTO открыт на компьютере и оба устройства в одной сети.");
                    return;
                }

                // Only the host is written to preferences here; the token keeps whatever value was
                // saved before.
                hostEntry.Text = found;
                Preferences.Default.Set("pcScannerHost", found);
                // Same save-and-restore pattern as the test handler, so the connection test checks
                // the discovered host together with the token in the form.
                var previousHost = scanner.HostProvider;
                var previousToken = scanner.TokenProvider;
                scanner.HostProvider = () => hostEntry.Text;
                scanner.TokenProvider = () => tokenEntry.Text;
                try
                {
                    SetStatus($"ПК найден: {found}. Проверяем связь...");
                    var (_, message) = await scanner.TestConnectionAsync();
                    SetStatus($"ПК найден: {found}. {message}");
                }
                finally
                {
                    scanner.HostProvider = previousHost;
                    scanner.TokenProvider = previousToken;
                }
            }
            catch (Exception ex) { SetStatus($"Поиск не удался: {Formats.Friendly(ex)}"); }
        };

        // Отсканировать QR с экрана desktop: код связи вводить не придётся вовсе.
        var pairQr = UI.SoftButton("Сканировать QR с ПК");
        pairQr.ImageSource = new FontImageSource { FontFamily = "MaterialIcons", Glyph = "\uF206", Color = Theme.Primary, Size = 20 };
        pairQr.ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 8);
        pairQr.Clicked += async (_, _) =>
        {
            try
            {
                // The callback starts ApplyPairingQrAsync without awaiting it; that method catches
                // its own exceptions, so a discarded task does not lose errors silently.
                await ScannerPage.ShowAsync(this, payload => _ = ApplyPairingQrAsync(payload, hostEntry, tokenEntry), true, false);
            }
            catch (Exception ex) { SetStatus($"Сканер не открыт: {Formats.Friendly(ex)}"); }
        };

        // Явный статус связи: «Подключено», «Нет связи» или «Не проверено».
        bridgeBadgeHost.Content = LinkBadge(scanner.LinkStatus);

        return UI.Card(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                    ColumnSpacing = 8,
                    Children =
                    {
                        { UI.TitleWithIcon("\uF206", Theme.AccentIndigo, Theme.AccentIndigoSoft, "Связь с ПК (сканер)"), 0, 0 },
                        { bridgeBadgeHost, 1, 0 }
                    }
                },
                UI.Muted("На desktop IXROTO откройте кассу: внизу будут порт 51337 и код связи. Быстрее всего — отсканировать QR-код с экрана ПК."),
                pairQr,
                discover,
                hostEntry,
                tokenEntry,
                test
            }
        });
    }

    /// <summary>
    /// Ok and Failed get their own badges; every other status value falls through to the neutral
    /// "not checked" badge.
    /// </summary>
    private static Badge LinkBadge(BridgeLinkStatus status) => status switch
    {
        BridgeLinkStatus.Ok => Badge.Success("Подключено"),
        BridgeLinkStatus.Failed => Badge.Danger("Нет связи"),
        _ => Badge.Neutral("Не проверено")
    };

    /// <summary>
    /// Called from OnAppearing and from LinkStatusChanged; it replaces the host's content rather
    /// than mutating an existing badge.
    /// </summary>
    private void RefreshBridgeBadge() => bridgeBadgeHost.Content = LinkBadge(scanner.LinkStatus);

    /// <summary>
    /// Fills the scanner fields from a scanned pairing payload and then hands the listed addresses
    /// to the self-test page, which reports back the host it settled on.
    /// </summary>
    private async System.Threading.Tasks.Task ApplyPairingQrAsync(string payload, Entry hostEntry, Entry tokenEntry)
    {
        try
        {
            // A payload that does not parse as a pairing code yields null and stops here with a
            // status message; nothing is saved.
            var pairing = ScannerBridge.TryParsePairingQr(payload);
            if (pairing is null) { SetStatus("Это не QR-код IXROTO."); return; }

            // Код связи из QR:
            tokenEntry.Text = pairing.Token;
            // Первый адрес из QR; проверку адресов выполняет страница самотестирования.
            hostEntry.Text = pairing.Hosts[0];
            // The token is saved immediately, while the host is left unsaved here because the
            // self-test page reports which address actually answered.
            Preferences.Default.Set("pcScannerToken", pairing.Token);

            // The callback may arrive off the UI thread, so the entry and status updates are
            // posted to the main thread.
            await Navigation.PushModalAsync(new BridgeSelfTestPage(scanner, pairing, (ok, host, message) =>
            {
                // Если ни один адрес не ответил, host == null.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // When no address answered, host is null and the entry keeps the first address
                    // taken from the QR.
                    if (host is not null) hostEntry.Text = host;
                    SetStatus(message);
                });
            }));
        }
        catch (Exception ex) { SetStatus($"QR не применён: {Formats.Friendly(ex)}"); }
    }

    private View SecurityCard()
    {
        // The subtitle depends on the role, and the row's tap starts the password sheet.
        return UI.Card(new ListRow(
            "Сменить пароль",
            session.Role == Domain.UserRole.Owner ? "Пароль владельца IXROTO" : "Пароль вашего пользователя",
            trailing: new IconChip("\uEA67", Theme.AccentRose, Theme.AccentRoseSoft),
            tapped: () => ChangePasswordAsync()));
    }

    /// <summary>
    /// Смена пароля: сначала текущий пароль (его сервер проверит сам), затем
    /// дважды новый с проверкой совпадения. Запрос уходит с Bearer-токеном,
    /// пароль на устройстве не хранится.
    /// </summary>
    private async System.Threading.Tasks.Task ChangePasswordAsync()
    {
        try
        {
            // The role picks both the minimum length and the endpoint. For example, an owner
            // typing a 5-character password is rejected, while any other role would pass the
            // length check.
            bool isOwner = session.Role == Domain.UserRole.Owner;
            int minLength = isOwner ? 6 : 4;
            // Completed only after the server accepts the change; BottomSheet.ShowAsync receives
            // it, and failures leave it pending so the user can try again.
            var completion = new TaskCompletionSource<bool>();

            var currentEntry = UI.Entry("Текущий пароль", string.Empty, isPassword: true);
            var newEntry = UI.Entry($"Новый пароль (мин. {minLength} символов)", string.Empty, isPassword: true);
            var repeatEntry = UI.Entry("Повторите новый пароль", string.Empty, isPassword: true);
            var errorLabel = UI.Muted("");
            errorLabel.TextColor = Theme.Danger;
            var submit = UI.PrimaryButton("Сменить пароль");

            // Checks run in this order: length first, then a match with the repeat field. The
            // current password is not checked locally and may be empty; the server judges it.
            submit.Clicked += async (_, _) =>
            {
                try
                {
                    var @new = newEntry.Text ?? string.Empty;
                    if (@new.Length < minLength)
                    {
                        errorLabel.Text = $"Новый пароль должен быть не короче {minLength} символов.";
                        return;
                    }

                    if (@new != (repeatEntry.Text ?? string.Empty))
                    {
                        errorLabel.Text = "Пароли не совпадают.";
                        return;
                    }

                    // Disabled before the request to block double submits. Every failure path
                    // re-enables it, and it stays disabled after success.
                    submit.IsEnabled = false;
                    using var request = api.AuthorizedRequest(
                        HttpMethod.Put,
                        isOwner ? "/api/mobile/owner/password" : "/api/mobile/users/me/password");
                    // Only the current and new passwords are sent; the repeat field is used solely
                    // for the local match check.
                    request.Content = JsonContent.Create(
                        new ChangePasswordRequest(currentEntry.Text ?? string.Empty, @new),
                        options: ApiClient.JsonOptions);
                    using var response = await ApiClient.Http.SendAsync(request);
                    // The body is read before the status check so both branches can pull their
                    // text field from it.
                    var body = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        // Сервер отдаёт { error } — показываем его текст как есть.
                        errorLabel.Text = ExtractJsonText(body, "error")
                            ?? $"Пароль не изменён. HTTP {(int)response.StatusCode}";
                        submit.IsEnabled = true;
                        return;
                    }

                    // Prefers the server's message text and falls back to a fixed phrase when the
                    // body has none.
                    SetStatus(ExtractJsonText(body, "message") ?? "Пароль обновлен.");
                    completion.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    errorLabel.Text = $"Нет связи с сервером: {Formats.Friendly(ex)}";
                    submit.IsEnabled = true;
                }
            };

            var content = new VerticalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    UI.Muted(isOwner
                        ? "Пароль владельца используется для входа в IXROTO на всех устройствах."
                        : "Пароль вашего пользователя в этой аптеке."),
                    currentEntry, newEntry, repeatEntry, errorLabel, submit
                }
            };

            // Any exception from opening the sheet itself is reported by the outer catch.
            await BottomSheet.ShowAsync(this, "Сменить пароль", content, completion);
        }
        catch (Exception ex) { SetStatus($"Пароль не изменён: {Formats.Friendly(ex)}"); }
    }

    /// <summary>Достаёт строковое поле из JSON-ответа сервера ({ error }/{ message }).</summary>
    private static string? ExtractJsonText(string json, string property)
    {
        // Returns null on an empty or invalid body, on a non-object root (TryGetProperty throws
        // and is caught), on a missing property, and on a non-string value (GetString throws); a
        // JSON null value yields null.
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.TryGetProperty(property, out var value) ? value.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    private View UpdatesCard()
    {
        // Fills updateArea before the card wraps it, so the block is never empty on first display.
        RefreshUpdateArea();
        return UI.Card(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UI.TitleWithIcon("\uE5D5", Theme.AccentEmerald, Theme.AccentEmeraldSoft, "Обновления"),
                UI.Muted($"Текущая версия: {AppInfo.Current.VersionString}"),
                updateArea
            }
        });
    }

    // StateChanged может прийти не с потока UI — блок перестраивается на главном потоке.
    private void OnUpdaterStateChanged() =>
        MainThread.BeginInvokeOnMainThread(RefreshUpdateArea);

    // Пока идёт скачивание или проверка, блок не перестраивается: обновляются
    // только полоска и подпись. В остальных состояниях блок строится заново.
    private void RefreshUpdateArea()
    {
        // Fast path: both the drawn state and the new state use the progress layout and the bar
        // exists, so only the values change. For example, going from Downloading to Verifying
        // keeps the same bar, while going from Downloading to Ready rebuilds the block.
        if (SharesDownloadLayout(updateAreaState)
            && SharesDownloadLayout(updater.CurrentState)
            && updateProgressBar is not null)
        {
            // The state is recorded on the fast path too, so the next comparison is made against
            // the latest state.
            updateAreaState = updater.CurrentState;
            updateProgressBar.Progress = updater.Progress;
            if (updateProgressLabel is not null)
                updateProgressLabel.Text = ProgressCaption();
            return;
        }

        updateAreaState = updater.CurrentState;
        updateArea.Content = BuildUpdateArea();
    }

    /// <summary>
    /// A null state (nothing drawn yet) counts as not sharing the layout.
    /// </summary>
    private static bool SharesDownloadLayout(UpdateState? state)
        => state is UpdateState.Downloading or UpdateState.Verifying;

    /// <summary>
    /// Progress is scaled by 100 and rounded; for example, 0.437 becomes 43.7, then 44, shown as
    /// "Загружено 44%".
    /// </summary>
    private string ProgressCaption() => $"Загружено {(int)Math.Round(updater.Progress * 100)}%";

    private View BuildUpdateArea()
    {
        switch (updater.CurrentState)
        {
            case UpdateState.Downloading:
            case UpdateState.Verifying:
                // Stored in fields so the fast path in RefreshUpdateArea can update them in place
                // on later ticks.
                updateProgressBar = new ProgressBar { Progress = updater.Progress, ProgressColor = Theme.Primary };
                updateProgressLabel = UI.Muted(ProgressCaption());
                var downloading = new VerticalStackLayout
                {
                    Spacing = 8,
                    Children =
                    {
                        new Label
                        {
                            Text = $"Новая версия: {updater.AvailableVersion}",
                            FontSize = 16, FontAttributes = FontAttributes.Bold,
                            TextColor = Theme.TextPrimary
                        }
                    }
                };
                // Release notes are added only when they are non-blank, and the check just made is
                // what justifies the null-forgiving operators.
                if (!string.IsNullOrWhiteSpace(updater.Available?.ReleaseNotes))
                    downloading.Children.Add(UI.Muted(updater.Available!.ReleaseNotes!));
                downloading.Children.Add(updateProgressBar);
                downloading.Children.Add(updateProgressLabel);
                return downloading;

            case UpdateState.Ready:
                // Clearing both fields here and in the other non-progress layouts keeps the fast
                // path from touching controls that are no longer on screen.
                updateProgressBar = null;
                updateProgressLabel = null;
                var install = UI.PrimaryButton("Установить");
                install.Clicked += (_, _) => updater.Install();
                return new VerticalStackLayout
                {
                    Spacing = 10,
                    Children =
                    {
                        Badge.Success($"Скачано {updater.AvailableVersion}"),
                        UI.Muted("Нажмите «Установить» и подтвердите обновление — приложение перезапустится."),
                        install
                    }
                };

            case UpdateState.Failed:
                updateProgressBar = null;
                updateProgressLabel = null;
                var failed = UI.Muted(updater.StatusMessage ?? "Не удалось получить обновление.");
                failed.TextColor = Theme.Danger;
                var retry = UI.PrimaryButton("Повторить");
                // When a version is already known, the retry downloads it again; otherwise it
                // repeats the check.
                retry.Clicked += async (_, _) =>
                {
                    try
                    {
                        if (updater.Available is not null)
                            await updater.DownloadAsync();
                        else
                            await updater.CheckAsync(false);
                    }
                    catch (Exception ex) { SetStatus($"Повтор не удался: {Formats.Friendly(ex)}"); }
                };
                return new VerticalStackLayout { Spacing = 10, Children = { failed, retry } };

            // Covers every state not listed above, including UpToDate, which adds a success badge
            // above the check button.
            default:
                updateProgressBar = null;
                updateProgressLabel = null;
                var check = UI.PrimaryButton("Проверить обновления");
                check.Clicked += async (_, _) =>
                {
                    try
                    {
                        // Disabled for the duration of the check and re-enabled in finally; if the
                        // state changes meanwhile, the event may replace the whole block anyway.
                        check.IsEnabled = false;
                        SetStatus("Проверяем обновления...");
                        await updater.CheckAsync(false);
                        // Falls back to "Готово." when the updater leaves no message.
                        SetStatus(updater.StatusMessage ?? "Готово.");
                    }
                    catch (Exception ex) { SetStatus($"Проверка не удалась: {Formats.Friendly(ex)}"); }
                    finally { check.IsEnabled = true; }
                };
                var idle = new VerticalStackLayout { Spacing = 10 };
                // После успешной проверки — явный ответ, даже когда нечего скачивать.
                if (updater.CurrentState == UpdateState.UpToDate)
                    idle.Children.Add(Badge.Success("У вас последняя версия"));
                idle.Children.Add(check);
                return idle;
        }
    }

    private View DataCard()
    {
        var refresh = UI.SoftButton("Обновить справочник");
        // Shows whatever message RefreshAsync returns; the success flag is discarded.
        refresh.Clicked += async (_, _) =>
        {
            SetStatus("Обновляем справочник...");
            var (_, message) = await snapshots.RefreshAsync();
            SetStatus(message);
        };

        var sync = UI.SoftButton("Синхронизировать");
        // Runs in order: pending sales, then receipts (only if any are queued), then scans waiting
        // for the PC, and finally recounts the badges. Null messages leave the previous status in
        // place.
        sync.Clicked += async (_, _) =>
        {
            try
            {
                var (_, message) = await queue.SyncPendingSalesAsync(false);
                if (message is not null) SetStatus(message);
                // Receipts are sent only if the queue holds any, so an empty receipt queue
                // produces no extra request or message.
                if (queue.PendingReceipts.Count > 0)
                {
                    var (_, receiptMessage) = await queue.SyncPendingReceiptsAsync(false);
                    if (receiptMessage is not null) SetStatus(receiptMessage);
                }
                // Scans are flushed even when the sales or receipts steps report failure, as long
                // as neither step throws.
                await scanner.FlushPendingScansAsync();
                RefillQueueBadges();
            }
            catch (Exception ex) { SetStatus($"Синхронизация не завершена: {Formats.Friendly(ex)}"); }
        };

        // Индикаторы очереди: сколько продаж, приёмок и сканов ждёт отправки.
        // Заполняются при показе страницы и после синхронизации.
        RefillQueueBadges();

        return UI.Card(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UI.TitleWithIcon("\uE627", Theme.AccentSky, Theme.AccentSkySoft, "Данные"),
                queueBadges,
                refresh,
                sync
            }
        });
    }

    /// <summary>
    /// Clear then add keeps exactly three badges, each reading the current queue count.
    /// </summary>
    private void RefillQueueBadges()
    {
        queueBadges.Children.Clear();
        queueBadges.Children.Add(Badge.Neutral($"Продаж в очереди: {queue.PendingSales.Count}"));
        queueBadges.Children.Add(Badge.Neutral($"Приёмок: {queue.PendingReceipts.Count}"));
        queueBadges.Children.Add(Badge.Neutral($"Сканов к ПК: {queue.PendingScans.Count}"));
    }

    private View AboutCard()
    {
        // The version, server address and device id are read once, when the card is built; saving
        // a new address later does not change this text.
        return UI.Card(new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                UI.TitleWithIcon("\uE873", Theme.AccentAmber, Theme.AccentAmberSoft, "О приложении"),
                UI.Muted($"Версия: {AppInfo.Current.VersionString}"),
                UI.Muted($"Сервер: {session.ApiUrl}"),
                UI.Muted($"Устройство: {session.DeviceId()}")
            }
        });
    }

    /// <summary>
    /// Also subscribed directly to queue.StatusChanged, so queue messages and handler messages
    /// share the same line, and whichever comes last is the one shown.
    /// </summary>
    private void SetStatus(string message) => statusLabel.Text = message;
}
