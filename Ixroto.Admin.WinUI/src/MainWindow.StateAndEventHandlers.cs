using System.Net.Http.Json;
using System.Linq;
using System.Text.Json;
using Ixroto.Application.Admin;
using Ixroto.Application.Billing;
using Ixroto.Application.Erp;
using Ixroto.Domain.Billing;
using Ixroto.Domain.Network;
using Ixroto.Domain;
using Ixroto.Application.Sessions;
using Microsoft.UI.Xaml;
using Windows.ApplicationModel.DataTransfer;

namespace Ixroto.Admin.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// There is no client-side timeout, so a stalled request waits until the server or the
    /// connection ends it.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private int catalogPage = 1;
    private List<CatalogItemView> catalogViews = [];
    private List<PlanView> plans = [];
    private List<BusinessView> businesses = [];
    private List<ManualPaymentView> manualPayments = [];
    private List<PromoView> promoViews = [];
    private List<PharmacyView> pharmacies = [];
    private IReadOnlyList<UserManagementView> currentStoreUsers = Array.Empty<UserManagementView>();
    private string businessFilter = string.Empty;

    public MainWindow()
    {
        InitializeComponent();
        Title = "DORUADMIN " + CurrentVersion();
        HeroVersionText.Text = "Версия " + CurrentVersion();
        AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "ixroto.ico"));
        intervalOptions =
        [
            new EnumOption<BillingInterval>(BillingInterval.Month, "Месячный"),
            new EnumOption<BillingInterval>(BillingInterval.Year, "Годовой")
        ];
        promoKindOptions =
        [
            new EnumOption<PromoCodeKind>(PromoCodeKind.PercentDiscount, "Процентная скидка"),
            new EnumOption<PromoCodeKind>(PromoCodeKind.AmountDiscount, "Скидка суммой"),
            new EnumOption<PromoCodeKind>(PromoCodeKind.ExtraTrialDays, "Дополнительный trial"),
            new EnumOption<PromoCodeKind>(PromoCodeKind.FreeAccess, "Бесплатный доступ")
        ];
        promoTierOptions =
        [
            new EnumOption<SubscriptionPlanTier>(SubscriptionPlanTier.Starter, "Starter"),
            new EnumOption<SubscriptionPlanTier>(SubscriptionPlanTier.Business, "Business"),
            new EnumOption<SubscriptionPlanTier>(SubscriptionPlanTier.Enterprise, "Enterprise")
        ];
        subscriptionStatusOptions =
        [
            new EnumOption<SubscriptionStatus>(SubscriptionStatus.Trial, "Trial"),
            new EnumOption<SubscriptionStatus>(SubscriptionStatus.Active, "Активна"),
            new EnumOption<SubscriptionStatus>(SubscriptionStatus.PastDue, "Оплата просрочена"),
            new EnumOption<SubscriptionStatus>(SubscriptionStatus.Cancelled, "Отменена"),
            new EnumOption<SubscriptionStatus>(SubscriptionStatus.Suspended, "Приостановлена"),
            new EnumOption<SubscriptionStatus>(SubscriptionStatus.Expired, "Истекла")
        ];
        pharmacyKindOptions =
        [
            new EnumOption<PharmacyNodeKind>(PharmacyNodeKind.Pharmacy, "Аптека"),
            new EnumOption<PharmacyNodeKind>(PharmacyNodeKind.CentralWarehouse, "Центральный склад"),
            new EnumOption<PharmacyNodeKind>(PharmacyNodeKind.LocalWarehouse, "Локальный склад"),
            new EnumOption<PharmacyNodeKind>(PharmacyNodeKind.Branch, "Филиал")
        ];
        cashierRoleOptions =
        [
            new EnumOption<UserRole>(UserRole.Cashier, "Кассир"),
            new EnumOption<UserRole>(UserRole.Manager, "Менеджер"),
            new EnumOption<UserRole>(UserRole.Warehouse, "Склад"),
            new EnumOption<UserRole>(UserRole.Admin, "Администратор")
        ];
        catalogStatusOptions =
        [
            new CatalogStatusOption(string.Empty, "Все"),
            new CatalogStatusOption("approved", "Одобренные"),
            new CatalogStatusOption("pending", "На проверке"),
            new CatalogStatusOption("rejected", "Отклонённые")
        ];
        PlanIntervalBox.ItemsSource = intervalOptions;
        PlanIntervalBox.SelectedItem = intervalOptions[0];
        PromoKindBox.ItemsSource = promoKindOptions;
        PromoKindBox.SelectedItem = promoKindOptions[0];
        PromoPlanBox.ItemsSource = promoTierOptions;
        PromoPlanBox.SelectedItem = promoTierOptions[0];
        SubscriptionStatusBox.ItemsSource = subscriptionStatusOptions;
        // Index 1 is Active, so new edits default to an active subscription rather than a trial.
        SubscriptionStatusBox.SelectedItem = subscriptionStatusOptions[1];
        NewPharmacyKindBox.ItemsSource = pharmacyKindOptions;
        NewPharmacyKindBox.SelectedItem = pharmacyKindOptions[0];
        CashierRoleBox.ItemsSource = cashierRoleOptions;
        CashierRoleBox.SelectedItem = cashierRoleOptions[0];
        SubscriptionPlanBox.DisplayMemberPath = nameof(PlanView.Display);
        StoreSelectorBox.DisplayMemberPath = nameof(PharmacyView.SelectorLabel);
        CashierRoleBox.DisplayMemberPath = nameof(EnumOption<UserRole>.Label);
        CatalogStatusFilter.ItemsSource = catalogStatusOptions;
        CatalogStatusFilter.SelectedItem = catalogStatusOptions[0];
        // Set only after the catalog filter's first selection, so that selection is made while the
        // flag is still false.
        catalogInitialized = true;
        // Must run before the key check below, which reads AdminKeyBox after settings are loaded.
        LoadSettings();
        if (string.IsNullOrWhiteSpace(AdminKeyBox.Password))
            SetStatus("Введите платформенный ключ (из установки сервера) и нажмите \"Обновить\".");
        else
            _ = RefreshAllAsync();
        AutoCheckForUpdatesAsync();
    }

    private string ApiBase => string.IsNullOrWhiteSpace(ApiBaseBox.Text)
        ? "https://server.example"
        : ApiBaseBox.Text.Trim().TrimEnd('/');

    private string AdminKey => AdminKeyBox.Password;

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAllAsync();

    private async void RefreshWebStats_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(RefreshWebStatsAsync);

    private async void RefreshManualPayments_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(RefreshManualPaymentsAsync);

    private async void BusinessesList_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
    {
        // Selections made while suppressBusinessSelection is set are ignored, so setting the
        // selection in code does not start a business load.
        if (suppressBusinessSelection || BusinessesList.SelectedItem is not BusinessView business)
            return;
        await RunAsync(() => LoadBusinessAsync(business.Id));
    }

    private void ManualPaymentsList_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
    {
        if (ManualPaymentsList.SelectedItem is not ManualPaymentView view)
        {
            SelectedManualPaymentText.Text = "Выберите заявку.";
            return;
        }

        SelectedManualPaymentText.Text = $"{view.Title}\n{view.AmountLabel} · {view.StatusLabel}\n{view.Detail}";
        ManualPaymentAdminNoteBox.Text = view.AdminNote ?? string.Empty;
    }

    private async void PharmaciesList_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
    {
        if (suppressPharmacySelection || PharmaciesList.SelectedItem is not PharmacyView pharmacy)
            return;

        // The suppress flag stops the store selector's own SelectionChanged from loading the store
        // a second time; the single load happens explicitly below. The match is by Id against the
        // pharmacies list, and if no entry matches, the selector is cleared.
        suppressStoreSelection = true;
        StoreSelectorBox.SelectedItem = pharmacies.FirstOrDefault(x => x.Id == pharmacy.Id);
        suppressStoreSelection = false;
        await RunAsync(LoadSelectedStoreOperationsAsync);
    }

    private async void StoreSelectorBox_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
    {
        if (suppressStoreSelection)
            return;
        await RunAsync(LoadSelectedStoreOperationsAsync);
    }

    private async void RefreshCashiers_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(LoadSelectedStoreOperationsAsync);

    private void CashierUsersList_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
    {
        if (CashierUsersList.SelectedItem is not UserManagementView user)
        {
            SelectedCashierInfoText.Text = "Выберите пользователя, чтобы управлять доступом и паролем.";
            return;
        }

        // The selected user's login and name fill the same boxes the create form uses.
        CashierLoginBox.Text = user.UserName;
        CashierNameBox.Text = user.DisplayName;
        SelectEnum(CashierRoleBox, cashierRoleOptions, user.Role);
        SelectedCashierInfoText.Text = $"{user.DisplayName} · {user.UserName} · {user.RoleLabel} · {user.StateLabel}";
    }

    private async void CreateCashier_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(async () =>
        {
            var pharmacy = RequireSelectedStore();
            var login = CashierLoginBox.Text.Trim();
            var displayName = CashierNameBox.Text.Trim();
            var password = CashierPasswordBox.Password;
            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password))
                throw new InvalidOperationException("Введите логин и пароль кассира.");
            // With no role selected, the account is created as a cashier.
            var role = CashierRoleBox.SelectedItem is EnumOption<UserRole> roleOption ? roleOption.Value : UserRole.Cashier;
            var created = await PostAsync<CreateStoreUserRequest, UserManagementDto>(
                $"/api/admin/stores/{pharmacy.Id}/cashiers",
                new CreateStoreUserRequest(pharmacy.Id, login, string.IsNullOrWhiteSpace(displayName) ? login : displayName, password, role));
            // The form is cleared only after a successful create, so a rejected request keeps the
            // input for correction.
            CashierLoginBox.Text = string.Empty;
            CashierNameBox.Text = string.Empty;
            CashierPasswordBox.Password = string.Empty;
            SetStatus("Пользователь создан: " + created.UserName + ".");
            await LoadSelectedStoreOperationsAsync();
        });

    private async void ActivateCashier_Click(object sender, RoutedEventArgs e) =>
        await UpdateSelectedCashierAsync(isActive: true, resetPassword: false);

    private async void DeactivateCashier_Click(object sender, RoutedEventArgs e) =>
        await UpdateSelectedCashierAsync(isActive: false, resetPassword: false);

    /// <summary>
    /// A password reset also sends isActive true, so resetting the password of a disabled user
    /// turns the user back on.
    /// </summary>
    private async void ResetCashierPassword_Click(object sender, RoutedEventArgs e) =>
        await UpdateSelectedCashierAsync(isActive: true, resetPassword: true);

    private async Task UpdateSelectedCashierAsync(bool isActive, bool resetPassword) =>
        await RunAsync(async () =>
        {
            var pharmacy = RequireSelectedStore();
            if (CashierUsersList.SelectedItem is not UserManagementView user)
                throw new InvalidOperationException("Выберите пользователя в списке.");
            // A password is sent only when resetting; activate and deactivate send null.
            var password = resetPassword ? CashierPasswordBox.Password : null;
            if (resetPassword && string.IsNullOrWhiteSpace(password))
                throw new InvalidOperationException("Введите новый пароль.");
            var updated = await PutAsync<UpdateStoreUserRequest, UserManagementDto>(
                $"/api/admin/stores/{pharmacy.Id}/users/{user.Id}",
                new UpdateStoreUserRequest(isActive, password));
            // Cleared only after the server accepts; if the call throws, the typed password stays
            // in the box.
            CashierPasswordBox.Password = string.Empty;
            SetStatus(resetPassword
                ? "Пароль обновлен: " + updated.UserName + "."
                : isActive ? "Пользователь активирован: " + updated.UserName + "." : "Пользователь отключен: " + updated.UserName + ".");
            await LoadSelectedStoreOperationsAsync();
        });

    private async void SuspendBusiness_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(async () =>
        {
            var business = RequireBusiness();
            // The suspend endpoint takes an empty JSON object, and the response is not used.
            await PostAsync<object, object>($"/api/admin/businesses/{business.Id}/suspend", new { });
            SetStatus("Аккаунт заблокирован.");
            await RefreshBusinessesAsync(business.Id);
        });

    private async void ReactivateBusiness_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(async () =>
        {
            var business = RequireBusiness();
            await PostAsync<object, object>($"/api/admin/businesses/{business.Id}/reactivate", new { });
            SetStatus("Аккаунт активирован.");
            await RefreshBusinessesAsync(business.Id);
        });

    private async void SaveSubscription_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(async () =>
        {
            var business = RequireBusiness();
            if (SubscriptionPlanBox.SelectedItem is not PlanView plan)
                throw new InvalidOperationException("Выберите тариф для подписки.");
            var status = SubscriptionStatusBox.SelectedItem is EnumOption<SubscriptionStatus> statusOption
                ? statusOption.Value
                : SubscriptionStatus.Active;
            var endUtc = ReadSubscriptionEndUtc();
            var request = new AdminUpdateBusinessSubscriptionRequest(plan.Id, status, endUtc);
            var subscription = await PutAsync<AdminUpdateBusinessSubscriptionRequest, SubscriptionDto>(
                $"/api/admin/businesses/{business.Id}/subscription",
                request);
            // endUtc is shown as UTC, so it can differ from the local time in the end box.
            SetStatus($"Подписка сохранена: {subscription.PlanCode}, {ViewFormat.SubscriptionStatus(status)}, до {endUtc:dd.MM.yyyy HH:mm} UTC.");
            await LoadBusinessAsync(business.Id);
        });

    private async void ExtendMonth_Click(object sender, RoutedEventArgs e) => await ExtendSubscriptionAsync(1);
    /// <summary>
    /// A year is sent as twelve calendar months, so it follows the same end-of-month clamping.
    /// </summary>
    private async void ExtendYear_Click(object sender, RoutedEventArgs e) => await ExtendSubscriptionAsync(12);

