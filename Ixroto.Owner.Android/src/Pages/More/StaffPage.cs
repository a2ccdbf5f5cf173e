/*
 * Staff screen with three modes held in one field: live shifts, user accounts and cashier
 * analytics. LoadAsync picks the endpoint for the current mode and hands the result to the
 * matching Render method. Each Render method starts again with BeginStaff so the mode switcher
 * stays on top. Mode buttons change the field and reload without preferring the cache. The users
 * and analytics views open further pages: a user editor and a Shell route.
 */
using System.Globalization;

namespace Ixroto.Owner.Android.Pages.More;

/// <summary>Сотрудники: смены в реальном времени, пользователи и аналитика кассиров.</summary>
public sealed class StaffPage : OwnerSectionPage
{
    /// <summary>
    /// Must be one of the three values matched in LoadAsync and ModeSwitcher, and any other value
    /// falls through to the shifts view.
    /// </summary>
    private string mode = "shifts"; // shifts | users | analytics

    public StaffPage() : base("Сотрудники") { }

    protected override async Task LoadAsync(bool useCacheFirst)
    {
        BeginStaff();
        // Only the analytics endpoint takes a day count. The shifts endpoint is sent the raw
        // period string, and its cache key is built from that same string. The users list does not
        // depend on the period, so that mode shows no period buttons.
        switch (mode)
        {
            case "users":
                await LoadEndpointWithSkeletonAsync<List<MobileUserDto>>(
                    $"/api/mobile/users?storeId={session.StoreId}",
                    $"mobile_users_{session.StoreId}", RenderUsers, useCacheFirst, 4);
                break;
            case "analytics":
                body.Children.Add(PeriodButtons());
                await LoadEndpointWithSkeletonAsync<List<CashierAnalyticsRow>>(
                    $"/api/analytics/cashiers?storeId={session.StoreId}&days={PeriodDays()}",
                    $"cashier_analytics_{session.StoreId}_{PeriodDays()}", RenderAnalytics, useCacheFirst, 4);
                break;
            default:
                await LoadEndpointAsync<MobileStaffResponse>("/api/mobile/owner/staff?period=" + OwnerState.Period,
                    "owner_staff_" + OwnerState.Period, RenderStaff, useCacheFirst);
                break;
        }
    }

    /// <summary>
    /// The same mapping as in the special operations page: "today" gives 1, "30d" gives 30,
    /// anything else gives 7.
    /// </summary>
    private static int PeriodDays() => OwnerState.Period switch { "today" => 1, "30d" => 30, _ => 7 };

    private void BeginStaff()
    {
        BeginSection();
        body.Children.Add(ModeSwitcher());
    }

    private View ModeSwitcher()
    {
        // Three star columns share the width equally, one for each mode.
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8,
        };
        grid.Add(ModeButton("Смены", "shifts"), 0, 0);
        grid.Add(ModeButton("Пользователи", "users"), 1, 0);
        grid.Add(ModeButton("Аналитика", "analytics"), 2, 0);
        return grid;
    }

    private Button ModeButton(string text, string value)
    {
        // The button for the active mode is drawn as the primary style, which marks the current
        // selection.
        var button = mode == value ? UI.PrimaryButton(text) : UI.SoftButton(text);
        button.HeightRequest = 44;
        button.FontSize = 12;
        button.Padding = new Thickness(4, 0);
        // Tapping the active mode does nothing. Any other mode is stored first and then loaded
        // with useCacheFirst false, because LoadAsync reads the field to choose the endpoint.
        button.Clicked += async (_, _) => { if (mode == value) return; mode = value; await LoadAsync(false); };
        return button;
    }

    private void RenderStaff(MobileStaffResponse staff)
    {
        BeginStaff();
        body.Children.Add(PeriodButtons());
        body.Children.Add(UI.Section("Смены и онлайн",
            staff.Staff.Select(x => (View)new ListRow(x.CashierName,
                $"{x.StoreName} · старт {x.StartedAtUtc.ToLocalTime():dd.MM HH:mm} · pending {x.PendingEventCount}",
                icon: new IconChip("\uE7FD", Theme.AccentTeal, Theme.AccentTealSoft),
                trailing: x.IsOnline ? Badge.Success("онлайн") : Badge.Neutral("offline"))),
            ("\uE7EF", Theme.AccentTeal, Theme.AccentTealSoft)));
    }

    private void RenderUsers(List<MobileUserDto> users)
    {
        BeginStaff();
        var add = UI.PrimaryButton("+ Добавить сотрудника");
        // A null user opens the editor for a new employee, while tapping a row passes that row's
        // user.
        add.Clicked += async (_, _) => await Navigation.PushAsync(new UserEditorPage(null));
        body.Children.Add(add);
        body.Children.Add(UI.Section("Пользователи",
            users.Select(x =>
            {
                var user = x;
                // Falls back to the login name when the display name is blank, and the same title
                // feeds the avatar.
                var title = string.IsNullOrWhiteSpace(x.DisplayName) ? x.UserName : x.DisplayName;
                return (View)new ListRow(title, x.UserName + " · " + Formats.RoleTitle(x.Role),
                    showChevron: true,
                    onTap: () => Navigation.PushAsync(new UserEditorPage(user)),
                    icon: new Avatar(title, 40),
                    trailing: x.IsActive ? Badge.Success("активен") : Badge.Neutral("выключен"));
            }),
            ("\uE7EF", Theme.AccentIndigo, Theme.AccentIndigoSoft)));
    }

    private void RenderAnalytics(List<CashierAnalyticsRow> rows)
    {
        BeginStaff();
        body.Children.Add(PeriodButtons());
        body.Children.Add(UI.Section("Аналитика кассиров",
            rows.Select(x => (View)new ListRow(x.CashierName,
                $"Чеки: {x.SaleCount} · Средний: {Formats.MoneyText(x.AverageReceipt)} · Время: {WorkedText(x.WorkedTime)}",
                null, Formats.MoneyText(x.Revenue), Theme.Primary,
                icon: new Avatar(x.CashierName, 40))),
            ("\uF092", Theme.AccentTeal, Theme.AccentTealSoft)));

        // Navigates by the Shell route name "specialops", rather than pushing a page instance onto
        // the stack.
        body.Children.Add(UI.Card(new ListRow("Спецоперации", "Возвраты, скидки и изъятия по кассирам", showChevron: true,
            onTap: () => Shell.Current.GoToAsync("specialops"),
            icon: new IconChip("\uE889", Theme.AccentIndigo, Theme.AccentIndigoSoft, 44))));
    }

    /// <summary>
    /// Parses the server's text with the invariant culture and shows whole hours and minutes. For
    /// example, "1.02:30:00" gives TotalHours 26.5, shown as "26:30". Text that cannot be parsed
    /// shows a dash.
    /// </summary>
    private static string WorkedText(string value) =>
        TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out var time)
            ? $"{(int)time.TotalHours}:{time.Minutes:00}"
            : "—";
}
