/*
 * Shows the company's tariff, lists the active plans, and sends a manual-payment request to the
 * launcher API. The payer's details for that request are collected through a chain of dialogs.
 * Each time the page appears, LoadAsync runs three steps in order. It shows the locally saved last
 * request, fetches the plans, then fetches the subscription status. `plans` and `subscription` are
 * shared state: both renderers and ExtendAsync read them, so every render is repeated after either
 * one changes. The last request is kept as one JSON snapshot in Preferences. It is shown as
 * confirmed once the subscription's paid-until date moves past the value saved with it.
 */
using System.Net.Http.Json;
using Ixroto.Domain.Billing;
using Microsoft.Maui.Graphics;

namespace Ixroto.Owner.Android.Pages.More;

/// <summary>Тариф компании: текущая подписка, выбор тарифа и заявка на ручную оплату (перевод + звонок менеджеру).</summary>
public sealed class TariffPage : ContentPage
{
    /// <summary>Куда переводить оплату (владелец проверяет вручную — без платёжного провайдера).</summary>
    private const string PaymentBank = "Dushanbe City Bank";
    /// <summary>
    /// Only ever shown to the user, in the instruction card, the not-logged-in hint and the success
    /// dialog. Nothing here checks payments against it.
    /// </summary>
    private const string PaymentNumber = "900000000";

    /// <summary>Контактный телефон менеджера по подключению и оплате.</summary>
    private const string SetupPhone = "+992900000000";

    /// <summary>Ключ локального снимка последней отправленной заявки.</summary>
    private const string LastRequestKey = "tariffLastRequest";

    /// <summary>
    /// Both services are resolved once, in the constructor, from AppServices.
    /// </summary>
    private readonly SessionState session;
    private readonly ApiClient api;
    private readonly Label statusLabel;
    private readonly ContentView currentPlanHost;
    private readonly ContentView lastRequestHost;
    private readonly VerticalStackLayout plansHost;
    private readonly Button extendButton;
    private readonly Button addPharmacyButton;
    /// <summary>
    /// Holds only active plans and is replaced as a whole by each successful load. A failed load
    /// keeps the previous list. Plan names for the current-plan card, the plan rows and the
    /// last-request card are all resolved from this list.
    /// </summary>
    private List<TariffPlanDto> plans = new();
    /// <summary>
    /// Null until a status call succeeds, and reset to null when the server rejects the status
    /// request. It drives the "current" row badge and the inferred confirmation of the last
    /// request.
    /// </summary>
    private TariffSubscriptionDto? subscription;
    /// <summary>
    /// Set only while the manual-payment POST is in flight. ExtendAsync returns at once while it is
    /// true.
    /// </summary>
    private bool busy;

