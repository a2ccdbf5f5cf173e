/*
 * Shows one transfer task and rebuilds the whole page from the cached row whenever data changes.
 * OnAppearing and every successful action go through ReloadAsync, which fetches the row, calls
 * Render and starts a background poll. Render clears the host and rebuilds the header, timeline,
 * lines, photos and the buttons that BuildActions picks from the current status and the session
 * role. Button handlers run through GuardedAsync, which uses the shared busy flag to ignore a tap
 * while another request is in flight. Service results flow back through Report into the task
 * field, and SetStatus is the single place where errors and progress messages appear.
 */
using System.Globalization;
using Ixroto.Domain;

namespace Ixroto.Owner.Android.Pages.Tasks;

/// <summary>
/// Detail page of a master transfer task with a role-specific state machine. The status field is the
/// synchronisation point of the whole chain: every button acts on the task's current status and the
/// resulting status is rendered back (approved -> picking -> ready -> in_transit -> delivered -> completed).
/// </summary>
public sealed class TaskDetailPage : ContentPage
{
    /// <summary>
    /// Identifies the task in every service call and stays fixed for the page's lifetime.
    /// </summary>
    private readonly Guid taskId;
    private readonly SessionState session;
    private readonly TransferTaskService tasks;
    private readonly VerticalStackLayout host;
    private readonly Label status;
    /// <summary>
    /// Last row loaded or returned by an action. It is null until a load succeeds, and Render shows
    /// a skeleton while it is null.
    /// </summary>
    private TransferTaskRow? task;
    /// <summary>
    /// Shared by GuardedAsync and FillAllPickedAsync, so a second tap while a request runs is
    /// dropped rather than queued.
    /// </summary>
    private bool busy;

    public TaskDetailPage(Guid taskId)
    {
        this.taskId = taskId;
        Title = "Заказ";
        BackgroundColor = Theme.Background;
        session = AppServices.Get<SessionState>();
        tasks = AppServices.Get<TransferTaskService>();
        host = new VerticalStackLayout { Spacing = 12, Padding = new Thickness(16, 18, 16, 40) };
        // Hidden until SetStatus is first called. Render re-adds this same label at the top of the
        // host, so the message survives each rebuild.
        status = new Label { FontSize = 13, TextColor = Theme.TextSecondary, IsVisible = false };
        Content = new ScrollView { Content = host };
    }

