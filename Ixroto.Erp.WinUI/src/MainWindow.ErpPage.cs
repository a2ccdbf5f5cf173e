/*
 * Sends the checked replenishment suggestions for the selected warehouse to the server as transfer
 * lines and reports the outcome in erpReplenishStatus. A zero-transfer result or an exception
 * leaves the suggestions in place and calls UpdateReplenishApplyState. A success reloads transfers
 * and recalculates the suggestions before writing the success message.
 */
using Ixroto.Application;
using Ixroto.Application.Erp;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow
{
    private async Task ApplyReplenishmentAsync()
    {
        if (erpReplenishApplyButton is null || erpReplenishStatus is null || erpWarehouseCombo is null) return;
        // Returns silently when no warehouse is selected or its Tag is not a Guid.
        if ((erpWarehouseCombo.SelectedItem as ComboBoxItem)?.Tag is not Guid warehouseId) return;

        // Each tuple holds the checkbox, an id passed first to the line, and the suggestion. Only
        // checked rows with a positive SuggestQtyBase are sent; for example, three checked rows
        // with 5, 0 and 2 give two lines.
        var lines = erpReplenishChecks
            .Where(x => x.Item1.IsChecked == true && x.Item3.SuggestQtyBase > 0)
            .Select(x => new ApplyReplenishmentTransferLine(x.Item2, x.Item3.ProductId, x.Item3.SuggestQtyBase))
            .ToList();
        if (lines.Count == 0)
        {
            ShowAction("Отметьте хотя бы одну позицию для отправки.");
            return;
        }

        // The button stays disabled for the request. Only the zero-result and error paths call
        // UpdateReplenishApplyState.
        erpReplenishApplyButton.IsEnabled = false;
        try
        {
            var result = await syncClient.ApplyReplenishmentAsync(new ApplyReplenishmentRequest(warehouseId, lines), CancellationToken.None);
            // A response with no transfers counts as a soft failure. It shows the warning brush
            // and appends any server message to the fixed hint.
            if (result.TransfersCreated == 0)
            {
                erpReplenishStatus.Foreground = IxrotoErpUi.Res("IxrotoWarnBrush");
                erpReplenishStatus.Text = string.IsNullOrWhiteSpace(result.Message)
                    ? "Ничего не отправлено — проверьте выбранные позиции."
                    : $"Ничего не отправлено — проверьте выбранные позиции. {result.Message}";
                UpdateReplenishApplyState();
                return;
            }

            var message = $"Отправлено (перемещений: {result.TransfersCreated}, позиций: {result.LinesCreated}). "
                + "Каждая аптека должна принять перемещение во вкладке «Перемещения» (или в мобильном приложении).";
            ShowAction(message);
            LoadTransfersAsync();
            await CalculateReplenishmentAsync();
            // The success status is written only after the recalculation has been awaited, so
            // anything that call writes to erpReplenishStatus is replaced by this message.
            erpReplenishStatus.Visibility = Visibility.Visible;
            erpReplenishStatus.Foreground = IxrotoErpUi.Res("IxrotoSuccessBrush");
            erpReplenishStatus.Text = message;
        }
        catch (ApiRuleException ex)
        {
            erpReplenishStatus.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
            erpReplenishStatus.Text = ex.Message;
            UpdateReplenishApplyState();
        }
        catch (Exception ex)
        {
            erpReplenishStatus.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
            erpReplenishStatus.Text = $"Не удалось отправить: {ex.Message}";
            UpdateReplenishApplyState();
        }
    }
}
