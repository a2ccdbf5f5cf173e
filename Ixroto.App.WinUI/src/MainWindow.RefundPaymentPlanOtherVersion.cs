/*
 * Two modal dialogs for the sale window. The first asks how much of a sold line to return and caps
 * the answer at what is still refundable. The second builds a payment plan for a receipt total
 * from a payment mode, the amount paid now, and customer or debtor details. Each returns null when
 * the user cancels or the input is rejected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Ixroto.Domain.Customers;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinColor = Windows.UI.Color;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async Task<decimal?> AskSaleReturnQuantityAsync(SaleHistoryRow row)
    {
        var remaining = RefundableRemaining(row.Line);
        // When nothing is left to refund, the dialog is never shown and the caller gets null.
        if (remaining <= 0m) { ShowAction($"«{row.Line.ProductNameRu}» уже полностью возвращён по этому чеку."); return null; }
        var quantityBox = new TextBox
        {
            Header = $"Количество к возврату, максимум {remaining:0.###} {UnitLabel(row.Line.Unit)}",
            Text = remaining.ToString("0.###", CultureInfo.InvariantCulture),
            Width = 280
        };
        // Focusing and selecting all once the box is loaded lets typing replace the default at
        // once.
        quantityBox.Loaded += (_, _) => { quantityBox.Focus(FocusState.Programmatic); quantityBox.SelectAll(); };
        var dialog = new ContentDialog { Title = $"Возврат: {row.Line.ProductNameRu}", Content = quantityBox, PrimaryButtonText = "Добавить в чек", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Primary, XamlRoot = Content.XamlRoot };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;
        var quantity = ParseDecimal(quantityBox.Text);
        // Zero or negative amounts are refused with a message rather than being clamped.
        if (quantity <= 0m) { ShowAction("Возврат не выполнен: количество должно быть больше нуля."); return null; }
        // Clamps over-entry: with 2.5 remaining, an entry of 4 returns 2.5.
        return Math.Min(quantity, remaining);
    }
    private async Task<SalePaymentPlan?> AskPaymentPlanAsync(decimal totalDue)
    {
        var modeBox = new ComboBox { Header = "Тип оплаты", SelectedIndex = 0 };
        // Item order matters because the mode is read by position: 0 is full payment, 1 is debt, 2
        // is partial.
        modeBox.Items.Add("Оплата полностью"); modeBox.Items.Add("В долг"); modeBox.Items.Add("Частично");
        var paidBox = new TextBox { Header = "Оплачено сейчас (TJS)", Text = totalDue.ToString("0.00", CultureInfo.InvariantCulture) };
        // The first entry has a null Id and stands for no existing customer.
        var choices = new List<CustomerPaymentChoice> { new(null, "Без существующего клиента") };
        choices.AddRange(customers.OrderBy(x => x.Name).Select(x => new CustomerPaymentChoice(x.Id, $"{x.Name} · {x.Phone ?? "без телефона"}")));
        var customerBox = new ComboBox { Header = "Клиент", ItemsSource = choices, DisplayMemberPath = "Label", SelectedIndex = 0 };
        var debtorNameBox = new TextBox { Header = "Имя должника" };
        var debtorPhoneBox = new TextBox { Header = "Телефон должника" };
        var hint = new TextBlock { Text = "Для долга или частичной оплаты укажите имя или телефон. Полная оплата не создает долг.", TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(WinColor.FromArgb(255, 75, 85, 99)) };
        var panel = new StackPanel { Spacing = 10, Width = 420 };
        panel.Children.Add(new TextBlock { Text = $"Итого к оплате: {totalDue:0.00} TJS", FontSize = 18, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(modeBox); panel.Children.Add(paidBox); panel.Children.Add(customerBox); panel.Children.Add(debtorNameBox); panel.Children.Add(debtorPhoneBox); panel.Children.Add(hint);
        modeBox.SelectionChanged += (_, _) => UpdatePaymentPlanUi(modeBox, paidBox, hint, totalDue);
        // Picking a customer copies their name and phone into the debtor boxes. When no customer
        // matches, the boxes keep what was typed.
        customerBox.SelectionChanged += (_, _) => { var choice = customerBox.SelectedItem as CustomerPaymentChoice; var selected = customers.FirstOrDefault(x => x.Id == choice?.Id); if (selected is not null) { debtorNameBox.Text = selected.Name; debtorPhoneBox.Text = selected.Phone ?? ""; } };
        var dialog = new ContentDialog { Title = "Оплата чека", Content = panel, PrimaryButtonText = "Подтвердить", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Primary, XamlRoot = Content.XamlRoot };
        // Setting Cancel keeps the dialog open while the entries fail validation.
        dialog.PrimaryButtonClick += (s, e) => { if (!ValidatePaymentPlanUi(modeBox, paidBox, hint, debtorNameBox, debtorPhoneBox, totalDue)) e.Cancel = true; };
        UpdatePaymentPlanUi(modeBox, paidBox, hint, totalDue);
        // Runs the same UI update again on a later pass of the dispatcher queue.
        DispatcherQueue.TryEnqueue(() => UpdatePaymentPlanUi(modeBox, paidBox, hint, totalDue));
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;
        // Validates again after closing to build the plan, and returns null if validation fails.
        return ValidatePaymentPlan(modeBox, paidBox, hint, debtorNameBox, debtorPhoneBox, totalDue, out var plan, out _) ? plan : null;
    }
}
