/*
 * Drives the replenishment tab: choosing a warehouse, showing the recommended shipments for each
 * pharmacy and enabling the send button. The warehouse combo is filled from erpChain's warehouse
 * stores, and each item carries its store id in Tag. While RenderReplenishment rebuilds the result
 * cards, it fills erpReplenishChecks with one entry per plan line, pairing the line's checkbox
 * with its pharmacy id and the line itself. UpdateReplenishApplyState reads that list to decide
 * whether sending is possible and how many lines the send covers.
 */
using Ixroto.Application.Erp;
using Ixroto.Infrastructure.Http;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    // ---------- Replenishment ("Склад") ----------

    private void OpenWarehouseView(Guid warehouseId)
    {
        // The tab is shown and the warehouse selected before the load starts. The load is started
        // without being awaited, so this method returns before it finishes.
        ShowErpTab(ErpTab.Replenishment);
        SelectWarehouseInCombo(warehouseId);
        _ = LoadReplenishmentAsync();
    }

    private void PopulateWarehouseCombo()
    {
        if (erpWarehouseCombo is null)
        {
            return;
        }

        // The current selection's id is read before Items.Clear, which drops the selection, so it
        // can be restored after the rebuild.
        var previous = (erpWarehouseCombo.SelectedItem as ComboBoxItem)?.Tag as Guid?;
        erpWarehouseCombo.Items.Clear();
        // With no chain loaded the list is empty, which leaves an empty combo and shows the
        // no-warehouses message.
        var warehouses = erpChain?.Stores.Where(s => IsWarehouse(s.Type)).ToList()
            ?? new List<ChainStoreSummaryDto>();
        foreach (var w in warehouses)
        {
            erpWarehouseCombo.Items.Add(new ComboBoxItem { Content = w.Name, Tag = w.StoreId });
        }

        if (erpReplenishStatus is not null)
        {
            erpReplenishStatus.Foreground = Res("IxrotoMutedTextBrush");
            erpReplenishStatus.Text = warehouses.Count == 0
                ? "В сети нет складов. Добавьте склад на вкладке «Сеть», чтобы планировать пополнение."
                : "Выберите склад и нажмите «Рассчитать».";
        }

        // A previously selected warehouse is re-selected by id, and nothing is selected if it no
        // longer exists. Without a previous choice, the first warehouse is selected.
        if (previous is Guid prev)
        {
            SelectWarehouseInCombo(prev);
        }
        else if (erpWarehouseCombo.Items.Count > 0)
        {
            erpWarehouseCombo.SelectedIndex = 0;
        }
    }

    private void SelectWarehouseInCombo(Guid warehouseId)
    {
        if (erpWarehouseCombo is null)
        {
            return;
        }

        // An empty combo is filled first, so an id can still be matched when this runs before the
        // combo was populated.
        if (erpWarehouseCombo.Items.Count == 0)
        {
            PopulateWarehouseCombo();
        }

        // Matching is by the Guid in Tag; an unknown id leaves the selection as it was.
        foreach (var item in erpWarehouseCombo.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag is Guid id && id == warehouseId)
            {
                erpWarehouseCombo.SelectedItem = item;
                return;
            }
        }
    }

    private void RenderReplenishment(ReplenishmentPlanDto plan)
    {
        if (erpReplenishResults is null || erpReplenishStatus is null || erpReplenishApplyButton is null)
        {
            return;
        }

        erpReplenishResults.Children.Clear();
        // erpReplenishChecks is cleared together with the visible rows, so the send count never
        // includes checkboxes from an earlier plan.
        erpReplenishChecks.Clear();

        // Pharmacies without lines are dropped; if none remain, no cards are drawn and the button
        // is disabled.
        var pharmaciesWithLines = plan.Pharmacies.Where(p => p.Lines.Count > 0).ToList();
        if (pharmaciesWithLines.Count == 0)
        {
            erpReplenishStatus.Visibility = Visibility.Visible;
            erpReplenishStatus.Foreground = Res("IxrotoMutedTextBrush");
            erpReplenishStatus.Text = "Пополнение не требуется: у аптек достаточно остатков или на складе нечего отправлять.";
            erpReplenishApplyButton.IsEnabled = false;
            return;
        }

        erpReplenishStatus.Visibility = Visibility.Visible;
        erpReplenishStatus.Foreground = Res("IxrotoTextBrush");
        // The totals come from plan.Summary, not from the filtered list above.
        erpReplenishStatus.Text =
            $"Рекомендовано отправить: аптек {plan.Summary.PharmacyCount}, позиций {plan.Summary.LineCount}, всего ≈ {FmtQty((double)plan.Summary.TotalUnits)} ед. Отметьте нужные строки.";

        foreach (var pharmacy in pharmaciesWithLines)
        {
            erpReplenishResults.Children.Add(BuildReplenishPharmacyCard(pharmacy));
        }

        // This call is needed because the checkboxes are created already checked, before their
        // handlers are attached, so no Checked event reports the initial state.
        UpdateReplenishApplyState();
    }

    private Border BuildReplenishPharmacyCard(ReplenishmentPharmacyDto pharmacy)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = pharmacy.Name,
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            Foreground = Res("IxrotoTextBrush"),
        });

        foreach (var line in pharmacy.Lines)
        {
            var row = new Grid { ColumnSpacing = 10, Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var check = new CheckBox
            {
                // No inner content: the product name lives in its own column, so the
                // checkbox must stay vertically aligned with (not push down) the name.
                IsChecked = true,
                VerticalAlignment = VerticalAlignment.Top,
                MinWidth = 0,
            };
            check.Checked += (_, _) => UpdateReplenishApplyState();
            check.Unchecked += (_, _) => UpdateReplenishApplyState();
            // The tuple keeps each checkbox together with its pharmacy id and plan line, so a
            // ticked box can be traced back to what it stands for.
            erpReplenishChecks.Add((check, pharmacy.PharmacyId, line));
            Grid.SetColumn(check, 0);
            row.Children.Add(check);

            var info = new StackPanel { Spacing = 4 };
            info.Children.Add(new TextBlock
            {
                Text = line.Name,
                FontWeight = FontWeights.SemiBold,
                Foreground = Res("IxrotoTextBrush"),
                TextWrapping = TextWrapping.Wrap,
            });
            var metaRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            metaRow.Children.Add(MakeBadge(UrgencyLabel(line.Priority), UrgencyBrush(line.Priority)));
            metaRow.Children.Add(new TextBlock
            {
                Text =
                    $"в аптеке {FmtQty((double)line.PharmacyStock)} · на складе {FmtQty((double)line.WarehouseStock)}",
                Foreground = Res("IxrotoMutedTextBrush"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            });
            info.Children.Add(metaRow);
            Grid.SetColumn(info, 1);
            row.Children.Add(info);

            var qty = new TextBlock
            {
                Text = FmtQty((double)line.SuggestQtyBase) + " ед",
                FontWeight = FontWeights.SemiBold,
                Foreground = Res("IxrotoAccentDarkBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            Grid.SetColumn(qty, 2);
            row.Children.Add(qty);

            panel.Children.Add(row);
        }

        return WrapCard(panel);
    }

    private void UpdateReplenishApplyState()
    {
        if (erpReplenishApplyButton is null)
        {
            return;
        }

        // IsChecked is a nullable bool, so only an explicit true counts. Lines suggesting zero
        // units are ignored even when ticked: three ticked lines, one of them suggesting 0, give
        // «Отправить (2)».
        var count = erpReplenishChecks.Count(x => x.Check.IsChecked == true && x.Line.SuggestQtyBase > 0);
        erpReplenishApplyButton.IsEnabled = count > 0;
        erpReplenishApplyButton.Content = count > 0 ? $"Отправить ({count})" : "Отправить";
    }
}
