/*
 * Shows the current store's stock movements for the last 30 days, grouped into one section per
 * local calendar day with the newest day first. LoadAsync puts the store id in both the query
 * string and the cache key. Render turns the returned list into dated sections, and ReasonTitle
 * and ReasonChip label and style each row by its reason string.
 */
using Microsoft.Maui.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
namespace Ixroto.Owner.Android.Pages.Inventory;

public sealed class MovementsPage : OwnerSectionPage
{
    public MovementsPage() : base("Журнал движений") { }
    protected override async Task LoadAsync(bool useCacheFirst)
    {
        BeginRestyledSection("Продажи, приёмки и коррекции за 30 дней");
        // Because the cache key includes the store id, each store's movement list is cached
        // separately.
        await LoadEndpointWithSkeletonAsync<List<MovementDto>>(
            $"/api/mobile/inventory/movements?storeId={session.StoreId}&days=30",
            $"movements_{session.StoreId:N}",
            Render, useCacheFirst, 6);
    }
    private void Render(List<MovementDto> movements)
    {
        BeginRestyledSection("Продажи, приёмки и коррекции за 30 дней");
        // An empty list produces a single empty-state message and no sections.
        if (movements.Count == 0)
        {
            body.Children.Add(new EmptyStateView("\uE889", "Движений за период нет.", null, null, null, null));
            return;
        }
        // Sorting must come before grouping, because GroupBy keeps groups in order of first
        // appearance and items in source order, so both days and rows come out newest first.
        // Grouping uses the local date, so a movement at 22:30 UTC lands on the next day for a
        // device two hours east of UTC.
        foreach (var group in movements.OrderByDescending(x => x.OccurredAtUtc).GroupBy(x => x.OccurredAtUtc.LocalDateTime.Date))
        {
            var rows = group.Select(movement =>
            {
                var time = movement.OccurredAtUtc.LocalDateTime.ToString("HH:mm");
                var subtitle = string.IsNullOrWhiteSpace(movement.Note) ? time : time + " · " + movement.Note;
                // The quantity is formatted with a sign in invariant culture: 2.5 gives "+2.5", -1
                // gives "-1" and zero gives "0". Zero counts as non-negative and is coloured
                // emerald.
                return (View)new ListRow(ReasonTitle(movement.Reason) + " · " + movement.ProductName, subtitle, null,
                    movement.QuantityBase.ToString("+0.###;-0.###;0", System.Globalization.CultureInfo.InvariantCulture),
                    movement.QuantityBase >= 0 ? Theme.AccentEmerald : Theme.AccentRose,
                    null, false, null,
                    ReasonChip(movement.Reason));
            }).ToList();
            body.Children.Add(UI.Section(group.Key.ToString("dd.MM.yyyy"), rows, ("\uE889", Theme.AccentIndigo, Theme.AccentIndigoSoft)));
        }
    }
    /// <summary>
    /// Reason strings other than the three known ones are shown untranslated.
    /// </summary>
    private static string ReasonTitle(string reason) => reason switch
    {
        "Sale" => "Продажа",
        "Correction" => "Коррекция",
        "Purchase" => "Приёмка",
        _ => reason
    };
    /// <summary>
    /// Any reason other than the three known ones gets the indigo fallback chip.
    /// </summary>
    private static IconChip ReasonChip(string reason) => reason switch
    {
        "Sale" => new IconChip("\uE8CC", Theme.AccentRose, Theme.AccentRoseSoft, 40),
        "Correction" => new IconChip("\uE429", Theme.AccentAmber, Theme.AccentAmberSoft, 40),
        "Purchase" => new IconChip("\uE179", Theme.AccentEmerald, Theme.AccentEmeraldSoft, 40),
        _ => new IconChip("\uE889", Theme.AccentIndigo, Theme.AccentIndigoSoft, 40)
    };
}
