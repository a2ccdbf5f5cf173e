// Members of MainWindow.StoreCardsAndSettings.cs written against another version of the program
// (other client APIs, types or UI helpers). Nothing in the build calls them; this file is kept for
// reference and is excluded from the build.
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Ixroto.Application.Erp;
using Ixroto.Domain.Erp;
using Ixroto.Infrastructure.Http;
using Ixroto.Erp.WinUI.Pages;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Enabling a store posts the state change straight away. Disabling first asks for
    /// confirmation. It reads the store's delete-summary to build a warning that fits its kind and
    /// product count. If that fetch or its parsing fails, it falls back to a generic danger
    /// confirmation. Either way, a refused confirmation returns before anything is posted.
    /// </summary>
    private async Task ToggleStoreStateAsync(Guid targetStoreId, string storeName, bool enable)
    {
        if (!enable)
        {
            // Any exception raised in this block lands in the bare catch below and switches to the
            // generic confirmation. This includes a failed request, a missing "storeKind" or
            // "productsCount" property, a wrong JSON type, or an error while showing the dialog.
            try
            {
                using JsonDocument summaryDoc = await apiClient!.GetJsonAsync(
                    $"api/v1/stores/{Uri.EscapeDataString(targetStoreId.ToString())}/delete-summary");
                JsonElement summary = summaryDoc.RootElement;
                // A null storeKind becomes an empty string, which the check below treats like any
                // non-warehouse kind.
                string storeKind = summary.GetProperty("storeKind").GetString() ?? "";
                int productsCount = summary.GetProperty("productsCount").GetInt32();

                string impact;
                // Only the exact value "warehouse" gets the detailed list; any other kind,
                // including an empty one, gets the short pharmacy text. For a warehouse with
                // productsCount 5 the last bullet reads "(5)"; with 0 it says no goods are
                // recorded.
                if (storeKind == "warehouse")
                {
                    impact =
                        "После деактивации:\n" +
                        "• Склад скроется из сети. Аптеки-получатели и заявки исчезнут из списков.\n" +
                        "• Персонал склада потеряет доступ при следующем входе.\n" +
                        (productsCount > 0
                            ? $"• На складе числятся товары ({productsCount}). Остатки сохранятся."
                            : "• На складе товаров не числится.");
                }
                else
                {
                    impact = "После деактивации аптека скроется из сети. Данные сохранятся.";
                }

                // DefaultButton is Close, so pressing Enter cancels instead of hiding the store.
                ContentDialog summaryConfirm = IxrotoErpUi.StyleDialog(new ContentDialog
                {
                    XamlRoot = Content.XamlRoot,
                    Title = $"Отключить «{storeName}»?",
                    Content = new StackPanel
                    {
                        Spacing = 12, MaxWidth = 420,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = impact, Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
                                FontSize = 14, TextWrapping = TextWrapping.Wrap
                            }
                        }
                    },
                    PrimaryButtonText = "Скрыть",
                    CloseButtonText = "Отмена",
                    DefaultButton = ContentDialogButton.Close
                });
                // Closing or cancelling returns here, so no state request is sent.
                if (await summaryConfirm.ShowAsync() != ContentDialogResult.Primary) return;
            }
            catch
            {
                // The "is not true" test returns without posting on any result other than true.
                if (await IxrotoErpUi.ConfirmDangerAsync(this, $"Отключить «{storeName}»?",
                    "Коммерческая точка будет скрыта из списков до включения обратно. Документы и остатки сохранятся.",
                    "Отключить") is not true) return;
            }
        }
        // Both the enable path and a confirmed disable reach this point.
        try
        {
            // The bool is interpolated into the query string as "True" or "False"; the body is an
            // empty object.
            await apiClient!.PostJsonAsync(
                $"api/v1/stores/{Uri.EscapeDataString(targetStoreId.ToString())}/state?enable={enable}",
                new object());
            ShowToast(enable ? $"«{storeName}» включена" : $"«{storeName}» выключена");
            // The chain summary is reloaded only after the post succeeds; a failed post goes to
            // the catch, leaving the summary and both caches untouched.
            await LoadChainSummaryAsync();
            // The ping is started without being awaited, so the cache reset below does not wait
            // for it.
            PingNetworkAsync();
            // Состав сети изменился — кэш складов сбрасывается.
            replenishmentStores = [];
            inspectionStores = [];
        }
        catch (Exception ex)
        {
            // FriendlyMessage gets the exception plus a fallback text for the toast.
            ShowToast(ApiClient.FriendlyMessage(
                ex, "Не удалось изменить состояние — повторите попытку."));
        }
    }

    /// <summary>Добавление аптеки или склада прямо из дашборда управляющего.</summary>
    private async Task ShowAddPharmacyDialogAsync()
    {
        // Index 0 is a pharmacy and index 1 a warehouse; the same index, plus one, becomes the
        // request's Type (1 or 2).
        var typeBox = new ComboBox { Items = { "Аптека", "Склад" }, SelectedIndex = 0 };
        var nameBox = new TextBox { PlaceholderText = "Название (например «Аптека на Садовой» или «Склад Центральный»)" };
        var cityBox = new TextBox { PlaceholderText = "Город (необязательно)" };
        bool isWarehouse = false;
        void ApplyType() => isWarehouse = typeBox.SelectedIndex == 1;
        // The flag is written only through ApplyType, which reads the current combo selection.
        typeBox.SelectionChanged += (_, _) => ApplyType();

        var content = new StackPanel
        {
            Spacing = 10, MaxWidth = 360,
            Children =
            {
                IxrotoErpUi.Field("Тип", typeBox), IxrotoErpUi.Field("Название", nameBox),
                IxrotoErpUi.Field("Город", cityBox)
            }
        };
        var dialog = IxrotoErpUi.StyleDialog(new ContentDialog
        {
            XamlRoot = Content.XamlRoot, Title = "Добавить аптеку или склад", Content = content,
            PrimaryButtonText = "Создать", CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary
        });
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // The flag is recomputed from the final selection, so it is correct even if
        // SelectionChanged never fired.
        ApplyType();
        string name = nameBox.Text?.Trim() ?? "";
        // Null, blank or whitespace-only city input all become an empty string.
        string city = cityBox.Text?.Trim() is { Length: > 0 } t ? t : "";
        // The name is checked only after the dialog has closed, so an empty name ends the flow
        // with a toast and the dialog must be opened again.
        if (name.Length == 0) { ShowToast("Введите название"); return; }

        // A pharmacy is attached to defaultWarehouseId as its parent; a warehouse gets no parent.
        var request = new CreatePharmacyRequest(name, city, string.Empty, string.Empty, null)
        {
            Type = typeBox.SelectedIndex + 1,
            ParentStoreId = isWarehouse ? null : defaultWarehouseId
        };
        try
        {
            using JsonDocument doc = await apiClient!.PostJsonAsync(
                "api/v1/pharmacies/register", request);
            JsonElement root = doc.RootElement;
            // When the chain authority issued the registration, the method reports it and
            // refreshes without copying any keys. A missing property here throws and ends in the
            // catch toast.
            if (root.GetProperty("issuedByChainAuthority").GetBoolean())
            {
                ShowToast($"«{name}» зарегистрирована в реестре сети.");
                await LoadChainSummaryAsync();
                PingNetworkAsync();
                return;
            }

            string summary = name;
            if (city.Length > 0) summary += $", {city}";
            // For name "Аптека на Садовой" and city "Москва", the clipboard text is that name, a
            // comma and the city, then one line per key, each labelled by ChainKeyTypeName. If
            // either key property is missing, the loop throws before the clipboard is touched.
            foreach (string keyName in new[] { "salesKey", "supplierKey" })
                summary += $"\n{ChainKeyTypeName(keyName)}: {root.GetProperty(keyName).GetString()}";
            var package = new DataPackage();
            package.SetText(summary);
            Clipboard.SetContent(package);
            ShowToast($"Добавлена: {name} (ключи доступа в буфере обмена)");
            await LoadChainSummaryAsync();
            PingNetworkAsync();
        }
        catch (Exception ex)
        {
            ShowToast(ApiClient.FriendlyMessage(ex, "Не получилось зарегистрировать аптеку — повторите попытку."));
        }
    }
}
