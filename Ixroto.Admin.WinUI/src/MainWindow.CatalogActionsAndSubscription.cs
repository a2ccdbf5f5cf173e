using System;
using System.Threading.Tasks;
using Ixroto.Application.Admin;
using Ixroto.Application.Billing;
using Ixroto.Application.Catalog;
using Ixroto.Domain.Billing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixroto.Admin.WinUI;

public sealed partial class MainWindow
{
    private sealed partial record AdminSettings;

    // ── Каталог ──

    private async void EditCatalogItem_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not CatalogItemView view) return;
        var request = await ShowCatalogEditorAsync("Изменить товар", view.Item);
        if (request is null) return;
        await RunAsync(async () =>
        {
            var updated = await PutAsync<AdminCatalogUpsertRequest, AdminCatalogItemDto>(
                $"/api/admin/catalog/{view.Item.Id}", request);
            SetStatus($"Товар обновлён: {updated.Name}.");
            await RefreshCatalogAsync();
        });
    }

    private async void DeleteCatalogItem_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not CatalogItemView view) return;
        var dialog = new ContentDialog
        {
            Title = "Удалить товар",
            Content = $"Удалить \"{view.Item.Name}\" из каталога? Действие необратимо.",
            PrimaryButtonText = "Удалить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot,
        };
        // Only the primary button deletes. Close is the default, so Enter or dismissing cancels.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        await RunAsync(async () =>
        {
            await DeleteAsync($"/api/admin/catalog/{view.Item.Id}");
            // The name comes from the local view because the delete call returns no item.
            SetStatus($"Товар удалён: {view.Item.Name}.");
            await RefreshCatalogAsync();
        });
    }

    private Task ReviewCatalogItemAsync(CatalogItemView view, bool approve) => RunAsync(async () =>
    {
        var action = approve ? "approve" : "reject";
        var item = await PostAsync<object, AdminCatalogItemDto>(
            $"/api/admin/catalog/{view.Item.Id}/{action}", new { });
        SetStatus(approve ? $"Товар одобрен: {item.Name}." : $"Товар отклонён: {item.Name}.");
        await RefreshCatalogAsync();
    });

    // ── Подписка филиала ──

    private Task ExtendSubscriptionAsync(int months) => RunAsync(async () =>
    {
        var business = RequireBusiness();
        // The business's existing plan is kept; the selected plan is used only when there is no
        // subscription. With neither, it throws before any request is sent.
        var planId = selectedOverview?.Subscription?.PlanId
            ?? (SubscriptionPlanBox.SelectedItem as PlanView
                ?? throw new InvalidOperationException("Выберите тариф для продления.")).Id;
        var currentEnd = selectedOverview?.Subscription?.CurrentPeriodEndsAtUtc ?? DateTimeOffset.UtcNow;
        // Extension counts from whichever is later, the current end or now. An expired period
        // restarts from now instead of stacking on past time: ended 10 days ago gives now +
        // months, ends in 10 days gives that end + months.
        var from = currentEnd > DateTimeOffset.UtcNow ? currentEnd : DateTimeOffset.UtcNow;
        // AddMonths clamps to the month's last day, so 31 Jan plus one month gives 28 or 29 Feb.
        var endsAt = from.AddMonths(months);
        var subscription = await PutAsync<AdminUpdateBusinessSubscriptionRequest, SubscriptionDto>(
            $"/api/admin/businesses/{business.Id}/subscription",
            new AdminUpdateBusinessSubscriptionRequest(planId, SubscriptionStatus.Active, endsAt));
        SetStatus($"Подписка продлена {(months == 1 ? "на месяц" : "на год")}: {subscription.PlanCode}, доступ до {subscription.CurrentPeriodEndsAtUtc:dd.MM.yyyy HH:mm} UTC.");
        await LoadBusinessAsync(business.Id);
    });

    // ── Заявки на ручную оплату ──

#if IXROTO_ADMIN_OTHER_VERSION // Another version's copy of the manual-payment review (PUT /api/admin/manual-payments/{id}); ReviewSelectedManualPaymentAsync in MainWindow.StateAndEventHandlers.cs is the one built and hooked.
    private Task ReviewManualPaymentAsync(bool approve) => RunAsync(async () =>
    {
        var payment = ManualPaymentsList.SelectedItem as ManualPaymentView
            ?? throw new InvalidOperationException("Выберите заявку на оплату.");
        var result = await PutAsync<AdminReviewManualPaymentRequest, AdminReviewManualPaymentResult>(
            $"/api/admin/manual-payments/{payment.Id}",
            new AdminReviewManualPaymentRequest(approve, ManualPaymentAdminNoteBox.Text));
        SetStatus(approve
            ? $"Оплата подтверждена. Доступ открыт до {result.Subscription?.CurrentPeriodEndsAtUtc.LocalDateTime:g}."
            : "Заявка на оплату отклонена.");
        await RefreshManualPaymentsAsync();
        // The business list is reloaded for the request's business, since approval changes its
        // subscription.
        await RefreshBusinessesAsync(result.Request.BusinessId);
    });
#endif
}
