/*
 * Walks the user through a three-step supply order: pick a recipient, build a list of items, then
 * review and submit. Step 0 offers active partner links and non-archived external recipients, and
 * a bottom sheet can create a new external recipient. Step 1 collects line drafts through a manual
 * entry sheet, or for partner recipients also through a catalog picker. Step 2 sends the order to
 * one of two service calls, chosen by recipient type. Every step is rebuilt inside one shared
 * content host, and only GoToStep changes the current step. The recipient fields, the line list,
 * the note and the submission flags are shared across all steps.
 */
using System.Globalization;
using System.Net.Http.Json;
using Microsoft.Maui.Controls;
using Ixroto.Application.Suppliers;

namespace Ixroto.Owner.Android.Pages.Supply;

public sealed class NewSupplyOrderPage : ContentPage
{
    /// <summary>
    /// Resolved once in the constructor; every network call on this page goes through it.
    /// </summary>
    private readonly SupplyService supply;
    /// <summary>
    /// Receives a success message just before the page pops itself; it may be null.
    /// </summary>
    private readonly Action<string>? onCompleted;

    /// <summary>
    /// Footer text that every step rewrites through SetStatus, so it always describes the current
    /// step.
    /// </summary>
    private readonly Label statusLabel;
    private readonly Label headerSubtitle;
    private readonly StepIndicator stepIndicator;
    /// <summary>
    /// The only container for step content; each render method clears it first, so exactly one
    /// step's views are shown at a time.
    /// </summary>
    private readonly VerticalStackLayout contentHost = new() { Spacing = 12 };
    /// <summary>
    /// Drafts survive step changes: going back to recipient selection reloads recipients but leaves
    /// these lines untouched.
    /// </summary>
    private readonly List<LineDraft> lines = new();

    /// <summary>
    /// Current wizard step; 0 is recipients, 1 is lines, and anything higher renders the summary.
    /// </summary>
    private int step;
    /// <summary>
    /// Each selection handler sets one of these two fields and clears the other; IsPaired and
    /// RecipientName are derived from them.
    /// </summary>
    private SupplyLinkDto? pairedRecipient;
    private ExternalRecipientDto? externalRecipient;
    private string? note;
    /// <summary>
    /// submitting is true only while a submit request is in flight, and submitted becomes true
    /// after success; the back button reads both.
    /// </summary>
    private bool submitted;
    private bool submitting;

