using System.Globalization;
using Ixroto.Domain.Customers;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;
using Ixroto.Infrastructure.Sqlite;
using Ixroto.Licensing;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Win32;
using QRCoder;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI;
using WinRT.Interop;
using Path = System.IO.Path;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Asks for a refund quantity for one sold line. Returns null when nothing is left to refund,
    /// on cancel, or for a non-positive entry. Otherwise the result is between zero and the
    /// refundable remainder.
    /// </summary>
    private async Task<decimal?> AskRefundQuantityAsync(SaleHistoryRow row)
    {
        var refundable = RefundableRemaining(row.Line);
        if (refundable <= 0)
        {
            ShowAction($"«{row.Line.ProductNameRu}» уже полностью возвращён по этому чеку.");
            return null;
        }

        var quantityBox = new TextBox
        {
            Header = $"Количество к возврату, максимум {refundable:0.###} {UnitLabel(row.Line.Unit)}",
            Text = refundable.ToString("0.###", CultureInfo.InvariantCulture),
            Width = 280
        };
        // Selecting all on load lets the first keystroke replace the prefilled maximum.
        quantityBox.Loaded += (_, _) => { quantityBox.SelectAll(); quantityBox.Focus(FocusState.Programmatic); };
        var dialog = new ContentDialog
        {
            Title = $"Возврат: {row.Line.ProductNameRu}",
            Content = quantityBox,
            PrimaryButtonText = "Добавить в чек",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;
        var requested = ParseDecimal(quantityBox.Text);
        if (requested <= 0)
        {
            ShowAction("Возврат не выполнен: количество должно быть больше нуля.");
            return null;
        }
        // An entry above the remainder is silently capped rather than rejected. With 3 left, an
        // entry of 5 returns 3.
        return Math.Min(requested, refundable);
    }

    /// <summary>
    /// The mode indices are used as numbers below and in TryParseSalePaymentPlan: 0 is full, 1 is
    /// debt, 2 is partial. Reordering the items changes their meaning.
    /// </summary>
    private async Task<SalePaymentPlan?> AskSalePaymentPlanAsync(decimal totalDue)
    {
        var modeBox = new ComboBox
        {
            Header = "Тип оплаты",
            SelectedIndex = 0
        };
        modeBox.Items.Add("Оплата полностью");
        modeBox.Items.Add("В долг");
        modeBox.Items.Add("Частично");

        var paidBox = new TextBox
        {
            Header = "Оплачено сейчас (TJS)",
            Text = totalDue.ToString("0.00", CultureInfo.InvariantCulture)
        };
        // The first entry has a null id and stands for a sale without an existing customer. The
        // rest are sorted by name.
        var customerChoices = new List<CustomerPaymentChoice>
        {
            new(null, "Без существующего клиента")
        };
        customerChoices.AddRange(customers.OrderBy(x => x.Name).Select(x => new CustomerPaymentChoice(x.Id, $"{x.Name} · {x.Phone ?? "без телефона"}")));
        var customerBox = new ComboBox
        {
            Header = "Клиент",
            ItemsSource = customerChoices,
            DisplayMemberPath = nameof(CustomerPaymentChoice.Label),
            SelectedValuePath = nameof(CustomerPaymentChoice.CustomerId),
            SelectedIndex = 0
        };
        var debtorNameBox = new TextBox { Header = "Имя должника" };
        var debtorPhoneBox = new TextBox { Header = "Телефон должника" };
        var hint = new TextBlock
        {
            Text = "Для долга или частичной оплаты укажите имя или телефон. Полная оплата не создает долг.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromArgb(255, 75, 85, 99))
        };
        var panel = new StackPanel { Width = 420, Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = $"Итого к оплате: {totalDue:0.00} TJS", FontSize = 18, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(modeBox);
        panel.Children.Add(paidBox);
        panel.Children.Add(customerBox);
        panel.Children.Add(debtorNameBox);
        panel.Children.Add(debtorPhoneBox);
        panel.Children.Add(hint);

        void UpdateEnabled()
        {
            var debtAllowed = modeBox.SelectedIndex != 0;
            hint.Visibility = debtAllowed ? Visibility.Visible : Visibility.Collapsed;
        }
        modeBox.SelectionChanged += (_, _) => UpdateEnabled();
        customerBox.SelectionChanged += (_, _) => UpdateEnabled();

        bool TryBuildPlan(out SalePaymentPlan? plan, out string error) =>
            TryParseSalePaymentPlan(modeBox.SelectedIndex, paidBox.Text, customerBox.SelectedValue as Guid?, debtorNameBox.Text, debtorPhoneBox.Text, totalDue, out plan, out error);

        var dialog = new ContentDialog
        {
            Title = "Оплата чека",
            Content = panel,
            PrimaryButtonText = "Подтвердить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // The deferral holds the dialog while the entries are checked. Setting e.Cancel keeps the
        // dialog open for correction.
        dialog.PrimaryButtonClick += (_, e) =>
        {
            var deferral = e.GetDeferral();
            try
            {
                var paid = ParseDecimal(paidBox.Text);
                if (modeBox.SelectedIndex == 0)
                {
                    // In full mode an underpayment is raised to the exact total instead of being
                    // refused. An overpayment keeps the dialog open.
                    if (paid < totalDue)
                    {
                        paidBox.Text = totalDue.ToString("0.00", CultureInfo.InvariantCulture);
                        paid = totalDue;
                        ShowAction("Для оплаты полностью указана точная итоговая сумма: " + totalDue.ToString("0.00", CultureInfo.InvariantCulture) + " TJS.");
                    }
                    else if (paid > totalDue)
                    {
                        e.Cancel = true;
                        ShowAction("Оплата больше суммы чека. Укажите фактическую сумму по кассе или выберите долг/частичную оплату.");
                        return;
                    }
                    // Clearing the debtor fields means a full payment never carries debtor details
                    // into the plan.
                    debtorNameBox.Text = "";
                    debtorPhoneBox.Text = "";
                    return;
                }
                // Whitespace-only name and phone do not count as an identity.
                var hasDebtorIdentity = !string.IsNullOrWhiteSpace(debtorNameBox.Text) || !string.IsNullOrWhiteSpace(debtorPhoneBox.Text);
                if (!hasDebtorIdentity)
                {
                    e.Cancel = true;
                    ShowAction("Для частичной оплаты или долга нужно указать имя или телефон покупателя.");
                    return;
                }
                // Partial mode refuses a payment that already covers the whole total. The user is
                // sent to full mode instead.
                if (modeBox.SelectedIndex == 2 && paid >= totalDue)
                {
                    e.Cancel = true;
                    ShowAction("Для режима «Частично» оплата должна быть больше 0 и меньше суммы чека. Если клиент заплатил полностью, выберите «Оплата полностью».");
                    return;
                }
            }
            finally
            {
                // Completing in finally covers every early return. An uncompleted deferral would
                // leave the dialog waiting.
                deferral.Complete();
            }
        };
        UpdateEnabled();
        // The focus call is queued because the dialog is not shown yet at this point.
        DispatcherQueue.TryEnqueue(() => customerBox.Focus(FocusState.Programmatic));
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;
        // The plan is rebuilt from the final field values after the dialog closes. A plan that
        // fails to parse yields null, the same as a cancel, and the error text is dropped.
        return TryBuildPlan(out var plan, out _) ? plan : null;
    }

    // Another copy stands in MainWindow.SupplierCard.cs (ShowSupplierDetailsAsync), the one built.
#if IXROTO_OTHER_VERSION
    private async Task ShowSupplierPaymentHistoryAsync(Supplier supplier)
    {
        // Only the first 200 payments, in the order the broker returns them, are shown.
        var payments = (await broker.Suppliers.ListPaymentsAsync(supplier.Id)).Take(200).ToList();
        var list = new StackPanel { Spacing = 8 };
        if (payments.Count == 0)
        {
            list.Children.Add(new TextBlock
            {
                Text = "У поставщика пока нет истории оплат. При возможности укажите, к какой закупке относилась оплата: это упростит будущую сверку долгов.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 75, 85, 99))
            });
        }
        else
        {
            foreach (var payment in payments)
            {
                var comment = string.IsNullOrWhiteSpace(payment.Comment) ? "без комментария" : payment.Comment;
                // The "N" format gives 32 hex digits without hyphens. The first eight, uppercased,
                // serve as a short purchase reference.
                var linkedInvoice = payment.PurchaseInvoiceId is null ? "без привязки к закупке" : $"закупка #{payment.PurchaseInvoiceId.Value.ToString("N")[..8].ToUpperInvariant()}";
                list.Children.Add(new Border
                {
                    Padding = new Thickness(10), CornerRadius = new CornerRadius(10), Background = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)), BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromArgb(255, 232, 236, 244)),
                    Child = new StackPanel { Spacing = 2, Children = { new TextBlock { Text = $"{payment.PaidAtUtc.ToLocalTime():dd.MM.yyyy HH:mm} · {payment.AmountTjs:0.00} TJS", FontWeight = FontWeights.SemiBold }, new TextBlock { Text = $"{linkedInvoice} · {comment}", TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromArgb(255, 75, 85, 99)) } } }
                });
            }
        }
        var dialog = new ContentDialog
        {
            Title = "История оплат поставщику",
            Content = new ScrollViewer { Width = 480, MaxHeight = 420, Content = list },
            PrimaryButtonText = "Закрыть",
            XamlRoot = Content.XamlRoot
        };
        await dialog.ShowAsync();
    }
#endif

}
