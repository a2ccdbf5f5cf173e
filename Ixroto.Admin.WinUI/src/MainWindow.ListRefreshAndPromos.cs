/*
 * Loads admin data from the server's HTTP API into the window's lists and edits plans, releases
 * and promo codes. Each refresh method fetches one list with GetAsync, maps the DTOs to view
 * objects and rebinds its control; most then reselect the previously chosen item by id.
 * RefreshAllAsync runs them in sequence, loading plans before promo codes because promo views are
 * built against the current plans list. The promo form and list share selectedPromo: LoadPromoForm
 * sets it, ClearPromoForm clears it, and CreatePromo_Click reads it to choose between creating
 * (POST) and updating (PUT). Click handlers wrap their work in RunAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Ixroto.Application.Billing;
using Ixroto.Application.Erp;
using Ixroto.Domain.Billing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Ixroto.Admin.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds the release from trimmed form text; the checkbox compares with true, so an
    /// indeterminate (null) state counts as not required. After the POST the release list is
    /// reloaded so it includes the new entry.
    /// </summary>
    private async void PublishRelease_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            var request = new UpsertReleaseRequest(
                ReleaseVersionBox.Text.Trim(),
                ReleaseChannelBox.Text.Trim(),
                ReleaseUrlBox.Text.Trim(),
                ReleaseShaBox.Text.Trim(),
                ReleaseNotesBox.Text.Trim(),
                ReleaseRequiredBox.IsChecked == true);
            var release = await PostAsync<UpsertReleaseRequest, AppReleaseDto>("/api/admin/releases", request);
            SetStatus($"Релиз опубликован: {release.Version} ({release.Channel}).");
            await RefreshReleasesAsync();
        });
    }

    /// <summary>
    /// Copies the selected plan into the editor fields. The Stripe price box is always blanked
    /// rather than filled from the plan.
    /// </summary>
    private void PlansList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PlansList.SelectedItem is not PlanView plan) return;
        PlanCodeBox.Text = plan.Code;
        PlanNameBox.Text = plan.Name;
        SelectEnum(PlanIntervalBox, intervalOptions, plan.Interval);
        // "0.##" drops trailing zeros, so 10 shows as "10" and 12.5 as "12.5", using the current
        // culture's decimal separator.
        PlanAmountBox.Text = plan.Amount.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        PlanCurrencyBox.Text = plan.Currency;
        PlanStripePriceBox.Text = string.Empty;
        PlanActiveBox.IsChecked = plan.IsActive;
    }

    /// <summary>
    /// Makes no requests until an admin key is entered.
    /// </summary>
    private async Task RefreshAllAsync()
    {
        await RunAsync(async () =>
        {
            if (string.IsNullOrWhiteSpace(AdminKey))
            {
                SetStatus("Введите платформенный ключ (из установки сервера) и нажмите \"Обновить\".");
                return;
            }
            // Plans must load first, because RefreshPromosAsync passes the plans field to
            // PromoView.From.
            await RefreshPlansAsync();
            await RefreshPlanLimitsAsync();
            await RefreshPromosAsync();
            await RefreshReleasesAsync();
            await RefreshWebStatsAsync();
            await RefreshManualPaymentsAsync();
            await RefreshBusinessesAsync();
            await RefreshCatalogAsync();
            // Settings are saved only after every refresh above completes; an exception from any
            // of them skips this save.
            SaveSettings();
            SetStatus("DORUADMIN обновлен.");
        });
    }

    /// <summary>
    /// Keeps the preferred or current business selected across a reload, falling back to the first
    /// visible item when that id is missing or filtered out.
    /// </summary>
    private async Task RefreshBusinessesAsync(Guid? preferredBusinessId = null)
    {
        var selectedId = preferredBusinessId ?? (BusinessesList.SelectedItem as BusinessView)?.Id;
        var dtos = await GetAsync<List<BusinessDto>>("/api/admin/businesses");
        businesses = dtos.Select(BusinessView.From).ToList();
        // Both counts cover every loaded business, not only the ones the search filter shows.
        ActiveBusinessCountText.Text = $"Активных: {businesses.Count(x => !x.IsSuspended)}";
        SuspendedBusinessCountText.Text = $"Заблокировано: {businesses.Count(x => x.IsSuspended)}";
        var filtered = FilterBusinesses();
        // The flag stays raised while the list is rebound and reselected; this method then loads
        // the chosen business itself below.
        suppressBusinessSelection = true;
        BusinessesList.ItemsSource = filtered;
        var selected = selectedId is not null
            ? filtered.FirstOrDefault(x => x.Id == selectedId.Value) ?? filtered.FirstOrDefault()
            : filtered.FirstOrDefault();
        BusinessesList.SelectedItem = selected;
        suppressBusinessSelection = false;
        // An empty filtered list leaves no selection, so the detail panels are cleared instead of
        // loaded.
        if (selected is null)
        {
            ClearBusinessPanels();
            return;
        }
        await LoadBusinessAsync(selected.Id);
    }

    /// <summary>
    /// Refilters the already loaded businesses without a request. Unlike RefreshBusinessesAsync,
    /// the selection is kept only if that business still matches, with no fallback to the first
    /// item, and no business is loaded.
    /// </summary>
    private void BusinessSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        businessFilter = BusinessSearchBox.Text.Trim();
        var selectedId = (BusinessesList.SelectedItem as BusinessView)?.Id;
        var filtered = FilterBusinesses();
        suppressBusinessSelection = true;
        BusinessesList.ItemsSource = filtered;
        BusinessesList.SelectedItem = selectedId is null
            ? null
            : filtered.FirstOrDefault(x => x.Id == selectedId.Value);
        suppressBusinessSelection = false;
    }

    /// <summary>
    /// With no filter, the businesses list itself is returned rather than a copy. Otherwise the
    /// match is case-insensitive on name or owner email, so "shop" matches "Coffee Shop".
    /// </summary>
    private List<BusinessView> FilterBusinesses()
    {
        if (string.IsNullOrWhiteSpace(businessFilter))
        {
            return businesses;
        }
        return businesses
            .Where(x => x.Name.Contains(businessFilter, StringComparison.OrdinalIgnoreCase)
                        || x.OwnerEmail.Contains(businessFilter, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// The same plans list feeds both the plans list and the subscription plan picker. The
    /// preferred or current id is reselected, or else the first plan.
    /// </summary>
    private async Task RefreshPlansAsync(Guid? preferredPlanId = null)
    {
        var selectedId = preferredPlanId ?? (PlansList.SelectedItem as PlanView)?.Id;
        var dtos = await GetAsync<List<PlanDto>>("/api/admin/plans");
        plans = dtos.Select(PlanView.From).ToList();
        PlansList.ItemsSource = plans;
        SubscriptionPlanBox.ItemsSource = plans;
        var selected = selectedId is not null
            ? plans.FirstOrDefault(x => x.Id == selectedId.Value) ?? plans.FirstOrDefault()
            : plans.FirstOrDefault();
        PlansList.SelectedItem = selected;
    }

    private async Task RefreshPlanLimitsAsync()
    {
        var dtos = await GetAsync<List<PlanLimitDto>>("/api/erp/plan-limits");
        PlanLimitsList.ItemsSource = dtos.Select(PlanLimitView.From).ToList();
    }

    /// <summary>
    /// Unlike the other refreshes, with no prior selection nothing is selected and the form is left
    /// alone. If the previously selected promo is gone, the form is cleared and leaves update mode.
    /// </summary>
    private async Task RefreshPromosAsync(Guid? preferredPromoId = null)
    {
        var selectedId = preferredPromoId ?? selectedPromo?.Id;
        var dtos = await GetAsync<List<PromoCodeDto>>("/api/admin/promo-codes");
        promoViews = dtos.Select(promo => PromoView.From(promo, plans)).ToList();
        PromosList.ItemsSource = promoViews;
        if (selectedId is null) return;
        var selected = promoViews.FirstOrDefault(x => x.Promo.Id == selectedId.Value);
        PromosList.SelectedItem = selected;
        // Reloads the form from the fresh DTO, so selectedPromo now points at the server's copy.
        if (selected is null) ClearPromoForm(); else LoadPromoForm(selected.Promo);
    }

    private async Task RefreshReleasesAsync()
    {
        var releases = await GetAsync<List<AppReleaseDto>>("/api/admin/releases");
        ReleasesList.ItemsSource = releases.Select(ReleaseView.From).ToList();
        ReleaseCountText.Text = $"Релизы: {releases.Count}";
    }

    /// <summary>
    /// The summary counts all requests, pending ones and approved ones. An existing selection is
    /// left as it is; otherwise the first pending request is selected, or else the first request.
    /// </summary>
    private async Task RefreshManualPaymentsAsync()
    {
        var dtos = await GetAsync<List<ManualPaymentRequestDto>>("/api/admin/manual-payments");
        manualPayments = dtos.Select(ManualPaymentView.From).ToList();
        ManualPaymentsList.ItemsSource = manualPayments;
        ManualPaymentsSummaryText.Text =
            $"Всего: {manualPayments.Count}; ожидают: {manualPayments.Count(x => x.Status == ManualPaymentRequestStatus.Pending)}; подтверждено: {manualPayments.Count(x => x.Status == ManualPaymentRequestStatus.Approved)}.";
        if (ManualPaymentsList.SelectedItem is null)
        {
            ManualPaymentsList.SelectedItem = manualPayments.FirstOrDefault(x => x.Status == ManualPaymentRequestStatus.Pending)
                                             ?? manualPayments.FirstOrDefault();
        }
    }

    /// <summary>
    /// Saves the promo form: a new code when nothing is selected, otherwise an update of
    /// selectedPromo that also sends the Active checkbox. The kind defaults to ExtraTrialDays when
    /// none is chosen.
    /// </summary>
    private async void CreatePromo_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            var kind = (PromoKindBox.SelectedItem as EnumOption<PromoCodeKind>)?.Value ?? PromoCodeKind.ExtraTrialDays;
            // Checking "any tariff" sends a null tier. The granted plan id is always sent as null
            // from this form.
            var tier = PromoAnyTariffBox.IsChecked != true
                ? (PromoPlanBox.SelectedItem as EnumOption<SubscriptionPlanTier>)?.Value
                : null;
            var code = PromoCodeBox.Text.Trim();
            var percent = ParseDecimal(PromoPercentBox.Text, "процент скидки");
            var amount = ParseDecimal(PromoAmountBox.Text, "сумма скидки");
            var trialDays = ParseInt(PromoTrialDaysBox.Text, 0);
            var freeDays = ParseInt(PromoFreeDaysBox.Text, 0);
            var maxRedemptions = ParseInt(PromoMaxBox.Text, 0);
            // A validation throw stops the lambda here, before any request is sent.
            ValidatePromoInput(code, percent, amount, trialDays, freeDays, maxRedemptions);
            var request = new CreatePromoCodeRequest(
                code,
                PromoNameBox.Text.Trim(),
                kind,
                PromoLifetimeBox.IsChecked == true,
                null,
                tier,
                percent,
                amount,
                trialDays,
                freeDays,
                PromoAccessEndsPicker.Date?.UtcDateTime,
                maxRedemptions,
                PromoExpiresPicker.Date?.UtcDateTime);
            var promo = selectedPromo is null
                ? await PostAsync<CreatePromoCodeRequest, PromoCodeDto>("/api/admin/promo-codes", request)
                : await PutAsync<UpdatePromoCodeRequest, PromoCodeDto>(
                    $"/api/admin/promo-codes/{selectedPromo.Id}",
                    new UpdatePromoCodeRequest(
                        code,
                        PromoNameBox.Text.Trim(),
                        kind,
                        PromoLifetimeBox.IsChecked == true,
                        null,
                        tier,
                        percent,
                        amount,
                        trialDays,
                        freeDays,
                        PromoAccessEndsPicker.Date?.UtcDateTime,
                        maxRedemptions,
                        PromoExpiresPicker.Date?.UtcDateTime,
                        PromoActiveBox.IsChecked == true));
            SetStatus(selectedPromo is null ? $"Промокод создан: {promo.Code}." : $"Промокод обновлен: {promo.Code}.");
            // Passing the returned id keeps the saved promo selected after the list reloads, which
            // also puts a newly created code into update mode.
            await RefreshPromosAsync(promo.Id);
        });
    }

    /// <summary>
    /// Accepted ranges: non-blank code, percent from 0 to 100 inclusive, non-negative amount, trial
    /// days, free days and redemption limit. Going by the message, a limit of 0 means unlimited.
    /// </summary>
    private static void ValidatePromoInput(
        string code,
        decimal percent,
        decimal amount,
        int trialDays,
        int freeDays,
        int maxRedemptions)
    {
        if (string.IsNullOrWhiteSpace(code))
            throw new InvalidOperationException("Введите код промокода, например SPRING25.");
        if (percent is < 0 or > 100m)
            throw new InvalidOperationException("Процент скидки должен быть от 0 до 100.");
        if (amount < 0)
            throw new InvalidOperationException("Сумма скидки не может быть отрицательной.");
        if (trialDays < 0 || freeDays < 0)
            throw new InvalidOperationException("Дни trial и бесплатного доступа не могут быть отрицательными.");
        if (maxRedemptions < 0)
            throw new InvalidOperationException("Лимит использований не может быть отрицательным (0 = без лимита).");
    }

    /// <summary>
    /// Sends every stored field of the selected promo unchanged except IsActive, which is set to
    /// false. Values come from the DTO, not the form, so unsaved edits in the form are not sent.
    /// </summary>
    private async void DeactivatePromo_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            if (selectedPromo is null) throw new InvalidOperationException("Выберите промокод в списке.");
            var promo = selectedPromo;
            var result = await PutAsync<UpdatePromoCodeRequest, PromoCodeDto>(
                $"/api/admin/promo-codes/{promo.Id}",
                new UpdatePromoCodeRequest(
                    promo.Code, promo.Name, promo.Kind, promo.IsLifetimeAccess, promo.GrantedPlanId,
                    promo.GrantedPlanTier, promo.PercentOff, promo.AmountOff, promo.ExtraTrialDays,
                    promo.FreeAccessDays, promo.GrantedAccessEndsAtUtc, promo.MaxRedemptions,
                    promo.ExpiresAtUtc, false));
            SetStatus($"Промокод деактивирован: {result.Code}.");
            await RefreshPromosAsync(result.Id);
        });
    }

    /// <summary>
    /// Only a PromoView selection fills the form; a null selection leaves it as it is, which is why
    /// ClearPromo_Click clears the form itself.
    /// </summary>
    private void PromosList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PromosList.SelectedItem is PromoView p) LoadPromoForm(p.Promo);
    }

    /// <summary>
    /// Clears the list selection first, then resets the form and selectedPromo so the next save
    /// creates a new code.
    /// </summary>
    private void ClearPromo_Click(object sender, RoutedEventArgs e)
    {
        PromosList.SelectedItem = null;
        ClearPromoForm();
    }

    /// <summary>
    /// Setting selectedPromo switches the save button into update mode for this promo.
    /// </summary>
    private void LoadPromoForm(PromoCodeDto promo)
    {
        selectedPromo = promo;
        PromoCodeBox.Text = promo.Code;
        PromoNameBox.Text = promo.Name;
        SelectEnum(PromoKindBox, promoKindOptions, promo.Kind);
        // With no tier the promo applies to any tariff; the tier picker is then left on its
        // previous value.
        if (promo.GrantedPlanTier is { } tier)
        {
            SelectEnum(PromoPlanBox, promoTierOptions, tier);
            PromoAnyTariffBox.IsChecked = false;
        }
        else
        {
            PromoAnyTariffBox.IsChecked = true;
        }

        PromoLifetimeBox.IsChecked = promo.IsLifetimeAccess;
        PromoActiveBox.IsChecked = promo.IsActive;
        PromoPercentBox.Text = promo.PercentOff.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        PromoAmountBox.Text = promo.AmountOff.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        PromoTrialDaysBox.Text = promo.ExtraTrialDays.ToString(System.Globalization.CultureInfo.CurrentCulture);
        PromoFreeDaysBox.Text = promo.FreeAccessDays.ToString(System.Globalization.CultureInfo.CurrentCulture);
        PromoAccessEndsPicker.Date = promo.GrantedAccessEndsAtUtc;
        PromoMaxBox.Text = promo.MaxRedemptions.ToString(System.Globalization.CultureInfo.CurrentCulture);
        PromoExpiresPicker.Date = promo.ExpiresAtUtc;
        SavePromoButton.Content = "Обновить промокод";
    }

    /// <summary>
    /// Resets the form to new-code defaults: first kind and tier options, any tariff, active, zero
    /// amounts and days, no dates, and a redemption limit of 1.
    /// </summary>
    private void ClearPromoForm()
    {
        selectedPromo = null;
        PromoCodeBox.Text = string.Empty;
        PromoNameBox.Text = string.Empty;
        PromoKindBox.SelectedItem = promoKindOptions[0];
        PromoPlanBox.SelectedItem = promoTierOptions[0];
        PromoAnyTariffBox.IsChecked = true;
        PromoLifetimeBox.IsChecked = false;
        PromoActiveBox.IsChecked = true;
        PromoPercentBox.Text = "0";
        PromoAmountBox.Text = "0";
        PromoTrialDaysBox.Text = "0";
        PromoFreeDaysBox.Text = "0";
        PromoAccessEndsPicker.Date = null;
        PromoMaxBox.Text = "1";
        PromoExpiresPicker.Date = null;
        SavePromoButton.Content = "Создать промокод";
    }
}
