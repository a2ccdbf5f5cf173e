/*
 * Builds the main window's network-owner dashboard and the dimmed card for a store switched off
 * from the network. BuildDashboardSection creates the period bar, status text and content panel
 * and keeps them in shared fields. SetDashboardPeriod records the chosen period and starts
 * LoadErpDashboardAsync, which fetches the analytics summary from syncClient and passes it to
 * RenderErpDashboard. Rendering rebuilds the content panel each time: an optional collection
 * banner, the four metric tiles, store chips, and then the cards for the selected store. The last
 * summary and its period are cached in fields, so chip clicks re-render without a new request.
 * Toggling a store asks for confirmation, calls the server, and then reloads the chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    // Period that the data held in erpDashboardData was loaded for.
    private int erpDashboardDataDays;

    // Карточка аптеки, выключенной из сети (точки продаж). Очень приглушённая,
    // плитка не кликабельна; кнопка «Включить» возвращает точку в сеть.
    private Border BuildDisabledStoreCard(Ixroto.Application.Erp.PharmacyDto store)
    {
        // The store type decides only the tag text, «Склад» or «Аптека».
        var isWarehouse = IsWarehouse(store.Type);
        // The 0.55 opacity covers only the header, the tags and the note, because the «Включить»
        // button goes into the separate outer panel built below, so it keeps full opacity.
        var stack = new StackPanel { Spacing = 8, Opacity = 0.55 };
        var headerGrid = new Grid { ColumnSpacing = 6 };
        // A star column for the name and an auto column for the badge make a long name wrap, up to
        // two lines, instead of pushing the badge off the card.
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerGrid.Children.Add(new TextBlock
        {
            Text = store.Name, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 15,
            Foreground = Res("IxrotoMutedTextBrush"), TextWrapping = TextWrapping.Wrap, MaxLines = 2,
            VerticalAlignment = VerticalAlignment.Center
        });
        var badge = MakeBadge("Выключена", "IxrotoMutedTextBrush");
        // Top alignment keeps the badge level with the first line of a name that wraps to two
        // lines.
        badge.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(badge, 1);
        headerGrid.Children.Add(badge);
        stack.Children.Add(headerGrid);
        var tags = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        tags.Children.Add(MakeBadge(isWarehouse ? "Склад" : "Аптека", "IxrotoMutedTextBrush"));
        stack.Children.Add(tags);
        stack.Children.Add(new TextBlock
        {
            Text = "Скрыта из сети — данные сохранены.",
            Foreground = Res("IxrotoMutedTextBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap
        });
        var action = new Button { Content = "Включить", Padding = new Thickness(8, 4, 8, 4) };
        // Passing true makes the dialog and the server request enable the store; the returned task
        // is discarded, so the click handler returns at once.
        action.Click += (_, _) => _ = ToggleStoreStateAsync(store.Id, store.Name, true);
        var inner = new StackPanel { Spacing = 8 };
        inner.Children.Add(stack);
        inner.Children.Add(action);
        // The fixed width of 236 and the right and bottom margins of 10 keep disabled cards
        // uniform and spaced from their neighbours.
        var border = new Border
        {
            Child = inner, Background = Res("IxrotoSurfaceSoftBrush"), BorderBrush = Res("IxrotoBorderBrush"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 10, 10), Width = 236
        };
        return border;
    }

    // Включить/выключить точку продаж в сети.
    private async Task ToggleStoreStateAsync(Guid targetStoreId, string storeName, bool enable)
    {
        // The verb serves both as the title prefix and as the primary button text, so the two
        // always match.
        var verb = enable ? "Включить" : "Выключить";
        // DefaultButton is Close, so pressing Enter cancels rather than changing the store; the
        // dialog takes the XamlRoot of the window content, or RootGrid's if the content is not a
        // FrameworkElement.
        var confirm = new ContentDialog
        {
            Title = $"{verb} «{storeName}»?",
            Content = enable
                ? "Точка снова появится в сети, а её чеки начнут обрабатываться. Чеки за период выключения обработаны не будут."
                : "Рабочее место исчезнет из сети, но вся история, чеки и данные магазина сохранятся. Чеки из этой аптеки в сеть больше не попадут.",
            PrimaryButtonText = verb,
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = (Content as FrameworkElement)?.XamlRoot ?? RootGrid.XamlRoot
        };
        var result = await confirm.ShowAsync();
        // Any result other than Primary, including a dismissed dialog, leaves the server
        // untouched.
        if (result != ContentDialogResult.Primary) return;
        try
        {
            // If authentication fails, a warning banner is shown and no request is sent.
            if (!await EnsureErpAuthAsync())
            {
                Banner("Нужен вход на сервер, чтобы изменить статус аптеки.", warn: true);
                return;
            }
            // CancellationToken.None means nothing in this method can cancel the request once it
            // starts.
            await syncClient.SetPharmacyStateAsync(targetStoreId, new Ixroto.Application.Erp.SetPharmacyStateRequest(enable), CancellationToken.None);
            Banner(enable
                ? $"Аптека «{storeName}» снова в сети."
                : $"Аптека «{storeName}» скрыта из сети (данные сохранены).");
            // The chain is reloaded only after the state request returns without throwing, so the
            // store lists pick up the new state.
            await LoadChainAsync();
        }
        catch (Exception ex)
        {
            Banner($"Не удалось изменить статус «{storeName}»: {ex.Message}", error: true);
        }
    }


    // Главный дашборд владельца сети: сводная аналитика по аптекам (выручка,
    // чеки, посетители) + переключатель периода (1/7/30 дней) и фильтр по магазинам.
    private FrameworkElement BuildDashboardSection()
    {
        var periodBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 10) };
        periodBar.Children.Add(new TextBlock { Text = "Период:", VerticalAlignment = VerticalAlignment.Center, Foreground = Res("IxrotoTextBrush") });
        // Clearing first keeps erpDashboardPeriodButtons in step with this bar when the section is
        // built again; otherwise SetDashboardPeriod would also update buttons that are no longer
        // shown.
        erpDashboardPeriodButtons.Clear();
        // The third option takes its day count from RecoInsightsWindowDays rather than a literal,
        // while its label stays «30 дней».
        foreach (var (label, days) in new[] { ("1 день", 1), ("7 дней", 7), ("30 дней", RecoInsightsWindowDays) })
        {
            // Each button starts checked only if it matches the current erpDashboardDays, so a
            // rebuilt bar shows the period already chosen.
            var btn = new ToggleButton { Content = label, MinWidth = 92, IsChecked = days == erpDashboardDays };
            btn.Click += (_, _) => SetDashboardPeriod(days);
            erpDashboardPeriodButtons.Add((btn, days));
            periodBar.Children.Add(btn);
        }

        // LoadErpDashboardAsync and RenderErpDashboard return early while these two fields are
        // null, so this section must be built before any load can show anything.
        erpDashboardStatus = new TextBlock { Text = "Загружаем аналитику сети…", Foreground = Res("IxrotoMutedTextBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        erpDashboardContent = new StackPanel { Spacing = 12 };

        var inner = new StackPanel();
        inner.Children.Add(periodBar);
        inner.Children.Add(erpDashboardStatus);
        inner.Children.Add(erpDashboardContent);

        // The section starts collapsed; this method does not make it visible.
        erpDashboardSection = new StackPanel { Visibility = Visibility.Collapsed };
        erpDashboardSection.Children.Add(WrapScroll(inner));
        return erpDashboardSection;
    }


    private void SetDashboardPeriod(int days)
    {
        // Exactly the buttons whose value equals days end up checked. For example, clicking «7
        // дней» while «1 день» is selected checks 7 and unchecks 1.
        foreach (var (button, value) in erpDashboardPeriodButtons)
        {
            button.IsChecked = value == days;
        }

        // Button states are reset before this check because clicking an already checked
        // ToggleButton unchecks it. A reload is skipped only when the period is unchanged and data
        // for it is already loaded.
        if (erpDashboardDays == days && erpDashboardData is not null && erpDashboardDataDays == days) return;
        // The period is stored before the load starts, because LoadErpDashboardAsync reads
        // erpDashboardDays rather than taking a parameter.
        erpDashboardDays = days;
        _ = LoadErpDashboardAsync();
    }


    private async Task LoadErpDashboardAsync()
    {
        // While a load is running, further calls return at once; the finally block below picks up
        // any period change made in the meantime.
        if (erpDashboardLoading || erpDashboardStatus is null || erpDashboardContent is null) return;

        erpDashboardLoading = true;
        erpDashboardStatus.Visibility = Visibility.Visible;
        erpDashboardStatus.Foreground = Res("IxrotoMutedTextBrush");
        erpDashboardStatus.Text = "Загружаем аналитику сети…";
        // The requested period is snapshotted so the result can be matched against
        // erpDashboardDays once the await completes.
        var requestedDays = erpDashboardDays;
        try
        {
            if (!await EnsureErpAuthAsync())
            {
                erpDashboardStatus.Foreground = Res("IxrotoWarnBrush");
                erpDashboardStatus.Text = "Нужен вход на сервер, чтобы показать главный дашборд.";
                return;
            }
            var summary = await syncClient.GetErpAnalyticsAsync(requestedDays, CancellationToken.None);
            // The period changed while this request was in flight, so this result is discarded.
            if (requestedDays != erpDashboardDays) return;
            // Data and period are stored together; SetDashboardPeriod compares both when deciding
            // whether to skip a reload.
            erpDashboardData = summary;
            erpDashboardDataDays = requestedDays;
            RenderErpDashboard(summary);
        }
        catch (Exception ex)
        {
            // Content from an earlier successful render is not cleared, so it stays under the
            // error text.
            erpDashboardStatus.Visibility = Visibility.Visible;
            erpDashboardStatus.Foreground = Res("IxrotoDangerBrush");
            erpDashboardStatus.Text = $"Не удалось загрузить аналитику: {ex.Message}";
        }
        finally
        {
            erpDashboardLoading = false;
            // Trace: a 7-day load is running and the user picks 1 day. SetDashboardPeriod sets
            // erpDashboardDays to 1, and its call here hits the guard and returns. The 7-day
            // result is then discarded, and this line starts the 1-day load. The check also runs
            // after the early return on failed authentication.
            if (requestedDays != erpDashboardDays) _ = LoadErpDashboardAsync();
        }
    }


    private void RenderErpDashboard(Ixroto.Application.Erp.ErpAnalyticsSummaryDto data)
    {
        if (erpDashboardStatus is null || erpDashboardContent is null) return;

        erpDashboardStatus.Visibility = Visibility.Collapsed;
        // Every render starts from an empty panel, so calling it again for a chip click never
        // duplicates cards.
        erpDashboardContent.Children.Clear();

        // Пока сервер ещё собирает данные — честный баннер вместо «нулей» и пустоты.
        if (data.Collection is not null)
        {
            erpDashboardContent.Children.Add(BuildCollectingBanner(data.Collection));
        }

        // The tiles are added even when there are no stores, so the network totals always show.
        erpDashboardContent.Children.Add(BuildDashboardTiles(data));

        if (data.Stores.Count == 0)
        {
            erpDashboardContent.Children.Add(new TextBlock
            {
                Text = "Пока нет данных по аптекам за выбранный период.",
                Foreground = Res("IxrotoMutedTextBrush"), TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        // The selection falls back in order: the store picked earlier, then the store in the
        // storeId field, then the first store. For example, after a period change that drops the
        // picked store, the selection moves to storeId's entry if it is present.
        var selectedStore = data.Stores.FirstOrDefault(s => s.StoreId == erpDashboardSelectedStoreId)
            ?? data.Stores.FirstOrDefault(s => s.StoreId == storeId)
            ?? data.Stores[0];
        // The resolved store is written back, so later renders and period changes keep the same
        // store.
        erpDashboardSelectedStoreId = selectedStore.StoreId;

        // With a single store there is nothing to switch between, so no chips are shown.
        if (data.Stores.Count > 1)
        {
            erpDashboardContent.Children.Add(BuildDashboardStoreChips(data.Stores, selectedStore.StoreId));
        }

        // All four detail cards show only the selected store, not network totals.
        erpDashboardContent.Children.Add(BuildRevenueByDayCard(selectedStore));
        erpDashboardContent.Children.Add(BuildHoursCard(selectedStore));
        erpDashboardContent.Children.Add(BuildTopProductsCard(selectedStore));
        erpDashboardContent.Children.Add(BuildStaffCard(selectedStore));
    }


    // Честный баннер сбора данных (день N из M) с полосой прогресса вместо «нулей».
    private Border BuildCollectingBanner(Ixroto.Application.Erp.ErpAnalyticsCollectionDto collection)
    {
        var accent = Res("IxrotoWarnBrush");
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(new TextBlock
        {
            Text = $"Собираем данные: день {collection.DayN} из {collection.RequiredDays} — полная аналитика появится после недели наблюдений",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = accent, TextWrapping = TextWrapping.Wrap
        });
        // Trace: DayN 3 of RequiredDays 7 gives fill 3 and rest 4, so the bar is three-sevenths
        // full. DayN 9 is clamped to 7, which gives rest 0 and a full bar.
        var fill = Math.Clamp(collection.DayN, 0, collection.RequiredDays);
        var rest = Math.Max(0, collection.RequiredDays - fill);
        var bar = new Grid { Height = 6 };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(fill, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(rest, GridUnitType.Star) });
        bar.Children.Add(new Border { Background = accent, CornerRadius = new CornerRadius(3) });
        // The track uses alpha 45 against the banner's 26, so the unfilled part stays visible on
        // the tinted background.
        var track = new Border { Background = WithAlpha(accent, 45), CornerRadius = new CornerRadius(3) };
        Grid.SetColumn(track, 1);
        bar.Children.Add(track);
        content.Children.Add(bar);
        return new Border
        {
            Child = content, Background = WithAlpha(accent, 26), BorderBrush = accent,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(14)
        };
    }


    // Четыре верхние плитки сети на всю ширину; «Посетители» активны, только
    // если есть аптека с камерой-счётчиком, иначе честное «—».
    private Grid BuildDashboardTiles(Ixroto.Application.Erp.ErpAnalyticsSummaryDto data)
    {
        var tiles = new Grid { ColumnSpacing = 12 };
        // Four equal star columns give every tile the same width, one tile per column.
        for (var i = 0; i < 4; i++)
        {
            tiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        var totals = data.Totals;
        // For example, Days 7 gives «за 7 дн.», and Days 1 gives «за 1 день».
        var subtitle = data.Days != 1 ? $"за {data.Days} дн." : "за 1 день";
        var list = new List<Border>
        {
            BuildMetricTile("Выручка", FmtMoney((double)totals.Revenue), subtitle, valueBrushKey: "IxrotoAccentDarkBrush"),
            BuildMetricTile("Чеки", totals.Receipts.ToString(System.Globalization.CultureInfo.InvariantCulture), subtitle),
            BuildMetricTile("Средний чек", FmtMoney((double)totals.AvgReceipt), subtitle)
        };
        // A single store with a visitor camera is enough to show the network-wide visitor tile.
        if (data.Stores.Any(s => s.HasVisitorCamera))
        {
            // The «0.#» format keeps at most one decimal: 12.34 gives «конверсия 12.3%», and 12.0
            // gives «конверсия 12%». Without a conversion value the period subtitle is used.
            var conversionSubtitle = totals.ConversionPct is { } pct
                ? "конверсия " + pct.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%"
                : subtitle;
            list.Add(BuildMetricTile("Посетители", totals.Visitors.ToString(System.Globalization.CultureInfo.InvariantCulture), conversionSubtitle,
                subtitleBrushKey: totals.ConversionPct is null ? "IxrotoMutedTextBrush" : "IxrotoSuccessBrush"));
        }
        else
        {
            var placeholder = BuildMetricTile("Посетители", "—", "Нет камеры-счётчика");
            ToolTipService.SetToolTip(placeholder, "Назначьте одну камеру камерой-аналитикой в разделе Камеры");
            list.Add(placeholder);
        }

        // The list always holds four tiles, one for each of the four columns created above.
        for (var i = 0; i < list.Count; i++)
        {
            Grid.SetColumn(list[i], i);
            tiles.Children.Add(list[i]);
        }

        return tiles;
    }


    private Border BuildMetricTile(string caption, string value, string subtitle, string valueBrushKey = "IxrotoTextBrush", string subtitleBrushKey = "IxrotoMutedTextBrush")
    {
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(new TextBlock { Text = caption, FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Res("IxrotoMutedTextBrush") });
        stack.Children.Add(new TextBlock { Text = value, FontSize = 30, FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = Res(valueBrushKey) });
        // A null or whitespace subtitle is omitted rather than shown as an empty line.
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            stack.Children.Add(new TextBlock { Text = subtitle, FontSize = 12, Foreground = Res(subtitleBrushKey), TextWrapping = TextWrapping.Wrap });
        }

        return new Border
        {
            Child = stack,
            Background = Res("IxrotoSurfaceBrush"),
            BorderBrush = Res("IxrotoBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18, 16, 18, 16),
            VerticalAlignment = VerticalAlignment.Stretch
        };
    }


    // Горизонтальный набор чипов: если аптек в сети несколько — переключаемся
    // между магазинами дашборда.
    private FrameworkElement BuildDashboardStoreChips(IReadOnlyList<Ixroto.Application.Erp.ErpAnalyticsStoreDto> stores, Guid selectedId)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var store in stores)
        {
            // Warehouses get a «· склад» suffix so they can be told apart from pharmacies in the
            // chip row.
            var btn = new ToggleButton
            {
                Content = IsWarehouse(store.Type) ? $"{store.Name} · склад" : store.Name,
                IsChecked = store.StoreId == selectedId,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(14, 6, 14, 6)
            };
            var id = store.StoreId;
            // A click only changes the selection and re-renders from the cached summary, without a
            // server request. The re-render rebuilds the chips, so checked states are recomputed
            // even if the click unchecked the active chip.
            btn.Click += (_, _) =>
            {
                erpDashboardSelectedStoreId = id;
                if (erpDashboardData is not null)
                {
                    RenderErpDashboard(erpDashboardData);
                }
            };
            row.Children.Add(btn);
        }

        // The chips scroll horizontally only, so a long store list does not wrap or grow the
        // dashboard's height.
        return new ScrollViewer
        {
            Content = row,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Auto,
            VerticalScrollMode = ScrollMode.Disabled
        };
    }
}
