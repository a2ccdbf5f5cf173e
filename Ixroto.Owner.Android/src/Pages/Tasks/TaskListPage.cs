/*
 * Shows transfer tasks fetched from one endpoint and splits them client-side into role-dependent
 * tabs. LoadAsync builds the subtitle, an optional create button for warehouse keepers, the tab
 * pills and a list container, then LoadListAsync fills that container. LoadListAsync shows a
 * skeleton when nothing is cached, may draw the cached list first, then fetches, re-caches and
 * redraws. The segment field is the state that the pills, Filter and RenderTasks share, and
 * clicking a pill changes it and reruns LoadAsync. When the request fails, the cached list is
 * shown, or a retry view if there is none.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Ixroto.Domain;
using Microsoft.Maui.Controls;

namespace Ixroto.Owner.Android.Pages.Tasks;

/// <summary>
/// Handoff list for the operational roles:
/// warehouse  — Assembly / Approval / History (+ create);
/// driver     — Active / History;
/// others     — Approval / Active / History.
/// </summary>
public sealed class TaskListPage : OwnerSectionPage
{
    /// <summary>
    /// One cache entry holds the whole unfiltered list for every tab, so switching tabs can redraw
    /// from it before the request returns.
    /// </summary>
    private const string CacheKey = "transfer_tasks";

    private readonly TransferTaskService tasks = AppServices.Get<TransferTaskService>();
    private readonly VerticalStackLayout listHost = new() { Spacing = 10 };
    /// <summary>
    /// Key of the selected tab; it survives each rebuild by LoadAsync and drives both the pill
    /// highlighting and Filter.
    /// </summary>
    private string segment;

    /// <summary>
    /// The title is fixed from the role once, at construction, while the starting tab comes from
    /// DefaultSegment.
    /// </summary>
    public TaskListPage() : base(TitleFor(AppServices.Get<SessionState>().Role)) => segment = DefaultSegment(session.Role);

    private static string TitleFor(UserRole role) => role switch
    {
        UserRole.WarehouseKeeper => "Сборка заказов",
        UserRole.Driver => "Доставки",
        _ => "Заказы на перемещение",
    };

    /// <summary>
    /// Every arm returns "active", so each role opens on its active tab even when that is not its
    /// first pill, as for the roles in the last arm, whose first pill is approval.
    /// </summary>
    private static string DefaultSegment(UserRole role) => role switch
    {
        UserRole.WarehouseKeeper => "active",
        UserRole.Driver => "active",
        _ => "active",
    };

    protected override async Task LoadAsync(bool useCacheFirst)
    {
        var subtitle = session.Role switch
        {
            UserRole.WarehouseKeeper => "Соберите заказ, прикрепите фото и отправьте",
            UserRole.Driver => "Возьмите готовый заказ и доставьте его с фото-подтверждением",
            _ => "Заявки на перемещение между точками",
        };
        BeginRestyledSection(subtitle);

        if (session.Role == UserRole.WarehouseKeeper)
        {
            var create = UI.PrimaryButton("+ Накладная в другую точку");
            create.Clicked += (_, _) => Navigation.PushAsync(new TaskCreatePage());
            body.Children.Add(create);
        }

        body.Children.Add(BuildSegments());
        body.Children.Add(listHost);
        await LoadListAsync(useCacheFirst);
    }

    private View BuildSegments()
    {
        var row = new HorizontalStackLayout { Spacing = 8 };
        foreach (var (key, title) in SegmentsFor(session.Role))
        {
            var current = key == segment;
            var pill = new Button
            {
                Text = title,
                FontSize = 13,
                FontAttributes = FontAttributes.Bold,
                CornerRadius = 18,
                HeightRequest = 38,
                Padding = new Thickness(14, 0),
                BackgroundColor = current ? Theme.Primary : Theme.Field,
                TextColor = current ? Colors.White : Theme.TextSecondary,
            };
            var target = key;
            // Clicking a pill stores its key and rebuilds the whole section, which also redraws
            // the pills with the new highlight; passing true lets the cached list appear at once
            // while the request still runs.
            pill.Clicked += async (_, _) =>
            {
                segment = target;
                await LoadAsync(useCacheFirst: true);
            };
            row.Children.Add(pill);
        }
        return row;
    }

    private static (string key, string title)[] SegmentsFor(UserRole role) => role switch
    {
        UserRole.WarehouseKeeper =>
        [
            ("active", "Сборка"),
            ("approval", "Согласование"),
            ("history", "История"),
        ],
        UserRole.Driver =>
        [
            ("active", "Доставки"),
            ("history", "История"),
        ],
        _ =>
        [
            ("approval", "Согласование"),
            ("active", "Активные"),
            ("history", "История"),
        ],
    };

    private async Task LoadListAsync(bool useCacheFirst)
    {
        listHost.Children.Clear();
        // The skeleton appears only when nothing is cached; any later Render or the retry view
        // clears it.
        if (string.IsNullOrWhiteSpace(localStore.GetCache(CacheKey)))
        {
            listHost.Children.Add(SkeletonView.SkeletonList(4));
        }

        // Records whether any list, cached or fresh, reached the screen, and decides which
        // fallbacks below apply.
        var rendered = false;
        void Render(List<TransferTaskRow> value)
        {
            rendered = true;
            listHost.Children.Clear();
            RenderTasks(Filter(value));
        }

        // Even after a cached render the request below still runs, so on success the list is drawn
        // twice and the status text is replaced.
        if (useCacheFirst && TryRenderCache<List<TransferTaskRow>>(CacheKey, Render))
        {
            SetStatus("Показаны сохранённые данные. Обновляем...");
        }

        try
        {
            using var request = api.AuthorizedRequest(HttpMethod.Get, "/api/erp/transfer-tasks");
            using var response = await ApiClient.Http.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                var raw = await response.Content.ReadAsStringAsync();
                var value = JsonSerializer.Deserialize<List<TransferTaskRow>>(raw, ApiClient.JsonOptions);
                // The body is cached unfiltered, so any tab can later filter the same cached list
                // without a new request, and only once it has deserialized, so a body that fails
                // to parse leaves the earlier copy.
                localStore.SetCache(CacheKey, raw);
                if (value is not null)
                {
                    Render(value);
                    SetStatus("Данные обновлены.");
                }
            }
            else if (!rendered && !TryRenderCache<List<TransferTaskRow>>(CacheKey, Render))
            {
                SetStatus(await Formats.ReadErrorAsync(response, "Не удалось загрузить заказы."));
            }
        }
        catch
        {
            // Any exception, including a body that fails to deserialize, lands here and is
            // reported as a lost connection, with the cache as fallback.
            if (rendered || TryRenderCache<List<TransferTaskRow>>(CacheKey, Render))
            {
                SetStatus("Нет связи — показаны сохранённые данные.");
            }
            else
            {
                SetStatus("Нет связи с сервером. Проверьте подключение.");
            }
        }

        // Reached when neither the server nor the cache produced a list; the retry calls
        // LoadAsync(false), which rebuilds the section and skips the cache-first pass.
        if (!rendered)
        {
            listHost.Children.Clear();
            listHost.Children.Add(new EmptyStateView("\uE627",
                "Не удалось загрузить заказы. Проверьте подключение.",
                "Повторить", () => LoadAsync(false),
                Theme.AccentRose, Theme.AccentRoseSoft));
        }
    }

    /// <summary>
    /// The same "active" key means different statuses by role: for drivers only "ready" and
    /// "in_transit", for everyone else whatever `TransferTaskStatus.IsActiveForWarehouse` accepts.
    /// </summary>
    private List<TransferTaskRow> Filter(List<TransferTaskRow> all) => segment switch
    {
        "approval" => all.Where(x => x.Status == "pending_approval").ToList(),
        "history" => all.Where(x => TransferTaskStatus.IsHistory(x.Status)).ToList(),
        _ when session.Role == UserRole.Driver =>
            all.Where(x => x.Status == "ready"
                || x.Status == "in_transit").ToList(),
        _ => all.Where(x => TransferTaskStatus.IsActiveForWarehouse(x.Status)).ToList(),
    };

    private void RenderTasks(List<TransferTaskRow> rows)
    {
        if (rows.Count == 0)
        {
            // The message choice mirrors Filter's branches, so any key other than approval or
            // history counts as the active tab, worded differently for drivers.
            var text = segment switch
            {
                "approval" => "Нет заявок на согласовании.",
                "history" => "История пока пуста.",
                _ when session.Role == UserRole.Driver => "Нет заказов, готовых к доставке. Загляните позже.",
                _ => "Нет заказов на сборку — всё сделано.",
            };
            // With a null action and button label this empty state has no button, unlike the retry
            // view.
            listHost.Children.Add(new EmptyStateView("\uE1A1", text, null, null, Theme.Primary, Theme.PrimarySoft));
            return;
        }

        // Rows keep the order the server sent, since Filter only drops items.
        foreach (var task in rows)
        {
            listHost.Children.Add(BuildTaskCard(task));
        }
    }

    private View BuildTaskCard(TransferTaskRow task)
    {
        (var accent, var soft) = TransferTaskStatus.Accent(task.Status);

        // The Star column takes the remaining width and truncates the route, while the Auto column
        // keeps the status badge at its natural size.
        var route = new Grid { ColumnSpacing = 10 };
        route.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        route.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        route.Add(new Label
        {
            Text = $"{task.SourceStoreName} → {task.DestinationStoreName}",
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.TextPrimary,
            LineBreakMode = LineBreakMode.TailTruncation,
        }, 0, 0);
        route.Add(Badge.Custom(TransferTaskStatus.Label(task.Status), accent, soft), 1, 0);

        // Line count, then the creation time converted to local time, then the creator only when
        // the name is not blank; for example, 3 lines and no creator give "3 поз. · " followed by
        // the time.
        var meta = UI.Muted($"{task.Lines.Count} поз. · {task.CreatedAtUtc.ToLocalTime():dd.MM HH:mm}"
            + (string.IsNullOrWhiteSpace(task.CreatedByName) ? string.Empty : $" · {task.CreatedByName}"));

        var content = new VerticalStackLayout { Spacing = 8 };
        content.Children.Add(route);
        content.Children.Add(meta);
        // The decline reason line is added only when the task carries a non-blank reason, in the
        // rose accent.
        if (!string.IsNullOrWhiteSpace(task.DeclineReason))
        {
            content.Children.Add(new Label
            {
                Text = "Причина отказа: " + task.DeclineReason,
                FontSize = 13,
                TextColor = Theme.AccentRose,
            });
        }

        var card = UI.Card(content);
        var tap = new TapGestureRecognizer();
        // Each card opens the detail page for its own task id, and the push is not awaited.
        tap.Tapped += (_, _) => Navigation.PushAsync(new TaskDetailPage(task.Id));
        card.GestureRecognizers.Add(tap);
        return card;
    }
}
