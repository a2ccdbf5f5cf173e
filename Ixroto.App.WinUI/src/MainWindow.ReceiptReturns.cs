/*
 * Lets the user add return lines to the current receipt, taken from sales that are already paid.
 * There are two ways in. ReturnCurrentReceiptRows works on the sale selected in SalesHistoryList
 * and asks for a quantity on every product line. ReturnFromHistoryAsync lists each
 * still-refundable line across completedSales and asks for a quantity on one of them. Both check
 * returnFeatureEnabled and the user's role first, measure each line with RefundableRemaining, and
 * pass the sale, line and quantity to AddReturnFromHistory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Ixroto.Application.Security;
using Ixroto.Domain;
using Ixroto.Domain.Sales;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async void ReturnCurrentReceiptRows(RoutedEventArgs args)
    {
        if (!returnFeatureEnabled) { ShowAction("Возвраты скрыты в настройках администратора."); return; }
        if (!RoleAccess.CanChangeInventoryThroughTransaction(currentUser.Role)) { ShowAction("Возврат недоступен для этой роли."); return; }

        var selected = SalesHistoryList.SelectedItem as SaleSummaryRow;
        if (selected is null) { ShowAction("Выберите чек в списке, чтобы оформить возврат."); return;}

        // Only Product lines are offered here, so lines of any other SaleLineKind in the receipt
        // are never shown. A receipt with no product lines stops here.
        var lines = selected.Sale.Lines.Where(l => l.Kind == SaleLineKind.Product).ToList();
        if (lines.Count == 0) { ShowAction("В этом чеке нет позиций для возврата."); return;}

        var panel = new StackPanel { Spacing = 10, Width = 480 };
        panel.Children.Add(new TextBlock
        {
            Text = "Укажите количество к возврату по каждой позиции (0 — не возвращать). Нельзя вернуть больше, чем осталось доступно.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 94, 113, 107))
        });

        var numericBoxes = new List<(SaleLine Line, TextBox Box, decimal Available)>();
        foreach (var line in lines)
        {
            var available = RefundableRemaining(line);
            var grid = new Grid { ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Already-returned amount is derived from what is left. For example, 5 sold with 3
            // still refundable shows "уже возвращено 2".
            var already = line.Quantity - available;
            var text = new TextBlock
            {
                Text = available <= 0
                    ? $"{line.ProductNameRu} · возвращено полностью"
                    : $"{line.ProductNameRu} · продано {line.Quantity:0.###} {SaleLineUnitDisplay(line)} · доступно к возврату {available:0.###}" + (already > 0 ? $" (уже возвращено {already:0.###})" : ""),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.WrapWholeWords
            };
            // Every box starts at 0, so a line the user leaves alone is skipped later. Fully
            // returned lines get a disabled box.
            var box = new TextBox { Text = "0", Width = 90, IsEnabled = available > 0 };
            Grid.SetColumn(box, 1);
            grid.Children.Add(text);
            grid.Children.Add(box);
            panel.Children.Add(grid);
            // Stores the available amount as computed while building the dialog, and the loop
            // after the dialog checks against that value.
            numericBoxes.Add((line, box, available));
        }

        var dialog = new ContentDialog
        {
            Title = $"Возврат по чеку от {selected.Sale.CompletedAtUtc.LocalDateTime:dd.MM.yyyy HH:mm}",
            Content = new ScrollViewer { Content = panel, MaxHeight = 420 },
            PrimaryButtonText = "В чек возврата",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // Closing or cancelling the dialog leaves quietly, with no message.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        var added = 0;
        var anyCapped = false;
        foreach (var (line, box, available) in numericBoxes)
        {
            var qty = ParseDecimal(box.Text);
            // Lines with a quantity of zero or less, and lines with nothing left to refund, are
            // skipped.
            if (qty <= 0 || available <= 0) continue;
            // A quantity above the available amount only sets the flag here, and qty is still
            // passed as entered. For example, 2 available with 5 entered sets anyCapped, which
            // adds a note to the final message.
            if (qty > available) anyCapped = true;
            // Only lines for which AddReturnFromHistory returns true are counted.
            if (AddReturnFromHistory(selected.Sale, line, qty)) added++;
        }

        if (added == 0)
        {
            ShowAction("Возврат не оформлен: не указано доступное количество ни по одной позиции.");
            return;
        }

        // Switches to the pos panel and refreshes it so the added return lines are visible before
        // payment.
        ShowPanel("pos");
        RefreshAll(null);
        ShowAction($"В чек добавлено возвратов: {added}" + 
            (anyCapped ? " (количество ограничено доступным к возврату)" : "") + 
            ". Проведите оплату (Enter) для оформления.");
    }

    private async Task ReturnFromHistoryAsync()
    {
        if (!returnFeatureEnabled) { ShowAction("Возвраты скрыты в настройках администратора."); return; }
        if (!RoleAccess.CanChangeInventoryThroughTransaction(currentUser.Role)) { ShowAction("Возврат недоступен для этой роли."); return; }
        if (completedSales.Count == 0) { ShowAction("Возврат невозможен: в истории пока нет оплаченных чеков."); return; }

        // Unlike the per-receipt dialog, this list includes every line kind, ordered with the
        // newest sale first. The product can be null when no matching Id exists in products.
        var rows = completedSales
            .OrderByDescending(sale => sale.CompletedAtUtc)
            .SelectMany(sale => sale.Lines.Select(line => new SaleHistoryRow(sale, line, products.FirstOrDefault(product => product.Id == line.ProductId), RefundableRemaining(line))))
            .Where(row => row.RemainingQuantity > 0)
            .ToList();
        if (rows.Count == 0) { ShowAction("Возврат невозможен: в истории нет доступных к возврату строк продажи."); return; }

        var list = new ListView
        {
            ItemsSource = rows,
            SelectionMode = ListViewSelectionMode.Single,
            Height = 360,
            DisplayMemberPath = "DisplayText"
        };
        // Focuses the list once it loads, so it can be driven from the keyboard right away.
        list.Loaded += (_, _) => list.Focus(FocusState.Programmatic);

        var dialog = new ContentDialog
        {
            Title = "Выберите продажу для возврата",
            Content = list,
            PrimaryButtonText = "Возврат",
            CloseButtonText = "Отмена",
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            ShowAction("Возврат отменен.");
            return;
        }

        // If nothing was selected, the first row is used, which is the newest sale's first
        // refundable line.
        var selected = list.SelectedItem as SaleHistoryRow ?? rows.FirstOrDefault();
        if (selected is null) { ShowAction("Возврат отменен."); return; }

        var qty = await ShowReturnQuantityDialogAsync(selected);
        // A null quantity, or one of zero or less, from the quantity dialog is treated as a
        // cancel.
        if (qty is > 0)
            AddReturnFromHistory(selected.Sale, selected.Line, qty.Value);
        else
            ShowAction("Возврат отменен.");
    }
}
