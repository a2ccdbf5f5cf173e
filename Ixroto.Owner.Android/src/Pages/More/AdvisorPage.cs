/*
 * Loads and shows three server-fed views of the store's advice on one page: a summary, reorder
 * suggestions grouped by supplier, and insights, switched by a row of three segment buttons. Every
 * load goes through LoadSectionAsync, which can first paint the segment's cached JSON, then
 * fetches the store-scoped endpoint, caches the raw body and passes the deserialized DTO to the
 * matching Render method. The `segment` field is the shared state: a button sets it and calls
 * LoadAsync again, which rebuilds the buttons and reloads just that segment. Reorder cards keep
 * each suggestion paired with its checkbox so ApplyOrderAsync can post only the ticked lines and
 * then reload without cache.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Ixroto.Domain;
using Ixroto.Owner.Android;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Ixroto.Owner.Android.Pages.More;

/// <summary>
/// Умный советник: сводка, рекомендации по заказу и советы.
/// </summary>
public sealed class AdvisorPage : OwnerSectionPage
{
    /// <summary>
    /// Holds only the current segment's content; it is cleared and refilled on every load and by
    /// every Render method, while the segment buttons sit outside it in `body`.
    /// </summary>
    private readonly VerticalStackLayout contentHost = new() { Spacing = 10 };
    /// <summary>
    /// Key of the selected segment; SegmentButton reads it to pick the highlighted style and
    /// LoadSegmentAsync switches on it, with "summary" as the value before any button is pressed.
    /// </summary>
    private string segment = "summary";

    /// <summary>
    /// Passes the page title to the base page; all content is built later in LoadAsync.
    /// </summary>
    public AdvisorPage()
        : base("Рекомендации")
    {
    }

    protected override async Task LoadAsync(bool useCacheFirst)
    {
        // Rebuilding the buttons on each load is what moves the primary style to the newly chosen
        // segment, since SegmentButton reads `segment` only when it creates a button.
        BeginRestyledSection("Умный заказ и советы по остаткам");

        body.Children.Add(SegmentButtons());
        body.Children.Add(contentHost);

        // Only the selected segment is fetched; the other two are loaded when their buttons are
        // pressed.
        await LoadSegmentAsync(useCacheFirst);
    }

    private View SegmentButtons()
    {
        // Three equal star columns so the segment buttons share the width evenly.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8
        };

        grid.Add(SegmentButton("Главное", "summary"), 0, 0);
        grid.Add(SegmentButton("Заказ", "reorder"), 1, 0);
        grid.Add(SegmentButton("Советы", "insights"), 2, 0);

        return grid;
    }

    private Button SegmentButton(string text, string value)
    {
        // The button that matches the current segment gets the primary style and the others the
        // soft style; the choice is fixed when the button is built.
        var button = segment == value ? UI.PrimaryButton(text) : UI.SoftButton(text);
        button.HeightRequest = 44;
        button.FontSize = 13;
        // A tap stores the new key and reruns the whole LoadAsync with cache first, so a segment
        // seen before shows its saved data at once while fresh data is requested.
        button.Clicked += async (_, _) =>
        {
            segment = value;
            await LoadAsync(useCacheFirst: true);
        };

        return button;
    }

    private async Task LoadSegmentAsync(bool useCacheFirst)
    {
        // Each segment has its own endpoint, DTO type, cache key and renderer; any value other
        // than "insights" or "reorder" falls to the summary branch.
        switch (segment)
        {
            case "insights":
                await LoadSectionAsync<AiInsightsResponseDto>(
                    $"/api/mobile/ai/insights?storeId={session.StoreId}",
                    "ai_insights",
                    RenderInsights,
                    useCacheFirst);
                break;
            case "reorder":
                await LoadSectionAsync<AiReorderResponseDto>(
                    $"/api/mobile/ai/reorder?storeId={session.StoreId}",
                    "ai_reorder",
                    RenderReorder,
                    useCacheFirst);
                break;
            default:
                await LoadSectionAsync<AiSummaryResponseDto>(
                    $"/api/mobile/ai/summary?storeId={session.StoreId}",
                    "ai_summary",
                    RenderSummary,
                    useCacheFirst);
                break;
        }
    }

    /// <summary>
    /// Shared load pipeline: optional cache render, then a network fetch, then a fallback chain.
    /// `render` receives the DTO and `cacheKey` names where the raw JSON is stored, so the same key
    /// both feeds TryRenderCache and is written after a successful parse.
    /// </summary>
    private async Task LoadSectionAsync<T>(string path, string cacheKey, Action<T> render, bool useCacheFirst)
    {
        contentHost.Children.Clear();
        // The skeleton appears only when nothing is cached under this key, so a cached segment
        // never flashes placeholders before its data is drawn.
        if (string.IsNullOrWhiteSpace(localStore.GetCache(cacheKey)))
        {
            contentHost.Children.Add(SkeletonView.SkeletonList(4));
        }

        // Set by any successful draw, cached or fresh, and read later to decide whether a failure
        // may fall back to cache and whether the retry empty state is needed.
        var rendered = false;
        // Wraps the caller's renderer so every draw first clears the skeleton or older content and
        // records that something was shown.
        void RenderFresh(T value)
        {
            rendered = true;
            contentHost.Children.Clear();
            render(value);
        }

        // When a cached copy renders, the request still goes out unless CacheOnlyPass says this
        // pass should stop at cached data.
        if (useCacheFirst && TryRenderCache<T>(cacheKey, RenderFresh))
        {
            if (CacheOnlyPass)
            {
                SetStatus("Показаны сохранённые данные.");
                return;
            }

            SetStatus("Показаны сохранённые данные. Обновляем...");
        }

        try
        {
            using var request = api.AuthorizedRequest(HttpMethod.Get, path);
            using var response = await ApiClient.Http.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                // Parsing runs on a worker thread to keep it off the UI thread; a body that throws
                // while parsing lands in the catch block below.
                var dto = await Task.Run(() => JsonSerializer.Deserialize<T>(json, ApiClient.JsonOptions));
                // Cached only once it has deserialized, so a body that fails to parse leaves the
                // earlier copy for the cache reads.
                localStore.SetCache(cacheKey, json);
                // A body that parses to null is cached but not drawn, so unless a cached copy was
                // shown earlier the empty state at the end appears.
                if (dto is not null)
                {
                    RenderFresh(dto);
                    SetStatus("Данные обновлены.");
                    // Reached only after a fresh DTO has been drawn.
                    MarkNetworkSuccess();
                }
            }
            else if (!rendered && !TryRenderCache<T>(cacheKey, RenderFresh))
            {
                // Server error text, with a generic fallback, is shown only when neither an
                // earlier nor a second cache attempt put anything on screen.
                var message = await Formats.ReadErrorAsync(response, "Не удалось загрузить рекомендации.");
                SetStatus(message);
            }
            else
            {
                // Reached when cached data is already visible or the second cache attempt
                // succeeded, so the user is told the view is not fresh.
                SetStatus("Не удалось обновить — показаны сохранённые данные.");
            }
        }
        catch (Exception)
        {
            // Any exception, including a network failure or a JSON parse error, follows the same
            // rule: try the cache once more if nothing is shown yet.
            if (!rendered && !TryRenderCache<T>(cacheKey, RenderFresh))
            {
                SetStatus("Нет связи с сервером. Проверьте подключение.");
            }
            else
            {
                SetStatus("Нет связи — показаны сохранённые данные.");
            }
        }

        // Last resort when no draw happened on any path; the retry button reloads with the cache
        // skipped.
        if (!rendered)
        {
            contentHost.Children.Clear();
            contentHost.Children.Add(new EmptyStateView(
                "\uE627",
                "Не удалось загрузить рекомендации. Проверьте подключение.",
                "Повторить",
                () => _ = LoadAsync(useCacheFirst: false),
                Theme.AccentRose,
                Theme.AccentRoseSoft));
        }
    }

    /// <summary>
    /// Progress card shown while the server reports it is still collecting sales history. For
    /// RequiredDays 14 and DayN 9 it shows day 9 of 14, a bar at about 0.64 and a date five days
    /// from today.
    /// </summary>
    private static View BuildCollectingView(CollectionProgressDto progress)
    {
        // Floor of 1 keeps the progress division below from dividing by zero when RequiredDays is
        // 0 or negative.
        var required = Math.Max(progress.RequiredDays, 1);
        // Clamping keeps the bar within 0..1; a DayN of 20 with 14 required shows 14 of 14 and
        // today's date as the expected date.
        var day = Math.Clamp(progress.DayN, 0, required);
        // Expected first-advice date is today plus the remaining days, using the device's local
        // clock.
        var completion = DateTime.Now.Date.AddDays(Math.Max(required - day, 0));
        // Formatted with the Russian culture so the month name matches the page's language
        // whatever the device culture is.
        var eta = completion.ToString("d MMMM", new CultureInfo("ru-RU"));

        var header = new IconChip("\ue8b5", Theme.AccentAmber, Theme.AccentAmberSoft, 56, 28) { HorizontalOptions = LayoutOptions.Center };

        var layout = new VerticalStackLayout { Spacing = 10, Padding = new Thickness(4, 10) };
        layout.Children.Add(header);
        layout.Children.Add(new Label
        {
            Text = $"День {day} из {required}",
            FontSize = 26,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.TextPrimary,
            HorizontalTextAlignment = TextAlignment.Center
        });
        layout.Children.Add(new ProgressBar { Progress = (double)day / required, ProgressColor = Theme.AccentAmber });
        layout.Children.Add(new Label
        {
            Text = "ИИ собирает данные о продажах. Первые рекомендации появятся " + eta + ".",
            FontSize = 13,
            TextColor = Theme.TextSecondary,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.WordWrap
        });

        return UI.Card(layout);
    }

    /// <summary>
    /// Draws the summary segment: three money and count tiles, then either the top actions or a
    /// placeholder.
    /// </summary>
    private void RenderSummary(AiSummaryResponseDto data)
    {
        contentHost.Children.Clear();

        var metrics = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 10
        };
        // Grid.Add takes column then row, so these two tiles sit side by side in the first row.
        metrics.Add(new MetricTile("Позиций к заказу", data.TotalItemsToReorder.ToString(), null, null, null, "\uE85D", Theme.AccentIndigo, Theme.AccentIndigoSoft), 0, 0);
        metrics.Add(new MetricTile("Сумма заказа", Formats.MoneyText(data.TotalOrderCost), Theme.Primary, null, null, "\uEF63", Theme.AccentTeal, Theme.AccentTealSoft), 1, 0);
        contentHost.Children.Add(metrics);
        // The opportunity tile spans the full width below the two-column row.
        contentHost.Children.Add(new MetricTile("Потенциал (советы)", Formats.MoneyText(data.TotalOpportunityTjs), Theme.Success, null, null, "\uF092", Theme.AccentEmerald, Theme.AccentEmeraldSoft));

        // With no top actions, a Collection block in the response means data is still being
        // gathered and the progress card is shown; without it a neutral empty state is used.
        if (data.TopActions.Count == 0)
        {
            contentHost.Children.Add(data.Collection is { } sumCollection
                ? BuildCollectingView(sumCollection)
                : new EmptyStateView(
                    "\uE86C",
                    "Пока нет главных рекомендаций — данных недостаточно или всё в порядке.",
                    null,
                    null,
                    Theme.AccentEmerald,
                    Theme.AccentEmeraldSoft));
            return;
        }

        contentHost.Children.Add(UI.Muted("Главные действия — самые выгодные шаги прямо сейчас."));
        // Actions are shown in the order the server returned them.
        foreach (var action in data.TopActions)
        {
            contentHost.Children.Add(BuildSummaryActionRow(action));
        }
    }

    /// <summary>
    /// Builds one summary action card; the kind check ignores case and picks the indigo reorder
    /// icon, with every other kind using the sky tint and the general advice icon.
    /// </summary>
    private static View BuildSummaryActionRow(AiSummaryActionDto action)
    {
        var isReorder = string.Equals(action.Kind, "reorder", StringComparison.OrdinalIgnoreCase);
        var glyph = isReorder ? "\uE558" : "\uF092";
        var tint = isReorder ? Theme.AccentIndigo : Theme.AccentSky;
        var soft = isReorder ? Theme.AccentIndigoSoft : Theme.AccentSkySoft;

        var titleRow = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8 };
        var title = new Label { Text = action.Title, FontAttributes = FontAttributes.Bold, FontSize = 16, TextColor = Theme.TextPrimary, LineBreakMode = LineBreakMode.WordWrap };
        title.VerticalOptions = LayoutOptions.Center;
        titleRow.Add(title, 0, 0);
        // The priority badge sits in an auto-width column so long titles wrap beside it instead of
        // pushing it off.
        titleRow.Add(PriorityBadge(action.Priority), 1, 0);

        var textStack = new VerticalStackLayout { Spacing = 4 };
        textStack.Children.Add(titleRow);
        textStack.Children.Add(new Label { Text = action.Detail, FontSize = 13, TextColor = Theme.TextSecondary, LineBreakMode = LineBreakMode.WordWrap });

        var impact = new Border
        {
            BackgroundColor = soft,
            StrokeThickness = 0,
            Padding = new Thickness(10, 4),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 999 },
            HorizontalOptions = LayoutOptions.Start,
            Content = new Label { Text = "≈ " + Formats.MoneyText(action.ImpactTjs), FontSize = 11, FontAttributes = FontAttributes.Bold, TextColor = tint }
        };

        var rightColumn = new VerticalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };
        rightColumn.Children.Add(textStack);
        rightColumn.Children.Add(impact);

        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 12
        };
        grid.Add(new IconChip(glyph, tint, soft), 0, 0);
        grid.Add(rightColumn, 1, 0);

        return new Border
        {
            BackgroundColor = Colors.White,
            StrokeThickness = 0,
            Padding = new Thickness(14, 12),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
            Content = grid
        };
    }

    /// <summary>
    /// Matching is exact and case-sensitive; any other value, including null, shows the neutral
    /// low-priority badge.
    /// </summary>
    private static Badge PriorityBadge(string priority)
    {
        return priority switch
        {
            "Critical" => Badge.Danger("Критично"),
            "High" => Badge.Warning("Важно"),
            "Medium" => Badge.Teal("Средне"),
            _ => Badge.Neutral("Низкий")
        };
    }

    /// <summary>
    /// Draws the reorder segment: totals, a 2x2 card of flag counts, then one card per supplier
    /// group.
    /// </summary>
    private void RenderReorder(AiReorderResponseDto data)
    {
        contentHost.Children.Clear();

        var metricRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 10
        };
        metricRow.Add(new MetricTile("Позиций к заказу", data.Summary.TotalItemsToOrder.ToString(), null, null, null, "\uE85D", Theme.AccentIndigo, Theme.AccentIndigoSoft), 0, 0);
        metricRow.Add(new MetricTile("Сумма заказа", Formats.MoneyText(data.Summary.TotalCost), Theme.Primary, null, null, "\uEF63", Theme.AccentTeal, Theme.AccentTealSoft), 1, 0);
        contentHost.Children.Add(metricRow);

        var flagSummary = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8,
            RowSpacing = 10
        };
        // Arguments are column then row: stockout and no-movement fill the first row, near-expiry
        // and rising demand the second.
        flagSummary.Add(FlagCountRow("Дефицит", data.Summary.StockoutImminentCount, Theme.Danger, Theme.DangerSoft), 0, 0);
        flagSummary.Add(FlagCountRow("Без движения", data.Summary.DeadCount, Theme.TextSecondary, Color.FromArgb("#F1F5F9")), 1, 0);
        flagSummary.Add(FlagCountRow("Истекает срок", data.Summary.NearExpiryCount, Color.FromArgb("#B45309"), Theme.WarningSoft), 0, 1);
        flagSummary.Add(FlagCountRow("Растёт спрос", data.Summary.TrendingUpCount, Theme.Success, Theme.SuccessSoft), 1, 1);
        contentHost.Children.Add(UI.Card(flagSummary));

        // Treated as empty both when there are no groups and when every group has no items, so
        // empty supplier cards are never drawn.
        if (data.Groups.Count == 0 || data.Groups.All(g => g.Items.Count == 0))
        {
            // Same choice as the other segments: a progress card while collecting, otherwise the
            // all-in-stock message.
            contentHost.Children.Add(data.Collection is { } collection
                ? BuildCollectingView(collection)
                : new EmptyStateView(
                    "\uE86C",
                    "Все запасы в порядке — заказывать пока нечего.",
                    null,
                    null,
                    Theme.AccentEmerald,
                    Theme.AccentEmeraldSoft));
            return;
        }

        foreach (var group in data.Groups)
        {
            contentHost.Children.Add(BuildSupplierGroup(group));
        }
    }

    /// <summary>
    /// Count pill followed by a label; the label truncates at the tail so a narrow half-width
    /// column stays on one line.
    /// </summary>
    private static View FlagCountRow(string label, int count, Color strong, Color soft)
    {
        var badge = new Border
        {
            BackgroundColor = soft,
            StrokeThickness = 0,
            Padding = new Thickness(9, 4),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 999 },
            VerticalOptions = LayoutOptions.Center,
            Content = new Label { Text = count.ToString(), FontSize = 11, FontAttributes = FontAttributes.Bold, TextColor = strong }
        };

        var row = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };
        row.Children.Add(badge);
        row.Children.Add(new Label { Text = label, FontSize = 13, TextColor = Theme.TextSecondary, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation });
        return row;
    }

    /// <summary>
    /// Builds one supplier card. Each suggestion's CheckBox is created here, placed in its row and
    /// also kept in `rows`, so the apply handler reads the same controls the user ticks.
    /// </summary>
    private View BuildSupplierGroup(AiReorderSupplierGroupDto group)
    {
        var rows = new List<(AiReorderSuggestionDto Item, CheckBox Check)>();
        var itemsStack = new VerticalStackLayout { Spacing = 8 };

        foreach (var item in group.Items)
        {
            var check = new CheckBox
            {
                IsChecked = DefaultChecked(item),
                IsEnabled = item.SuggestedQtyBase > 0,
                Color = Theme.Primary
            };
            rows.Add((item, check));
            itemsStack.Children.Add(BuildSuggestionRow(item, check));
        }

        var applyButton = UI.PrimaryButton("Создать заказ");
        applyButton.HeightRequest = 48;
        // The closure captures this group's `rows` list, so each card's button submits only its
        // own supplier's lines.
        applyButton.Clicked += async (_, _) => await ApplyOrderAsync(group, rows, applyButton);

        var headerGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8
        };
        headerGrid.Add(
            UI.TitleWithIcon("\uE558", Theme.AccentIndigo, Theme.AccentIndigoSoft, group.SupplierName),
            0, 0);
        var costLabel = new Label { Text = Formats.MoneyText(group.TotalCost), FontAttributes = FontAttributes.Bold, FontSize = 16, TextColor = Theme.Primary };
        costLabel.VerticalOptions = LayoutOptions.Center;
        costLabel.HorizontalOptions = LayoutOptions.End;
        headerGrid.Add(costLabel, 1, 0);

        var layout = new VerticalStackLayout { Spacing = 10 };
        layout.Children.Add(headerGrid);
        layout.Children.Add(itemsStack);
        layout.Children.Add(applyButton);

        return UI.Card(layout);
    }

    /// <summary>
    /// Pre-ticks lines with a positive quantity unless they carry the "Dead" flag; flagged lines
    /// stay selectable but must be ticked by hand.
    /// </summary>
    private static bool DefaultChecked(AiReorderSuggestionDto item)
        => item.SuggestedQtyBase > 0 && !item.Flags.Contains("Dead");

    private static View BuildSuggestionRow(AiReorderSuggestionDto item, CheckBox check)
    {
        // Values of 999 or more are shown as "lasts a long time" rather than a number; otherwise
        // one optional decimal is kept, so 4.5 shows as 4.5 and 7.0 as 7.
        var daysText = item.DaysOfStockLeft >= 999
            ? "хватит надолго"
            : $"хватит на {item.DaysOfStockLeft:0.#} дн";
        // The wording follows the pack count, while the bracketed figure is the base quantity with
        // up to two decimals.
        var orderText = item.SuggestedQtyPacks > 0
            ? $"заказать {item.SuggestedQtyPacks} уп. ({item.SuggestedQtyBase:0.##})"
            : "заказ не требуется";

        var titleRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 6
        };
        var title = new Label { Text = item.Name, FontAttributes = FontAttributes.Bold, FontSize = 16, TextColor = Theme.TextPrimary, LineBreakMode = LineBreakMode.TailTruncation };
        title.VerticalOptions = LayoutOptions.Center;
        titleRow.Add(title, 0, 0);
        titleRow.Add(PriorityBadge(item.Priority), 1, 0);

        var textStack = new VerticalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };
        textStack.Children.Add(titleRow);
        textStack.Children.Add(new Label { Text = daysText + " · " + orderText, FontSize = 13, TextColor = Theme.TextSecondary, LineBreakMode = LineBreakMode.WordWrap });

        if (item.Flags.Count > 0)
        {
            // Flag chips are laid out in a wrapping column, each with a small right and top
            // margin.
            var flagWrap = new FlexLayout { Wrap = FlexWrap.Wrap, Direction = FlexDirection.Column };
            foreach (var flag in item.Flags)
            {
                var chip = FlagBadge(flag);
                chip.Margin = new Thickness(0, 2, 6, 0);
                flagWrap.Children.Add(chip);
            }

            textStack.Children.Add(flagWrap);
        }

        // Per-line estimated cost, right-aligned in the auto-width third column.
        var costLabel = new Label { Text = Formats.MoneyText(item.EstimatedCost), FontAttributes = FontAttributes.Bold, FontSize = 15, TextColor = Theme.TextPrimary };
        costLabel.VerticalOptions = LayoutOptions.Center;
        costLabel.HorizontalTextAlignment = TextAlignment.End;

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 12
        };

        // The check is centred vertically so it lines up with rows whose text wraps to several
        // lines.
        check.VerticalOptions = LayoutOptions.Center;
        grid.Add(check, 0, 0);
        grid.Add(textStack, 1, 0);
        grid.Add(costLabel, 2, 0);

        return new Border
        {
            BackgroundColor = Colors.White,
            StrokeThickness = 0,
            Padding = new Thickness(12, 10),
            MinimumHeightRequest = 64,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
            Content = grid
        };
    }

    /// <summary>
    /// Known flag codes map to fixed Russian labels and colours; an unknown code is still shown, as
    /// its raw text on a neutral badge.
    /// </summary>
    private static Badge FlagBadge(string flag)
    {
        return flag switch
        {
            "StockoutImminent" => Badge.Danger("Дефицит"),
            "Dead" => Badge.Neutral("Не продаётся"),
            "NearExpiry" => Badge.Warning("Истекает"),
            "TrendingUp" => Badge.Success("Растёт спрос"),
            "ExpiryCapped" => Badge.Info("Ограничено сроком"),
            _ => Badge.Neutral(flag)
        };
    }

    private async Task ApplyOrderAsync(
        AiReorderSupplierGroupDto group,
        List<(AiReorderSuggestionDto Item, CheckBox Check)> rows,
        Button applyButton)
    {
        // Re-filters on quantity as well as the tick, so a line is sent only when checked and
        // positive; price and quantity come from the suggestion, not from user input.
        var lines = rows
            .Where(r => r.Check.IsChecked && r.Item.SuggestedQtyBase > 0)
            .Select(r => new AiReorderApplyLine(r.Item.ProductId, r.Item.SuggestedQtyBase, r.Item.UnitPrice))
            .ToList();

        // Nothing is posted when no line qualifies; the user gets a status hint instead.
        if (lines.Count == 0)
        {
            SetStatus("Выберите хотя бы одну позицию для заказа.");
            return;
        }

        // Disabling the button blocks a second tap from posting the same order while the request
        // is in flight; the finally block re-enables it on every path.
        applyButton.IsEnabled = false;
        try
        {
            var request = new AiReorderApplyRequest(session.StoreId, group.SupplierId, lines);
            using var response = await api.PostAsJsonRawAsync("/api/mobile/ai/reorder/apply", request);
            if (!response.IsSuccessStatusCode)
            {
                SetStatus(await Formats.ReadErrorAsync(response, "Заказ не создан."));
                return;
            }

            var result = await response.Content.ReadFromJsonAsync<AiReorderApplyResult>(ApiClient.JsonOptions);
            // Without a server message the text is built locally; two lines of 10 at 3 and 5 at 4
            // would report 2 positions and a total of 50.
            var message = result?.Message
                          ?? $"Черновик заказа создан на {lines.Count} позиций, сумма {Formats.MoneyText(lines.Sum(l => l.QuantityBase * l.UnitPrice))}.";

            SetStatus(message);
            await DisplayAlert("Заказ создан", message, "OK");
            // Reloads the current segment with the cache skipped, so the suggestions reflect the
            // newly created order.
            await LoadSegmentAsync(useCacheFirst: false);
        }
        catch (Exception ex)
        {
            // Network, serialization and alert failures all end here with a friendly status; the
            // button is re-enabled afterwards.
            SetStatus("Заказ не создан: " + Formats.Friendly(ex));
        }
        finally
        {
            applyButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Draws the insights segment: a total-impact line for the server's window, then one card per
    /// insight.
    /// </summary>
    private void RenderInsights(AiInsightsResponseDto data)
    {
        contentHost.Children.Clear();

        // Empty insights follow the same collecting-or-empty choice as the summary and reorder
        // segments.
        if (data.Insights.Count == 0)
        {
            contentHost.Children.Add(data.Collection is { } insightsCollection
                ? BuildCollectingView(insightsCollection)
                : new EmptyStateView(
                    "\uE86C",
                    "Пока нет советов — данных недостаточно или всё в порядке.",
                    null,
                    null,
                    Theme.AccentEmerald,
                    Theme.AccentEmeraldSoft));
            return;
        }

        contentHost.Children.Add(UI.Muted(
            $"Потенциальный эффект: ≈ {Formats.MoneyText(data.TotalEstimatedImpactTjs)} за {data.WindowDays} дн."));

        foreach (var insight in data.Insights)
        {
            contentHost.Children.Add(BuildInsightRow(insight));
        }
    }

    /// <summary>
    /// Severity drives the tint and soft background of the chip and impact pill, and category picks
    /// the icon.
    /// </summary>
    private static View BuildInsightRow(AiInsightDto insight)
    {
        var (tint, soft) = SeverityColors(insight.Severity);
        var glyph = CategoryIcon(insight.Category);

        var textStack = new VerticalStackLayout { Spacing = 4 };
        textStack.Children.Add(new Label { Text = insight.Title, FontAttributes = FontAttributes.Bold, FontSize = 16, TextColor = Theme.TextPrimary, LineBreakMode = LineBreakMode.WordWrap });
        textStack.Children.Add(new Label { Text = insight.Detail, FontSize = 13, TextColor = Theme.TextSecondary, LineBreakMode = LineBreakMode.WordWrap });

        var impact = new Border
        {
            BackgroundColor = soft,
            StrokeThickness = 0,
            Padding = new Thickness(10, 4),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 999 },
            HorizontalOptions = LayoutOptions.Start,
            Content = new Label { Text = "≈ " + Formats.MoneyText(insight.EstimatedImpactTjs), FontSize = 11, FontAttributes = FontAttributes.Bold, TextColor = tint }
        };

        var rightColumn = new VerticalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };
        rightColumn.Children.Add(textStack);
        rightColumn.Children.Add(impact);

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 12
        };
        grid.Add(new IconChip(glyph, tint, soft), 0, 0);
        grid.Add(rightColumn, 1, 0);

        return new Border
        {
            BackgroundColor = Colors.White,
            StrokeThickness = 0,
            Padding = new Thickness(14, 12),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
            Content = grid
        };
    }

    /// <summary>
    /// Exact, case-sensitive match; anything else, including null, falls back to secondary text on
    /// the field colour.
    /// </summary>
    private static (Color Tint, Color Soft) SeverityColors(string severity)
    {
        return severity switch
        {
            "Critical" => (Theme.Danger, Theme.DangerSoft),
            "Warning" => (Color.FromArgb("#B45309"), Theme.WarningSoft),
            "Suggestion" => (Theme.Info, Color.FromArgb("#E0F2FE")),
            _ => (Theme.TextSecondary, Theme.Field)
        };
    }

    /// <summary>
    /// Unknown or missing categories use the same general advice icon as non-reorder summary
    /// actions.
    /// </summary>
    private static string CategoryIcon(string category)
    {
        return category switch
        {
            "Expiry" => "\uEBCC",
            "DeadStock" => "\uE14B",
            "Supplier" => "\uE558",
            "Pricing" => "\uE227",
            "Sales" => "\uE8E5",
            "Staff" => "\uE7EF",
            "Debt" => "\uE870",
            _ => "\uF092"
        };
    }
}
