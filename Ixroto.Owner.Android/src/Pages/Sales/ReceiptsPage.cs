/*
 * Shows the current store's recent sales for a chosen period of 1, 7 or 30 days, fetched from the
 * mobile API and mirrored into the local cache under a key built from the store id and the period.
 * Appearing, the period chips and the refresh button all lead to LoadAsync, and the loading flag
 * keeps two loads from overlapping. LoadAsync can draw the cache first, then replaces it with the
 * server response, and falls back to the cache or a retry view when the request fails. Tapping a
 * receipt opens a bottom sheet with its lines, and owner, admin and manager roles can send a
 * non-return line to the POS cart as a Return line. The static lastFreshUtc is shared by every
 * instance, so a newly built page can skip the request inside SnapshotStore.FreshnessWindow.
 */
using System.Net.Http;
using System.Text.Json;
using Ixroto.Domain;
using Ixroto.Owner.Android.Pages.Pos;

namespace Ixroto.Owner.Android.Pages.Sales;

public sealed class ReceiptsPage : ContentPage
{
    private readonly SessionState session;
    private readonly ApiClient api;
    private readonly IMobileLocalStore localStore;
    private readonly Label statusLabel;
    private readonly Grid chipsRow;
    private readonly Button refreshButton;
    private readonly VerticalStackLayout listHost;

    /// <summary>
    /// The selected period in days, used both in the cache key and in the query string; its initial
    /// value of 7 is why the middle chip starts highlighted.
    /// </summary>
    private int days = 7;
    /// <summary>
    /// Set only by LoadAsync; the chips and manual refresh also read it, so taps during a load are
    /// dropped rather than queued.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Static, so it outlives the page; its default of DateTime.MinValue makes the difference in
    /// OnAppearing far larger than the freshness window, so the first appearance always loads.
    /// </summary>
    private static DateTime lastFreshUtc;

