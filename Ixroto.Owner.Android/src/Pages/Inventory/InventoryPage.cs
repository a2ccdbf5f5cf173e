/*
 * Builds the owner's warehouse hub page. The page has a card of navigation rows to the inventory
 * sub-pages, followed by four status cards: out of stock, low stock, expiring soon and expired.
 * LoadAsync adds the header and navigation rows, then fetches the inventory endpoint under a fixed
 * cache key and hands the response to RenderInventory. RenderInventory rebuilds the header and
 * navigation itself before adding the status cards. Each status card goes through SectionCard,
 * which replaces an empty list with an "all fine" placeholder.
 */
using Microsoft.Maui.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
namespace Ixroto.Owner.Android.Pages.Inventory;

public sealed class InventoryPage : OwnerSectionPage
{
    /// <summary>
    /// SetNavBarIsVisible is an attached property set on this page instance, so the Shell
    /// navigation bar is hidden here only.
    /// </summary>
    public InventoryPage() : base("Склад") { Shell.SetNavBarIsVisible(this, false); }
    /// <summary>
    /// The header and navigation rows are added before the awaited request, so they are in place
    /// before the inventory response arrives.
    /// </summary>
    protected override async Task LoadAsync(bool useCacheFirst)
    {
        BeginRestyledSection("Остатки и сроки годности");
        AddNavRows();
        // RenderInventory is the callback that receives the MobileInventoryResponse, and
        // useCacheFirst is forwarded unchanged. The cache key is a constant string with no store
        // id in it.
        await LoadEndpointAsync<MobileInventoryResponse>("/api/mobile/owner/inventory", "owner_inventory", RenderInventory, useCacheFirst);
    }

    /// <summary>
    /// Each row is tappable and navigates with Shell.GoToAsync using a relative route name, so
    /// every string here must match a registered Shell route or the tap fails.
    /// </summary>
    private void AddNavRows()
    {
        var nav = new VerticalStackLayout { Spacing = 4 };
        nav.Children.Add(new ListRow("Каталог товаров", "Поиск, создание и редактирование товаров", null, null, null, null, true, () => Shell.Current.GoToAsync("products"), new IconChip("\uF033", Theme.AccentTeal, Theme.AccentTealSoft)));
        nav.Children.Add(new ListRow("Поставщики", "Справочник поставщиков и закупочные цены", null, null, null, null, true, () => Shell.Current.GoToAsync("suppliers"), new IconChip("\uE558", Theme.AccentIndigo, Theme.AccentIndigoSoft)));
        nav.Children.Add(new ListRow("Внести остатки", "Свои товары без поставщика: фото, срок, цена, единицы", null, null, null, null, true, () => Shell.Current.GoToAsync("enterstock"), new IconChip("\uE1A1", Theme.AccentEmerald, Theme.AccentEmeraldSoft)));
        nav.Children.Add(new ListRow("Приёмка товара", "Оприходование накладной от поставщика", null, null, null, null, true, () => Shell.Current.GoToAsync("goodsreceipt"), new IconChip("\uE179", Theme.AccentEmerald, Theme.AccentEmeraldSoft)));
        nav.Children.Add(new ListRow("Импорт из Excel", "Загрузка каталога и остатков из файла", null, null, null, null, true, () => Shell.Current.GoToAsync("import"), new IconChip("\uE873", Theme.AccentEmerald, Theme.AccentEmeraldSoft)));
        nav.Children.Add(new ListRow("Коррекция остатков", "Пересчёт, порча и списание по партиям", null, null, null, null, true, () => Shell.Current.GoToAsync("correction"), new IconChip("\uE429", Theme.AccentAmber, Theme.AccentAmberSoft)));
        nav.Children.Add(new ListRow("Остатки", "Все товары и текущий остаток на складе", null, null, null, null, true, () => Shell.Current.GoToAsync("stock"), new IconChip("\uE179", Theme.AccentTeal, Theme.AccentTealSoft)));
        nav.Children.Add(new ListRow("Журнал движений", "Продажи, приёмки и коррекции за 30 дней", null, null, null, null, true, () => Shell.Current.GoToAsync("movements"), new IconChip("\uE889", Theme.AccentIndigo, Theme.AccentIndigoSoft)));
        body.Children.Add(UI.Card(nav));
    }
    /// <summary>
    /// Adds the header and navigation rows again so the rendered page always includes them, then
    /// adds the four status cards in a fixed order: out of stock, low stock, expiring soon,
    /// expired.
    /// </summary>
    private void RenderInventory(MobileInventoryResponse inventory)
    {
        BeginRestyledSection("Остатки и сроки годности");
        AddNavRows();
        body.Children.Add(SectionCard("Нет в наличии", ("\uE000", Theme.AccentRose, Theme.AccentRoseSoft), inventory.OutOfStock.Select(x => (View)new ListRow(x.ProductName, x.StoreName, null, null, null, Badge.Danger("Нет"), false, null, new IconChip("\uE000", Theme.AccentRose, Theme.AccentRoseSoft, 40)))));
        // The badge shows the base quantity with at most two decimals in the current culture, for
        // example 2.5 shows as "2.5", 3.0 as "3" and 1.456 as "1.46".
        body.Children.Add(SectionCard("Низкий остаток", ("\uE1A1", Theme.AccentAmber, Theme.AccentAmberSoft), inventory.LowStock.Select(x => (View)new ListRow(x.ProductName, x.StoreName, null, null, null, Badge.Warning($"{x.QuantityBase:0.##}"), false, null, new IconChip("\uE1A1", Theme.AccentAmber, Theme.AccentAmberSoft, 40)))));
        // The expiring and expired rows both show the expiration date as day.month.year. Expiring
        // rows put the days left in the badge, while expired rows use a fixed badge.
        body.Children.Add(SectionCard("Срок скоро истекает", ("\uE8B5", Theme.AccentAmber, Theme.AccentAmberSoft), inventory.ExpiringSoon.Select(x => (View)new ListRow(x.ProductName, $"{x.ExpirationDate:dd.MM.yyyy}", null, null, null, Badge.Warning($"{x.DaysLeft} дн."), false, null, new IconChip("\uE8B5", Theme.AccentAmber, Theme.AccentAmberSoft, 40)))));
        body.Children.Add(SectionCard("Просрочено", ("\uE000", Theme.AccentRose, Theme.AccentRoseSoft), inventory.Expired.Select(x => (View)new ListRow(x.ProductName, $"{x.ExpirationDate:dd.MM.yyyy}", null, null, null, Badge.Danger("Просрочено"), false, null, new IconChip("\uE000", Theme.AccentRose, Theme.AccentRoseSoft, 40)))));
    }

    /// <summary>
    /// Materializes the rows once so they can be counted and the same list passed on. An empty
    /// section still renders as a card with its title and an "all fine" empty state rather than
    /// disappearing. A non-empty section goes to UI.Section with the same title and icon.
    /// </summary>
    private static View SectionCard(string title, (string Glyph, Microsoft.Maui.Graphics.Color Accent, Microsoft.Maui.Graphics.Color AccentSoft) icon,
        IEnumerable<View> rows)
    {
        var list = rows.ToList();
        if (list.Count == 0)
        {
            var content = new VerticalStackLayout { Spacing = 8 };
            content.Children.Add(UI.TitleWithIcon(icon.Glyph, icon.Accent, icon.AccentSoft, title));
            content.Children.Add(new EmptyStateView("\uE86C", "Все в порядке", null, null, Theme.AccentEmerald, Theme.AccentEmeraldSoft));
            return UI.Card(content);
        }
        return UI.Section(title, list, icon);
    }
}
