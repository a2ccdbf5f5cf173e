/*
 * Builds the settings screen that shows the signed-in account and lets an owner or admin turn
 * supplier mode on, edit the supplier profile or turn it off. The constructor lays out a scrolling
 * column above a pinned status bar and draws the mode card from the supply service's cached
 * status; OnAppearing then fetches a fresh status and redraws the card inside modeHost. Enabling
 * and profile edits run in bottom sheets whose buttons check the input, call the supply service
 * and complete a TaskCompletionSource that BottomSheet.ShowAsync waits on. After enabling or
 * disabling, ApplyToggleResponseAsync reads the returned status and resets the app root to the
 * owner shell. The mode snapshot and the modeFresh flag are the state these paths share.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Ixroto.Domain;
using Ixroto.Application.Suppliers;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Ixroto.Owner.Android.Pages.More;

/// <summary>
/// More &gt; «Настройки»: данные IXROTO-аккаунта и режим поставщика («IXROTO ERP»).
/// Быстрого тумблера не делаем: включение требует подтверждения названия поставщика
/// (автозаполняется названием организации), а выключение — двух нажатий.
/// </summary>
public sealed class ErpSettingsPage : ContentPage
{
    private readonly SessionState session = AppServices.Get<SessionState>();
    private readonly SupplyService supply = AppServices.Get<SupplyService>();
    private readonly Label statusLabel;
    /// <summary>
    /// Last known supplier-mode status. Null means the status is unknown, and the card then offers
    /// a retry instead of any actions.
    /// </summary>
    private SupplierModeStatusDto? mode;
    /// <summary>
    /// Becomes true only once GetModeAsync returns a non-null status, and nothing here sets it
    /// back. Until then the card marks the status as saved data.
    /// </summary>
    private bool modeFresh;
    /// <summary>
    /// Added to the layout once in the constructor. Every render replaces only its Content, so the
    /// card can be rebuilt without touching the rest of the page.
    /// </summary>
    private readonly ContentView modeHost = new ContentView();

    public ErpSettingsPage()
    {
        Title = "Настройки";
        BackgroundColor = Theme.Background;
        statusLabel = UI.Muted("Готово.");

        // The star row takes the remaining height for the scrolling content, and the auto row
        // keeps the status bar pinned below it.
        var root = new Grid { RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
        var scroll = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Children =
                {
                    UI.GradientHeader("Настройки", session.BusinessName),
                    new VerticalStackLayout
                    {
                        Padding = new Thickness(16, 14, 16, 24), Spacing = 14,
                        Children = { SessionCard(), modeHost },
                    },
                },
            },
        };
        root.Add(scroll, 0, 0);
        var statusBar = new VerticalStackLayout
        {
            Children =
            {
                new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") },
                new Border
                {
                    BackgroundColor = Colors.White, StrokeThickness = 0,
                    Padding = new Thickness(14, 10), Content = statusLabel,
                },
            },
        };
        root.Add(statusBar, 0, 1);
        Content = root;

        // Seeds the card from the cache so something shows before the network answers. If the
        // cache is null, the unknown-state card appears first and OnAppearing swaps it for a
        // skeleton.
        mode = supply.CachedStatus;
        RenderModeCard();
    }

    /// <summary>
    /// An exception escaping an async void override cannot be awaited by the caller, so the catch
    /// turns any refresh failure into a status-bar message.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try { await RefreshModeAsync(); }
        catch (Exception ex) { SetStatus($"Ошибка обновления: {Formats.Friendly(ex)}"); }
    }

    /// <summary>
    /// Back first tries to close an open bottom sheet. Normal back navigation runs only when
    /// TryDismissCurrent returns false.
    /// </summary>
    protected override bool OnBackButtonPressed() => BottomSheet.TryDismissCurrent() || base.OnBackButtonPressed();

    private void SetStatus(string message) => statusLabel.Text = message;

    /// <summary>
    /// Only Owner and Admin may enable, disable or edit supplier mode. Other roles get an
    /// explanatory line in place of the buttons.
    /// </summary>
    private bool CanToggle => session.Role is UserRole.Owner or UserRole.Admin;

    // --- Account card ----------------------------------------------------------------

    private View SessionCard()
    {
        // If the owner name is blank, the business name is used. If both are blank, the label
        // below falls back to "Аккаунт IXROTO".
        string title = string.IsNullOrWhiteSpace(session.OwnerName) ? session.BusinessName : session.OwnerName;
        var subtitleParts = new List<string>();
        // The subtitle holds only the business name when one is present. Otherwise it shows
        // "IXROTO ERP".
        if (!string.IsNullOrWhiteSpace(session.BusinessName)) subtitleParts.Add(session.BusinessName);

        var row = new Grid { ColumnSpacing = 12, ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        // The avatar receives the raw title, which can still be blank when both names are missing.
        row.Add(new Avatar(title, 52), 0, 0);
        row.Add(new VerticalStackLayout
        {
            Spacing = 2, VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label { Text = string.IsNullOrWhiteSpace(title) ? "Аккаунт IXROTO" : title, TextColor = Theme.TextPrimary, FontAttributes = FontAttributes.Bold, FontSize = 16, LineBreakMode = LineBreakMode.TailTruncation },
                UI.Muted(subtitleParts.Count == 0 ? "IXROTO ERP" : string.Join(" · ", subtitleParts)),
            },
        }, 1, 0);
        row.Add(Badge.Teal(Formats.RoleTitle(session.Role)), 2, 0);

        // Двухэтапный выход: первое нажатие просит подтверждение, второе выходит.
        var logout = UI.SoftButton("Выйти из аккаунта");
        logout.BackgroundColor = Theme.AccentRoseSoft;
        logout.TextColor = Theme.AccentRose;
        // The flag is captured by the handler and built once with the card. Nothing here resets
        // it, so after the first tap every later tap logs out.
        bool armed = false;
        logout.Clicked += async (_, _) =>
        {
            if (!armed)
            {
                armed = true;
                logout.Text = "Точно выйти?";
                return;
            }
            // The token is cleared before the root is replaced, so the login screen starts without
            // a stored session.
            await session.ClearTokenAsync();
            AppRoot.SetRoot(RootKind.Login);
        };

        return UI.Card(new VerticalStackLayout { Spacing = 12, Children =
        {
            UI.TitleWithIcon("\uE853", Theme.AccentTeal, Theme.AccentTealSoft, "Аккаунт"),
            row,
            logout,
        } });
    }

    // --- IXROTO ERP mode card ------------------------------------------------------------

    private async Task RefreshModeAsync()
    {
        // The skeleton appears only when there is nothing to show. With a known status, the old
        // card stays visible while the fetch runs.
        if (mode is null)
        {
            modeHost.Content = SkeletonView.SkeletonList(2);
        }
        // A null result keeps both the previous status and its freshness. The card is still
        // re-rendered, which replaces a skeleton with the unknown-state card if the status is
        // still null.
        SupplierModeStatusDto? fresh = await supply.GetModeAsync();
        if (fresh is not null)
        {
            mode = fresh;
            modeFresh = true;
        }
        RenderModeCard();
    }

    /// <summary>
    /// Rebuilds the whole card from mode in one of four forms: unknown, suspended, enabled with a
    /// profile, or a prompt to enable. The prompt also covers the case where Enabled is true but
    /// Profile is null.
    /// </summary>
    private void RenderModeCard()
    {
        var card = new VerticalStackLayout { Spacing = 12 };
        card.Children.Add(UI.TitleWithIcon("\uE558", Theme.AccentIndigo, Theme.AccentIndigoSoft, "Режим поставщика"));

        if (mode is null)
        {
            card.Children.Add(new EmptyStateView(
                "\uE627", "Статус режима поставщика пока неизвестен. Проверьте подключение.",
                "Обновить", () => RefreshModeAsync(), Theme.AccentRose, Theme.AccentRoseSoft));
            modeHost.Content = UI.Card(card);
            return;
        }

        var states = new HorizontalStackLayout { Spacing = 8 };
        // Suspension takes precedence over the enabled flag. For example, Suspended = true with
        // Enabled = true shows only "Приостановлен".
        states.Add(mode.Suspended ? Badge.Danger("Приостановлен") : mode.Enabled ? Badge.Success("Включён") : Badge.Neutral("Выключен"));
        if (!modeFresh) states.Add(Badge.Neutral("сохранённые данные"));
        card.Children.Add(states);

        // A suspended mode shows no actions for any role.
        if (mode.Suspended)
        {
            card.Children.Add(UI.Muted("Режим поставщика приостановлен администратором IXROTO. Обратитесь в поддержку."));
            modeHost.Content = UI.Card(card);
            return;
        }

        if (mode.Enabled && mode.Profile is { } profile)
        {
            card.Children.Add(ProfileRow("Название", profile.Name));
            if (!string.IsNullOrWhiteSpace(profile.Phone)) card.Children.Add(ProfileRow("Телефон", profile.Phone));
            if (!string.IsNullOrWhiteSpace(profile.Region)) card.Children.Add(ProfileRow("Регион", profile.Region));
            card.Children.Add(ProfileRow("Email", profile.ContactEmail));
            // A null or zero minimum is hidden. A value of 150 is shown through MoneyText.
            if (profile.MinOrderTotal is decimal minOrderTotal && minOrderTotal > 0)
                card.Children.Add(ProfileRow("Минимальная сумма заказа", Formats.MoneyText(minOrderTotal)));
            card.Children.Add(UI.Muted("Аптеки-партнёры видят это название в своих поставках."));
            if (CanToggle)
            {
                var editButton = UI.SoftButton("Изменить профиль");
                editButton.Clicked += async (_, _) => await OpenProfileSheetAsync(profile);
                card.Children.Add(editButton);

                var disable = UI.SoftButton("Выключить режим поставщика");
                disable.BackgroundColor = Theme.DangerSoft;
                disable.TextColor = Theme.Danger;
                // Двухэтапное подтверждение: первое нажатие взводит кнопку, второе реально выключает.
                bool armed = false;
                // Async methods cannot take ref parameters, so the local flag is shared through a
                // getter and a setter. Each re-render creates a new button with the flag back at
                // false.
                disable.Clicked += async (_, _) => await OnDisableTappedAsync(disable,
                    () => armed, v => armed = v);
                card.Children.Add(disable);
            }
            else
            {
                card.Children.Add(UI.Muted("Изменять режим поставщика могут владелец и администратор."));
            }
            modeHost.Content = UI.Card(card);
            return;
        }

        card.Children.Add(UI.Muted("Включите режим поставщика, чтобы вести каталог, партнёрские аптеки и поставки — в том числе аптекам не в IXROTO."));
        if (CanToggle)
        {
            var enableButton = UI.PrimaryButton("Включить режим поставщика");
            enableButton.Clicked += async (_, _) => await OpenEnableSheetAsync();
            card.Children.Add(enableButton);
        }
        else
        {
            card.Children.Add(UI.Muted("Включить режим поставщика могут владелец и администратор."));
        }
        modeHost.Content = UI.Card(card);
    }

    private static View ProfileRow(string title, string value) => new VerticalStackLayout
    {
        Spacing = 1,
        Children =
        {
            new Label { Text = title, TextColor = Theme.TextSecondary, FontSize = 11 },
            new Label { Text = value, TextColor = Theme.TextPrimary, FontAttributes = FontAttributes.Bold, FontSize = 15, LineBreakMode = LineBreakMode.WordWrap },
        },
    };

    /// <summary>Пустая строка — сумма не задана (null), положительное число — лимит, ноль — null.
    /// Отрицательное значение или не число — ошибка.</summary>
    private static bool TryParseMinOrder(string? text, out decimal? minOrderTotal)
    {
        minOrderTotal = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (!Formats.TryParseDecimal(text, out var parsed) || parsed < 0) return false;
        // Zero is stored as null, so "0" and an empty field both mean no minimum. For example,
        // "12.5" gives 12.5, "-3" fails, and "abc" fails.
        minOrderTotal = parsed > 0 ? parsed : null;
        return true;
    }

    /// <summary>
    /// The first tap only arms the button. The second tap disables it so repeated taps cannot send
    /// more requests while one is pending. On failure the text is restored and the button disarmed,
    /// so the next tap asks for confirmation again.
    /// </summary>
    private async Task OnDisableTappedAsync(Button disable, Func<bool> isArmed, Action<bool> setArmed)
    {
        if (!isArmed())
        {
            setArmed(true);
            disable.Text = "Точно выключить?";
            return;
        }
        try
        {
            disable.IsEnabled = false;
            SetStatus("Выключаем режим поставщика...");
            // The response is disposed when the method exits, after ApplyToggleResponseAsync has
            // read it.
            using var response = await supply.DisableModeAsync();
            if (!response.IsSuccessStatusCode)
            {
                SetStatus(await Formats.ReadErrorAsync(response, "Режим поставщика не выключен."));
                disable.IsEnabled = true;
                disable.Text = "Выключить режим поставщика";
                setArmed(false);
                return;
            }
            // On success the button stays disabled, because ApplyToggleResponseAsync replaces the
            // app root.
            await ApplyToggleResponseAsync(response);
        }
        catch (Exception ex)
        {
            SetStatus($"Не удалось выключить: {Formats.Friendly(ex)}");
            disable.IsEnabled = true;
            disable.Text = "Выключить режим поставщика";
            setArmed(false);
        }
    }

    private async Task OpenEnableSheetAsync()
    {
        // Completed only by a successful enable. BottomSheet.ShowAsync waits on it to know when to
        // close the sheet.
        var completion = new TaskCompletionSource<bool>();
        // The supplier name is prefilled with the business name, which the user confirms or edits.
        var nameEntry = UI.Entry("Название поставщика", session.BusinessName ?? string.Empty);
        var phoneEntry = UI.Entry("Телефон (необязательно)");
        phoneEntry.Keyboard = Keyboard.Telephone;
        var regionEntry = UI.Entry("Регион (необязательно)");
        var minOrderEntry = UI.Entry("Минимальная сумма заказа, TJS (необязательно)");
        minOrderEntry.Keyboard = Keyboard.Numeric;
        var errorLabel = UI.Muted(string.Empty);
        errorLabel.TextColor = Theme.Danger;
        // Carries the successful response out of the click handler so it can be read after the
        // sheet closes. Ownership moves to the code after ShowAsync.
        HttpResponseMessage? success = null;
        var submit = UI.PrimaryButton("Включить");
        submit.Clicked += async (_, _) =>
        {
            try
            {
                // The name is checked before the minimum, so at most one error message is shown
                // per tap. Blank optional fields are sent as null below.
                string name = nameEntry.Text?.Trim() ?? string.Empty;
                if (name.Length == 0)
                {
                    errorLabel.Text = "Укажите название поставщика.";
                    return;
                }
                if (!TryParseMinOrder(minOrderEntry.Text, out decimal? minOrderTotal))
                {
                    errorLabel.Text = "Минимальная сумма заказа — число не меньше нуля.";
                    return;
                }
                errorLabel.Text = string.Empty;
                // The button is disabled before the request, so a second tap cannot send a
                // duplicate enable.
                submit.IsEnabled = false;
                submit.Text = "Включаем...";
                var response = await supply.EnableModeAsync(new EnableSupplierModeRequest(
                    name,
                    string.IsNullOrWhiteSpace(phoneEntry.Text) ? null : phoneEntry.Text.Trim(),
                    string.IsNullOrWhiteSpace(regionEntry.Text) ? null : regionEntry.Text.Trim(),
                    minOrderTotal));
                if (!response.IsSuccessStatusCode)
                {
                    errorLabel.Text = await Formats.ReadErrorAsync(response, "Режим поставщика не включён.");
                    // A failed response is not handed on, so it is disposed here, and the form is
                    // restored for another try.
                    response.Dispose();
                    submit.IsEnabled = true;
                    submit.Text = "Включить";
                    return;
                }
                success = response;
                completion.TrySetResult(true);
            }
            catch (Exception ex)
            {
                errorLabel.Text = $"Не удалось включить: {Formats.Friendly(ex)}";
                submit.IsEnabled = true;
                submit.Text = "Включить";
            }
        };

        var content = new VerticalStackLayout { Spacing = 10 };
        content.Children.Add(UI.Muted("Это название увидят аптеки в приглашениях и поставках."));
        content.Children.Add(nameEntry);
        content.Children.Add(phoneEntry);
        content.Children.Add(regionEntry);
        content.Children.Add(minOrderEntry);
        content.Children.Add(UI.Muted("Заказы аптек через маркетплейс IXROTO не пройдут ниже этой суммы."));
        content.Children.Add(errorLabel);
        content.Children.Add(submit);

        // The toggle is applied only when the sheet reports success and a response was actually
        // stored.
        if (await BottomSheet.ShowAsync(this, "Режим поставщика", content, completion) && success is not null)
        {
            // Disposes the stored response once its status has been read.
            using (success)
            {
                await ApplyToggleResponseAsync(success);
            }
        }
    }

    /// <summary>
    /// Sends the same request type as enabling. The email is left out because the profile email
    /// cannot be changed here.
    /// </summary>
    private async Task OpenProfileSheetAsync(SupplyProfileDto profile)
    {
        var completion = new TaskCompletionSource<bool>();
        var nameEntry = UI.Entry("Название поставщика", profile.Name);
        var phoneEntry = UI.Entry("Телефон (необязательно)", profile.Phone ?? string.Empty);
        phoneEntry.Keyboard = Keyboard.Telephone;
        var regionEntry = UI.Entry("Регион (необязательно)", profile.Region ?? string.Empty);
        var minOrderEntry = UI.Entry("Минимальная сумма заказа, TJS (необязательно)",
            profile.MinOrderTotal is > 0m ? profile.MinOrderTotal.Value.ToString("0.##") : string.Empty);
        minOrderEntry.Keyboard = Keyboard.Numeric;
        var errorLabel = UI.Muted(string.Empty);
        errorLabel.TextColor = Theme.Danger;
        var save = UI.PrimaryButton("Сохранить");
        save.Clicked += async (_, _) =>
        {
            try
            {
                string name = nameEntry.Text?.Trim() ?? string.Empty;
                if (name.Length == 0)
                {
                    errorLabel.Text = "Укажите название поставщика.";
                    return;
                }
                if (!TryParseMinOrder(minOrderEntry.Text, out decimal? minOrderTotal))
                {
                    errorLabel.Text = "Минимальная сумма заказа — число не меньше нуля.";
                    return;
                }
                errorLabel.Text = string.Empty;
                save.IsEnabled = false;
                save.Text = "Сохраняем...";
                // Unlike the enable flow, the response is not kept. It is disposed when the
                // handler exits, whether the save succeeds or fails.
                using var response = await supply.UpdateProfileAsync(new EnableSupplierModeRequest(
                    name,
                    string.IsNullOrWhiteSpace(phoneEntry.Text) ? null : phoneEntry.Text.Trim(),
                    string.IsNullOrWhiteSpace(regionEntry.Text) ? null : regionEntry.Text.Trim(),
                    minOrderTotal));
                if (!response.IsSuccessStatusCode)
                {
                    errorLabel.Text = await Formats.ReadErrorAsync(response, "Профиль не сохранён.");
                    save.IsEnabled = true;
                    save.Text = "Сохранить";
                    return;
                }
                completion.TrySetResult(true);
            }
            catch (Exception ex)
            {
                errorLabel.Text = $"Не удалось сохранить: {Formats.Friendly(ex)}";
                save.IsEnabled = true;
                save.Text = "Сохранить";
            }
        };

        var content = new VerticalStackLayout { Spacing = 10 };
        content.Children.Add(UI.Muted("Email профиля изменить нельзя — он привязан к аккаунту."));
        content.Children.Add(nameEntry);
        content.Children.Add(phoneEntry);
        content.Children.Add(regionEntry);
        content.Children.Add(minOrderEntry);
        content.Children.Add(UI.Muted("Заказы аптек через маркетплейс IXROTO не пройдут ниже этой суммы."));
        content.Children.Add(errorLabel);
        content.Children.Add(save);

        // After a save the page stays open and refetches the status instead of reading it from the
        // save response.
        if (await BottomSheet.ShowAsync(this, "Профиль поставщика", content, completion))
        {
            SetStatus("Профиль поставщика сохранён.");
            await RefreshModeAsync();
        }
    }

    /// <summary>
    /// The status read from the response is used only to decide whether a separate cache refresh is
    /// needed. The root is reset to the owner shell in either case.
    /// </summary>
    private async Task ApplyToggleResponseAsync(HttpResponseMessage response)
    {
        var snapshot = await supply.ReadStatusAsync(response);
        if (snapshot is null)
        {
            await supply.RefreshModeCacheAsync();
        }
        AppRoot.SetRoot(RootKind.Owner);
    }
}
