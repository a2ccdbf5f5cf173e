/*
 * Builds a form for a transfer task from the current store to another point. The user picks a
 * destination from the network list in a bottom sheet, then adds product lines through a product
 * picker and a quantity prompt. Lines are kept in an in-memory list, and RenderLines redraws that
 * list in full after every change. destinationId stays Guid.Empty until a point is chosen.
 * SubmitAsync turns the draft into a create request and shows any service error in the status
 * label at the top; on success it triggers one poll and leaves the page.
 */
using Ixroto.Owner.Android.Pages.Inventory;

namespace Ixroto.Owner.Android.Pages.Tasks;

public sealed class TaskCreatePage : ContentPage
{
    /// <summary>
    /// One draft row, with QuantityBase in base units exactly as typed. As a record, two rows with
    /// the same product, name and quantity compare equal.
    /// </summary>
    private sealed record DraftLine(Guid ProductId, string Name, decimal QuantityBase);

    private readonly SessionState session;
    private readonly ApiClient api;
    private readonly TransferTaskService tasks;
    private readonly SnapshotStore snapshots;

    private readonly VerticalStackLayout host = new() { Spacing = 12, Padding = new Thickness(16, 18, 16, 40) };
    private readonly VerticalStackLayout linesHost = new() { Spacing = 6 };
    private readonly Label destinationLabel;
    private readonly Entry noteEntry;
    private readonly Label status = new() { FontSize = 13, TextColor = Theme.TextSecondary, IsVisible = false };
    /// <summary>
    /// The same product can appear more than once, because each add creates a new row and nothing
    /// is merged.
    /// </summary>
    private readonly List<DraftLine> lines = [];
    /// <summary>
    /// Guid.Empty means no destination has been chosen yet, and SubmitAsync refuses to send in that
    /// case.
    /// </summary>
    private Guid destinationId;
    /// <summary>
    /// Stays set for the whole submit, so a second tap on the button returns at once instead of
    /// sending a second create request.
    /// </summary>
    private bool busy;