#if IXROTO_ADMIN_OTHER_VERSION // Another version's copy: it saves through SaveSubscription_ClickCore and SubscriptionEndBox, which this window does not read; ExtendSubscriptionAsync in MainWindow.CatalogActionsAndSubscription.cs is the one built.
    private async Task ExtendSubscriptionAsync(int months) =>
        await RunAsync(async () =>
        {
            var business = RequireBusiness();
            var current = ReadSubscriptionEndUtc();
            // Extends from the current end if it is still ahead, otherwise from now, so a lapsed
            // subscription gets no credit for time already past. End 15.05 with one month gives
            // 15.06; an end of 10.01 extended on 20.03 gives 20.04. AddMonths clamps to the
            // month's last day, so 31.01 plus one month becomes 28.02 or 29.02.
            var baseline = current > DateTimeOffset.UtcNow ? current : DateTimeOffset.UtcNow;
            // The new end reaches the save step below only through this box text, because that
            // call receives just the business. The text is written in local time in the box's
            // dd.MM.yyyy HH:mm format.
            SubscriptionEndBox.Text = baseline.AddMonths(months).LocalDateTime.ToString("dd.MM.yyyy HH:mm");
            await SaveSubscription_ClickCore(business);
        });
#endif

    private async void ApproveManualPayment_Click(object sender, RoutedEventArgs e) =>
        await ReviewSelectedManualPaymentAsync(approve: true);

    private async void RejectManualPayment_Click(object sender, RoutedEventArgs e) =>
        await ReviewSelectedManualPaymentAsync(approve: false);

    private async Task ReviewSelectedManualPaymentAsync(bool approve) =>
        await RunAsync(async () =>
        {
            if (ManualPaymentsList.SelectedItem is not ManualPaymentView payment)
                throw new InvalidOperationException("Выберите заявку на перевод.");
            // A blank note is sent as null rather than as an empty string.
            var note = string.IsNullOrWhiteSpace(ManualPaymentAdminNoteBox.Text)
                ? null
                : ManualPaymentAdminNoteBox.Text.Trim();
            var dto = await PostAsync<ReviewManualPaymentRequest, ManualPaymentRequestDto>(
                $"/api/admin/manual-payments/{payment.Id}/review",
                new ReviewManualPaymentRequest(approve, note));
            // The message follows the status the server returns, not the approve flag; any status
            // other than Approved is reported as rejected.
            SetStatus(dto.Status == ManualPaymentRequestStatus.Approved ? "Перевод подтвержден." : "Перевод отклонен.");
            await RefreshManualPaymentsAsync();
            // This runs after the payment list refresh and only acts if a business is selected.
            await ReloadSelectedBusinessIfAnyAsync();
        });

    private async void CreatePharmacy_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(async () =>
        {
            var business = RequireBusiness();
            var name = NewPharmacyNameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidOperationException("Введите название аптеки или склада.");
            var kind = NewPharmacyKindBox.SelectedItem is EnumOption<PharmacyNodeKind> kindOption
                ? kindOption.Value
                : PharmacyNodeKind.Pharmacy;
            var created = await PostAsync<CreatePharmacyRequest, PharmacyDto>(
                $"/api/admin/businesses/{business.Id}/pharmacies",
                new CreatePharmacyRequest(null, null, name, kind));
            NewPharmacyNameBox.Text = string.Empty;
            SetStatus("Точка добавлена: " + created.Name + ".");
            await LoadBusinessAsync(business.Id);
        });

    /// <summary>
    /// Both buttons use one path, which differs only in the enabled flag sent.
    /// </summary>
    private async void EnablePharmacy_Click(object sender, RoutedEventArgs e) => await SetSelectedPharmacyStateAsync(true);
    private async void DisablePharmacy_Click(object sender, RoutedEventArgs e) => await SetSelectedPharmacyStateAsync(false);

    private async Task SetSelectedPharmacyStateAsync(bool isEnabled) =>
        await RunAsync(async () =>
        {
            var business = RequireBusiness();
            if (PharmaciesList.SelectedItem is not PharmacyView pharmacy)
                throw new InvalidOperationException("Выберите аптеку или склад.");
            await PutAsync<SetPharmacyStateRequest, PharmacyDto>(
                $"/api/admin/businesses/{business.Id}/pharmacies/{pharmacy.Id}/state",
                new SetPharmacyStateRequest(isEnabled));
            SetStatus(isEnabled ? "Точка включена." : "Точка отключена.");
            await LoadBusinessAsync(business.Id);
        });

    private async void SavePlan_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(async () =>
        {
            if (PlansList.SelectedItem is not PlanView plan)
                throw new InvalidOperationException("Выберите тариф.");
            // An existing plan changes only price, currency, Stripe price id and active flag;
            // code, name and interval are fixed after creation.
            var request = new UpdatePlanRequest(
                plan.Id,
                ParseDecimal(PlanAmountBox.Text, "цена тарифа"),
                ReadCurrency(),
                string.IsNullOrWhiteSpace(PlanStripePriceBox.Text) ? null : PlanStripePriceBox.Text.Trim(),
                PlanActiveBox.IsChecked == true);
            var dto = await PutAsync<UpdatePlanRequest, PlanDto>("/api/admin/plans", request);
            SetStatus("Тариф сохранен: " + dto.Name + ".");
            await RefreshPlansAsync();
            await ReloadSelectedBusinessIfAnyAsync();
        });

    private async void CreatePlan_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(async () =>
        {
            var interval = PlanIntervalBox.SelectedItem is EnumOption<BillingInterval> intervalOption
                ? intervalOption.Value
                : BillingInterval.Month;
            var request = new CreatePlanRequest(
                PlanCodeBox.Text.Trim(),
                PlanNameBox.Text.Trim(),
                interval,
                ParseDecimal(PlanAmountBox.Text, "цена тарифа"),
                ReadCurrency(),
                string.IsNullOrWhiteSpace(PlanStripePriceBox.Text) ? null : PlanStripePriceBox.Text.Trim(),
                PlanActiveBox.IsChecked == true);
            var dto = await PostAsync<CreatePlanRequest, PlanDto>("/api/admin/plans", request);
            SetStatus("Тариф создан: " + dto.Name + ".");
            // The new plan's id is passed to the refresh.
            await RefreshPlansAsync(dto.Id);
        });

    private async void RemovePlan_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(async () =>
        {
            if (PlansList.SelectedItem is not PlanView selected)
                throw new InvalidOperationException("Выберите тариф.");
            await DeleteAsync($"/api/admin/plans/{selected.Id}");
            SetStatus("Тариф скрыт: " + selected.Display + ".");
            await RefreshPlansAsync();
            await ReloadSelectedBusinessIfAnyAsync();
        });
}