    /// <summary>
    /// A back press first closes an open bottom sheet, such as the photo viewer, and navigates back
    /// only when nothing was dismissed.
    /// </summary>
    protected override bool OnBackButtonPressed()
        => BottomSheet.TryDismissCurrent() || base.OnBackButtonPressed();

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // A failed load is turned into a status message instead of escaping this async void
        // handler.
        try { await ReloadAsync(); } catch { SetStatus("Не удалось загрузить заказ."); }
    }

    private async Task ReloadAsync()
    {
        // Pull the freshest row first so a confirmed action shows its new state at once.
        task = await tasks.GetAsync(taskId) ?? task;
        // When GetAsync yields null, the `?? task` keeps the row already held, which may be the
        // one Report just stored.
        Render();
        // The poll is started without awaiting, so rendering does not wait for it.
        AppServices.Get<TransferTasksPoller>().PollOnceAsync();
    }

    /// <summary>
    /// Administrator and Manager pass both role checks below, so management can act at every stage
    /// a warehouse user or courier can.
    /// </summary>
    private bool IsManagement => session.Role is UserRole.Administrator or UserRole.Manager;

    private bool CanPickHere => session.Role == UserRole.Warehouse || IsManagement;

    private bool CanTransportHere => session.Role == UserRole.Courier || IsManagement;

    private void Render()
    {
        // The page is rebuilt from scratch each time. The status label is added first so messages
        // stay at the top.
        host.Children.Clear();
        host.Children.Add(status);
        if (task == null)
        {
            host.Children.Add(SkeletonView.SkeletonList(3));
            return;
        }

        (Color fg, Color bg) = TransferTaskStatus.Accent(task.Status);
        var head = new VerticalStackLayout { Spacing = 8 };
        head.Children.Add(Badge.Custom(TransferTaskStatus.Label(task.Status), fg, bg));
        head.Children.Add(new Label
        {
            Text = $"{task.SourceStoreName} → {task.DestinationStoreName}",
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.TextPrimary,
        });
        head.Children.Add(UI.Muted($"Создал: {task.CreatedByName ?? "—"} · {task.CreatedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}"));
        if (!string.IsNullOrWhiteSpace(task.Note))
            head.Children.Add(new Label { Text = $"Комментарий: {task.Note}", FontSize = 13, TextColor = Theme.TextSecondary });
        if (!string.IsNullOrWhiteSpace(task.DeclineReason))
            head.Children.Add(new Label { Text = $"Причина отказа: {task.DeclineReason}", FontSize = 13, TextColor = Theme.AccentRose });
        host.Children.Add(UI.Card(head));

        var timeline = new VerticalStackLayout { Spacing = 4 };
        AddTimelineRow(timeline, "Создан", task.CreatedAtUtc);
        // The approval timestamp is labelled as an approval or a rejection depending on status.
        // Like the next two rows, it is shown only when both the time and the person's name exist.
        AddTimelineRow(timeline, task.Status == "rejected"
            ? $"Отклонил {task.ApprovedByName}" : $"Одобрил {task.ApprovedByName}", task.ApprovedAtUtc, task.ApprovedByName != null);
        AddTimelineRow(timeline, $"Собрал {task.PickerName}", task.ReadyAtUtc, task.PickerName != null);
        AddTimelineRow(timeline, $"Забрал {task.DistributorName}", task.PickedUpAtUtc, task.DistributorName != null);
        AddTimelineRow(timeline, "Доставлен", task.DeliveredAtUtc);
        AddTimelineRow(timeline, "Принят получателем", task.CompletedAtUtc);
        if (timeline.Children.Count > 0)
        {
            var timelineCard = new VerticalStackLayout { Spacing = 8 };
            timelineCard.Children.Add(UI.Title("Хронология"));
            timelineCard.Children.Add(timeline);
            host.Children.Add(UI.Card(timelineCard));
        }

        // Lines: while picking the picker marks how much of each position is actually gathered.
        bool pickingNow = task.Status == "picking" && CanPickHere;
        var lines = new VerticalStackLayout { Spacing = 6 };
        foreach (TransferTaskLineRow line in task.Lines)
            lines.Children.Add(BuildLineRow(line, pickingNow));
        var linesCard = new VerticalStackLayout { Spacing = 10 };
        linesCard.Children.Add(UI.Title($"Позиции · {task.Lines.Count}"));
        linesCard.Children.Add(lines);
        // The bulk-fill button appears only in the same picking mode that makes the line rows
        // tappable.
        if (pickingNow)
        {
            Button bulk = UI.SoftButton("Собрано всё — заполнить по плану");
            bulk.Clicked += async (_, _) =>
            {
                try { await FillAllPickedAsync(); }
                catch (Exception e) { SetStatus($"Не выполнено: {Formats.Friendly(e)}"); }
            };
            linesCard.Children.Add(bulk);
        }
        host.Children.Add(UI.Card(linesCard));

        var photos = new VerticalStackLayout { Spacing = 8 };
        // A photo button is added only for an attached photo id, and the card is skipped when
        // there are none.
        if (task.PreparePhotoId is { } preparePhotoId)
            photos.Children.Add(PhotoButton("Фото сборки", preparePhotoId));
        if (task.DeliveryPhotoId is { } deliveryPhotoId)
            photos.Children.Add(PhotoButton("Фото доставки", deliveryPhotoId));
        if (photos.Children.Count > 0)
        {
            var photosCard = new VerticalStackLayout { Spacing = 8 };
            photosCard.Children.Add(UI.Title("Фото-подтверждения"));
            photosCard.Children.Add(photos);
            host.Children.Add(UI.Card(photosCard));
        }

        // Action buttons come last, below all the cards.
        foreach (View action in BuildActions())
            host.Children.Add(action);
    }

    private static void AddTimelineRow(VerticalStackLayout timeline, string label, DateTimeOffset? at,
        bool extraCondition = true)
    {
        // A row is skipped when its timestamp is null or when the caller's extra condition, such
        // as a missing name, fails.
        if (at == null || !extraCondition)
            return;
        timeline.Children.Add(new Label
        {
            Text = $"• {label} · {at.Value.ToLocalTime():dd.MM HH:mm}",
            FontSize = 13,
            TextColor = Theme.TextSecondary,
        });
    }

    private View BuildLineRow(TransferTaskLineRow line, bool picking)
    {
        // Picked quantities are shown once picking starts or a pick exists. For example, picked 2
        // of plan 5 gives "Собрано 2 из 5", and an unpicked line in any other state shows only the
        // plan. The format "0.###" keeps up to three decimals, so 2.0 prints as 2.
        string detail = picking || line.PickedQuantityBase != null
            ? $"Собрано {line.PickedQuantityBase ?? 0:0.###} из {line.QuantityBase:0.###}"
            : $"План: {line.QuantityBase:0.###}";
        // A line counts as done when the pick reaches or exceeds the plan, so over-picking also
        // shows the tick. A short pick shows its number, and no pick shows a dash.
        bool done = line.PickedQuantityBase is { } picked && picked >= line.QuantityBase;
        var mark = new Label
        {
            Text = done ? "✓" : line.PickedQuantityBase is { } gathered ? $"{gathered:0.###}" : "—",
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            TextColor = done ? Theme.AccentEmerald : Theme.TextPrimary,
            VerticalOptions = LayoutOptions.Center,
        };
        var row = new ListRow(line.ProductName, detail, null, null, null, mark, false, null,
            new Avatar(line.ProductName, 40));
        // Rows accept taps only in picking mode, and each tap opens the quantity prompt for that
        // line.
        if (picking)
        {
            var tap = new TapGestureRecognizer();
            tap.Tapped += async (_, _) =>
            {
                try { await PromptPickedAsync(line); }
                catch (Exception e) { SetStatus($"Не выполнено: {Formats.Friendly(e)}"); }
            };
            row.GestureRecognizers.Add(tap);
        }
        return row;
    }

    private async Task PromptPickedAsync(TransferTaskLineRow line)
    {
        string? result = await DisplayPromptAsync(
            line.ProductName,
            $"Сколько собрано? План: {line.QuantityBase:0.###}",
            "Сохранить", "Отмена",
            initialValue: (line.PickedQuantityBase ?? line.QuantityBase).ToString("0.###", CultureInfo.InvariantCulture),
            keyboard: Keyboard.Numeric);
        // A null result means the user cancelled the prompt.
        if (result == null)
            return;
        // Zero is accepted as a valid pick, while negative or unparsable input is rejected locally
        // without calling the service.
        if (!Formats.TryParseDecimal(result, out decimal picked) || picked < 0)
        { SetStatus("Количество не принято."); return; }
        // A null error string means the service accepted the quantity.
        string? err = await tasks.SetLinePickedAsync(taskId, line.Id, picked);
        if (err != null)
        { SetStatus(err); return; }
        await ReloadAsync();
    }

    /// <summary>One-tap "everything gathered as planned" — fills pick = plan for lines still short of plan.</summary>
    private async Task FillAllPickedAsync()
    {
        // This returns early with no row or while another action runs, so a double tap cannot fire
        // two bulk passes.
        if (task == null || busy)
            return;
        busy = true;
        try
        {
            // A missing pick counts as 0. For example, a plan of 5 with no pick is set to 5, while
            // picks of 5 or 7 against a plan of 5 are left alone. The loop stops at the first
            // error, and lines saved before it stay saved.
            foreach (TransferTaskLineRow line in task.Lines.Where(x => x.PickedQuantityBase.GetValueOrDefault() < x.QuantityBase))
            {
                string? err = await tasks.SetLinePickedAsync(taskId, line.Id, line.QuantityBase);
                if (err != null)
                { SetStatus(err); break; }
            }
        }
        finally
        {
            busy = false;
        }
        // The reload runs even after an error, so the lines that were saved show up.
        await ReloadAsync();
    }

    private Button PhotoButton(string title, Guid photoId)
    {
        Button btn = UI.SoftButton($"Смотреть: {title.ToLowerInvariant()}");
        btn.Clicked += async (_, _) =>
        {
            // The photo is fetched again on every click, and a null result shows a message instead
            // of opening the sheet.
            byte[]? bytes = await tasks.GetPhotoAsync(taskId, photoId);
            if (bytes == null)
            { SetStatus("Фото недоступно."); return; }
            var close = new TaskCompletionSource<bool?>();
            // The stream factory wraps the same byte array in a new MemoryStream each time the
            // image source is read.
            var image = new Image { Source = ImageSource.FromStream(() => new MemoryStream(bytes)), Aspect = Aspect.AspectFit, HeightRequest = 420 };
            await BottomSheet.ShowAsync(this, title, image, close);
        };
        return btn;
    }

    /// <summary>
    /// The role- and status-specific action per the master-task state machine:
    /// <code>
    /// pending_approval --(management Одобрить|Отклонить)--> approved | rejected
    /// approved --(PICKER: Начать сборку)--> picking --(PICKER: Собрано + 📷 фото)--> ready
    /// ready --(TRANSPORTER: Взять в доставку + 📷 фото)--> in_transit --(Доставлено)--> delivered
    /// </code>
    /// </summary>
    private IEnumerable<View> BuildActions()
    {
        if (task == null)
            yield break;
        // Each status has at most one matching case, chosen by its role guard, so a user who fails
        // every guard gets no stage button.
        switch (task.Status)
        {
            case "pending_approval" when IsManagement:
                yield return ActionButton("Одобрить", async () => Report(await tasks.ApproveAsync(taskId)));
                yield return SoftActionButton("Отклонить", async () =>
                {
                    string? reason = await DisplayPromptAsync("Отклонить заявку", "Причина (необязательно):", "Отклонить", "Отмена");
                    if (reason != null)
                        Report(await tasks.DeclineAsync(taskId, reason));
                });
                break;
            // Only a store admin who created the request can withdraw it. A null creator id never
            // matches.
            case "pending_approval" when task.CreatedByUserId is { } creator
                && (session.Role == UserRole.StoreAdmin && creator == session.UserId):
                yield return SoftActionButton("Отозвать заявку", async () => Report(await tasks.CancelAsync(taskId)));
                break;
            case "approved" when CanPickHere:
                yield return ActionButton("Начать сборку", async () => Report(await tasks.StartPickingAsync(taskId)));
                break;
            case "picking" when CanPickHere:
                // The label changes to a retake once a preparation photo exists, and the upload
                // replaces the earlier one.
                yield return ActionButton(task.PreparePhotoId == null ? "📷 Фото собранного заказа" : "📷 Переснять фото сборки",
                    async () => await CaptureAndUploadAsync("prepare"));
                {
                    Button ready = ActionButton("Готово к отправке", async () => Report(await tasks.ReadyAsync(taskId)));
                    // Without a photo the ready button is only greyed out and stays clickable, so
                    // whether it succeeds is up to the service.
                    if (task.PreparePhotoId == null)
                    { ready.BackgroundColor = Theme.Field; ready.TextColor = Theme.TextSecondary; }
                    yield return ready;
                }
                break;
            case "ready" when CanTransportHere:
                yield return ActionButton("Взять в доставку", async () => Report(await tasks.TakeAsync(taskId)));
                break;
            case "in_transit" when CanTransportHere:
                yield return ActionButton(task.DeliveryPhotoId == null ? "📷 Фото доставки" : "📷 Переснять фото доставки",
                    async () => await CaptureAndUploadAsync("delivery"));
                {
                    Button done = ActionButton("Доставлено", async () => Report(await tasks.DeliveredAsync(taskId)));
                    if (task.DeliveryPhotoId == null)
                    { done.BackgroundColor = Theme.Field; done.TextColor = Theme.TextSecondary; }
                    yield return done;
                }
                break;
        }
        // Management gets a confirmed cancel in the four mid-chain statuses, on top of any stage
        // button. It is not offered for pending or finished tasks.
        if (IsManagement && task.Status is "approved" or "picking"
            or "ready" or "in_transit")
            yield return SoftActionButton("Отменить заказ", async () =>
            {
                if (await DisplayAlert("Отмена", "Отменить этот заказ?", "Да", "Нет"))
                    Report(await tasks.CancelAsync(taskId));
            });
    }

    /// <summary>
    /// This differs from SoftActionButton only in button style, and both route clicks through
    /// GuardedAsync.
    /// </summary>
    private Button ActionButton(string text, Func<Task> action)
    {
        Button btn = UI.PrimaryButton(text);
        btn.Clicked += async (_, _) => await GuardedAsync(action);
        return btn;
    }

    private Button SoftActionButton(string text, Func<Task> action)
    {
        Button btn = UI.SoftButton(text);
        btn.Clicked += async (_, _) => await GuardedAsync(action);
        return btn;
    }

    /// <summary>
    /// This returns immediately while busy. An exception becomes a status message, and busy is
    /// reset in finally even when the action throws.
    /// </summary>
    private async Task GuardedAsync(Func<Task> action)
    {
        if (busy)
            return;
        busy = true;
        try
        {
            await action();
        }
        catch (Exception e)
        {
            SetStatus($"Не выполнено: {Formats.Friendly(e)}");
        }
        finally
        {
            busy = false;
        }
    }

    private async Task CaptureAndUploadAsync(string kind)
    {
        byte[]? jpeg = await ProofPhotoCapture.CaptureAsync(this);
        // A null photo means capture was abandoned, so nothing is uploaded and no message is
        // shown.
        if (jpeg == null)
            return;
        SetStatus("Загружаем фото...");
        // The kind is either "prepare" or "delivery", matching the calls above, and it selects
        // which photo slot the upload fills.
        string? err = await tasks.UploadPhotoAsync(taskId, kind, jpeg);
        if (err != null)
        { SetStatus(err); return; }
        SetStatus("Фото прикреплено.");
        await ReloadAsync();
    }

    /// <summary>Applies a task action result to the page (the centre returns the updated row).</summary>
    private async void Report((TransferTaskRow? Row, string? Error) result)
    {
        // On an error the current row is kept and only the message is shown.
        if (result.Error != null)
        { SetStatus(result.Error); return; }
        // The returned row is stored before reloading, so it is what gets shown if the fetch
        // returns null.
        if (result.Row != null)
            task = result.Row;
        SetStatus("Готово.");
        // If the reload throws, the page still renders from the row the action returned.
        try { await ReloadAsync(); } catch { Render(); }
    }

    private void SetStatus(string message)
    {
        status.Text = message;
        status.IsVisible = true;
        // Scrolling to the top brings the status label into view. The scroll is fired without
        // awaiting.
        if (Content is ScrollView scroll)
            _ = scroll.ScrollToAsync(0, 0, true);
    }
}
