/*
 * Builds and drives the replenishment panel of the main window, where the user picks a warehouse
 * and reviews suggested shipments to pharmacies. BuildReplenishSection creates the controls and
 * stores them in fields, so every other method here returns early while those fields are still
 * null. PopulateWarehouseCombo fills the warehouse picker from the warehouse-type stores of
 * erpChain. RenderReplenishment turns a plan into one card per pharmacy. Each card's checkboxes
 * are recorded in the shared erpReplenishChecks list, and UpdateReplenishApplyState counts that
 * list to set the send button's enabled state and caption.
 */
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

public sealed partial class MainWindow : Window
{
    // ── Панель «Пополнение» ─────────
    private ComboBox? erpWarehouseCombo;
    private TextBlock? erpReplenishStatus;
    private StackPanel? erpReplenishResults;
    private Button? erpReplenishApplyButton;

    /// <summary>Панель «Пополнение»: выбор склада, рекомендации и создание материнских заказов.</summary>
    private FrameworkElement BuildReplenishSection()
    {
        // The calculate and send buttons only start the async handlers. The send button starts
        // disabled and is enabled only by UpdateReplenishApplyState after a plan with selectable
        // lines is rendered.
        var header = IxrotoErpUi.GradientHeader("Пополнение со склада", "Что и сколько отправить, чтобы у аптек хватало остатков.");
        erpWarehouseCombo = new ComboBox { MinWidth = 260, PlaceholderText = "Выберите склад", Header = "Склад" };
        var calcButton = IxrotoErpUi.SoftButton("Рассчитать");
        calcButton.VerticalAlignment = VerticalAlignment.Bottom;
        calcButton.Click += (_, _) => CalculateReplenishmentAsync();
        var pick = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, VerticalAlignment = VerticalAlignment.Center };
        pick.Children.Add(erpWarehouseCombo);
        pick.Children.Add(calcButton);
        var pickCard = IxrotoErpUi.Card(pick, 18);
        erpReplenishStatus = new TextBlock
        {
            Text = "Выберите склад и нажмите «Рассчитать», чтобы увидеть, что и куда отправить.",
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap
        };
        erpReplenishResults = new StackPanel { Spacing = 12 };
        erpReplenishApplyButton = IxrotoErpUi.PrimaryButton("Отправить");
        erpReplenishApplyButton.Margin = new Thickness(0, 4, 0, 0);
        erpReplenishApplyButton.HorizontalAlignment = HorizontalAlignment.Left;
        erpReplenishApplyButton.IsEnabled = false;
        erpReplenishApplyButton.Click += (_, _) => ApplyReplenishmentAsync();
        var content = new StackPanel { Spacing = 14 };
        content.Children.Add(header);
        content.Children.Add(pickCard);
        content.Children.Add(erpReplenishStatus);
        content.Children.Add(erpReplenishResults);
        content.Children.Add(erpReplenishApplyButton);
        return IxrotoErpUi.WrapScroll(content);
    }

    /// <summary>Наполняет комбинированную панель складов.</summary>
    private void PopulateWarehouseCombo()
    {
        if (erpWarehouseCombo == null)
        {
            return;
        }
        // Remembers the selected warehouse id from the item's Tag before clearing, so the same
        // warehouse can be reselected after a refresh.
        var previousWarehouse = (erpWarehouseCombo.SelectedItem as ComboBoxItem)?.Tag as Guid?;
        erpWarehouseCombo.Items.Clear();
        // With no chain loaded, an empty list is used, so the combo ends up empty and the "no
        // warehouses" message is shown.
        var stockRooms = (erpChain?.Stores ?? new List<ChainStoreSummaryDto>())
            .Where(s => IxrotoErpUi.IsWarehouse(s.Type)).ToList();
        foreach (var store in stockRooms)
        {
            erpWarehouseCombo.Items.Add(new ComboBoxItem { Content = store.Name, Tag = store.StoreId });
        }
        if (erpReplenishStatus != null)
        {
            erpReplenishStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
            erpReplenishStatus.Text = stockRooms.Count == 0
                ? "В сети нет складов. Добавьте склад на вкладке «Аптеки и склады», чтобы планировать пополнение."
                : "Выберите склад и нажмите «Рассчитать».";
        }
        // If the remembered warehouse is no longer in the list, SelectWarehouseInCombo finds no
        // match and nothing is selected. The first item is picked only when there was no previous
        // selection.
        if (previousWarehouse is Guid id)
        {
            SelectWarehouseInCombo(id);
        }
        else if (erpWarehouseCombo.Items.Count > 0)
        {
            erpWarehouseCombo.SelectedIndex = 0;
        }
    }

    /// <summary>Выбирает склад в комбинированной панели пополнения.</summary>
    private void SelectWarehouseInCombo(Guid warehouseId)
    {
        if (erpWarehouseCombo == null)
        {
            return;
        }
        // Fills the combo on demand, so a caller can select a warehouse before the panel has been
        // populated.
        if (erpWarehouseCombo.Items.Count == 0)
        {
            PopulateWarehouseCombo();
        }
        // Matches by the Guid stored in Tag, not by display name. If no item matches, the current
        // selection is left unchanged.
        foreach (var item in erpWarehouseCombo.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag is Guid id && id == warehouseId)
            {
                erpWarehouseCombo.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>Отрисовывает карточки рекомендаций по аптекам.</summary>
    private void RenderReplenishment(ReplenishmentPlanDto plan)
    {
        if (erpReplenishResults == null || erpReplenishStatus == null || erpReplenishApplyButton == null)
        {
            return;
        }
        // Clears the previous cards and their checkbox records together. Stale checkboxes would
        // otherwise still be counted by UpdateReplenishApplyState.
        erpReplenishResults.Children.Clear();
        erpReplenishChecks.Clear();
        // Pharmacies whose line list is empty get no card. If every pharmacy is empty, the panel
        // shows the "nothing required" message and keeps sending disabled.
        var pharmacies = plan.Pharmacies.Where(p => p.Lines.Count > 0).ToList();
        if (pharmacies.Count == 0)
        {
            erpReplenishStatus.Visibility = Visibility.Visible;
            erpReplenishStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
            erpReplenishStatus.Text = "Пополнение не требуется: у аптек достаточно остатков или на складе нечего отправлять.";
            erpReplenishApplyButton.IsEnabled = false;
            return;
        }
        erpReplenishStatus.Visibility = Visibility.Visible;
        erpReplenishStatus.Foreground = IxrotoErpUi.Res("IxrotoTextBrush");
        // The counts come from plan.Summary as supplied, not from the filtered pharmacy list.
        erpReplenishStatus.Text = $"Рекомендовано отправить: аптек {plan.Summary.PharmacyCount}, позиций {plan.Summary.LineCount}, " +
                                  $"всего ≈ {IxrotoErpUi.FmtQty((double)plan.Summary.TotalUnits)} ед. Отметьте нужные строки.";
        foreach (var pharmacy in pharmacies)
        {
            erpReplenishResults.Children.Add(BuildReplenishPharmacyCard(pharmacy));
        }
        // Checkboxes are created already checked before their handlers are attached, so no Checked
        // event fires. This call sets the initial button state, for example "Отправить (5)" when
        // five lines with positive quantities are shown.
        UpdateReplenishApplyState();
    }

    /// <summary>Карточка с рекомендациями для одной аптеки.</summary>
    private Border BuildReplenishPharmacyCard(ReplenishmentPharmacyDto pharmacy)
    {
        var stack = new StackPanel { Spacing = 8 };
        var headerRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        headerRow.Margin = new Thickness(0, 0, 0, 4);
        headerRow.Children.Add(IxrotoErpUi.IconChip("\uE719", "IxrotoAccentTeal", 40));
        headerRow.Children.Add(new TextBlock
        {
            Text = pharmacy.Name, FontWeight = FontWeights.Bold, FontSize = 20,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(headerRow);
        foreach (var line in pharmacy.Lines)
        {
            // Each line is a three-column row: an Auto column for the checkbox, a Star column for
            // the name and stock details that takes the remaining width, and an Auto column for
            // the suggested quantity on the right.
            var grid = new Grid { ColumnSpacing = 10, Margin = new Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var check = new CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Top, MinWidth = 0 };
            check.Checked += (_, _) => UpdateReplenishApplyState();
            check.Unchecked += (_, _) => UpdateReplenishApplyState();
            // Records the checkbox together with its pharmacy id and line, so the selection can
            // later be read back per pharmacy without walking the visual tree.
            erpReplenishChecks.Add((check, pharmacy.PharmacyId, line));
            Grid.SetColumn(check, 0);
            grid.Children.Add(check);

            var info = new StackPanel { Spacing = 4 };
            info.Children.Add(new TextBlock { Text = line.Name, FontWeight = FontWeights.SemiBold, Foreground = IxrotoErpUi.Res("IxrotoTextBrush"), TextWrapping = TextWrapping.Wrap });
            var detailRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // The urgency badge text and colour both come from the line's Priority.
            detailRow.Children.Add(IxrotoErpUi.MakeBadge(UrgencyLabel(line.Priority), UrgencyBrush(line.Priority)));
            detailRow.Children.Add(new TextBlock
            {
                Text = $"в аптеке {IxrotoErpUi.FmtQty((double)line.PharmacyStock)} · на складе {IxrotoErpUi.FmtQty((double)line.WarehouseStock)}",
                Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center
            });
            info.Children.Add(detailRow);
            Grid.SetColumn(info, 1);
            grid.Children.Add(info);
            var qty = new TextBlock
            {
                Text = $"{IxrotoErpUi.FmtQty((double)line.SuggestQtyBase)} ед", FontWeight = FontWeights.SemiBold,
                Foreground = IxrotoErpUi.Res("IxrotoAccentDarkBrush"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(qty, 2);
            grid.Children.Add(qty);
            stack.Children.Add(grid);
        }
        return IxrotoErpUi.WrapCard(stack);
    }

    /// <summary>Включает кнопку только при наличии выбранных позиций.</summary>
    private void UpdateReplenishApplyState()
    {
        if (erpReplenishApplyButton == null)
        {
            return;
        }
        // Only checked lines with a positive suggested quantity count. For example, three checked
        // lines where one suggests 0 units give a count of 2, so the caption becomes "Отправить
        // (2)". Unchecking all lines gives 0, which disables the button and restores the plain
        // caption.
        var selected = erpReplenishChecks.Count(t => t.Check.IsChecked == true && t.Line.SuggestQtyBase > 0m);
        erpReplenishApplyButton.IsEnabled = selected > 0;
        erpReplenishApplyButton.Content = selected > 0 ? $"Отправить ({selected})" : "Отправить";
    }

}