    /// <summary>
    /// Builds only the layout: a grid whose star row scrolls the header and content, and whose auto
    /// row keeps the status footer visible below it. Data loads later, in OnAppearing.
    /// </summary>
    public NewSupplyOrderPage(Action<string>? onCompleted = null)
    {
        this.onCompleted = onCompleted;
        supply = AppServices.Get<SupplyService>();

        Title = "Новая поставка";
        BackgroundColor = Theme.Background;

        statusLabel = UI.Muted("Выберите получателя.");
        headerSubtitle = new Label
        {
            Text = StepSubtitle(0),
            FontSize = 13,
            TextColor = Colors.White.WithAlpha(0.7f),
        };
        // Three steps, starting at the first.
        stepIndicator = new StepIndicator(3, 0);

        var extras = new VerticalStackLayout { Spacing = 12 };
        extras.Children.Add(headerSubtitle);
        extras.Children.Add(stepIndicator);

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        var body = new VerticalStackLayout();
        body.Children.Add(UI.GradientHeader("Новая поставка", null, null, extras));
        body.Children.Add(new VerticalStackLayout
        {
            Padding = new Thickness(16, 14, 16, 24),
            Spacing = 12,
            Children = { contentHost },
        });

        var scroll = new ScrollView { Content = body };
        root.Add(scroll, 0, 0);

        var footer = new VerticalStackLayout();
        footer.Children.Add(new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") });
        footer.Children.Add(new Border
        {
            BackgroundColor = Colors.White,
            StrokeThickness = 0,
            Padding = new Thickness(14, 10),
            Content = statusLabel,
        });
        root.Add(footer, 0, 1);

        Content = root;
    }

    /// <summary>
    /// This is async void, so nothing awaits it and exceptions must be caught here. Recipients
    /// reload only while on step 0, so returning to the page on a later step keeps that step's
    /// content.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            if (step == 0) await LoadRecipientsAsync();
        }
        catch (Exception ex) { SetStatus("Ошибка загрузки: " + Formats.Friendly(ex)); }
    }

    /// <summary>
    /// Back is handled in priority order: an open bottom sheet closes first; presses are swallowed
    /// while submitting; before success it steps back one step, for example from 2 to 1; otherwise
    /// the default behaviour leaves the page.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        if (BottomSheet.TryDismissCurrent()) return true;
        if (submitting) return true;
        if (step > 0 && !submitted) { GoToStep(step - 1); return true; }
        return base.OnBackButtonPressed();
    }

    private void SetStatus(string message) => statusLabel.Text = message;

    /// <summary>
    /// Any value other than 0 or 1 maps to the confirmation subtitle, matching the default branch
    /// in GoToStep.
    /// </summary>
    private static string StepSubtitle(int step) => step switch
    {
        0 => "Шаг 1 из 3 · Получатель",
        1 => "Шаг 2 из 3 · Позиции",
        _ => "Шаг 3 из 3 · Подтверждение",
    };

    /// <summary>
    /// Updates the step, indicator and subtitle before rendering so that all three agree. Step 0
    /// starts a fresh recipient load without awaiting it, rather than reusing earlier lists.
    /// </summary>
    private void GoToStep(int target)
    {
        step = target;
        stepIndicator.SetCurrent(target);
        headerSubtitle.Text = StepSubtitle(target);
        switch (target)
        {
            case 0:
                _ = LoadRecipientsAsync();
                break;
            case 1:
                RenderLinesStep();
                break;
            default:
                RenderSummaryStep();
                break;
        }
    }

    /// <summary>
    /// A partner name takes precedence; the value is empty when no recipient is chosen.
    /// </summary>
    private string RecipientName => pairedRecipient?.PharmacyName ?? externalRecipient?.Name ?? string.Empty;
    private bool IsPaired => pairedRecipient is not null;
    /// <summary>
    /// Sum of quantity times unit price; for example, 2 × 15.50 plus 1 × 4 gives 35.00.
    /// </summary>
    private decimal Total => lines.Sum(x => x.Quantity * x.UnitPrice);

    /// <summary>
    /// Shows a skeleton placeholder, then fetches both recipient kinds. Each call has its own empty
    /// catch, so one failure still lets the other list render. Only when both fail does it show an
    /// error state with a retry button that calls this method again.
    /// </summary>
    private async Task LoadRecipientsAsync()
    {
        contentHost.Children.Clear();
        contentHost.Children.Add(SkeletonView.SkeletonList(4));
        SetStatus("Загружаем получателей...");

        List<SupplyLinkDto>? links = null;
        List<ExternalRecipientDto>? recipients = null;
        try { links = await supply.GetLinksAsync(); } catch { }
        try { recipients = await supply.GetExternalRecipientsAsync(); } catch { }

        if (links is null && recipients is null)
        {
            contentHost.Children.Clear();
            contentHost.Children.Add(new EmptyStateView(
                "\uE627", "Не удалось загрузить получателей. Проверьте подключение.",
                "Повторить", () => _ = LoadRecipientsAsync(),
                Theme.AccentRose, Theme.AccentRoseSoft));
            SetStatus("Нет связи с сервером.");
            return;
        }

        // A list that failed to load counts as empty; only links whose status is "active" and
        // recipients that are not archived are offered.
        var activeLinks = (links ?? new()).Where(x => x.Status == "active").ToList();
        var savedRecipients = (recipients ?? new()).Where(x => !x.IsArchived).ToList();
        RenderRecipientsStep(activeLinks, savedRecipients);
        SetStatus("Выберите получателя.");
    }

    /// <summary>
    /// Draws the partner section and then the external section. Tapping a row stores that
    /// recipient, clears the other kind and moves to step 1. An empty partner list shows a hint; an
    /// empty external list shows only the add button.
    /// </summary>
    private void RenderRecipientsStep(List<SupplyLinkDto> activeLinks, List<ExternalRecipientDto> savedRecipients)
    {
        contentHost.Children.Clear();

        contentHost.Children.Add(UI.TitleWithIcon("\uE8D1", Theme.AccentTeal, Theme.AccentTealSoft, "Аптеки-партнёры"));
        if (activeLinks.Count == 0)
        {
            contentHost.Children.Add(UI.Muted("Нет активных партнёрских аптек. Подключите их во вкладке «Партнёры»."));
        }
        else
        {
            foreach (var link in activeLinks)
            {
                // The subtitle is the business name, plus the city when it is not blank, joined
                // with " · ".
                var parts = new List<string> { link.BusinessName };
                if (!string.IsNullOrWhiteSpace(link.City)) parts.Add(link.City!);
                contentHost.Children.Add(new ListRow(
                    link.PharmacyName, string.Join(" · ", parts), null, null, null, null,
                    showsChevron: true,
                    onClick: () => { pairedRecipient = link; externalRecipient = null; GoToStep(1); },
                    icon: new IconChip("\uE8D1", Theme.AccentTeal, Theme.AccentTealSoft, 44, 22)));
            }
        }

        contentHost.Children.Add(UI.TitleWithIcon("\uEA12", Theme.AccentAmber, Theme.AccentAmberSoft, "Аптеки не в IXROTO"));
        foreach (var recipient in savedRecipients)
        {
            var subtitleParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(recipient.Address)) subtitleParts.Add(recipient.Address!);
            if (!string.IsNullOrWhiteSpace(recipient.Phone)) subtitleParts.Add(recipient.Phone!);
            // Falls back to a generic label when both the address and the phone are blank.
            contentHost.Children.Add(new ListRow(
                recipient.Name,
                subtitleParts.Count == 0 ? "Внешний получатель" : string.Join(" · ", subtitleParts),
                null, null, null, null,
                showsChevron: true,
                onClick: () => { externalRecipient = recipient; pairedRecipient = null; GoToStep(1); },
                icon: new IconChip("\uEA12", Theme.AccentAmber, Theme.AccentAmberSoft, 44, 22)));
        }

        var newBtn = UI.SoftButton("Аптека не в IXROTO — добавить");
        newBtn.Clicked += async (_, _) => await OpenNewRecipientSheetAsync();
        contentHost.Children.Add(newBtn);
    }

    /// <summary>
    /// Shows a form in a bottom sheet. The completion source is set to true only after the server
    /// returns the created recipient, and the page advances to step 1 only when ShowAsync yields
    /// true. On a validation, server or parse failure the error is shown inline and the button is
    /// re-enabled, so the sheet stays open for another attempt.
    /// </summary>
    private async Task OpenNewRecipientSheetAsync()
    {
        var completion = new TaskCompletionSource<bool>();
        var nameEntry = UI.Entry("Название аптеки");
        var addressEntry = UI.Entry("Адрес (необязательно)");
        var phoneEntry = UI.Entry("Телефон (необязательно)");
        phoneEntry.Keyboard = Keyboard.Telephone;
        var errorLabel = UI.Muted(string.Empty);
        errorLabel.TextColor = Theme.Danger;

        var save = UI.PrimaryButton("Сохранить получателя");
        save.Clicked += async (_, _) =>
        {
            try
            {
                // The trimmed name is required; the optional address and phone become null when
                // blank and are trimmed otherwise.
                var name = nameEntry.Text?.Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    errorLabel.Text = "Укажите название аптеки.";
                    return;
                }
                errorLabel.Text = string.Empty;
                // The button is disabled while the request is pending and restored on every
                // failure path below.
                save.IsEnabled = false;
                save.Text = "Сохраняем...";

                using var response = await supply.CreateExternalRecipientAsync(new ExternalRecipientUpsertRequest(
                    name,
                    string.IsNullOrWhiteSpace(addressEntry.Text) ? null : addressEntry.Text.Trim(),
                    string.IsNullOrWhiteSpace(phoneEntry.Text) ? null : phoneEntry.Text.Trim(),
                    null,
                    null));
                if (!response.IsSuccessStatusCode)
                {
                    errorLabel.Text = await Formats.ReadErrorAsync(response, "Получатель не сохранён.");
                    save.IsEnabled = true;
                    save.Text = "Сохранить получателя";
                    return;
                }
                // A success status with an empty or unreadable body is still treated as a failure,
                // because the page needs the new recipient's data.
                var created = await response.Content.ReadFromJsonAsync<ExternalRecipientDto>(ApiClient.JsonOptions);
                if (created is null)
                {
                    errorLabel.Text = "Сервер вернул неожиданный ответ. Обновите список и выберите аптеку вручную.";
                    save.IsEnabled = true;
                    save.Text = "Сохранить получателя";
                    return;
                }

                // The fields are set before the completion source is resolved, so the code after
                // ShowAsync can read externalRecipient as non-null.
                externalRecipient = created;
                pairedRecipient = null;
                completion.TrySetResult(true);
            }
            catch (Exception ex)
            {
                errorLabel.Text = "Не удалось сохранить: " + Formats.Friendly(ex);
                save.IsEnabled = true;
                save.Text = "Сохранить получателя";
            }
        };

        var content = new VerticalStackLayout { Spacing = 10 };
        content.Children.Add(UI.Muted("Аптека, которая не пользуется IXROTO: поставка попадёт только в ваш журнал."));
        content.Children.Add(nameEntry);
        content.Children.Add(addressEntry);
        content.Children.Add(phoneEntry);
        content.Children.Add(errorLabel);
        content.Children.Add(save);

        if (await BottomSheet.ShowAsync(this, "Аптека не в IXROTO", content, completion))
        {
            SetStatus("Получатель «" + externalRecipient!.Name + "» сохранён.");
            GoToStep(1);
        }
    }

    /// <summary>
    /// Rebuilds the whole lines step; it runs after each add or removal so that rows, totals and
    /// button state stay current. The recipient card's change button returns to step 0 and keeps
    /// the lines. The catalog button appears only for partner recipients.
    /// </summary>
    private void RenderLinesStep()
    {
        contentHost.Children.Clear();

        var recipientBlock = new Grid
        {
            ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) },
            ColumnSpacing = 10,
        };
        var typeMark = IsPaired ? (View)Badge.Teal("партнёр IXROTO") : SupplyKit.ExternalMark();
        var changeBtn = UI.SoftButton("Изменить");
        changeBtn.HeightRequest = 40;
        changeBtn.FontSize = 13;
        changeBtn.Clicked += (_, _) => GoToStep(0);
        recipientBlock.Add(new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                new Label { Text = RecipientName, TextColor = Theme.TextPrimary, FontAttributes = FontAttributes.Bold, FontSize = 16 },
                typeMark,
            },
        }, 0, 0);
        recipientBlock.Add(changeBtn, 1, 0);
        contentHost.Children.Add(UI.Card(recipientBlock));

        contentHost.Children.Add(UI.TitleWithIcon("\uEF6E", Theme.AccentSky, Theme.AccentSkySoft, "Позиции"));
        if (lines.Count == 0)
        {
            contentHost.Children.Add(new EmptyStateView("\uEF6E",
                "Пока пусто. Добавьте хотя бы одну позицию поставки.", null, null,
                Theme.AccentSky, Theme.AccentSkySoft));
        }
        else
        {
            for (int i = 0; i < lines.Count; i++)
            {
                // The handler captures a per-iteration copy of the index; each removal re-renders
                // the step, so rows get fresh indices.
                var index = i;
                var line = lines[i];
                // "0.###" shows up to three decimals and drops trailing zeros: 2.500 prints as
                // "2.5" and 3 as "3", followed by the price and the line total.
                var subtitleParts = new List<string>
                {
                    $"{line.Quantity:0.###} × {Formats.MoneyText(line.UnitPrice)} = {Formats.MoneyText(line.Quantity * line.UnitPrice)}",
                };
                if (!string.IsNullOrWhiteSpace(line.Batch)) subtitleParts.Add("партия " + line.Batch);
                // Expiry is printed in the same dd.MM.yyyy form the entry sheet accepts.
                if (line.Expiry is { } e) subtitleParts.Add($"срок {e:dd.MM.yyyy}");
                var removeBtn = UI.GhostCloseButton();
                removeBtn.Clicked += (_, _) => { lines.RemoveAt(index); RenderLinesStep(); };
                contentHost.Children.Add(new ListRow(
                    line.Name,
                    string.Join(" · ", subtitleParts),
                    null, null, null, removeBtn,
                    icon: new IconChip("\uF033", Theme.AccentSky, Theme.AccentSkySoft, 40, 20)));
            }
        }

        var addBtn = UI.PrimaryButton("Добавить позицию");
        addBtn.Clicked += async (_, _) => await OpenLineSheetAsync(null);
        contentHost.Children.Add(addBtn);

        if (IsPaired)
        {
            var pickBtn = UI.SoftButton("Из каталога");
            pickBtn.Clicked += async (_, _) => await PickFromCatalogAsync();
            contentHost.Children.Add(pickBtn);
        }

        var nextBtn = UI.PrimaryButton("Далее · " + Formats.MoneyText(Total));
        // With no lines the button is disabled and greyed, so the summary step cannot be reached
        // with an empty order.
        nextBtn.IsEnabled = lines.Count > 0;
        nextBtn.BackgroundColor = lines.Count > 0 ? Theme.Primary : Theme.TextPlaceholder;
        nextBtn.Clicked += (_, _) => GoToStep(2);
        contentHost.Children.Add(nextBtn);

        SetStatus(lines.Count == 0 ? "Добавьте позиции поставки." : $"Позиции: {lines.Count} · {Formats.MoneyText(Total)}");
    }

    /// <summary>
    /// Loads the catalog, and on any error reports it in the status bar and stops. Active offers
    /// are sorted by name, ignoring case, and tapping one resolves the sheet with that offer. A
    /// picked offer opens the line sheet prefilled, while a null result just ends the flow.
    /// </summary>
    private async Task PickFromCatalogAsync()
    {
        List<SupplyCatalogOfferDto>? offers = null;
        try
        {
            SetStatus("Загружаем каталог...");
            offers = await supply.GetCatalogAsync();
        }
        catch { }
        if (offers is null)
        {
            SetStatus("Каталог не загрузился. Проверьте подключение.");
            return;
        }

        var active = offers.Where(x => x.IsActive).OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        var completion = new TaskCompletionSource<SupplyCatalogOfferDto?>();
        var content = new VerticalStackLayout { Spacing = 8 };
        if (active.Count == 0)
            content.Children.Add(new EmptyStateView("\uF033",
                "В каталоге пока нет активных товаров.", null, null,
                Theme.AccentSky, Theme.AccentSkySoft));
        foreach (var offer in active)
        {
            var subtitleParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(offer.Manufacturer)) subtitleParts.Add(offer.Manufacturer!);
            // The pack size is shown only when it is present and greater than 1; a null value
            // fails the pattern.
            if (offer.PackSize is > 1) subtitleParts.Add($"уп. {offer.PackSize}");
            content.Children.Add(new ListRow(
                offer.Name,
                subtitleParts.Count == 0 ? "Позиция каталога" : string.Join(" · ", subtitleParts),
                null, Formats.MoneyText(offer.UnitPrice), Theme.Primary, null,
                showsChevron: false,
                onClick: () => completion.TrySetResult(offer),
                icon: new IconChip("\uF033", Theme.AccentSky, Theme.AccentSkySoft, 40, 20)));
        }

        var picked = await BottomSheet.ShowAsync(this, "Из каталога", content, completion);
        SetStatus("Готово.");
        if (picked is not null) await OpenLineSheetAsync(picked);
    }

    /// <summary>
    /// Builds the line form, prefilling the name, barcode and price from a catalog offer when one
    /// is given; quantity always starts empty. Validation runs in order: name, quantity above zero,
    /// price above zero, then the partner-only expiry and sale price. The first failure is shown
    /// and stops the add.
    /// </summary>
    private async Task OpenLineSheetAsync(SupplyCatalogOfferDto? prefill)
    {
        var completion = new TaskCompletionSource<bool>();
        var nameEntry = UI.Entry("Название товара", prefill?.Name ?? string.Empty);
        var barcodeEntry = UI.Entry("Штрих-код (необязательно)", prefill?.Barcode ?? string.Empty);
        barcodeEntry.Keyboard = Keyboard.Numeric;
        var quantityEntry = UI.Entry("Количество");
        quantityEntry.Keyboard = Keyboard.Numeric;
        // The price is prefilled with "0.##", so 12.50 becomes "12.5" and 8 becomes "8".
        var priceEntry = UI.Entry("Цена, TJS", prefill?.UnitPrice.ToString("0.##") ?? string.Empty);
        priceEntry.Keyboard = Keyboard.Numeric;
        var batchEntry = UI.Entry("Партия (необязательно)");
        var expiryEntry = UI.Entry("Срок годности, дд.мм.гггг (необязательно)");
        var salePriceEntry = UI.Entry("Цена продажи в аптеке, TJS (необязательно)");
        salePriceEntry.Keyboard = Keyboard.Numeric;
        var errorLabel = UI.Muted(string.Empty);
        errorLabel.TextColor = Theme.Danger;

        var confirm = UI.PrimaryButton("Добавить");
        confirm.Clicked += (_, _) =>
        {
            var name = nameEntry.Text?.Trim();
            if (string.IsNullOrWhiteSpace(name)) { errorLabel.Text = "Укажите название товара."; return; }
            if (!Formats.TryParseDecimal(quantityEntry.Text, out var quantity) || quantity <= 0)
            { errorLabel.Text = "Количество должно быть больше нуля."; return; }
            if (!Formats.TryParseDecimal(priceEntry.Text, out var unitPrice) || unitPrice <= 0)
            { errorLabel.Text = "Цена должна быть больше нуля."; return; }

            DateOnly? expiry = null;
            // Expiry and sale price are read only for partner recipients; for external ones these
            // fields are never shown and stay null.
            if (IsPaired && !string.IsNullOrWhiteSpace(expiryEntry.Text))
            {
                // An exact invariant format is required: a two-digit day and month with a
                // four-digit year, so a single-digit day is rejected.
                if (!DateOnly.TryParseExact(expiryEntry.Text.Trim(), "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedExpiry))
                { errorLabel.Text = "Срок годности — в формате дд.мм.гггг."; return; }
                expiry = parsedExpiry;
            }
            decimal? salePrice = null;
            if (IsPaired && !string.IsNullOrWhiteSpace(salePriceEntry.Text))
            {
                if (!Formats.TryParseDecimal(salePriceEntry.Text, out var parsedSale) || parsedSale <= 0)
                { errorLabel.Text = "Цена продажи должна быть больше нуля."; return; }
                salePrice = parsedSale;
            }

            // A blank barcode is stored as null, and a batch is kept only for partner recipients.
            lines.Add(new LineDraft(
                name,
                string.IsNullOrWhiteSpace(barcodeEntry.Text) ? null : barcodeEntry.Text.Trim(),
                quantity, unitPrice,
                IsPaired && !string.IsNullOrWhiteSpace(batchEntry.Text) ? batchEntry.Text.Trim() : null,
                expiry, salePrice));
            // The sheet resolves true only after a line is appended, and only then is the list
            // re-rendered.
            completion.TrySetResult(true);
        };

        var content = new VerticalStackLayout { Spacing = 10 };
        content.Children.Add(nameEntry);
        content.Children.Add(barcodeEntry);
        content.Children.Add(quantityEntry);
        content.Children.Add(priceEntry);
        if (IsPaired)
        {
            content.Children.Add(batchEntry);
            content.Children.Add(expiryEntry);
            content.Children.Add(salePriceEntry);
        }
        content.Children.Add(errorLabel);
        content.Children.Add(confirm);

        var added = await BottomSheet.ShowAsync(this, "Позиция поставки", content, completion);
        if (added) RenderLinesStep();
    }

    /// <summary>
    /// Renders a review card with the recipient, type, line count and total, plus a note entry, an
    /// inline error label and the submit and back buttons.
    /// </summary>
    private void RenderSummaryStep()
    {
        contentHost.Children.Clear();

        var summaryBlock = new VerticalStackLayout { Spacing = 8 };
        summaryBlock.Children.Add(UI.TitleWithIcon("\uE86C", Theme.AccentEmerald, Theme.AccentEmeraldSoft, "Проверьте поставку"));
        summaryBlock.Children.Add(SummaryRow("Получатель", RecipientName));
        summaryBlock.Children.Add(SummaryRow("Тип", IsPaired ? "Партнёр IXROTO — аптека подтвердит приём" : "Внешняя — только ваш журнал"));
        summaryBlock.Children.Add(SummaryRow("Позиции", $"{lines.Count} поз."));
        summaryBlock.Children.Add(new Label
        {
            Text = Formats.MoneyText(Total),
            TextColor = Theme.Primary,
            FontAttributes = FontAttributes.Bold,
            FontSize = 32,
        });
        contentHost.Children.Add(UI.Card(summaryBlock));

        var noteEntry = UI.Entry("Комментарий (необязательно)", note ?? string.Empty);
        // The note is written back on every keystroke and the entry is prefilled from it, so the
        // text survives moving back to lines and returning.
        noteEntry.TextChanged += (_, e) => note = e.NewTextValue;
        var noteBlock = new VerticalStackLayout { Spacing = 8 };
        noteBlock.Children.Add(UI.Muted("Комментарий увидит получатель поставки."));
        noteBlock.Children.Add(noteEntry);
        contentHost.Children.Add(UI.Card(noteBlock));

        var errorLabel = UI.Muted(string.Empty);
        errorLabel.TextColor = Theme.Danger;
        contentHost.Children.Add(errorLabel);

        var back = UI.SoftButton("Назад к позициям");
        back.Clicked += (_, _) => GoToStep(1);

        var submit = UI.PrimaryButton("Отправить поставку");
        // Disables both buttons and sets submitting, so the hardware back button is ignored until
        // the request ends. On a non-success status or an exception the buttons and flag are
        // restored, so the user can retry.
        submit.Clicked += async (_, _) =>
        {
            try
            {
                errorLabel.Text = string.Empty;
                submit.IsEnabled = false;
                submit.Text = "Отправляем...";
                back.IsEnabled = false;
                submitting = true;

                // A blank note is sent as null; any other note is trimmed.
                var normalizedNote = string.IsNullOrWhiteSpace(note) ? null : note!.Trim();
                // Partner orders send the link Id with full lines, including batch, expiry and
                // sale price. External orders send only name, barcode, quantity and price, so
                // those three extra fields are not sent.
                using var response = IsPaired
                    ? await supply.CreateOrderAsync(new CreateSupplyOrderRequest(
                        pairedRecipient!.Id,
                        normalizedNote,
                        lines.Select(x => new SupplyOrderLineRequest(
                            null, x.Name, x.Barcode, x.Batch, x.Expiry, x.Quantity, x.UnitPrice, x.SalePrice)).ToList()))
                    : await supply.CreateExternalOrderAsync(new CreateExternalOrderRequest(
                        externalRecipient!.Id,
                        normalizedNote,
                        lines.Select(x => new ExternalOrderLineRequest(
                            x.Name, x.Barcode, x.Quantity, x.UnitPrice)).ToList()));

                if (!response.IsSuccessStatusCode)
                {
                    errorLabel.Text = await Formats.ReadErrorAsync(response, "Поставка не создана.");
                    submit.IsEnabled = true;
                    submit.Text = "Отправить поставку";
                    back.IsEnabled = true;
                    submitting = false;
                    return;
                }

                // Marked before the callback and pop, so back presses no longer step backwards.
                submitted = true;
                onCompleted?.Invoke(IsPaired
                    ? "Поставка предложена аптеке «" + RecipientName + "»."
                    : "Внешняя поставка для «" + RecipientName + "» создана.");
                await Navigation.PopAsync();
            }
            catch (Exception ex)
            {
                errorLabel.Text = "Не удалось отправить: " + Formats.Friendly(ex);
                submit.IsEnabled = true;
                submit.Text = "Отправить поставку";
                back.IsEnabled = true;
                submitting = false;
            }
        };

        contentHost.Children.Add(submit);
        contentHost.Children.Add(back);
        SetStatus("Проверьте данные и отправьте поставку.");
    }

    /// <summary>
    /// A small caption above a bold, word-wrapped value, used for each fact in the summary card.
    /// </summary>
    private static View SummaryRow(string title, string value) => new VerticalStackLayout
    {
        Spacing = 1,
        Children =
        {
            new Label { Text = title, TextColor = Theme.TextSecondary, FontSize = 11 },
            new Label { Text = value, TextColor = Theme.TextPrimary, FontAttributes = FontAttributes.Bold, FontSize = 16, LineBreakMode = LineBreakMode.WordWrap },
        },
    };

    /// <summary>
    /// One pending order line kept in memory until submission; Batch, Expiry and SalePrice are
    /// filled only when the recipient is a partner.
    /// </summary>
    private sealed record LineDraft(
        string Name,
        string? Barcode,
        decimal Quantity,
        decimal UnitPrice,
        string? Batch,
        DateOnly? Expiry,
        decimal? SalePrice);
}
