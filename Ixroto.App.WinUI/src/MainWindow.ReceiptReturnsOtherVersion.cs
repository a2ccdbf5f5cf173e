/*
 * Starts returns against paid receipts from two entry points. OnAddReturn lists goods and
 * free-goods lines from every completed sale, newest first, keeping only lines with quantity left
 * to return. The user picks one line and then a quantity, and the pair goes to
 * AddReturnFromHistory. OnAddReturnMultiple works on the receipt selected in SalesHistoryList and
 * shows one quantity box per goods line, limited by RefundableRemaining. It calls
 * AddReturnFromHistory for each positive entry, then switches to the "pos" panel and refreshes.
 * Both read shared window state such as completedSales, currentUser and returnFeatureEnabled.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Linq;
using Ixroto.Application.Security;
using Ixroto.Domain;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;
using Ixroto.Domain.Security;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using System.Text.Json;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Guards run in order: feature switch, then role, then empty history. Each failure shows a
    /// message and stops before any dialog opens.
    /// </summary>
    private async Task OnAddReturn(object sender, RoutedEventArgs e)
    {
        if (!returnFeatureEnabled)
        {
            ShowAction("Возвраты скрыты в настройках администратора.");
            return;
        }
        if (!RoleAccess.CanChangeInventoryThroughTransaction(currentUser.Role))
        {
            ShowAction("Возврат недоступен для этой роли.");
            return;
        }
        if (completedSales.Count == 0)
        {
            ShowAction("Возврат невозможен: в истории пока нет оплаченных чеков.");
            return;
        }
        // One row per goods or free-goods line. Rows with RemainingQuantity of zero or less are
        // dropped, so fully returned lines never appear.
        var rows = completedSales.OrderByDescending(sale => sale.CompletedAtUtc)
            .SelectMany(sale => sale.Lines
                .Where(line => line.Kind is SaleLineKind.Goods or SaleLineKind.FreeGoods)
                .Select(line => new SaleHistoryRow(sale, line)))
            .Where(row => row.RemainingQuantity > 0)
            .ToList();
        if (rows.Count == 0)
        {
            ShowAction("Возврат невозможен: в истории нет доступных к возврату строк продажи.");
            return;
        }
        var list = new ListView { ItemsSource = rows, SelectionMode = ListViewSelectionMode.Single, Height = 360, DisplayMemberPath = "DisplayText" };
        // Preselects the first row, the newest sale, so pressing "Возврат" without clicking still
        // has a line to return.
        list.Loaded += (_, _) => { if (rows.Count > 0) list.SelectedItem = rows[0]; };
        var dialog = new ContentDialog { Title = "Выберите продажу для возврата", Content = list, PrimaryButtonText = "Возврат", CloseButtonText = "Отмена", XamlRoot = Content.XamlRoot };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            ShowAction("Возврат отменен.");
            return;
        }
        // If no item is selected, the first row is used instead.
        var selected = list.SelectedItem as SaleHistoryRow ?? rows.FirstOrDefault();
        if (selected == null)
        {
            ShowAction("Возврат отменен.");
            return;
        }
        var quantity = await ShowReturnQuantityDialogAsync(selected);
        // A null or non-positive quantity from the quantity dialog counts as a cancel.
        if (quantity is { } q && q > 0)
        {
            AddReturnFromHistory(selected.Sale, selected.Line, q);
        }
        else
        {
            ShowAction("Возврат отменен.");
        }
    }

    private async void OnAddReturnMultiple(object sender, RoutedEventArgs e)
    {
        if (SalesHistoryList.SelectedItem is not SaleSummaryRow summary)
        {
            ShowAction("Выберите чек в списке, чтобы оформить возврат.");
            return;
        }
        // Only Goods lines are offered here; unlike OnAddReturn, FreeGoods lines are left out.
        var returnableLines = summary.Sale.Lines.Where(l => l.Kind == SaleLineKind.Goods).ToList();
        if (returnableLines.Count == 0)
        {
            ShowAction("В этом чеке нет позиций для возврата.");
            return;
        }
        var panel = new StackPanel { Spacing = 10, Width = 480 };
        panel.Children.Add(new TextBlock { Text = "Укажите количество к возврату по каждой позиции (0 — не возвращать). Нельзя вернуть больше, чем осталось доступно.", TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 94, 113, 107)) });
        var rows = new List<(SaleLine Line, TextBox Box, decimal Remaining)>();
        foreach (var line in returnableLines)
        {
            var remaining = RefundableRemaining(line);
            var grid = new Grid { ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Derived from what is still refundable. For example, sold 5 with 3 remaining gives
            // "доступно к возврату 3 (уже возвращено 2)". With 0 remaining, the label reads fully
            // returned and the box is disabled.
            var alreadyRefunded = line.Quantity - remaining;
            var label = new TextBlock { Text = remaining > 0 ? $"{line.ProductNameRu} · продано {line.Quantity:0.###} {SaleLineUnitDisplay(line)} · доступно к возврату {remaining:0.###}" + (alreadyRefunded > 0 ? $" (уже возвращено {alreadyRefunded:0.###})" : string.Empty) : $"{line.ProductNameRu} · возвращено полностью", VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.WrapWholeWords };
            var box = new TextBox { Text = "0", Width = 90, IsEnabled = remaining > 0 };
            Grid.SetColumn(box, 1);
            grid.Children.Add(label);
            grid.Children.Add(box);
            panel.Children.Add(grid);
            // Keeps each box with its line and the remaining amount captured while the dialog was
            // built, so the entries can be matched after it closes.
            rows.Add((line, box, remaining));
        }
        var dialog = new ContentDialog { Title = $"Возврат по чеку от {summary.Sale.CompletedAtUtc.LocalDateTime:dd.MM.yyyy HH:mm}", Content = new ScrollViewer { Content = panel, MaxHeight = 420 }, PrimaryButtonText = "В чек возврата", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Primary, XamlRoot = Content.XamlRoot };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        var added = 0;
        var anyClamped = false;
        foreach (var (line, box, remaining) in rows)
        {
            var requested = ParseDecimal(box.Text);
            // Zero, negative or unparsable-as-positive entries are skipped, as are lines with
            // nothing left.
            if (requested <= 0 || remaining <= 0) continue;
            // The requested amount is still passed on unchanged. The flag only adds the "limited"
            // note to the final message.
            if (requested > remaining) anyClamped = true;
            // Only counts lines for which AddReturnFromHistory reports success.
            if (AddReturnFromHistory(summary.Sale, line, requested)) added++;
        }
        if (added == 0)
        {
            ShowAction("Возврат не оформлен: не указано доступное количество ни по одной позиции.");
            return;
        }
        // Switches to the "pos" panel and refreshes so the added return lines are visible. The
        // message asks the user to complete them through payment (Enter).
        ShowPanel("pos");
        RefreshAll();
        ShowAction($"В чек добавлено возвратов: {added}{(anyClamped ? " (количество ограничено доступным к возврату)" : string.Empty)}. Проведите оплату (Enter) для оформления.");
    }
}
