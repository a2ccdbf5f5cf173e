/*
 * Lets a store owner upload a spreadsheet of catalog and stock rows, preview how the server parsed
 * it, choose which rows to keep, and then commit them. The page switches between two states drawn
 * into the same body layout. RenderIntro shows a file-pick card. After PickAndParseAsync posts the
 * file to the parse endpoint, RenderPreview replaces that card with a summary, a checkbox list of
 * rows and an apply card. The rows list of RowVm items records which rows are included; the
 * checkboxes, ToggleAll and UpdateApplyButton all read or write it, and ApplyAsync sends the
 * included rows, refreshes snapshots and leaves the page.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using System.Net.Http.Json;
using System.Text.Json;

namespace Ixroto.Owner.Android.Pages.Inventory;

public sealed class ImportPage : ContentPage
{
    /// <summary>
    /// Upper bound on the picked file in bytes: 15 × 1024 × 1024 = 15,728,640. It is compared with
    /// the bytes read from the file before they are base64-encoded and sent.
    /// </summary>
    private const long MaxFileBytes = 15L * 1024 * 1024;
    /// <summary>
    /// Only the first 300 rows get an on-screen checkbox. Rows past that stay in the rows list with
    /// Check left null, keep their Included value, and are still sent on apply.
    /// </summary>
    private const int MaxRenderedRows = 300;

    private readonly SessionState session;
    private readonly ApiClient api;
    private readonly SnapshotStore snapshots;
    private readonly Label statusLabel;
    private readonly VerticalStackLayout body;
    /// <summary>
    /// One view model per parsed row, in server order. RenderPreview rebuilds it and RenderIntro
    /// clears it.
    /// </summary>
    private readonly List<RowVm> rows = new();
    /// <summary>
    /// Last successful parse result. ApplyAsync does nothing while it is null, and RenderIntro
    /// resets it when the user goes back to the picker.
    /// </summary>
    private ImportParseResult? parsed;
    /// <summary>
    /// These three controls are created by RenderPreview and stay null until the first preview, so
    /// every use checks for null.
    /// </summary>
    private Button? applyButton;
    private Button? toggleAllButton;
    private Switch? payableSwitch;
    /// <summary>
    /// True for the whole of a parse or apply request. Both PickAndParseAsync and ApplyAsync return
    /// early while it is set, so taps during a request are ignored.
    /// </summary>
    private bool busy;

    public ImportPage()
    {
        session = AppServices.Get<SessionState>();
        api = AppServices.Get<ApiClient>();
        snapshots = AppServices.Get<SnapshotStore>();
        Title = "Импорт из Excel";
        BackgroundColor = Theme.Background;
        statusLabel = UI.Muted("Готово.");

        body = new VerticalStackLayout { Spacing = 14 };

        // The scrolling body takes the remaining height and the status bar sits below it at its
        // natural height. This keeps status messages visible however long the row list grows.
        var root = new Grid { RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
        var content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 22, 16, 24),
                Spacing = 14,
                Children = { body }
            }
        };
        root.Add(content, 0, 0);

        root.Add(new VerticalStackLayout
        {
            Children =
            {
                new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") },
                new Border
                {
                    BackgroundColor = Colors.White,
                    StrokeThickness = 0,
                    Padding = new Thickness(14, 10),
                    Content = statusLabel
                }
            }
        }, 0, 1);
        Content = root;

        RenderIntro();
    }

    /// <summary>
    /// Resets the page to its starting state: it drops the parse result and row models and rebuilds
    /// the body with only the explanation card and the pick button. It is called from the
    /// constructor and from the button for choosing another file.
    /// </summary>
    private void RenderIntro()
    {
        parsed = null;
        rows.Clear();
        body.Children.Clear();

        var pick = UI.PrimaryButton("Выбрать файл");
        // Any exception that escapes the parse, including one thrown by the picker or while
        // reading the file before the inner try, becomes a status message instead of leaving the
        // event handler unhandled.
        pick.Clicked += async (_, _) =>
        {
            try { await PickAndParseAsync(pick); }
            catch (Exception ex) { SetStatus("Файл не разобран: " + Formats.Friendly(ex)); }
        };

        body.Children.Add(UI.Card(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UI.TitleWithIcon("\uE873", Theme.AccentEmerald, Theme.AccentEmeraldSoft, "Импорт из Excel"),
                UI.Muted("Загрузите каталог и остатки из файла .xlsx, .xls или .csv: названия, штрихкоды, количество, цены закупки и продажи, сроки годности, поставщик."),
                UI.Muted("Сервер разберёт файл и покажет, какие строки готовы к импорту — ничего не сохранится, пока вы не подтвердите. Файл до 15 МБ, нужен интернет."),
                pick
            }
        }));
    }

    /// <summary>
    /// Checks session and connectivity, lets the user pick a file, checks its extension and size,
    /// then uploads it and shows the preview on success. Every early return leaves the page
    /// unchanged, with the reason shown in the status bar.
    /// </summary>
    private async Task PickAndParseAsync(Button pick)
    {
        if (busy) return;
        // A parse needs a signed-in session tied to a store. An empty StoreId or a blank token
        // stops here, before the picker opens.
        if (session.StoreId == Guid.Empty || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            SetStatus("Сначала войдите в IXROTO.");
            return;
        }
        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
        {
            SetStatus("Импорт работает только онлайн. Проверьте подключение и попробуйте снова.");
            return;
        }

        var file = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Файл импорта (.xlsx, .xls, .csv)" });
        // A cancelled picker returns null and the method ends without any message.
        if (file is null) return;

        // The comparison is case-insensitive, so REPORT.XLSX passes. A name without an extension
        // yields an empty string and is rejected.
        var ext = Path.GetExtension(file.FileName)?.ToLowerInvariant();
        if (ext is not (".xlsx" or ".xls" or ".csv"))
        {
            SetStatus("Поддерживаются только файлы .xlsx, .xls и .csv.");
            return;
        }

        byte[] bytes;
        using (var stream = await file.OpenReadAsync())
        {
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            bytes = memory.ToArray();
        }
        if (bytes.Length > MaxFileBytes)
        {
            SetStatus("Файл больше 15 МБ. Разбейте его на части и загрузите по очереди.");
            return;
        }
        if (bytes.Length == 0)
        {
            SetStatus("Файл пустой.");
            return;
        }

        // From here until the finally block, busy stays true and the pick button stays disabled,
        // whatever the outcome.
        busy = true;
        pick.IsEnabled = false;
        SetStatus("Разбираем файл...");
        try
        {
            // The file content travels as a base64 string inside the JSON body, together with the
            // store id and the original file name.
            var request = new ImportParseRequest(session.StoreId, file.FileName, Convert.ToBase64String(bytes));
            using var response = await api.PostAsJsonRawAsync("/api/mobile/import/parse", request, ApiClient.UploadTimeout);
            if (!response.IsSuccessStatusCode)
            {
                SetStatus(await Formats.ReadErrorAsync(response, "Файл не разобран."));
                return;
            }
            var result = await response.Content.ReadFromJsonAsync<ImportParseResult>(ApiClient.JsonOptions);
            // A body that deserializes to null, or one with no Rows, counts as an empty answer. In
            // that case parsed keeps its previous value.
            if (result is null || result.Rows is null)
            {
                SetStatus("Сервер вернул пустой ответ.");
                return;
            }
            // The result is stored before rendering so that ApplyAsync can later see that a parse
            // succeeded.
            parsed = result;
            RenderPreview(result, file.FileName);
            SetStatus($"Файл разобран: строк {result.Rows.Count}, готово к импорту {result.ReadyCount}.");
        }
        catch (Exception ex)
        {
            SetStatus("Нет связи: импорт доступен только онлайн. " + Formats.Friendly(ex));
        }
        finally
        {
            busy = false;
            pick.IsEnabled = true;
        }
    }

    /// <summary>
    /// Rebuilds the body for one parse result: a file card with counts and warnings, the row list,
    /// and an apply card with the supplier-debt switch. Each row starts included exactly when the
    /// server marked it ready.
    /// </summary>
    private void RenderPreview(ImportParseResult result, string fileName)
    {
        body.Children.Clear();
        rows.Clear();
        rows.AddRange(result.Rows.Select(row => new RowVm { Row = row, Included = row.IsReady }));

        // Rows that are not ready count as skipped. For example, 120 rows with ReadyCount 100 give
        // a skipped badge of 20; with nothing skipped, the badge is left out.
        var skipped = result.Rows.Count - result.ReadyCount;
        var summary = new HorizontalStackLayout { Spacing = 8 };
        summary.Children.Add(Badge.Neutral($"Строк: {result.Rows.Count}"));
        summary.Children.Add(Badge.Success($"Готово: {result.ReadyCount}"));
        if (skipped > 0) summary.Children.Add(Badge.Warning($"Пропущено: {skipped}"));

        // The shown name prefers the server's SourceName and falls back to the local file name
        // when that is blank.
        var fileCard = new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UI.TitleWithIcon("\uE873", Theme.AccentEmerald, Theme.AccentEmeraldSoft, "Файл разобран"),
                UI.Muted("Файл: " + (string.IsNullOrWhiteSpace(result.SourceName) ? fileName : result.SourceName)),
                summary
            }
        };
        // A null Warnings list is treated as no warnings. Each warning is added to the file card
        // in amber.
        foreach (var warning in result.Warnings ?? new List<string>())
        {
            var label = UI.Muted(warning);
            label.TextColor = Theme.AccentAmber;
            fileCard.Children.Add(label);
        }
        var other = UI.SoftButton("Выбрать другой файл");
        other.Clicked += (_, _) => { RenderIntro(); SetStatus("Готово."); };
        fileCard.Children.Add(other);
        body.Children.Add(UI.Card(fileCard));

        toggleAllButton = UI.SoftButton("Снять все отметки");
        toggleAllButton.Clicked += (_, _) => ToggleAll();

        var list = new VerticalStackLayout { Spacing = 8 };
        if (rows.Count == 0) list.Children.Add(new EmptyStateView("\uE873", "В файле не нашлось строк с товарами."));
        foreach (var item in rows.Take(MaxRenderedRows))
        {
            // Rows that are not ready get a disabled box. The handler also requires IsReady, so
            // such a row can never become included.
            var check = new CheckBox { IsChecked = item.Included, IsEnabled = item.Row.IsReady, Color = Theme.Primary };
            check.CheckedChanged += (_, e) =>
            {
                item.Included = e.Value && item.Row.IsReady;
                UpdateApplyButton();
            };
            // The checkbox is kept on the model so that ToggleAll can update the screen along with
            // the data.
            item.Check = check;
            list.Children.Add(new ListRow(
                item.Row.Name,
                RowSubtitle(item.Row),
                trailingBadge: item.Row.IsReady ? Badge.Success("Готово") : Badge.Warning(string.IsNullOrWhiteSpace(item.Row.Status) ? "Не готово" : item.Row.Status),
                trailing: check));
        }
        if (rows.Count > MaxRenderedRows)
            list.Children.Add(UI.Muted($"Показаны первые {MaxRenderedRows} строк из {rows.Count}. «Снять/отметить все» действует на весь файл; отмеченные строки за пределами списка тоже импортируются."));

        body.Children.Add(UI.Card(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UI.TitleWithIcon("\uE179", Theme.AccentIndigo, Theme.AccentIndigoSoft, "Строки файла"),
                toggleAllButton,
                list
            }
        }));

        // The debt switch starts off each time a preview is built. Its state is read only when the
        // apply request is made.
        payableSwitch = new Switch { IsToggled = false, OnColor = Theme.Primary };
        var debtRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8
        };
        debtRow.Add(new Label { Text = "Создать долг поставщику", FontSize = 16, TextColor = Theme.TextPrimary, VerticalOptions = LayoutOptions.Center }, 0, 0);
        debtRow.Add(payableSwitch, 1, 0);

        applyButton = UI.PrimaryButton($"Импортировать ({rows.Count(x => x.Included)})");
        applyButton.Clicked += async (_, _) =>
        {
            try { await ApplyAsync(); }
            catch (Exception ex) { SetStatus("Импорт не выполнен: " + Formats.Friendly(ex)); }
        };

        body.Children.Add(UI.Card(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UI.Muted("Отмеченные строки будут добавлены в каталог и остатки. Долг поставщику создаётся на сумму закупки."),
                debtRow,
                applyButton
            }
        }));

        // Brings the apply count and the toggle label in line with the initial selection.
        UpdateApplyButton();
    }

    /// <summary>
    /// Builds the detail line under a row name from whichever optional fields are present, joined
    /// by " · ". Quantity shows up to three decimals in the current culture and the unit defaults
    /// to шт; for example, 2.5 with no Measurement gives "2.5 × шт". A row with no optional fields
    /// yields an empty string.
    /// </summary>
    private static string RowSubtitle(ImportRowDto row)
    {
        var parts = new List<string>();
        var unit = string.IsNullOrWhiteSpace(row.Measurement) ? "шт" : row.Measurement.Trim();
        if (row.Quantity is not null) parts.Add($"{row.Quantity.Value:0.###} × {unit}");
        if (row.PurchasePrice is not null) parts.Add("закуп " + Formats.MoneyText(row.PurchasePrice.Value));
        if (row.SalePrice is not null) parts.Add("POS " + Formats.MoneyText(row.SalePrice.Value));
        if (row.Expiration is not null) parts.Add($"срок {row.Expiration.Value:dd.MM.yyyy}");
        if (!string.IsNullOrWhiteSpace(row.SupplierName)) parts.Add(row.SupplierName.Trim());
        if (!string.IsNullOrWhiteSpace(row.MatchText)) parts.Add(row.MatchText.Trim());
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Clears all rows when at least one is included, and otherwise selects every ready row. It
    /// acts on the whole rows list, not only the 300 displayed, and rows that are not ready always
    /// end up excluded.
    /// </summary>
    private void ToggleAll()
    {
        var anyIncluded = rows.Any(x => x.Included);
        foreach (var item in rows)
        {
            item.Included = !anyIncluded && item.Row.IsReady;
            // Setting IsChecked on a displayed box also fires its CheckedChanged handler, which
            // writes the same value back to Included.
            if (item.Check is not null) item.Check.IsChecked = item.Included;
        }
        UpdateApplyButton();
    }

    /// <summary>
    /// Recomputes the count from the models. The toggle reads as clear-all whenever any row is
    /// included, which matches the branch ToggleAll will take.
    /// </summary>
    private void UpdateApplyButton()
    {
        var count = rows.Count(x => x.Included);
        if (applyButton is not null) applyButton.Text = $"Импортировать ({count})";
        if (toggleAllButton is not null) toggleAllButton.Text = count > 0 ? "Снять все отметки" : "Отметить все готовые";
    }

    /// <summary>
    /// Sends every included row, shown or not, to the apply endpoint along with the debt flag. On
    /// success it shows the server's message, refreshes the snapshots and pops the page.
    /// </summary>
    private async Task ApplyAsync()
    {
        if (busy || parsed is null || applyButton is null) return;
        var checkedRows = rows.Where(x => x.Included).Select(x => x.Row).ToList();
        if (checkedRows.Count == 0)
        {
            SetStatus("Отметьте хотя бы одну строку для импорта.");
            return;
        }
        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
        {
            SetStatus("Импорт работает только онлайн. Проверьте подключение и попробуйте снова.");
            return;
        }

        busy = true;
        applyButton.IsEnabled = false;
        SetStatus("Импортируем...");
        try
        {
            // The debt flag falls back to false if the switch was never created.
            var request = new ImportApplyRequest(session.StoreId, checkedRows, payableSwitch?.IsToggled ?? false, null);
            using var response = await api.PostAsJsonRawAsync("/api/mobile/import/apply", request, ApiClient.UploadTimeout);
            if (!response.IsSuccessStatusCode)
            {
                SetStatus(await Formats.ReadErrorAsync(response, "Импорт не выполнен."));
                return;
            }
            var result = await response.Content.ReadFromJsonAsync<ImportApplyResult>(ApiClient.JsonOptions);
            // When the result is null or its message is blank, a local message with the number of
            // rows sent is used instead, e.g. "строк 12".
            var message = string.IsNullOrWhiteSpace(result?.Message) ? $"Импорт выполнен: строк {checkedRows.Count}." : result!.Message;
            // The alert is awaited first, so snapshots are refreshed and the page is left only
            // after the user dismisses it.
            await DisplayAlert("Импорт завершён", message, "OK");
            await snapshots.RefreshAsync();
            await Navigation.PopAsync();
        }
        catch (Exception ex)
        {
            SetStatus("Нет связи: импорт доступен только онлайн. " + Formats.Friendly(ex));
        }
        finally
        {
            // The apply button is re-enabled in every case, so a failed apply can be retried with
            // the same selection.
            busy = false;
            applyButton.IsEnabled = true;
        }
    }

    private void SetStatus(string message) => statusLabel.Text = message;

    /// <summary>
    /// Pairs a parsed row with whether it will be sent and, for displayed rows only, the checkbox
    /// that shows it.
    /// </summary>
    private sealed class RowVm
    {
        public required ImportRowDto Row { get; init; }
        public bool Included { get; set; }
        public CheckBox? Check { get; set; }
    }
}
