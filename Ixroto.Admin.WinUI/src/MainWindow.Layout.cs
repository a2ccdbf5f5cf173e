/*
 * Builds the whole main window in code. InitializeComponent creates the header, an update banner
 * that starts hidden, and a TabView with one tab per section. Each section builder assigns that
 * section's control fields, hooks their event handlers and returns the section's stacked layout
 * for one tab. Small factory helpers set shared defaults such as minimum widths, list heights and
 * wrapping. Lists render through RowListView, which asks a per-list builder for each row. Styles
 * and brushes are read by key from the application resources, so App must merge them before
 * MainWindow is created.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Ixroto.Admin.WinUI;

/// <summary>
/// What the XAML compiler would generate from a MainWindow.xaml, which this program does not have:
/// one field per named control the code uses, and InitializeComponent building the plainest tree
/// that holds them, one tab per section, with the handlers hooked by name.
/// </summary>
public sealed partial class MainWindow
{
#nullable disable
    // Connection, status and the console's own update.
    private TextBox ApiBaseBox;
    /// <summary>
    /// None of these fields has an initializer, which is why nullable checks are off here. Each
    /// field gets its control in InitializeComponent or in a section builder it calls, and stays
    /// null until then.
    /// </summary>
    private PasswordBox AdminKeyBox;
    private ProgressRing BusyRing;
    private TextBlock StatusText;
    private TextBlock HeroVersionText;
    /// <summary>
    /// Starts collapsed and sits in its own Auto-height grid row, so it takes no space until code
    /// makes it visible.
    /// </summary>
    private Border UpdateBanner;
    private TextBlock UpdateBannerText;
    /// <summary>
    /// The bar's range is 0 to 100, so a value set here reads as a percentage; for example, 45
    /// fills 45% of the bar.
    /// </summary>
    private ProgressBar UpdateProgressBar;
    private TextBlock UpdateProgressText;
    /// <summary>
    /// Kept in a field, unlike most action buttons, so other members of the class can reach it
    /// after construction.
    /// </summary>
    private Button InstallUpdateButton;

    // Businesses and the selected business's dashboard.
    private TextBox BusinessSearchBox;
    private TextBlock ActiveBusinessCountText;
    private TextBlock SuspendedBusinessCountText;
    private ListView BusinessesList;
    private TextBlock SelectedBusinessText;
    private TextBlock TotalPharmaciesText;
    private TextBlock TotalEmployeesText;
    private TextBlock UnsyncedPharmaciesText;
    private TextBlock RevenueText;
    private ListView NotificationsList;

    // Pharmacies and warehouses.
    private ListView PharmaciesList;
    private TextBox NewPharmacyNameBox;
    private ComboBox NewPharmacyKindBox;
    private ListView SyncHealthList;
    private ListView TransfersList;

    // A store's staff, cashier sessions, analytics and special operations.
    private ComboBox StoreSelectorBox;
    private TextBox CashierDaysBox;
    private TextBlock SelectedStoreSummaryText;
    private TextBlock ActiveCashiersText;
    private TextBlock StuckSessionsText;
    private TextBlock CashierRevenueText;
    private TextBlock FailedSyncText;
    private ListView CashierUsersList;
    private TextBlock SelectedCashierInfoText;
    private TextBox CashierLoginBox;
    private TextBox CashierNameBox;
    private PasswordBox CashierPasswordBox;
    private ComboBox CashierRoleBox;
    private ListView CashierSessionsList;
    private ListView CashierAnalyticsList;
    private TextBlock SpecialOperationSummaryText;
    private ListView SpecialOperationsList;

    // Subscription.
    private TextBlock SubscriptionCurrentText;
    private TextBlock SubscriptionInfoText;
    private ComboBox SubscriptionPlanBox;
    private ComboBox SubscriptionStatusBox;
    private CalendarDatePicker SubscriptionEndsPicker;
    private TextBox SubscriptionTimeBox;

    // Plans.
    private ListView PlansList;
    private TextBox PlanCodeBox;
    private TextBox PlanNameBox;
    private ComboBox PlanIntervalBox;
    private TextBox PlanAmountBox;
    private TextBox PlanCurrencyBox;
    private TextBox PlanStripePriceBox;
    private CheckBox PlanActiveBox;
    private ListView PlanLimitsList;

    // Promo codes.
    private ListView PromosList;
    private TextBox PromoCodeBox;
    private TextBox PromoNameBox;
    private ComboBox PromoKindBox;
    private CheckBox PromoAnyTariffBox;
    private ComboBox PromoPlanBox;
    private CheckBox PromoLifetimeBox;
    private CheckBox PromoActiveBox;
    private TextBox PromoPercentBox;
    private TextBox PromoAmountBox;
    private TextBox PromoTrialDaysBox;
    private TextBox PromoFreeDaysBox;
    private CalendarDatePicker PromoAccessEndsPicker;
    private TextBox PromoMaxBox;
    private CalendarDatePicker PromoExpiresPicker;
    /// <summary>
    /// Starts as the create button wired to CreatePromo_Click; holding it in a field lets other
    /// members of the class reach this same button later.
    /// </summary>
    private Button SavePromoButton;

    // Manual (bank-transfer) payments.
    private TextBlock ManualPaymentsSummaryText;
    private ListView ManualPaymentsList;
    private TextBlock SelectedManualPaymentText;
    private TextBox ManualPaymentAdminNoteBox;

    // Releases.
    private TextBox ReleaseVersionBox;
    private TextBox ReleaseChannelBox;
    private TextBox ReleaseUrlBox;
    private TextBox ReleaseShaBox;
    private TextBox ReleaseNotesBox;
    private CheckBox ReleaseRequiredBox;
    private TextBlock ReleaseCountText;
    private ListView ReleasesList;

    // Website statistics.
    private TextBox WebStatsDaysBox;
    private TextBlock WebTotalVisitsText;
    private TextBlock WebTodayVisitsText;
    private TextBlock WebTotalDownloadsText;
    private TextBlock WebTodayDownloadsText;
    private TextBlock WebLatestText;
    private ListView WebStatsList;

    // Medicine catalog.
    private TextBox CatalogSearchBox;
    private ComboBox CatalogStatusFilter;
    private TextBlock CatalogSummaryText;
    private ListView CatalogList;
    /// <summary>
    /// Starts collapsed; it sits directly under CatalogList, which stays visible.
    /// </summary>
    private TextBlock CatalogEmptyText;
    /// <summary>
    /// The previous and next buttons are held in fields, with CatalogPageText between them in one
    /// row.
    /// </summary>
    private Button CatalogPrevButton;
    private TextBlock CatalogPageText;
    private Button CatalogNextButton;
#nullable restore

    /// <summary>
    /// Must run before any handler touches a control field, because every field is assigned here or
    /// in the section builders called from here. The header takes grid row 0 by default. The banner
    /// takes an Auto row that shrinks to nothing while it is collapsed. The tabs take the star row,
    /// which gets the rest of the window height. Sections are built in tab order, and no builder
    /// reads another section's fields.
    /// </summary>
    private void InitializeComponent()
    {
        // Header: version, server address and platform key, status.
        HeroVersionText = Text(nameof(HeroVersionText));
        ApiBaseBox = Input(nameof(ApiBaseBox), "Адрес сервера");
        ApiBaseBox.MinWidth = 320;
        AdminKeyBox = new PasswordBox { Name = nameof(AdminKeyBox), Header = "Платформенный ключ", MinWidth = 260 };
        BusyRing = new ProgressRing { Name = nameof(BusyRing), Width = 20, Height = 20, IsActive = false };
        StatusText = Text(nameof(StatusText));
        StatusText.IsTextSelectionEnabled = true;
        var header = Stack(8,
            Row(12, new TextBlock { Text = "DORUADMIN", Style = NamedStyle("TitleTextBlockStyle") }, HeroVersionText),
            Row(8, ApiBaseBox, AdminKeyBox, Bottom(ActionButton("Обновить", Refresh_Click, accent: true)), Bottom(ActionButton("Проверить обновления", CheckUpdates_Click)), Bottom(BusyRing)),
            StatusText);

        UpdateBannerText = Text(nameof(UpdateBannerText));
        UpdateProgressText = Text(nameof(UpdateProgressText));
        UpdateProgressBar = new ProgressBar { Name = nameof(UpdateProgressBar), Minimum = 0, Maximum = 100 };
        InstallUpdateButton = ActionButton("Установить", InstallUpdate_Click, accent: true, name: nameof(InstallUpdateButton));
        UpdateBanner = new Border
        {
            Name = nameof(UpdateBanner),
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(6),
            Background = ThemeBrush("SubtleFillColorSecondaryBrush"),
            Visibility = Visibility.Collapsed,
            Child = Stack(8, UpdateBannerText, UpdateProgressText, UpdateProgressBar, InstallUpdateButton)
        };

        var tabs = new TabView { IsAddTabButtonVisible = false };
        tabs.TabItems.Add(Tab("Бизнесы", BuildBusinessesSection()));
        tabs.TabItems.Add(Tab("Аптеки", BuildPharmaciesSection()));
        tabs.TabItems.Add(Tab("Кассиры", BuildCashiersSection()));
        tabs.TabItems.Add(Tab("Подписка", BuildSubscriptionSection()));
        tabs.TabItems.Add(Tab("Тарифы", BuildPlansSection()));
        tabs.TabItems.Add(Tab("Промокоды", BuildPromosSection()));
        tabs.TabItems.Add(Tab("Оплаты", BuildManualPaymentsSection()));
        tabs.TabItems.Add(Tab("Релизы", BuildReleasesSection()));
        tabs.TabItems.Add(Tab("Сайт", BuildWebStatsSection()));
        tabs.TabItems.Add(Tab("Каталог", BuildCatalogSection()));

        var root = new Grid { Padding = new Thickness(16), RowSpacing = 12, Background = ThemeBrush("ApplicationPageBackgroundThemeBrush") };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(header);
        Grid.SetRow(UpdateBanner, 1);
        root.Children.Add(UpdateBanner);
        Grid.SetRow(tabs, 2);
        root.Children.Add(tabs);
        Content = root;
    }

    /// <summary>
    /// Fills the first tab with a search box, two count lines, the business list and the selected
    /// business's actions, totals and notifications. Every text change in the search box calls
    /// BusinessSearchBox_TextChanged. The totals start at placeholders such as 0 and 0 TJS until
    /// code writes real figures into those fields.
    /// </summary>
    private UIElement BuildBusinessesSection()
    {
        BusinessSearchBox = Input(nameof(BusinessSearchBox), "Поиск по названию или email");
        BusinessSearchBox.TextChanged += BusinessSearchBox_TextChanged;
        ActiveBusinessCountText = Text(nameof(ActiveBusinessCountText));
        SuspendedBusinessCountText = Text(nameof(SuspendedBusinessCountText));
        // Each BusinessView row shows the name over "email · detail". Any other item type gets
        // null from the lambda and falls back to its plain text.
        BusinessesList = List(nameof(BusinessesList), item => item is BusinessView b ? TwoLines(b.Name, $"{b.OwnerEmail} · {b.Detail}") : null);
        BusinessesList.SelectionChanged += BusinessesList_SelectionChanged;
        SelectedBusinessText = Text(nameof(SelectedBusinessText), "Аккаунт не выбран.");
        TotalPharmaciesText = Text(nameof(TotalPharmaciesText), "0");
        TotalEmployeesText = Text(nameof(TotalEmployeesText), "0");
        UnsyncedPharmaciesText = Text(nameof(UnsyncedPharmaciesText), "0");
        RevenueText = Text(nameof(RevenueText), "0 TJS");
        // Built without a row builder, so every notification shows as the item's own text.
        NotificationsList = List(nameof(NotificationsList));
        return Stack(12,
            BusinessSearchBox,
            Row(16, ActiveBusinessCountText, SuspendedBusinessCountText),
            BusinessesList,
            Subtitle("Выбранный аккаунт"),
            SelectedBusinessText,
            Row(8, ActionButton("Заблокировать", SuspendBusiness_Click), ActionButton("Активировать", ReactivateBusiness_Click)),
            Row(24, Labeled("Аптек", TotalPharmaciesText), Labeled("Сотрудников", TotalEmployeesText), Labeled("Без синхронизации", UnsyncedPharmaciesText), Labeled("Выручка", RevenueText)),
            Subtitle("Уведомления"),
            NotificationsList);
    }

    private UIElement BuildPharmaciesSection()
    {
        // Each row puts the pharmacy name above its kind and state labels, joined by a middle dot.
        PharmaciesList = List(nameof(PharmaciesList), item => item is PharmacyView p ? TwoLines(p.Name, $"{p.KindLabel} · {p.StateLabel}") : null);
        PharmaciesList.SelectionChanged += PharmaciesList_SelectionChanged;
        NewPharmacyNameBox = Input(nameof(NewPharmacyNameBox), "Название новой аптеки или склада");
        NewPharmacyKindBox = Choice(nameof(NewPharmacyKindBox), "Тип");
        // The first line joins store name and status; the caption joins the pending label and
        // detail.
        SyncHealthList = List(nameof(SyncHealthList), item => item is SyncHealthView h ? TwoLines($"{h.StoreName} · {h.StatusLabel}", $"{h.PendingLabel} · {h.Detail}") : null);
        TransfersList = List(nameof(TransfersList), item => item is TransferView t ? TwoLines(t.Title, t.Detail) : null);
        return Stack(12,
            PharmaciesList,
            Row(8, ActionButton("Включить", EnablePharmacy_Click), ActionButton("Отключить", DisablePharmacy_Click)),
            Row(8, NewPharmacyNameBox, NewPharmacyKindBox, Bottom(ActionButton("Добавить", CreatePharmacy_Click, accent: true))),
            Subtitle("Синхронизация"),
            SyncHealthList,
            Subtitle("Перемещения"),
            TransfersList);
    }

    /// <summary>
    /// Lays out one store's staff view. The store selector and the period box sit beside a refresh
    /// button that calls RefreshCashiers_Click. The users list is followed by its selected-user
    /// text, an input row and four action buttons, then the sessions, analytics and
    /// special-operation lists.
    /// </summary>
    private UIElement BuildCashiersSection()
    {
        StoreSelectorBox = Choice(nameof(StoreSelectorBox), "Аптека");
        // Choosing a store raises StoreSelectorBox_SelectionChanged, separately from the refresh
        // button next to it.
        StoreSelectorBox.SelectionChanged += StoreSelectorBox_SelectionChanged;
        // The period is free text with a default of 30, so any reader of this box gets a string,
        // not a number.
        CashierDaysBox = Input(nameof(CashierDaysBox), "Период, дней", "30");
        SelectedStoreSummaryText = Text(nameof(SelectedStoreSummaryText), "Выберите аптеку, чтобы увидеть кассиров и смены.");
        ActiveCashiersText = Text(nameof(ActiveCashiersText), "0");
        StuckSessionsText = Text(nameof(StuckSessionsText), "0");
        CashierRevenueText = Text(nameof(CashierRevenueText), "0 TJS");
        FailedSyncText = Text(nameof(FailedSyncText), "0");
        CashierUsersList = List(nameof(CashierUsersList), item => item is UserManagementView u ? TwoLines(u.DisplayName, $"{u.UserName} · {u.RoleLabel} · {u.StateLabel}") : null);
        CashierUsersList.SelectionChanged += CashierUsersList_SelectionChanged;
        SelectedCashierInfoText = Text(nameof(SelectedCashierInfoText), "Выберите пользователя, чтобы управлять доступом и паролем.");
        CashierLoginBox = Input(nameof(CashierLoginBox), "Логин");
        CashierNameBox = Input(nameof(CashierNameBox), "Имя");
        // Built directly rather than through Input so that typing is masked; its 200 minimum width
        // matches Choice.
        CashierPasswordBox = new PasswordBox { Name = nameof(CashierPasswordBox), Header = "Пароль", MinWidth = 200 };
        CashierRoleBox = Choice(nameof(CashierRoleBox), "Роль");
        CashierSessionsList = List(nameof(CashierSessionsList), item => item is CashierSessionView s ? TwoLines($"{s.CashierName} · {s.StatusLabel}", $"{s.Detail} · {s.PendingLabel}") : null);
        CashierAnalyticsList = List(nameof(CashierAnalyticsList), item => item is CashierAnalyticsView a ? TwoLines(a.CashierName, a.Summary) : null);
        SpecialOperationSummaryText = Text(nameof(SpecialOperationSummaryText), "Нет выбранной аптеки.");
        // Joins four labels with · separators on the caption line, which wraps when the reason is
        // long.
        SpecialOperationsList = List(nameof(SpecialOperationsList), item => item is SpecialOperationView o ? TwoLines(o.Title, $"{o.OccurredLabel} · {o.CashierName} · {o.AmountLabel} · {o.Reason}") : null);
        return Stack(12,
            Row(8, StoreSelectorBox, CashierDaysBox, Bottom(ActionButton("Обновить", RefreshCashiers_Click))),
            SelectedStoreSummaryText,
            Row(24, Labeled("Смен сейчас", ActiveCashiersText), Labeled("Проблемных смен", StuckSessionsText), Labeled("Выручка", CashierRevenueText), Labeled("Ошибок sync", FailedSyncText)),
            Subtitle("Пользователи"),
            CashierUsersList,
            SelectedCashierInfoText,
            Row(8, CashierLoginBox, CashierNameBox, CashierPasswordBox, CashierRoleBox),
            Row(8,
                ActionButton("Создать", CreateCashier_Click, accent: true),
                ActionButton("Активировать", ActivateCashier_Click),
                ActionButton("Отключить", DeactivateCashier_Click),
                ActionButton("Сбросить пароль", ResetCashierPassword_Click)),
            Subtitle("Смены"),
            CashierSessionsList,
            Subtitle("Аналитика кассиров"),
            CashierAnalyticsList,
            Subtitle("Особые операции"),
            SpecialOperationSummaryText,
            SpecialOperationsList);
    }

    /// <summary>
    /// The subscription end is split across two controls meant to be read together: a date picker
    /// with no preset date and a UTC time box that starts at 23:59.
    /// </summary>
    private UIElement BuildSubscriptionSection()
    {
        SubscriptionCurrentText = Text(nameof(SubscriptionCurrentText), "Текущая подписка: аккаунт не выбран.");
        SubscriptionInfoText = Text(nameof(SubscriptionInfoText), "Подписка не загружена.");
        SubscriptionPlanBox = Choice(nameof(SubscriptionPlanBox), "Тариф");
        SubscriptionStatusBox = Choice(nameof(SubscriptionStatusBox), "Статус");
        SubscriptionEndsPicker = new CalendarDatePicker { Name = nameof(SubscriptionEndsPicker), Header = "Доступ до (дата)" };
        SubscriptionTimeBox = Input(nameof(SubscriptionTimeBox), "Время UTC (ЧЧ:ММ)", "23:59");
        return Stack(12,
            SubscriptionCurrentText,
            SubscriptionInfoText,
            Row(8, SubscriptionPlanBox, SubscriptionStatusBox, SubscriptionEndsPicker, SubscriptionTimeBox),
            Row(8,
                ActionButton("Сохранить подписку", SaveSubscription_Click, accent: true),
                ActionButton("Продлить на месяц", ExtendMonth_Click),
                ActionButton("Продлить на год", ExtendYear_Click)));
    }

    /// <summary>
    /// Selecting a plan raises PlansList_SelectionChanged. The create, save and hide buttons sit
    /// under the edit fields, and the limits list comes last.
    /// </summary>
    private UIElement BuildPlansSection()
    {
        PlansList = List(nameof(PlansList), item => item is PlanView p ? TwoLines(p.Display, p.PriceLabel) : null);
        PlansList.SelectionChanged += PlansList_SelectionChanged;
        PlanCodeBox = Input(nameof(PlanCodeBox), "Код");
        PlanNameBox = Input(nameof(PlanNameBox), "Название");
        PlanIntervalBox = Choice(nameof(PlanIntervalBox), "Период");
        PlanAmountBox = Input(nameof(PlanAmountBox), "Цена");
        // Currency defaults to TJS, the same suffix the revenue placeholders use.
        PlanCurrencyBox = Input(nameof(PlanCurrencyBox), "Валюта", "TJS");
        PlanStripePriceBox = Input(nameof(PlanStripePriceBox), "ID цены платёжной системы");
        // Active starts checked, so a plan entered on a fresh form is marked active unless the box
        // is unchecked.
        PlanActiveBox = Check(nameof(PlanActiveBox), "Активен", true);
        // Passing string.Empty as the detail makes TwoLines produce a single line for each limit.
        PlanLimitsList = List(nameof(PlanLimitsList), item => item is PlanLimitView l ? TwoLines(l.Display, string.Empty) : null);
        return Stack(12,
            PlansList,
            Row(8, PlanCodeBox, PlanNameBox, PlanIntervalBox),
            Row(8, PlanAmountBox, PlanCurrencyBox, PlanStripePriceBox, Bottom(PlanActiveBox)),
            Row(8,
                ActionButton("Создать тариф", CreatePlan_Click, accent: true),
                ActionButton("Сохранить тариф", SavePlan_Click),
                ActionButton("Скрыть тариф", RemovePlan_Click)),
            Subtitle("Лимиты аптек по тарифам"),
            PlanLimitsList);
    }

    private UIElement BuildPromosSection()
    {
        // Detail and usage are joined with a newline inside one caption block, so each promo row
        // shows the code plus two caption lines.
        PromosList = List(nameof(PromosList), item => item is PromoView p ? TwoLines(p.Code, $"{p.Detail}\n{p.UsageLabel}") : null);
        PromosList.SelectionChanged += PromosList_SelectionChanged;
        PromoCodeBox = Input(nameof(PromoCodeBox), "Код");
        PromoNameBox = Input(nameof(PromoNameBox), "Название");
        PromoKindBox = Choice(nameof(PromoKindBox), "Вид");
        // Any-tariff starts checked and lifetime starts unchecked. These are independent check
        // boxes, so nothing in this method disables PromoPlanBox while any-tariff is on.
        PromoAnyTariffBox = Check(nameof(PromoAnyTariffBox), "Любой тариф", true);
        PromoPlanBox = Choice(nameof(PromoPlanBox), "Уровень тарифа");
        PromoLifetimeBox = Check(nameof(PromoLifetimeBox), "Пожизненный доступ", false);
        PromoActiveBox = Check(nameof(PromoActiveBox), "Активен", true);
        // All four discount and day boxes start as the text 0.
        PromoPercentBox = Input(nameof(PromoPercentBox), "Скидка, %", "0");
        PromoAmountBox = Input(nameof(PromoAmountBox), "Скидка, сумма", "0");
        PromoTrialDaysBox = Input(nameof(PromoTrialDaysBox), "Дней trial", "0");
        PromoFreeDaysBox = Input(nameof(PromoFreeDaysBox), "Дней бесплатно", "0");
        PromoAccessEndsPicker = new CalendarDatePicker { Name = nameof(PromoAccessEndsPicker), Header = "Доступ до" };
        // The default use limit is 1; the header tells the user that 0 means no limit.
        PromoMaxBox = Input(nameof(PromoMaxBox), "Лимит использований (0 = без лимита)", "1");
        PromoExpiresPicker = new CalendarDatePicker { Name = nameof(PromoExpiresPicker), Header = "Код действует до" };
        // The Новый промокод button beside it calls ClearPromo_Click, and the deactivate button
        // calls DeactivatePromo_Click.
        SavePromoButton = ActionButton("Создать промокод", CreatePromo_Click, accent: true, name: nameof(SavePromoButton));
        return Stack(12,
            PromosList,
            Row(8, PromoCodeBox, PromoNameBox, PromoKindBox),
            Row(8, Bottom(PromoAnyTariffBox), PromoPlanBox, Bottom(PromoLifetimeBox), Bottom(PromoActiveBox)),
            Row(8, PromoPercentBox, PromoAmountBox, PromoTrialDaysBox, PromoFreeDaysBox),
            Row(8, PromoAccessEndsPicker, PromoMaxBox, PromoExpiresPicker),
            Row(8, SavePromoButton, ActionButton("Деактивировать", DeactivatePromo_Click), ActionButton("Новый промокод", ClearPromo_Click)));
    }

    /// <summary>
    /// Selecting a request raises ManualPaymentsList_SelectionChanged. The selected-request text,
    /// the admin note and the approve and reject buttons sit below the list.
    /// </summary>
    private UIElement BuildManualPaymentsSection()
    {
        ManualPaymentsSummaryText = Text(nameof(ManualPaymentsSummaryText));
        ManualPaymentsList = List(nameof(ManualPaymentsList), item => item is ManualPaymentView m ? TwoLines(m.Title, $"{m.AmountLabel} · {m.StatusLabel}") : null);
        ManualPaymentsList.SelectionChanged += ManualPaymentsList_SelectionChanged;
        SelectedManualPaymentText = Text(nameof(SelectedManualPaymentText), "Выберите заявку.");
        ManualPaymentAdminNoteBox = Input(nameof(ManualPaymentAdminNoteBox), "Комментарий администратора");
        return Stack(12,
            Row(8, ActionButton("Обновить", RefreshManualPayments_Click), ManualPaymentsSummaryText),
            ManualPaymentsList,
            SelectedManualPaymentText,
            ManualPaymentAdminNoteBox,
            Row(8, ActionButton("Подтвердить оплату", ApproveManualPayment_Click, accent: true), ActionButton("Отклонить", RejectManualPayment_Click)));
    }

    /// <summary>
    /// Version, channel, package link, checksum and notes are separate text boxes; no length or
    /// format rule is attached to any of them here.
    /// </summary>
    private UIElement BuildReleasesSection()
    {
        ReleaseVersionBox = Input(nameof(ReleaseVersionBox), "Версия");
        // The channel box starts as stable.
        ReleaseChannelBox = Input(nameof(ReleaseChannelBox), "Канал", "stable");
        ReleaseUrlBox = Input(nameof(ReleaseUrlBox), "Ссылка на пакет");
        ReleaseShaBox = Input(nameof(ReleaseShaBox), "SHA-256");
        ReleaseNotesBox = Input(nameof(ReleaseNotesBox), "Что нового");
        // Notes accept Enter and wrap, which makes this the only multi-line input built by the
        // section builders.
        ReleaseNotesBox.AcceptsReturn = true;
        ReleaseNotesBox.TextWrapping = TextWrapping.Wrap;
        ReleaseRequiredBox = Check(nameof(ReleaseRequiredBox), "Обязательное обновление", false);
        ReleaseCountText = Text(nameof(ReleaseCountText));
        ReleasesList = List(nameof(ReleasesList), item => item is ReleaseView r ? TwoLines(r.Title, r.Detail) : null);
        return Stack(12,
            Row(8, ReleaseVersionBox, ReleaseChannelBox),
            ReleaseUrlBox,
            ReleaseShaBox,
            ReleaseNotesBox,
            Row(8, ReleaseRequiredBox, ActionButton("Опубликовать", PublishRelease_Click, accent: true)),
            ReleaseCountText,
            ReleasesList);
    }

    private UIElement BuildWebStatsSection()
    {
        // The period defaults to 14 days as text, and all four totals start at 0.
        WebStatsDaysBox = Input(nameof(WebStatsDaysBox), "Период, дней", "14");
        WebTotalVisitsText = Text(nameof(WebTotalVisitsText), "0");
        WebTodayVisitsText = Text(nameof(WebTodayVisitsText), "0");
        WebTotalDownloadsText = Text(nameof(WebTotalDownloadsText), "0");
        WebTodayDownloadsText = Text(nameof(WebTodayDownloadsText), "0");
        WebLatestText = Text(nameof(WebLatestText));
        WebStatsList = List(nameof(WebStatsList), item => item is WebStatsDayView d ? TwoLines(d.DateLabel, $"{d.VisitsLabel} · {d.DownloadsLabel}") : null);
        return Stack(12,
            Row(8, WebStatsDaysBox, Bottom(ActionButton("Обновить", RefreshWebStats_Click))),
            Row(24, Labeled("Просмотров всего", WebTotalVisitsText), Labeled("Сегодня", WebTodayVisitsText), Labeled("Скачиваний всего", WebTotalDownloadsText), Labeled("Сегодня", WebTodayDownloadsText)),
            WebLatestText,
            WebStatsList);
    }

    /// <summary>
    /// Catalog rows are not selectable, so every item action goes through the row's own buttons,
    /// its context menu or a double-tap. Searching, the pending queue and adding an item have their
    /// own buttons, and paging uses the previous and next buttons around the page text.
    /// </summary>
    private UIElement BuildCatalogSection()
    {
        CatalogSearchBox = Input(nameof(CatalogSearchBox), "Поиск");
        CatalogSearchBox.MinWidth = 280;
        CatalogStatusFilter = Choice(nameof(CatalogStatusFilter), "Статус");
        // Changing the status filter raises its own handler, apart from the Найти button.
        CatalogStatusFilter.SelectionChanged += CatalogStatusFilter_SelectionChanged;
        CatalogSummaryText = Text(nameof(CatalogSummaryText));
        CatalogList = List(nameof(CatalogList), BuildCatalogRow);
        // With selection off, clicking a row does not select it; only the controls inside the row
        // respond.
        CatalogList.SelectionMode = ListViewSelectionMode.None;
        CatalogEmptyText = Text(nameof(CatalogEmptyText), "Ничего не найдено.");
        CatalogEmptyText.Visibility = Visibility.Collapsed;
        CatalogPrevButton = ActionButton("Назад", CatalogPrev_Click, name: nameof(CatalogPrevButton));
        CatalogPageText = Text(nameof(CatalogPageText));
        CatalogNextButton = ActionButton("Вперёд", CatalogNext_Click, name: nameof(CatalogNextButton));
        return Stack(12,
            Row(8,
                CatalogSearchBox,
                CatalogStatusFilter,
                Bottom(ActionButton("Найти", SearchCatalog_Click, accent: true)),
                Bottom(ActionButton("Очередь на проверку", CatalogPendingQueue_Click)),
                Bottom(ActionButton("Добавить товар", AddCatalog_Click))),
            CatalogSummaryText,
            CatalogList,
            CatalogEmptyText,
            Row(8, CatalogPrevButton, CatalogPageText, CatalogNextButton));
    }

    /// <summary>
    /// CatalogList's ItemTemplate: the item's text, and its actions. The row's DataContext is the
    /// CatalogItemView and each button's Tag its AdminCatalogItemDto, as both handler sets read
    /// them; the row's context menu and double-tap reach the same actions.
    /// </summary>
    private UIElement? BuildCatalogRow(object item)
    {
        // Items that are not CatalogItemView get no custom row and show as plain text.
        if (item is not CatalogItemView view)
        {
            return null;
        }

        // The left side shows the name in semi-bold, then price and status side by side with the
        // status coloured by the view's StatusBrush, then the meta caption.
        var text = Stack(2,
            new TextBlock { Text = view.Name, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap },
            Row(8, new TextBlock { Text = view.PriceLabel }, new TextBlock { Text = view.StatusLabel, Foreground = view.StatusBrush }),
            new TextBlock { Text = view.MetaLabel, TextWrapping = TextWrapping.Wrap, Style = NamedStyle("CaptionTextBlockStyle") });
        // Edit, approve, reject and delete each go to their own handler, and every button carries
        // the same view.
        var actions = Row(6,
            RowButton("Изменить", EditCatalog_Click, view),
            RowButton("Одобрить", ApproveCatalog_Click, view),
            RowButton("Отклонить", RejectCatalog_Click, view),
            RowButton("Удалить", DeleteCatalog_Click, view));
        // Setting DataContext on the grid lets the DoubleTapped handler, whose sender is this
        // grid, reach the view.
        var grid = new Grid { ColumnSpacing = 12, DataContext = view };
        // The star column takes whatever width the buttons leave, so long names wrap instead of
        // pushing the buttons off screen.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(text);
        // The text panel stays in column 0 by default; only the action row needs a column set.
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);

        // Each menu item gets the view as its own DataContext, so its handler can read the view
        // from the sender without walking up to the row.
        var edit = new MenuFlyoutItem { Text = "Изменить", DataContext = view };
        edit.Click += EditCatalogItem_Click;
        var delete = new MenuFlyoutItem { Text = "Удалить…", DataContext = view };
        // The menu's delete goes to DeleteCatalogItem_Click, a different handler from the row
        // button's DeleteCatalog_Click.
        delete.Click += DeleteCatalogItem_Click;
        var menu = new MenuFlyout();
        menu.Items.Add(edit);
        menu.Items.Add(delete);
        grid.ContextFlyout = menu;
        // A double-tap anywhere on the row goes to OnEditCatalogItem, a third path to editing
        // beside the Изменить button and the menu item.
        grid.DoubleTapped += OnEditCatalogItem;
        return grid;
    }

    /// <summary>
    /// All four buttons of a row share one view instance. The click handler is hooked before the
    /// button is returned, so the caller only places it.
    /// </summary>
    private static Button RowButton(string content, RoutedEventHandler click, CatalogItemView view)
    {
        var button = new Button { Content = content, Tag = view.Item, DataContext = view, VerticalAlignment = VerticalAlignment.Center };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// The title block always appears, and the caption is added only for a non-empty detail. For
    /// example, TwoLines("X", "") gives a panel with one child and TwoLines("X", "Y") gives two.
    /// </summary>
    private static UIElement TwoLines(string title, string detail)
    {
        var panel = Stack(2, new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(detail))
        {
            panel.Children.Add(new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap, Style = NamedStyle("CaptionTextBlockStyle") });
        }

        return panel;
    }

    /// <summary>
    /// Tabs cannot be closed. Each section sits in a padded ScrollViewer, so a section taller than
    /// the window scrolls inside its tab.
    /// </summary>
    private static TabViewItem Tab(string header, UIElement content) => new()
    {
        Header = header,
        IsClosable = false,
        Content = new ScrollViewer { Padding = new Thickness(12), Content = content }
    };

    /// <summary>
    /// Every list is capped at 360 pixels tall with single selection; the catalog list later
    /// switches to no selection.
    /// </summary>
    private static RowListView List(string name, Func<object, UIElement?>? buildRow = null) =>
        new(buildRow) { Name = name, MaxHeight = 360, SelectionMode = ListViewSelectionMode.Single };

    /// <summary>
    /// Every input starts 160 wide; ApiBaseBox and CatalogSearchBox are widened afterwards to 320
    /// and 280.
    /// </summary>
    private static TextBox Input(string name, string header, string text = "") =>
        new() { Name = name, Header = header, Text = text, MinWidth = 160 };

    /// <summary>
    /// Combo boxes are created empty with a 200 minimum width.
    /// </summary>
    private static ComboBox Choice(string name, string header) =>
        new() { Name = name, Header = header, MinWidth = 200 };

    private static CheckBox Check(string name, string content, bool isChecked) =>
        new() { Name = name, Content = content, IsChecked = isChecked };

    private static TextBlock Text(string name, string text = "") =>
        new() { Name = name, Text = text, TextWrapping = TextWrapping.Wrap };

    private static TextBlock Subtitle(string text) => new() { Text = text, Style = NamedStyle("SubtitleTextBlockStyle") };

    /// <summary>
    /// Returns a small stack with the caption above the TextBlock passed in, so later writes to
    /// that field's Text show under the label.
    /// </summary>
    private static StackPanel Labeled(string label, TextBlock value) =>
        Stack(2, new TextBlock { Text = label, Style = NamedStyle("CaptionTextBlockStyle") }, value);

    /// <summary>
    /// Changes the element itself and returns it, so it can be used inline inside Row. Aligning to
    /// the bottom lines buttons and check boxes up with headered inputs, whose header adds height
    /// above the box.
    /// </summary>
    private static FrameworkElement Bottom(FrameworkElement element)
    {
        element.VerticalAlignment = VerticalAlignment.Bottom;
        return element;
    }

    /// <summary>
    /// A null name becomes an empty string. Only accent buttons get AccentButtonStyle, which comes
    /// from the merged control resources.
    /// </summary>
    private static Button ActionButton(string content, RoutedEventHandler click, bool accent = false, string? name = null)
    {
        var button = new Button { Name = name ?? string.Empty, Content = content };
        if (accent)
        {
            button.Style = NamedStyle("AccentButtonStyle");
        }

        button.Click += click;
        return button;
    }

    /// <summary>
    /// StackPanel is vertical by default, so Stack lays children top to bottom and Row lays them
    /// left to right, each with the given gap.
    /// </summary>
    private static StackPanel Stack(double spacing, params UIElement[] children) => Fill(new StackPanel { Spacing = spacing }, children);

    private static StackPanel Row(double spacing, params UIElement[] children) => Fill(new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing }, children);

    /// <summary>
    /// Children are added in argument order, which is the order they appear on screen.
    /// </summary>
    private static StackPanel Fill(StackPanel panel, UIElement[] children)
    {
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }

        return panel;
    }

    /// <summary>
    /// Reads from the application-wide resources, which App fills in its constructor before
    /// OnLaunched creates MainWindow. The cast fails if the key holds something other than a Brush.
    /// </summary>
    private static Brush ThemeBrush(string key) => (Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];

    /// <summary>
    /// The same lookup for styles such as AccentButtonStyle, TitleTextBlockStyle and
    /// CaptionTextBlockStyle.
    /// </summary>
    private static Style NamedStyle(string key) => (Style)Microsoft.UI.Xaml.Application.Current.Resources[key];

    /// <summary>
    /// A ListView whose rows are built in code as their containers are prepared, in place of the
    /// ItemTemplates XAML would give (XamlReader cannot hook handlers inside a template). Without a
    /// builder, or when it returns null, the item shows as its own text.
    /// </summary>
    private sealed partial class RowListView(Func<object, UIElement?>? buildRow) : ListView
    {
        /// <summary>
        /// Runs whenever the list prepares a container for an item, including a container reused
        /// for a different item, so a fresh row is built each time.
        /// </summary>
        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            // The base call sets the default content first, and the built row then replaces it.
            base.PrepareContainerForItemOverride(element, item);
            // If the builder is null or returns null, the content set by the base call stays.
            if (element is ListViewItem container && buildRow?.Invoke(item) is { } row)
            {
                container.Content = row;
            }
        }
    }
}