    public TaskCreatePage()
    {
        Title = "Новая накладная";
        BackgroundColor = Theme.Background;
        session = AppServices.Get<SessionState>();
        api = AppServices.Get<ApiClient>();
        tasks = AppServices.Get<TransferTaskService>();
        snapshots = AppServices.Get<SnapshotStore>();

        destinationLabel = new Label { Text = "Не выбрана", FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary };
        noteEntry = UI.Entry("Комментарий (необязательно)");

        var pickDestination = UI.SoftButton("Выбрать точку-получателя");
        pickDestination.Clicked += async (_, _) => await PickDestinationAsync();
        var addLine = UI.SoftButton("+ Товар");
        // The picker receives a callback that starts AddLineAsync without awaiting it, so
        // AddLineAsync must catch and report its own errors.
        addLine.Clicked += (_, _) => Navigation.PushAsync(new ProductPickerPage(product => _ = AddLineAsync(product)));
        var submit = UI.PrimaryButton("Отправить на согласование");
        submit.Clicked += async (_, _) => await SubmitAsync();

        host.Children.Add(status);
        host.Children.Add(UI.Card(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UI.Title("Откуда"),
                UI.Muted(string.IsNullOrWhiteSpace(session.StoreName) ? "Ваша точка" : session.StoreName),
                UI.Title("Куда"),
                destinationLabel,
                pickDestination,
            }
        }));
        host.Children.Add(UI.Card(new VerticalStackLayout { Spacing = 10, Children = { UI.Title("Позиции"), linesHost, addLine } }));
        host.Children.Add(UI.Card(new VerticalStackLayout { Spacing = 10, Children = { UI.Title("Комментарий"), UI.InputField("\uE873", noteEntry) } }));
        host.Children.Add(submit);
        host.Children.Add(UI.Muted("Накладная попадёт владельцу или менеджеру на согласование. После одобрения заказ вернётся к вам на сборку."));

        Content = new ScrollView { Content = host };
        // Shows the empty-list hint before any line exists.
        RenderLines();
    }

    /// <summary>
    /// An open bottom sheet takes the back press first, and the page navigates back only when no
    /// sheet was dismissed.
    /// </summary>
    protected override bool OnBackButtonPressed() => BottomSheet.TryDismissCurrent() || base.OnBackButtonPressed();

    private async Task PickDestinationAsync()
    {
        List<PharmacyRow>? all;
        try { all = await api.GetAsync<List<PharmacyRow>>("/api/erp/pharmacies"); }
        catch { all = null; }
        if (all is null || all.Count == 0) { SetStatus("Не удалось загрузить список точек. Проверьте связь."); return; }
        // The sender's own store is filtered out, so a task cannot target its origin.
        var others = all.Where(x => x.Id != session.StoreId).ToList();
        if (others.Count == 0) { SetStatus("В сети нет других точек."); return; }
        var completion = new TaskCompletionSource<PharmacyRow?>();
        var list = new VerticalStackLayout { Spacing = 6 };
        foreach (var candidate in others)
        {
            var row = new ListRow(candidate.Name, candidate.Type == "warehouse" ? "Склад" : "Аптека",
                avatar: new Avatar(candidate.Name));
            var tap = new TapGestureRecognizer();
            // TrySetResult ignores every tap after the first, so tapping two rows quickly yields
            // the first one without throwing.
            tap.Tapped += (_, _) => completion.TrySetResult(candidate);
            row.GestureRecognizers.Add(tap);
            list.Children.Add(row);
        }
        var chosen = await BottomSheet.ShowAsync<PharmacyRow?>(this, "Куда отправить", list, completion);
        // A null result leaves any earlier choice untouched.
        if (chosen is not null) { destinationId = chosen.Id; destinationLabel.Text = chosen.Name; }
    }

    private async Task AddLineAsync(ProductDto product)
    {
        try
        {
            var quantity = await DisplayPromptAsync("Количество", $"{product.NameRu}: сколько отправить (в базовых единицах)? Сейчас в наличии {snapshots.StockBase(product.Id):0.###}.", "Добавить", "Отмена", keyboard: Keyboard.Numeric, initialValue: "1");
            // Null means the prompt was cancelled, so nothing is added and no message is shown.
            if (quantity is null) return;
            // Zero, negative and unparsable input all end here; for example, "0" and "-2" are both
            // rejected.
            if (!Formats.TryParseDecimal(quantity, out var qty) || qty <= 0) { SetStatus("Количество не принято."); return; }
            lines.Add(new DraftLine(product.Id, product.NameRu, qty));
            RenderLines();
            SetStatus($"Добавлено: {product.NameRu} · {qty:0.###}.");
        }
        catch (Exception ex) { SetStatus("Товар не добавлен: " + Formats.Friendly(ex)); }
    }

    private void RenderLines()
    {
        linesHost.Children.Clear();
        if (lines.Count == 0)
        {
            linesHost.Children.Add(UI.Muted("Добавьте товары для отправки."));
            return;
        }
        foreach (var line in lines)
        {
            var remove = UI.GhostCloseButton();
            // Removal is by value, so when two rows are equal the first matching one is removed,
            // and then the list is redrawn.
            remove.Clicked += (_, _) => { lines.Remove(line); RenderLines(); };
            // The quantity is formatted with the invariant culture and up to three decimals, so
            // 2.5 shows as "2.5" and 1.23456 as "1.235".
            var trailing = new HorizontalStackLayout
            {
                Spacing = 4,
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    new Label { Text = line.QuantityBase.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), FontAttributes = FontAttributes.Bold, FontSize = 15, TextColor = Theme.TextPrimary, VerticalOptions = LayoutOptions.Center },
                    remove,
                }
            };
            linesHost.Children.Add(new ListRow(line.Name, "Базовые единицы", avatar: new Avatar(line.Name), trailing: trailing));
        }
    }

    private async Task SubmitAsync()
    {
        if (busy) return;
        // Checks run in this order, so a missing destination is reported before an empty list.
        if (destinationId == Guid.Empty) { SetStatus("Выберите точку-получателя."); return; }
        if (lines.Count == 0) { SetStatus("Добавьте хотя бы один товар."); return; }
        busy = true;
        // busy is cleared in the finally block even when creation, the alert or navigation throws.
        try
        {
            var request = new TransferTaskCreateRequest(session.StoreId, destinationId, noteEntry.Text,
                lines.Select(x => new TransferTaskCreateLine(x.ProductId, x.QuantityBase)).ToList());
            var (created, error) = await tasks.CreateAsync(request);
            // A service error is shown in place and the draft is kept, so the user can retry.
            if (error is not null) { SetStatus(error); return; }
            // Surface the new task immediately instead of waiting for the next poll tick.
            AppServices.Get<TransferTasksPoller>().PollOnceAsync();
            // created may be null; any status other than "pending_approval", null included, yields
            // the assembly message.
            await DisplayAlert("Отправлено", created?.Status == "pending_approval"
                ? "Накладная отправлена на согласование владельцу/менеджеру."
                : "Заказ создан и ждёт сборки.", "Ок");
            await Navigation.PopAsync();
        }
        finally { busy = false; }
    }

    private void SetStatus(string message)
    {
        status.Text = message;
        status.IsVisible = true;
        // The status label is the first child of the scroll content, so scrolling to the top
        // brings every message into view; the scroll is not awaited.
        if (Content is ScrollView sv) _ = sv.ScrollToAsync(0, 0, true);
    }
}