    public ReceiptsPage()
    {
        session = AppServices.Get<SessionState>();
        api = AppServices.Get<ApiClient>();
        localStore = AppServices.Get<IMobileLocalStore>();
        Title = "Чеки и возвраты";
        BackgroundColor = Theme.Background;
        statusLabel = UI.Muted("Готово.");
        chipsRow = new Grid
        {
            ColumnDefinitions = new()
            {
                new(GridLength.Star), new(GridLength.Star), new(GridLength.Star),
            },
            ColumnSpacing = 8,
        };
        // Runs after days already holds its initial value, so the chip for 7 days is created with
        // the primary style.
        FillChips();
        listHost = new VerticalStackLayout { Spacing = 8 };

        refreshButton = UI.IconButton("\uE5D5");
        refreshButton.VerticalOptions = LayoutOptions.Start;
        // ManualRefreshAsync catches its own exceptions, so nothing escapes this async handler.
        refreshButton.Clicked += async (_, _) => await ManualRefreshAsync();

        // The star row scrolls with the content while the auto row keeps the status bar pinned
        // below it.
        Content = new Grid
        {
            RowDefinitions = { new(GridLength.Star), new(GridLength.Auto) },
            Children =
            {
                new ScrollView
                {
                    Content = new VerticalStackLayout
                    {
                        Padding = new Thickness(16, 22, 16, 24),
                        Spacing = 14,
                        Children =
                        {
                            new Grid
                            {
                                ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) },
                                ColumnSpacing = 8,
                                Children =
                                {
                                    new VerticalStackLayout
                                    {
                                        Spacing = 2,
                                        Children =
                                        {
                                            new Label
                                            {
                                                Text = "Чеки и возвраты",
                                                FontSize = 26,
                                                FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold,
                                                TextColor = Theme.TextPrimary,
                                            },
                                            UI.Muted("Нажмите на чек, чтобы посмотреть позиции или оформить возврат."),
                                        },
                                    },
                                    refreshButton.Column(1),
                                },
                            },
                            chipsRow,
                            listHost,
                        },
                    },
                },
                new VerticalStackLayout
                {
                    Children =
                    {
                        new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") },
                        new Border
                        {
                            BackgroundColor = Colors.White,
                            StrokeThickness = 0,
                            Padding = new Thickness(14, 10),
                            Content = statusLabel,
                        },
                    },
                }.Row(1),
            },
        };
    }

    /// <summary>
    /// The whole body sits in try because this is async void and an exception here would not reach
    /// any caller.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            // Свежие данные уже загружены недавно — показываем кеш без повторного запроса.
            if (DateTime.UtcNow - lastFreshUtc < SnapshotStore.FreshnessWindow)
            {
                // Must match the key LoadAsync writes; with the store id formatted as N (32 hex
                // digits, no hyphens) and days = 7 this is recent_sales_<32 hex>_7. A missing or
                // unparsable entry falls through to a full load.
                var cacheKey = $"recent_sales_{session.StoreId:N}_{days}";
                if (TryRenderCache(cacheKey, value =>
                {
                    listHost.Children.Clear();
                    RenderReceipts(value);
                }))
                {
                    SetStatus("Показаны сохранённые данные.");
                    return;
                }
            }

            // Cache first, so stored receipts are on screen before the request finishes.
            await LoadAsync(useCacheFirst: true);
        }
        catch (Exception exception)
        {
            SetStatus("Ошибка загрузки: " + Formats.Friendly(exception));
        }
    }

    /// <summary>
    /// Returns at once while a load runs; the button is disabled for the duration and re-enabled in
    /// finally even if LoadAsync throws.
    /// </summary>
    private async Task ManualRefreshAsync()
    {
        if (loading)
        {
            return;
        }

        refreshButton.IsEnabled = false;
        try
        {
            await LoadAsync(useCacheFirst: true);
        }
        catch (Exception exception)
        {
            SetStatus("Ошибка загрузки: " + Formats.Friendly(exception));
        }
        finally
        {
            refreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// An open bottom sheet is closed first; only when none was dismissed does the page handle Back
    /// itself.
    /// </summary>
    protected override bool OnBackButtonPressed() => BottomSheet.TryDismissCurrent() || base.OnBackButtonPressed();

    /// <summary>
    /// All three chips are rebuilt because the primary or soft style is chosen only when a chip is
    /// created, from the current days value.
    /// </summary>
    private void FillChips()
    {
        chipsRow.Children.Clear();
        chipsRow.Children.Add(PeriodChip("Сегодня", 1).Column(0));
        chipsRow.Children.Add(PeriodChip("7 дней", 7).Column(1));
        chipsRow.Children.Add(PeriodChip("30 дней", 30).Column(2));
    }

    private Button PeriodChip(string text, int value)
    {
        var button = days == value ? UI.PrimaryButton(text) : UI.SoftButton(text);
        button.HeightRequest = 44;
        button.FontSize = 14;
        button.CornerRadius = 22;
        // Ignored while loading; days is assigned before FillChips and LoadAsync so the highlight,
        // the cache key and the query all use the new period.
        button.Clicked += async (_, _) =>
        {
            if (loading)
            {
                return;
            }

            try
            {
                days = value;
                FillChips();
                await LoadAsync(useCacheFirst: true);
            }
            catch (Exception exception)
            {
                SetStatus("Ошибка загрузки: " + Formats.Friendly(exception));
            }
        };
        return button;
    }

    /// <summary>
    /// The retry button of the empty state calls this with useCacheFirst = false, which skips the
    /// early cache render and goes straight to the network.
    /// </summary>
    private async Task LoadAsync(bool useCacheFirst = false)
    {
        if (loading)
        {
            return;
        }

        loading = true;
        try
        {
            var cacheKey = $"recent_sales_{session.StoreId:N}_{days}";

            listHost.Children.Clear();
            // The skeleton appears only when nothing is cached; any later render clears it along
            // with the list.
            if (string.IsNullOrWhiteSpace(localStore.GetCache(cacheKey)))
            {
                // Чеки не появятся мгновенно — на холодном старте вместо пустого
                // места показываем костяк нужной формы, он заменится данными.
                listHost.Children.Add(SkeletonView.SkeletonList(5));
            }

            // Records whether real data reached the list during this run; it picks the fallback
            // messages and decides whether the empty state is shown at the end.
            var rendered = false;
            // TryRenderCache calls the callback only after the cached JSON has parsed into a list,
            // so rendered turns true only then.
            if (useCacheFirst && TryRenderCache(cacheKey, value =>
            {
                rendered = true;
                listHost.Children.Clear();
                RenderReceipts(value);
            }))
            {
                SetStatus("Показаны сохранённые данные. Обновляем...");
            }

            try
            {
                using var request = api.AuthorizedRequest(
                    HttpMethod.Get,
                    $"/api/mobile/sales/recent?storeId={session.StoreId}&days={days}");
                // The request message and response are disposed when the try block ends.
                using var response = await ApiClient.Http.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    // Parsing runs on the thread pool, and the await resumes on the page's context
                    // before listHost is touched.
                    var sales = await Task.Run(() =>
                        JsonSerializer.Deserialize<List<RecentSaleDto>>(json, ApiClient.JsonOptions));
                    // Cached only once it has deserialized, so a body that fails to parse leaves the
                    // earlier copy for the cache reads.
                    localStore.SetCache(cacheKey, json);
                    // A body of JSON null is still cached but leaves the list and status as they
                    // were.
                    if (sales != null)
                    {
                        rendered = true;
                        listHost.Children.Clear();
                        RenderReceipts(sales);
                        SetStatus("Данные обновлены.");
                        // Set only here, so OnAppearing skips the network only after a successful
                        // server render.
                        lastFreshUtc = DateTime.UtcNow;
                    }
                }
                else if (rendered || TryRenderCache(cacheKey, value =>
                {
                    rendered = true;
                    listHost.Children.Clear();
                    RenderReceipts(value);
                }))
                {
                    SetStatus("Не удалось обновить — показаны сохранённые данные.");
                }
                else
                {
                    // Reached only when no cached data could be shown, so the server's error text
                    // is the only feedback.
                    var message = await Formats.ReadErrorAsync(response, "Не удалось загрузить чеки.");
                    SetStatus(message);
                }
            }
            catch (Exception)
            {
                // Any exception from building, sending, reading or parsing lands here, including a
                // JSON parse failure, and gets the same cache-or-no-connection handling.
                if (rendered || TryRenderCache(cacheKey, value =>
                {
                    rendered = true;
                    listHost.Children.Clear();
                    RenderReceipts(value);
                }))
                {
                    SetStatus("Нет связи — показаны сохранённые данные.");
                }
                else
                {
                    SetStatus("Нет связи с сервером. Проверьте подключение.");
                }
            }

            // The retry action discards the returned task; LoadAsync checks loading again, so a
            // retry during another load does nothing.
            if (!rendered)
            {
                listHost.Children.Clear();
                listHost.Children.Add(new EmptyStateView(
                    "\uE627",
                    "Не удалось загрузить чеки. Проверьте подключение.",
                    "Повторить",
                    () => _ = LoadAsync(),
                    Theme.AccentRose,
                    Theme.AccentRoseSoft));
            }
        }
        finally
        {
            // Reset in finally so an exception cannot leave the page ignoring every later tap.
            loading = false;
        }
    }

    /// <summary>
    /// Returns true only when cached JSON exists, parses to a non-null list and the callback has
    /// run; a parse error, and also an exception thrown by the callback itself, ends in the catch
    /// as false.
    /// </summary>
    private bool TryRenderCache(string cacheKey, Action<List<RecentSaleDto>> render)
    {
        var json = localStore.GetCache(cacheKey);
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            var sales = JsonSerializer.Deserialize<List<RecentSaleDto>>(json, ApiClient.JsonOptions);
            if (sales == null)
            {
                return false;
            }

            render(sales);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Appends to listHost without clearing it, so every caller clears first.
    /// </summary>
    private void RenderReceipts(List<RecentSaleDto> sales)
    {
        if (sales.Count == 0)
        {
            listHost.Children.Add(new EmptyStateView("\uEF6E", "Нет чеков за период."));
            return;
        }

        // Newest first; LocalDateTime shifts the completion time into the device's time zone for
        // display.
        foreach (var sale in sales.OrderByDescending(x => x.CompletedAtUtc))
        {
            var local = sale.CompletedAtUtc.LocalDateTime;
            // Same case-insensitive Debt prefix test as PaymentTitle, so the badge and the title
            // agree.
            var isDebt = sale.PaymentMethod.StartsWith("Debt", StringComparison.OrdinalIgnoreCase);
            var amount = new Label
            {
                Text = Formats.MoneyText(sale.Total),
                FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold,
                FontSize = 15,
                TextColor = sale.Total < 0 ? Theme.AccentRose : Theme.TextPrimary,
                VerticalOptions = LayoutOptions.Center,
            };
            View right = amount;
            if (isDebt)
            {
                right = new HorizontalStackLayout
                {
                    Spacing = 6,
                    VerticalOptions = LayoutOptions.Center,
                    Children = { Badge.Danger("В долг"), amount },
                };
            }

            // Example: 3 lines paid by Card with a discount of 12.50 gives "3 позиций · Карта ·
            // скидка 12.5"; the 0.## format drops trailing zeros.
            var subtitle = $"{sale.Lines.Count} позиций · {PaymentTitle(sale.PaymentMethod)}";
            if (sale.Discount > 0m)
            {
                subtitle += $" · скидка {sale.Discount:0.##}";
            }

            // Each row captures its own sale, and ShowReceiptAsync handles its own errors, so the
            // returned task needs no observer.
            listHost.Children.Add(new ListRow(
                $"Чек · {local:HH:mm dd.MM}",
                subtitle,
                trailing: right,
                onTap: () => ShowReceiptAsync(sale),
                leading: new IconChip(
                    "\uEF6E",
                    Theme.AccentIndigo,
                    Theme.AccentIndigoSoft,
                    40)));
        }
    }

    /// <summary>
    /// Example: "debt: customer" gives "В долг (customer)", while "Debt" or "Debt:" alone gives "В
    /// долг". The switch below matches case-sensitively and returns unknown methods unchanged.
    /// </summary>
    private static string PaymentTitle(string method)
    {
        if (method.StartsWith("Debt", StringComparison.OrdinalIgnoreCase))
        {
            var customer = method.Contains(':')
                ? method[(method.IndexOf(':') + 1)..].Trim()
                : string.Empty;
            return string.IsNullOrWhiteSpace(customer)
                ? "В долг"
                : $"В долг ({customer})";
        }

        return method switch
        {
            "Card" => "Карта",
            "Refund" => "Возврат",
            "Cash" => "Наличные",
            _ => method,
        };
    }

    /// <summary>
    /// The Close button completes the completion source, which is passed to BottomSheet.ShowAsync
    /// together with the content.
    /// </summary>
    private async Task ShowReceiptAsync(RecentSaleDto sale)
    {
        try
        {
            var completion = new TaskCompletionSource<bool>();
            var sheetStatus = UI.Muted(string.Empty);
            // Only these roles get return buttons and the hint text in the sheet.
            var canReturn = session.Role is UserRole.Owner or UserRole.Admin or UserRole.Manager;

            var content = new VerticalStackLayout { Spacing = 10 };
            foreach (var line in sale.Lines)
            {
                var item = line;
                var amount = new HorizontalStackLayout
                {
                    Spacing = 8,
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        new Label
                        {
                            // The line amount is computed here, for example 2.5 × 40 = 100.
                            Text = Formats.MoneyText(line.Quantity * line.UnitPrice),
                            FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold,
                            FontSize = 15,
                            TextColor = Theme.TextPrimary,
                            VerticalOptions = LayoutOptions.Center,
                        },
                    },
                };
                // Lines already marked Return get no button, only the " · возврат" suffix on their
                // subtitle.
                var isReturnLine = string.Equals(line.Kind, "Return", StringComparison.OrdinalIgnoreCase);
                if (canReturn && !isReturnLine)
                {
                    var returnButton = UI.SoftButton("Вернуть");
                    returnButton.HeightRequest = 38;
                    returnButton.FontSize = 13;
                    returnButton.Padding = new Thickness(12, 0);
                    returnButton.BackgroundColor = Theme.AccentRoseSoft;
                    returnButton.TextColor = Theme.AccentRose;
                    returnButton.Clicked += async (_, _) =>
                    {
                        try
                        {
                            await ReturnLineAsync(item, sheetStatus);
                        }
                        catch (Exception exception)
                        {
                            // Failures go to the page's status bar, not to sheetStatus.
                            SetStatus("Возврат не добавлен: " + Formats.Friendly(exception));
                        }
                    };
                    amount.Children.Add(returnButton);
                }

                // Example: quantity 1.5, unit kg, price 12.00 gives "1.5 kg × 12 TJS".
                var subtitle = $"{line.Quantity:0.###} {line.Unit} × {line.UnitPrice:0.##} TJS";
                if (isReturnLine)
                {
                    subtitle += " · возврат";
                }

                content.Children.Add(new ListRow(
                    line.ProductName,
                    subtitle,
                    trailing: amount,
                    leading: new Avatar(line.ProductName, 40)));
            }

            content.Children.Add(InfoRow("Итого", Formats.MoneyText(sale.Total)));
            if (sale.Discount > 0m)
            {
                // The discount row appears only for a positive discount, in the amber accent.
                content.Children.Add(InfoRow("Скидка", Formats.MoneyText(sale.Discount), Theme.AccentAmber));
            }
            content.Children.Add(InfoRow("Оплачено", Formats.MoneyText(sale.Paid)));
            content.Children.Add(InfoRow("Оплата", PaymentTitle(sale.PaymentMethod)));
            if (canReturn)
            {
                content.Children.Add(UI.Muted("Нажмите «Вернуть» напротив позиции — возврат добавится в чек POS."));
            }
            // Added after the totals so messages from ReturnLineAsync show inside the open sheet.
            content.Children.Add(sheetStatus);

            var close = UI.SoftButton("Закрыть");
            close.Clicked += (_, _) => completion.TrySetResult(true);
            content.Children.Add(close);

            await BottomSheet.ShowAsync(this, $"Чек · {sale.CompletedAtUtc.LocalDateTime:HH:mm dd.MM}", content, completion);
        }
        catch (Exception exception)
        {
            SetStatus("Чек не открыт: " + Formats.Friendly(exception));
        }
    }

    /// <summary>
    /// The prompt is prefilled with the sold quantity in invariant culture; a null answer means
    /// Cancel and changes nothing.
    /// </summary>
    private async Task ReturnLineAsync(RecentSaleLineDto line, Label sheetStatus)
    {
        var answer = await DisplayPromptAsync(
            "Возврат",
            $"{line.ProductName}: продано {line.Quantity:0.###} {line.Unit}. Сколько вернуть?",
            accept: "Вернуть",
            cancel: "Отмена",
            initialValue: line.Quantity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
            keyboard: Keyboard.Numeric);
        if (answer is null)
        {
            return;
        }

        // Accepted range is 0 < quantity ≤ sold quantity of this line; anything else is reported
        // in both the sheet and the page status.
        if (!Formats.TryParseDecimal(answer, out var quantity) || quantity <= 0m || quantity > line.Quantity)
        {
            sheetStatus.Text = "Количество не принято: больше нуля и не больше проданного.";
            SetStatus(sheetStatus.Text);
            return;
        }

        // Позиция чека и остаток этой позиции списаны по одному базисному коэффициенту,
        // поэтому пропорция переносится без обращения к справочнику единиц.
        var ratio = line.Quantity > 0m
            ? line.QuantityBase / line.Quantity
            : 1m;
        // Example for the base quantity: 2 boxes sold with QuantityBase 24 give a ratio of 12, so
        // returning 1.5 boxes adds 18 base units; a zero sold quantity falls back to a ratio of 1.
        // The line keeps the original unit price and is added through the static
        // PosPage.AddCartLine while this page stays open.
        PosPage.AddCartLine(new CartLine(
            line.ProductId,
            line.ProductName,
            line.Unit,
            quantity,
            line.UnitPrice,
            quantity * ratio,
            "Return"));
        sheetStatus.Text = "Возврат добавлен в чек POS.";
        SetStatus("Возврат добавлен в чек POS.");
    }

    /// <summary>
    /// The label stretches on the left and the bold value aligns right; without a color the value
    /// uses TextPrimary.
    /// </summary>
    private static View InfoRow(string label, string value, Color? valueColor = null)
    {
        return new Grid
        {
            ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) },
            ColumnSpacing = 10,
            Children =
            {
                UI.Muted(label).Column(0),
                new Label
                {
                    Text = value,
                    FontSize = 16,
                    FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold,
                    TextColor = valueColor ?? Theme.TextPrimary,
                    HorizontalOptions = LayoutOptions.End,
                }.Column(1),
            },
        };
    }

    private void SetStatus(string message) => statusLabel.Text = message;

    private async void OnRefreshClicked(object sender, EventArgs e)
    {
        // Goes through ManualRefreshAsync, so the same loading guard and button disabling apply.
        await ManualRefreshAsync();
    }
}
