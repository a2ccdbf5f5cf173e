// Members of MainWindow.xaml.cs written against another version of the program (other client APIs,
// types or UI helpers). Nothing in the build calls them; this file
// is kept for reference and is excluded from the build.
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixroto.Application.Erp;
using Ixroto.Application.Suppliers;
using Ixroto.Infrastructure.Http;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using WinRT.Interop;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow
{
    /// <summary>Читает рекомендации дозаказа с материнского склада.</summary>
    private async Task LoadReplenishmentAsync()
    {
        // Returns quietly when any of the three controls has not been built yet.
        if (erpReplenishStatus == null || erpReplenishResults == null || erpReplenishApplyButton == null)
        {
            return;
        }
        if (businessId is not { } currentBusinessId)
        {
            ShowDisabled(erpReplenishStatus);
            return;
        }
        // The warehouse id comes from the Tag of the selected combo item; any other selection
        // state asks the user to pick a warehouse.
        if (erpWarehouseCombo == null || erpWarehouseCombo.SelectedItem is not ComboBoxItem item || item.Tag is not Guid warehouseId)
        {
            erpReplenishStatus.Text = "Выберите склад.";
            erpReplenishStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
            return;
        }
        erpReplenishStatus.Text = "Считаем дозаказ…";
        erpReplenishStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
        // Old rows and the checkbox list are cleared and Apply is disabled before the calculation,
        // so Apply cannot use lines from an earlier plan while the new one loads.
        erpReplenishResults.Children.Clear();
        erpReplenishChecks.Clear();
        erpReplenishApplyButton.IsEnabled = false;
        try
        {
            // The synchronous client call runs on the thread pool to keep the UI thread free. On
            // failure the status shows a warning, and Apply stays disabled.
            var plan = await Task.Run(() => syncClient.GetReplenishment(currentBusinessId, warehouseId));
            RenderReplenishment(plan);
        }
        catch (Exception ex)
        {
            erpReplenishStatus.Text = "Не удалось рассчитать пополнение: " + ex.Message;
            erpReplenishStatus.Foreground = IxrotoErpUi.Res("IxrotoWarningBrush");
        }
    }

    /// <summary>Создаёт материнские заказы на выбранное пополнение.</summary>
    private async Task ApplyReplenishmentAsync()
    {
        if (erpReplenishApplyButton == null || erpReplenishStatus == null)
        {
            return;
        }
        if (businessId is not { } currentBusinessId)
        {
            ShowDisabled(erpReplenishStatus);
            return;
        }
        if (erpWarehouseCombo == null || erpWarehouseCombo.SelectedItem is not ComboBoxItem item || item.Tag is not Guid warehouseId)
        {
            return;
        }
        // Only lines that are checked and have a positive suggested quantity are sent.
        var selection = erpReplenishChecks.Where(t => t.Check.IsChecked == true && t.Line.SuggestQtyBase > 0m).ToList();
        if (selection.Count == 0)
        {
            erpReplenishStatus.Text = "Отметьте позиции, которые нужно отправить.";
            erpReplenishStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
            return;
        }
        // Groups the selected lines by pharmacy id. For example, three lines for one pharmacy and
        // one for another give by.Count 2, and the status reads 4 positions in 2 pharmacies.
        var by = new Dictionary<Guid, List<ReplenishLine>>();
        foreach (var (_, pharmacyId, line) in selection)
        {
            if (!by.TryGetValue(pharmacyId, out var lines))
            {
                by[pharmacyId] = lines = new List<ReplenishLine>();
            }
            lines.Add(new ReplenishLine(line.ProductId, line.Name, line.SuggestQtyBase));
        }
        erpReplenishApplyButton.IsEnabled = false;
        erpReplenishStatus.Text = $"Создаём материнские заказы: {selection.Count} поз. в {by.Count} ап.…";
        erpReplenishStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
        try
        {
            // After the orders are created, the chain is reloaded and the number of returned ids
            // is reported. Apply is enabled again only in the failure branch, so the user can
            // retry.
            var ids = await Task.Run(() => syncClient.ApplyReplenishment(currentBusinessId, warehouseId, by));
            await RefreshErpStateAsync(erpChainLoading, () => LoadChainAsync());
            erpNetworkStatus!.Text = $"Создано {ids.Count} заказ(ов) на пополнение. Их можно передать со склада на подписанную ночь.";
            erpNetworkStatus.Foreground = IxrotoErpUi.Res("IxrotoTextBrush");
        }
        catch (Exception ex)
        {
            erpReplenishStatus.Text = "Не удалось создать заказы: " + ex.Message;
            erpReplenishStatus.Foreground = IxrotoErpUi.Res("IxrotoWarningBrush");
            erpReplenishApplyButton.IsEnabled = true;
        }
    }
}