    public TariffPage()
    {
        session = AppServices.Get<SessionState>();
        api = AppServices.Get<ApiClient>();
        Title = "Тариф и оплата";
        BackgroundColor = Theme.Background;

        statusLabel = UI.Muted("Загружаем тариф...");
        // The skeleton placeholder stays until LoadStatusAsync runs. Every exit path of that
        // method, the early returns and the catch included, replaces this content with a card.
        currentPlanHost = new ContentView { Content = new SkeletonView(96, null, radius: 8) };
        lastRequestHost = new ContentView { IsVisible = false };
        plansHost = new VerticalStackLayout { Spacing = 4 };
        extendButton = UI.PrimaryButton("Продлить / расширить тариф");
        // Both buttons go through ExtendAsync with no preselected plan, so the user always picks a
        // plan from the action sheet. The pharmacy button also asks for one extra slot.
        extendButton.Clicked += async (_, _) => await ExtendAsync();
        addPharmacyButton = UI.SoftButton("Добавить аптеку (+180/мес)");
        addPharmacyButton.Clicked += async (_, _) => await ExtendAsync(addPharmacySlots: 1);

        // Инструкция «Как оплатить».
        var instruction = new VerticalStackLayout { Spacing = 8 };
        instruction.Children.Add(UI.TitleWithIcon("\uef63", Theme.AccentEmerald, Theme.AccentEmeraldSoft, "Как оплатить"));
        instruction.Children.Add(UI.Muted($"1. Переведите стоимость тарифа в {PaymentBank} на номер {PaymentNumber}."));
        instruction.Children.Add(UI.Muted("2. Отправьте заявку кнопкой «Продлить / расширить тариф» — укажите имя и телефон плательщика."));
        instruction.Children.Add(UI.Muted($"3. Позвоните {SetupPhone} — после проверки оплаты тариф продлят, статус заявки станет «Подтверждён»."));
        var howTo = UI.Card(instruction);

        var scroll = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 22, 16, 24),
                Spacing = 14,
                Children =
                {
                    currentPlanHost,
                    lastRequestHost,
                    UI.Card(new VerticalStackLayout
                    {
                        Spacing = 8,
                        Children =
                        {
                            UI.TitleWithIcon("\ue870", Theme.AccentIndigo, Theme.AccentIndigoSoft, "Тарифы"),
                            plansHost,
                            extendButton,
                            addPharmacyButton
                        }
                    }),
                    howTo
                }
            }
        };

        // The star row lets the scrolling content take the free height. The auto row keeps the
        // status bar pinned at the bottom.
        var root = new Grid
        {
            RowDefinitions = { new RowDefinition { Height = GridLength.Star }, new RowDefinition { Height = GridLength.Auto } }
        };
        root.Add(scroll, 0, 0);
        root.Add(new VerticalStackLayout
        {
            Children =
            {
                new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") },
                new Border { BackgroundColor = Colors.White, StrokeThickness = 0, Padding = new Thickness(14, 10), Content = statusLabel }
            }
        }, 0, 1);
        Content = root;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Fire-and-forget, so data reloads on every appearance. Both load methods catch their own
        // exceptions, and LoadLastRequest swallows its own errors.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The saved request renders first, straight from Preferences, so it shows before any
        // network call. Plans load before the status so CurrentPlanCard can map PlanId to a name.
        // The status call re-renders the plans and the last request once `subscription` is known.
        RenderLastRequest();
        await LoadPlansAsync();
        await LoadStatusAsync();
    }

    private async Task LoadPlansAsync()
    {
        try
        {
            // Unlike the status call, this request is not built with AuthorizedRequest, and it is
            // attempted even when no access token is present.
            var all = await ApiClient.Http.GetFromJsonAsync<List<TariffPlanDto>>(
                session.ApiUrl + "/api/launcher/plans", ApiClient.JsonOptions);
            // A null body becomes an empty list, and inactive plans are dropped. As a result, an
            // empty or all-inactive response shows the empty state.
            plans = (all ?? new List<TariffPlanDto>()).Where(p => p.IsActive).ToList();
            RenderPlans();
            SetStatus(plans.Count == 0 ? "Тарифы не загружены." : "Готово.");
        }
        catch (Exception error)
        {
            // The plans are not cleared here, so the rows show the last good list, or the empty
            // state if no list has ever loaded.
            RenderPlans();
            SetStatus("Нет связи: тарифы не загружены. " + Formats.Friendly(error));
        }
    }

    private async Task LoadStatusAsync()
    {
        // Без входа нет доступа к защищённому endpoint — это ожидаемо, не «ошибка».
        // Подсказываем оплатить тариф по инструкции и позвонить.
        if (string.IsNullOrWhiteSpace(session.AccessToken))
        {
            currentPlanHost.Content = NoticeCard("\ue002", "Вход не выполнен",
                "Если аккаунт приостановлен — оплатите тариф по инструкции ниже и позвоните нам: после подтверждения оплаты вход снова заработает.");
            return;
        }

        // Бизнес-аккаунт может не определиться — тогда понятное объяснение и совет выйти и войти заново.
        var bizId = session.BusinessId;
        if (bizId == Guid.Empty)
        {
            currentPlanHost.Content = NoticeCard("\ue002", "Статус тарифа недоступен",
                "Не удалось определить бизнес-аккаунт. Выйдите и войдите заново, затем откройте этот раздел ещё раз.");
            return;
        }

        try
        {
            // The storeId parameter is added only when a store is selected, for example
            // "&storeId=<guid>". Otherwise the query ends after deviceId.
            var storeQuery = session.StoreId == Guid.Empty ? string.Empty : "&storeId=" + session.StoreId;
            // Only the device id is escaped. Guid values format as hex digits and hyphens, which
            // need no escaping in a query string.
            using var request = api.AuthorizedRequest(HttpMethod.Get,
                $"/api/launcher/status?businessId={bizId}&deviceId={Uri.EscapeDataString(session.DeviceId())}{storeQuery}");
            using var response = await ApiClient.Http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                // Clearing the subscription stops RenderLastRequest from inferring a confirmation
                // from stale data.
                subscription = null;
                currentPlanHost.Content = NoticeCard("\ue002", "Подписка неактивна", await MapStatusErrorAsync(response));
                RenderLastRequest();
                return;
            }

            var data = await response.Content.ReadFromJsonAsync<TariffStatusResponse>(ApiClient.JsonOptions);
            if (data is null)
            {
                currentPlanHost.Content = NoticeCard("\ue002", "Статус тарифа недоступен", "Сервер вернул пустой ответ.");
                return;
            }

            // RenderPlans runs again to mark the current plan, and RenderLastRequest runs again to
            // compare paid-until dates.
            subscription = data.Subscription;
            currentPlanHost.Content = CurrentPlanCard(data.Subscription);
            RenderPlans();
            RenderLastRequest();
        }
        catch (Exception error)
        {
            currentPlanHost.Content = NoticeCard("\ue002", "Статус тарифа недоступен", "Нет связи с сервером: " + Formats.Friendly(error));
        }
    }

    /// <summary>Понятная причина отказа статуса тарифа (бэкенд даёт сырое «Subscription is suspended…» с HTTP 403).</summary>
    private static async Task<string> MapStatusErrorAsync(HttpResponseMessage response)
    {
        string code;
        // If the body cannot be read, it becomes an empty string. No keyword matches an empty
        // string, so only the status-code checks can apply.
        try { code = await response.Content.ReadAsStringAsync(); } catch { code = string.Empty; }
        // A JSON message from the server takes priority over all keyword mapping below.
        var server = Formats.TryGetJsonMessage(code);
        if (server is not null)
        {
            return server;
        }
        // The keywords are tested in a fixed order, and the first match wins. A 403 body saying
        // the subscription is suspended, with no JSON message, gets the suspended text even though
        // it also fails the status-code checks.
        if (Formats.Contains(code, "suspended"))
        {
            return "Аккаунт приостановлен. Оплатите тариф по инструкции ниже и позвоните нам — после подтверждения аккаунт снова заработает.";
        }
        if (Formats.Contains(code, "expired") || Formats.Contains(code, "payment is required"))
        {
            return "Срок оплаты тарифа истёк. Продлите тариф по инструкции ниже — доступ восстановится после подтверждения оплаты.";
        }
        if (Formats.Contains(code, "outside the current tariff limit"))
        {
            return "Выбранная аптека не входит в лимит текущего тарифа. Расширьте тариф или отключите лишнюю аптеку.";
        }
        // A 401 is recognised only when none of the body keywords matched.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            return "Требуется вход. Сессия истекла — войдите заново.";
        }
        // The fallback shows the numeric status, for example "HTTP 500" for an internal server
        // error.
        return $"Сервер не подтвердил подписку (HTTP {(int)response.StatusCode}). Попробуйте позже или позвоните {SetupPhone}.";
    }

    private View CurrentPlanCard(TariffSubscriptionDto sub)
    {
        // Falls back to the raw PlanCode when the plans are not loaded yet, or when the plan was
        // filtered out as inactive.
        var planName = plans.FirstOrDefault(p => p.Id == sub.PlanId)?.Name ?? sub.PlanCode;
        // A trial shows its trial end. Every other status shows the end of the current paid
        // period. The date is converted to local time before it is formatted as dd.MM.yyyy.
        var until = sub.Status == SubscriptionStatus.Trial ? sub.TrialEndsAtUtc : sub.CurrentPeriodEndsAtUtc;
        var untilLabel = sub.Status == SubscriptionStatus.Trial ? "Пробный период до" : "Оплачено до";
        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 10
        };
        // Tail truncation keeps a long plan name from pushing the status badge out of the
        // auto-sized column.
        var planLabel = new Label { Text = planName, FontSize = 20, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation };
        header.Add(planLabel, 0, 0);
        header.Add(StatusBadge(sub.Status), 1, 0);

        return UI.Card(new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                UI.TitleWithIcon("\ue86c", Theme.AccentTeal, Theme.AccentTealSoft, "Текущий тариф"),
                header,
                UI.Muted($"{untilLabel}: {until.ToLocalTime():dd.MM.yyyy}"),
                UI.Muted(PharmacySlotsText(sub))
            }
        });
    }

    /// <summary>Оплаченные аптеки тарифа (180 сомони/мес за каждую) и сколько из них бесплатных.</summary>
    private static string PharmacySlotsText(TariffSubscriptionDto sub)
    {
        // The 180 per month is fixed text, not taken from the plan's amount. With 3 slots, 1 of
        // them free, the line ends with "из них бесплатных: 1". With 0 free slots, that suffix is
        // left off.
        var text = $"Оплачено аптек: {sub.PharmacySlots} · 180 сомони/мес за каждую";
        if (sub.ComplimentarySlots > 0)
        {
            text += $" · из них бесплатных: {sub.ComplimentarySlots}";
        }
        return text;
    }

    /// <summary>
    /// Any status value not listed here gets the neutral "unknown" badge, not an exception.
    /// </summary>
    private static Badge StatusBadge(SubscriptionStatus status) => status switch
    {
        SubscriptionStatus.Active => Badge.Success("Активна"),
        SubscriptionStatus.Trial => Badge.Teal("Пробный период"),
        SubscriptionStatus.PastDue => Badge.Warning("Просрочена оплата"),
        SubscriptionStatus.Canceled => Badge.Danger("Отменена"),
        SubscriptionStatus.Suspended => Badge.Danger("Приостановлена"),
        SubscriptionStatus.Expired => Badge.Danger("Истекла"),
        _ => Badge.Neutral("Неизвестный статус")
    };

    /// <summary>
    /// Every interval other than Annual is worded as monthly.
    /// </summary>
    private static string IntervalRu(BillingInterval interval) => interval == BillingInterval.Annual ? "в год" : "в месяц";

    /// <summary>
    /// This string is also the key that maps an action-sheet choice back to a plan. An amount of
    /// 250.5 prints as "250.5", and 300 prints as "300".
    /// </summary>
    private static string PlanDisplay(TariffPlanDto plan) =>
        $"{plan.Name} — {plan.Amount:0.##} {plan.Currency} {IntervalRu(plan.Interval)}";

    private void RenderPlans()
    {
        // This method is called several times per load, so it rebuilds the rows from scratch
        // instead of appending to them.
        plansHost.Children.Clear();
        if (plans.Count == 0)
        {
            plansHost.Children.Add(new EmptyStateView("\ue870", "Тарифы не загружены. Проверьте связь и обновите."));
            return;
        }

        foreach (var plan in plans)
        {
            var selectedPlan = plan;
            var current = subscription is not null && subscription.PlanId == plan.Id;
            // Tapping a row starts ExtendAsync with that plan preselected. The action sheet is
            // skipped, and no extra pharmacy slots are requested.
            plansHost.Children.Add(new ListRow(
                plan.Name,
                $"{plan.Amount:0.##} {plan.Currency} {IntervalRu(plan.Interval)} · за каждую аптеку",
                onTap: () => ExtendAsync(selectedPlan),
                accessory: current ? Badge.Teal("Текущий") : null,
                leading: new IconChip("\ue8d1", Theme.AccentIndigo, Theme.AccentIndigoSoft, 44)));
        }
    }

    /// <summary>Заявка на ручную оплату: перевод на счёт + имя, телефон плательщика и комментарий; после проверки оплаты подписка продляется и доступ восстановится.
    /// <paramref name="addPharmacySlots"/> &gt; 0 — заявка на расширение тарифа добавкой новой аптеки (180 сомони/мес), чтобы открыть новую точку.</summary>
    private async Task ExtendAsync(TariffPlanDto? preselected = null, int addPharmacySlots = 0)
    {
        // The slot count only changes the texts shown and the AddPharmacySlots value sent. The
        // plan choice and the prompts are the same either way.
        var addPharmacy = addPharmacySlots > 0;
        if (busy)
        {
            return;
        }

        // This is the same precondition that LoadStatusAsync checks. Without it, the user is sent
        // to pay by transfer and phone instead.
        if (string.IsNullOrWhiteSpace(session.AccessToken) || session.BusinessId == Guid.Empty)
        {
            SetStatus("Заявка из приложения доступна после входа. Оплатите тариф (" + PaymentBank + ", номер " + PaymentNumber + ") и позвоните " + SetupPhone + ".");
            return;
        }

        // The plans are fetched once more on demand. If they are still empty, nothing is sent.
        if (plans.Count == 0)
        {
            await LoadPlansAsync();
            if (plans.Count == 0)
            {
                SetStatus(addPharmacy ? "Добавление аптеки недоступно: тарифы не загружены." : "Продление недоступно: тарифы не загружены.");
                return;
            }
        }

        var plan = preselected;
        if (plan is null)
        {
            // Dismissing the sheet returns null, and pressing cancel returns its text. Both abort.
            var choice = await DisplayActionSheet(addPharmacy ? "Тариф для новой аптеки" : "Тариф для продления", "Отмена", null, plans.Select(PlanDisplay).ToArray());
            if (string.IsNullOrWhiteSpace(choice) || choice == "Отмена")
            {
                return;
            }

            // The display string maps back to a plan. If two plans render identically, the first
            // one is used.
            plan = plans.FirstOrDefault(p => PlanDisplay(p) == choice);
            if (plan is null)
            {
                return;
            }
        }

        // The prompt is prefilled with the owner's name. Cancel (null) and blank input both abort
        // before anything is sent.
        var payerName = await DisplayPromptAsync("Имя плательщика", PlanDisplay(plan), "Далее", "Отмена", initialValue: session.OwnerName ?? string.Empty);
        if (string.IsNullOrWhiteSpace(payerName))
        {
            return;
        }

        var payerPhone = await DisplayPromptAsync("Телефон плательщика", "По нему подтвердят оплату", "Далее", "Отмена", keyboard: Keyboard.Telephone);
        if (string.IsNullOrWhiteSpace(payerPhone))
        {
            return;
        }

        // This prompt is optional. Skipping it returns null, and a blank or null comment is sent
        // as null.
        var comment = await DisplayPromptAsync("Комментарий / номер перевода", "Необязательно", "Отправить", "Пропустить");

        // Both buttons are disabled together. The finally block re-enables them on every exit, the
        // early returns after an error included.
        busy = true;
        extendButton.IsEnabled = false;
        addPharmacyButton.IsEnabled = false;
        try
        {
            using var response = await api.PostAsJsonRawAsync(
                "/api/launcher/manual-payment",
                new TariffManualPaymentRequest(
                    session.BusinessId,
                    plan.Id,
                    payerName.Trim(),
                    payerPhone.Trim(),
                    string.IsNullOrWhiteSpace(comment) ? null : comment.Trim(),
                    AddPharmacySlots: addPharmacySlots));
            // Server-side rejections are turned into readable status text instead of being thrown.
            if (!response.IsSuccessStatusCode)
            {
                SetStatus(await MapManualPaymentErrorAsync(response));
                return;
            }

            var result = await response.Content.ReadFromJsonAsync<TariffManualPaymentResponse>(ApiClient.JsonOptions);
            if (result is null)
            {
                SetStatus("Сервер вернул пустой ответ — позвоните нам для подтверждения заявки.");
                return;
            }

            // Stores the paid-until date as it stood when the request was made. If no subscription
            // was loaded, it stores null, and later confirmation then depends only on the saved
            // request status.
            SaveLastRequest(new StoredTariffRequest(result.Request, subscription?.CurrentPeriodEndsAtUtc));
            RenderLastRequest();
            SetStatus(addPharmacy ? "Заявка на добавление аптеки отправлена." : "Заявка на оплату отправлена.");
            // The amount comes from the server's response, not from the plan price shown to the
            // user.
            await DisplayAlert(
                addPharmacy ? "Заявка на добавление аптеки отправлена" : "Заявка отправлена",
                (addPharmacy ? $"Добавление аптеки (+{addPharmacySlots} к оплаченным аптекам).\n" : string.Empty)
                + $"Тариф: {PlanDisplay(plan)}\n" +
                $"Сумма: {result.Request.Amount:0.##} {result.Request.Currency}\n" +
                $"Оплата: {PaymentBank}, номер {PaymentNumber}\n" +
                $"После оплаты позвоните {SetupPhone} — заявку подтвердят вручную." +
                (addPharmacy ? "\nПосле подтверждения создайте аптеку в разделе «Аптеки и склады»." : string.Empty),
                "OK");
        }
        catch (Exception error)
        {
            SetStatus("Нет связи: заявка не отправлена. " + Formats.Friendly(error));
        }
        finally
        {
            busy = false;
            extendButton.IsEnabled = true;
            addPharmacyButton.IsEnabled = true;
        }
    }

    /// <summary>Понятная причина отказа заявки на продление (статус + сообщение сервера вместо «стены английского»).</summary>
    private static async Task<string> MapManualPaymentErrorAsync(HttpResponseMessage response)
    {
        string code;
        try { code = await response.Content.ReadAsStringAsync(); } catch { code = string.Empty; }
        // A JSON message from the server wins, and the keyword and status checks below it are
        // fallbacks in that order.
        var server = Formats.TryGetJsonMessage(code);
        if (server is not null)
        {
            return server;
        }
        if (Formats.Contains(code, "not available"))
        {
            return "Этот аккаунт или тариф сейчас недоступен для заявки из приложения. Позвоните " + SetupPhone + " — оплату оформят вручную.";
        }
        if (Formats.Contains(code, "Payer name and phone"))
        {
            return "Укажите имя и телефон плательщика.";
        }
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            return "Требуется вход. Сессия истекла — войдите заново.";
        }
        return $"Заявка не отправлена (HTTP {(int)response.StatusCode}). Позвоните {SetupPhone} — оплату оформят вручную.";
    }

    // ---- снимок последней заявки (локально) ----

    /// <summary>Последняя заявка + дата окончания оплаты на момент заявки: если потом эта дата сдвинулась вперёд,
    /// заявку показываем как «Подтверждён».</summary>
    private sealed record StoredTariffRequest(TariffManualPaymentDto Request, DateTimeOffset? PaidUntilAtRequestUtc);

    private static void SaveLastRequest(StoredTariffRequest stored)
    {
        // Each request overwrites the previous snapshot, so only the most recent request is ever
        // shown.
        Preferences.Default.Set(LastRequestKey, System.Text.Json.JsonSerializer.Serialize(stored, ApiClient.JsonOptions));
    }

    private static StoredTariffRequest? LoadLastRequest()
    {
        try
        {
            // A missing key returns an empty string, which gives null and hides the card.
            // Unreadable JSON is caught below with the same result.
            var raw = Preferences.Default.Get(LastRequestKey, string.Empty);
            return string.IsNullOrWhiteSpace(raw)
                ? null
                : System.Text.Json.JsonSerializer.Deserialize<StoredTariffRequest>(raw, ApiClient.JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    private void RenderLastRequest()
    {
        var stored = LoadLastRequest();
        if (stored is null)
        {
            lastRequestHost.IsVisible = false;
            lastRequestHost.Content = null;
            return;
        }

        var request = stored.Request;
        // Сохранённая заявка остаётся «ожидающей»: считаем её подтверждённой, только когда тариф действительно
        // продлился (дата окончания оплаты выросла относительно момента заявки).
        var confirmed = request.Status == ManualPaymentRequestStatus.Pending
            && subscription is not null
            && stored.PaidUntilAtRequestUtc is { } paidAtRequest
            && subscription.CurrentPeriodEndsAtUtc > paidAtRequest;
        // An inferred confirmation overrides the stored status. Otherwise the status saved at
        // submission decides the badge.
        var statusBadge = confirmed
            ? Badge.Success("Подтверждён")
            : request.Status switch
            {
                ManualPaymentRequestStatus.Approved => Badge.Success("Подтверждён"),
                ManualPaymentRequestStatus.Rejected => Badge.Danger("Отклонён"),
                _ => Badge.Warning("Ожидает подтверждения")
            };
        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 10
        };
        var amount = new Label { Text = $"{request.Amount:0.##} {request.Currency}", FontSize = 20, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary, VerticalOptions = LayoutOptions.Center };
        header.Add(amount, 0, 0);
        header.Add(statusBadge, 1, 0);

        var block = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                UI.TitleWithIcon("\uef6e", Theme.AccentAmber, Theme.AccentAmberSoft, "Последняя заявка"),
                header,
                UI.Muted($"Тариф: {plans.FirstOrDefault(p => p.Id == request.PlanId)?.Name ?? request.PlanCode} · отправлена {request.CreatedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}")
            }
        };
        // The call-to-speed-up hint appears only while a request is pending and its confirmation
        // has not been inferred.
        if (!confirmed && request.Status == ManualPaymentRequestStatus.Pending)
        {
            block.Children.Add(UI.Muted("Заявка проверяется вручную. Ускорить: позвоните " + SetupPhone + "."));
        }

        lastRequestHost.Content = UI.Card(block);
        lastRequestHost.IsVisible = true;
    }

    /// <summary>
    /// Used for every state that is not a loaded subscription: no login, no business id, server
    /// rejection, empty response and connection failure.
    /// </summary>
    private View NoticeCard(string glyph, string title, string detail)
    {
        return UI.Card(new VerticalStackLayout
        {
            Spacing = 8,
            Children = { UI.TitleWithIcon(glyph, Theme.AccentAmber, Theme.AccentAmberSoft, title), UI.Muted(detail) }
        });
    }

    /// <summary>
    /// Each message replaces the previous one. During LoadAsync, the plan-load result is what
    /// stays, because LoadStatusAsync writes to cards, not to this bar.
    /// </summary>
    private void SetStatus(string message) => statusLabel.Text = message;
}
