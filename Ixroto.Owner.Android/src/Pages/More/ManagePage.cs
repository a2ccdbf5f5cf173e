/*
 * Builds a management screen from cards: two rows that open the products and import routes, and a
 * card whose button refreshes the snapshot store and shows the returned message. Each load
 * rebuilds the body synchronously and ignores useCacheFirst.
 */
using Ixroto.Mobile.Shared;

namespace Ixroto.Owner.Android.Pages.More;

public sealed class ManagePage : OwnerSectionPage
{
    private readonly SnapshotStore snapshots;

    public ManagePage() : base("Управление")
    {
        // The store is resolved once here and reused for every button press.
        snapshots = AppServices.Get<SnapshotStore>();
    }

    protected override Task LoadAsync(bool useCacheFirst)
    {
        BeginSection();
        RenderOwnerManagement();
        return Task.CompletedTask;
    }

    private void RenderOwnerManagement()
    {
        // Clearing first keeps repeated loads from stacking duplicate cards.
        body.Children.Clear();
        body.Children.Add(UI.Card(new ListRow(
            "Каталог товаров",
            "Поиск, создание и редактирование товаров",
            trailing: new IconChip("\uF033", Theme.AccentTeal, Theme.AccentTealSoft, 44),
            onTap: () => Shell.Current.GoToAsync("products"))));
        body.Children.Add(UI.Card(new ListRow(
            "Импорт из Excel",
            "Загрузка каталога и остатков из файла",
            trailing: new IconChip("\uE873", Theme.AccentEmerald, Theme.AccentEmeraldSoft, 44),
            onTap: () => Shell.Current.GoToAsync("import"))));
        var refresh = UI.PrimaryButton("Обновить товары для POS");
        refresh.Clicked += async (_, _) =>
        {
            SetStatus("Обновляем справочник...");
            // Only the message from the returned pair is shown; the first element is discarded.
            var (_, message) = await snapshots.RefreshAsync();
            SetStatus(message);
        };
        // The badge counts are read when this card is built, so a refresh leaves them unchanged
        // until the page loads again.
        body.Children.Add(UI.Card(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UI.TitleWithIcon("\uE85D", Theme.AccentAmber, Theme.AccentAmberSoft, "Управление"),
                UI.Muted("Мобильный владелец работает с тем же аккаунтом и сервером."),
                refresh,
                new HorizontalStackLayout
                {
                    Spacing = 8,
                    Children =
                    {
                        Badge.Neutral($"Продаж в очереди: {queue.PendingSales.Count}"),
                        Badge.Neutral($"Сканов к ПК: {queue.PendingScans.Count}")
                    }
                }
            }
        }));
    }
}
