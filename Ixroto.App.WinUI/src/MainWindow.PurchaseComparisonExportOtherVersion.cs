/*
 * Handles the purchase, supplier, product comparison and report export workflows of the main
 * window, using the catalog, lot, supplier and sales collections the window already holds. A
 * purchase starts when a supplier is chosen in a rebuilt-per-pass picker dialog. The chosen
 * supplier fills the invoice header fields, and then the draft preview is refreshed. A separate
 * dialog turns the payment choice into a SupplierPayable, which is persisted as open first, with
 * any initial payment recorded after it. The comparison fills CompareRows and CompareMetricRows.
 * The report builder later reads those, along with the other report collections, into rows that
 * are written out as an OpenXML workbook or as a PDF assembled object by object.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Ixroto.Domain;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;
using Ixroto.Domain.Security;
using Ixroto.Infrastructure.Sqlite;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Ixroto.Infrastructure.Http;
using Ixroto.Licensing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;
using QRCoder;
using Control = Microsoft.UI.Xaml.Controls.Control;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Maps a free-text measurement name to a unit kind by searching the trimmed, lower-cased text
    /// for Latin and Cyrillic fragments. Groups are checked in a fixed order and the first hit
    /// wins, so a name matching two groups gets the earlier one: "bottle 100 ml" returns Bottle
    /// because the bottle check runs before the "ml" check. A name matching no fragment returns
    /// null, and a null name throws on Trim.
    /// </summary>
    private static UnitKind? GuessUnitKind(string measurementName)
    {
        var normalized = measurementName.Trim().ToLowerInvariant();
        if (normalized.Contains("box", StringComparison.Ordinal)
            || normalized.Contains("короб", StringComparison.Ordinal)
            || normalized.Contains("упак", StringComparison.Ordinal)
            || normalized.Contains("пач", StringComparison.Ordinal)
            || normalized.Contains("№", StringComparison.Ordinal)
            || normalized.Contains("қут", StringComparison.Ordinal)
            || normalized.Contains("кут", StringComparison.Ordinal))
        {
            return UnitKind.Box;
        }

        if (normalized.Contains("blister", StringComparison.Ordinal)
            || normalized.Contains("блистер", StringComparison.Ordinal))
        {
            return UnitKind.Blister;
        }

        if (normalized.Contains("tablet", StringComparison.Ordinal)
            || normalized.Contains("таб", StringComparison.Ordinal)
            || normalized.Contains("ҳаб", StringComparison.Ordinal)
            || normalized.Contains("хаб", StringComparison.Ordinal))
        {
            return UnitKind.Tablet;
        }

        if (normalized.Contains("bottle", StringComparison.Ordinal)
            || normalized.Contains("флакон", StringComparison.Ordinal)
            || normalized.Contains("бут", StringComparison.Ordinal)
            || normalized.Contains("шиша", StringComparison.Ordinal))
        {
            return UnitKind.Bottle;
        }

        // Placed after the bottle and box checks, so a volume is only taken as the unit when no
        // container word appears in the name.
        if (normalized.Contains("ml", StringComparison.Ordinal)
            || normalized.Contains("мл", StringComparison.Ordinal))
        {
            return UnitKind.Milliliter;
        }

        if (normalized.Contains("piece", StringComparison.Ordinal)
            || normalized.Contains("штук", StringComparison.Ordinal)
            || normalized.Contains("дона", StringComparison.Ordinal))
        {
            return UnitKind.Piece;
        }

        return null;
    }

    /// <summary>
    /// Uses the price of the first unit flagged sellable. If there is no such unit, it falls back
    /// to the base price, and it yields 0 when the product itself is null. For example, units
    /// priced 12 (not sellable) and 15 (sellable) give 15.
    /// </summary>
    private static decimal PrimarySellPrice(Product product)
        => product?.Units.FirstOrDefault(x => x.IsSellable)?.Price.Amount
            ?? product?.BasePrice.Amount
            ?? 0m;

    /// <summary>
    /// Returns a new product record and leaves the passed one as it was. The price of the first
    /// sellable unit is replaced on a copied list. With no sellable unit, a new sellable unit for
    /// the base unit is appended. BasePrice is set to the same amount, so PrimarySellPrice returns
    /// salePrice afterwards whichever branch ran.
    /// </summary>
    private static Product UpdatePrimarySellPrice(Product product, Money salePrice)
    {
        var units = product.Units.ToList();
        var sellableIndex = units.FindIndex(x => x.IsSellable);
        if (sellableIndex >= 0)
        {
            units[sellableIndex] = units[sellableIndex] with { Price = salePrice };
        }
        else
        {
            units.Add(new ProductUnit(Guid.NewGuid(), product.Id, product.BaseUnit, UnitLabel(product.BaseUnit), 1m, true, salePrice));
        }

        return product with { BasePrice = salePrice, Units = units };
    }

    /// <summary>
    /// Probes SUP-numbers starting just past the catalog size and returns the first one no product
    /// uses, compared case-insensitively. With 12 products it tries SUP-0013, then SUP-0014 if that
    /// is taken. The 0000 format pads to four digits but prints more when needed.
    /// </summary>
    private string NextSupplierSku()
    {
        for (var index = products.Count + 1; index < products.Count + 10000; index++)
        {
            var sku = $"SUP-{index:0000}";
            if (products.All(x => !string.Equals(x.Sku, sku, StringComparison.OrdinalIgnoreCase)))
            {
                return sku;
            }
        }

        // Reached only after 9999 taken candidates; keeps "SUP-" plus the first eight hex digits
        // of a new GUID, upper-cased.
        return $"SUP-{Guid.NewGuid():N}".Substring(0, 12).ToUpperInvariant();
    }

    /// <summary>
    /// Cancelling the picker leaves every field untouched. Supplier key and currency are always
    /// overwritten from the chosen supplier. Number, date, document type and supplier name are
    /// filled only when blank, so values the user already typed survive choosing another supplier.
    /// </summary>
    private async void CreatePurchaseInvoice_Click(object sender, RoutedEventArgs e)
    {
        var supplier = await ShowSupplierPickerDialogAsync();
        if (supplier is null)
        {
            return;
        }

        PurchaseSupplierKeyField.Text = supplier.Inn;
        if (string.IsNullOrWhiteSpace(PurchaseInvoiceNumberField.Text))
        {
            // The counter is incremented before use; if purchaseInvoiceSequence holds 6, the
            // number becomes PRX-<today>-0007.
            var sequence = ++purchaseInvoiceSequence;
            PurchaseInvoiceNumberField.Text = $"PRX-{DateTime.Now:yyyyMMdd}-{sequence:0000}";
        }
        if (string.IsNullOrWhiteSpace(PurchaseInvoiceDateField.Text))
        {
            PurchaseInvoiceDateField.Text = DateTime.Now.ToString("yyyy-MM-dd");
        }
        if (string.IsNullOrWhiteSpace(PurchaseDocumentTypeField.Text))
        {
            PurchaseDocumentTypeField.Text = "Приходная накладная";
        }
        PurchaseCurrencyField.Text = supplier.Currency;

        if (string.IsNullOrWhiteSpace(PurchaseSupplierNameField.Text))
        {
            // A supplier whose name equals the demo name leaves the name field empty instead of
            // copying the demo label.
            var isDemoSupplier = supplier.Name == ResolveDemoName("Supplier A", "Поставщик A");
            PurchaseSupplierNameField.Text = isDemoSupplier ? string.Empty : supplier.Name;
        }

        if (string.IsNullOrWhiteSpace(PurchaseProductLookupField.Text))
        {
            FocusProductLookup("Укажите товар; если его нет, он будет создан автоматически.", "Поставщик выбран");
        }
        await RefreshPurchaseDraftPreviewAsync(showAction: false);
    }

    /// <summary>
    /// Loops so the dialog can be shown again after a new supplier is created. It returns the
    /// clicked or Enter-selected supplier, or null when closed any other way. Each pass rebuilds
    /// the whole dialog from the current supplier list and the remembered search text.
    /// </summary>
    private async Task<Ixroto.Domain.Inventory.Supplier?> ShowSupplierPickerDialogAsync()
    {
        var keyword = string.Empty;
        while (true)
        {
            // Loads the catalog only when no suppliers are in memory, so the first open can
            // populate an empty list.
            if (suppliers.Count == 0)
            {
                await LoadOperationalCatalogAsync();
            }

            var query = keyword.Trim().ToLowerInvariant();
            // Filtering happens once per pass, capped at 60 entries. Text typed while the dialog
            // is open is only applied when the loop comes round again.
            var filtered = string.IsNullOrWhiteSpace(query)
                ? suppliers.Take(60).ToList()
                : suppliers.Where(supplier =>
                    MatchesText(supplier.Name, query)
                    || MatchesText(supplier.Inn, query)
                    || MatchesText(supplier.Phone, query)
                    || MatchesText(supplier.Category, query))
                    .Take(60)
                    .ToList();

            var panel = new ScrollViewer
            {
                MaxHeight = 500,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };

            var listPanel = new StackPanel { Spacing = 6, Width = 520 };
            bool isFirst = true;
            foreach (var supplier in filtered)
            {
                var button = new Button
                {
                    Tag = supplier,
                    Content = $"{supplier.Name} — ИНН {supplier.Inn}",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(12, 8, 12, 8),
                };

                // Only the first result gets this handler. Down arrow on it moves focus to the
                // second entry, and only when at least two children exist.
                if (isFirst)
                {
                    button.KeyDown += (_, e) =>
                    {
                        if (e.Key != Windows.System.VirtualKey.Down)
                        {
                            return;
                        }

                        if (listPanel.Children.Count > 1 && listPanel.Children[1] is Control firstResult)
                        {
                            firstResult.Focus(FocusState.Programmatic);
                            e.Handled = true;
                        }
                    };
                    isFirst = false;
                }
                listPanel.Children.Add(button);
            }

            if (filtered.Count == 0)
            {
                listPanel.Children.Add(new TextBlock { Text = "Поставщиков не найдено.", Padding = new Thickness(0, 0, 0, 24) });
            }
            panel.Content = listPanel;

            var searchBox = new AutoSuggestBox
            {
                PlaceholderText = "Поиск по наименованию, ИНН, телефону...",
                Text = keyword,
                MinWidth = 520,
                AccessKey = "F",
            };
            ToolTipService.SetToolTip(searchBox, "Введите часть названия поставщика, ИНН или телефона. Альтернативный быстрый доступ: Alt+F.");
            AutomationProperties.SetName(searchBox, "Поиск поставщика");
            AutomationProperties.SetHelpText(searchBox, "Введите часть названия поставщика, ИНН или телефона. Стрелки ниже указывают результаты.");
            AutomationProperties.SetAccessibilityView(searchBox, AccessibilityView.Control);
            // keyword is captured outside the loop, so the typed text is kept as the starting
            // search text for the next pass.
            searchBox.TextChanged += (_, e) =>
            {
                if (e.Reason is AutoSuggestionBoxTextChangeReason.UserInput or AutoSuggestionBoxTextChangeReason.ProgrammaticChange or AutoSuggestionBoxTextChangeReason.SuggestionChosen)
                {
                    keyword = searchBox.Text ?? string.Empty;
                }
            };
            // Down arrow from the search box moves focus into the result list. Children[1] is the
            // second entry, and is used only when more than one child exists.
            searchBox.KeyDown += (_, e) =>
            {
                if (e.Key != Windows.System.VirtualKey.Down)
                {
                    return;
                }

                if (filtered.Count == 0)
                {
                    var newSupplierButton = ((StackPanel)panel.Content).Children[^1] as Button;
                    newSupplierButton?.Focus(FocusState.Programmatic);
                }
                else if (((StackPanel)panel.Content).Children.Count > 1
                    && ((StackPanel)panel.Content).Children[1] is Control firstResult)
                {
                    firstResult.Focus(FocusState.Programmatic);
                }
                e.Handled = true;
            };

            var content = new StackPanel { Spacing = 10, Width = 560 };
            content.Children.Add(new TextBlock
            {
                Text = "Выберите поставщика. Поиск идет по наименованию, ИНН и телефону.",
                Opacity = 0.78,
                TextWrapping = TextWrapping.Wrap,
            });
            content.Children.Add(searchBox);
            content.Children.Add(panel);

            var createButton = new Button
            {
                Content = "Новый поставщик...",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(12, 10, 12, 10),
            };
            ToolTipService.SetToolTip(createButton, "Быстрый доступ: Alt+N, если вы не находите поставщика по поиску.");
            AutomationProperties.SetName(createButton, "Создать нового поставщика");
            AutomationProperties.SetHelpText(createButton, "Используйте, если поставщик ещё не добавлен в систему. Быстрый доступ: Alt+N после открытия окна поставщика.");
            AutomationProperties.SetAccessibilityView(createButton, AccessibilityView.Control);
            content.Children.Add(createButton);

            // Both flags are written by button handlers just before Hide and read once ShowAsync
            // returns.
            Supplier? result = null;
            bool createRequested = false;
            // The primary button starts disabled, so a supplier is chosen only through a result
            // button or Enter in the search box.
            var dialog = IxrotoTouchDialog.Create(
                this,
                content,
                "form",
                primaryText: "Выбрать",
                secondaryText: "Отмена",
                primaryEnabled: false);

            // Handlers are attached after the dialog exists because they call dialog.Hide. Each
            // button's Tag carries its Supplier.
            foreach (var child in ((StackPanel)panel.Content).Children.OfType<Button>())
            {
                child.Click += (_, _) =>
                {
                    result = child.Tag as Supplier;
                    dialog.Hide();
                };
            }

            // Enter with exactly one match selects it and closes the dialog. With no matches it
            // only warns, leaving the key unhandled. With several it moves focus to Children[1]
            // and asks the user to pick.
            searchBox.KeyDown += (_, e) =>
            {
                if (e.Key is not Windows.System.VirtualKey.Enter)
                {
                    return;
                }

                if (filtered.Count == 1)
                {
                    result = filtered[0];
                    dialog.Hide();
                    e.Handled = true;
                    return;
                }

                if (filtered.Count == 0)
                {
                    PlayErrorAnimation("Поставщик не найден");
                    ShowAction("Поставщиков не найдено. Нажмите Alt+N или Enter в поиске, чтобы создать нового поставщика.", InfoSeverity.Warning);
                    return;
                }

                if (listPanel.Children.Count > 1 && listPanel.Children[1] is Control firstResult)
                {
                    firstResult.Focus(FocusState.Programmatic);
                    ShowAction("Найдено несколько поставщиков. Выберите нужного и нажмите Enter.");
                }

                e.Handled = true;
            };

            // Clearing result makes the code after ShowAsync take the create path rather than
            // return a supplier.
            createButton.Click += (_, _) =>
            {
                result = null;
                createRequested = true;
                dialog.Hide();
            };

            await dialog.ShowAsync();
            if (result is not null)
            {
                return result;
            }

            // Closing without a pick or a create request, for example through Cancel, ends the
            // loop with null.
            if (!createRequested)
            {
                return null;
            }

            // After the create dialog, the loop reruns with the current search text, so a newly
            // added supplier can appear in the rebuilt list.
            await ShowSupplierCreateDialogAsync();
            keyword = searchBox.Text ?? string.Empty;
        }
    }

    /// <summary>
    /// Offers five payment states for the invoice total and turns the one picked into a payable
    /// through BuildSupplierPayable. Each state builds an IxrotoTouchDialogResult differently. Paid
    /// now passes the full total, partial passes the prompted amount, and the two due-date buttons
    /// pass a date (default today plus 14 days). Unpaid passes true as its last argument. Returns
    /// null when nothing is picked.
    /// </summary>
    private async Task<SupplierPayable?> ShowSupplierInvoicePaymentStateDialogAsync(Supplier supplier, Money invoiceTotal)
    {
        var content = new StackPanel { Spacing = 12, Width = 600 };
        content.Children.Add(new TextBlock
        {
            Text = "Выберите состояние оплаты по этой накладной. Мгновенные варианты сразу создают учет оплаты; кредит оставляет долг поставщику.",
            Opacity = 0.78,
            TextWrapping = TextWrapping.Wrap,
        });

        var paidNowButton = new Button { Content = $"Оплачено сейчас полностью — {invoiceTotal.Amount:0.00}", HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(14, 12, 14, 12) };
        var partialButton = new Button { Content = "Частично оплатить сейчас…", HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(14, 12, 14, 12) };
        var dueDateButton = new Button { Content = $"Оплата в долг до {DateTime.Now.AddDays(14):yyyy-MM-dd}", HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(14, 12, 14, 12) };
        var customDateButton = new Button { Content = "Установить свою дату оплаты в долг…", HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(14, 12, 14, 12) };
        var unpaidButton = new Button { Content = "Не оплачено / вообще не оплачено", HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(14, 12, 14, 12) };
        content.Children.Add(paidNowButton);
        content.Children.Add(partialButton);
        content.Children.Add(dueDateButton);
        content.Children.Add(customDateButton);
        content.Children.Add(unpaidButton);

        // Keeps keyboard focus inside the five choices. When one of them loses focus to an element
        // outside the set, focus is sent back to the paid-now button and a hint is shown.
        Action<Button>? registerDefaultFocus = null;
        registerDefaultFocus = idle =>
        {
            idle.GotFocus += (_, _) => idle.Tag = null;
            idle.LostFocus += (_, _) =>
            {
                if (idle.FocusState != FocusState.Unfocused)
                {
                    return;
                }

                var current = FocusManager.GetFocusedElement(Content.XamlRoot) as Button;
                if (current != paidNowButton
                    && current != partialButton
                    && current != dueDateButton
                    && current != customDateButton
                    && current != unpaidButton)
                {
                    paidNowButton.Focus(FocusState.Programmatic);
                    ShowAction("Клавиатура удержана внутри окна оплаты. Для закрытия без выбора выбранного варианта нажмите Escape или нажмите Отмена.");
                }
            };
        };

        registerDefaultFocus(paidNowButton);
        registerDefaultFocus(partialButton);
        registerDefaultFocus(dueDateButton);
        registerDefaultFocus(customDateButton);
        registerDefaultFocus(unpaidButton);

        IxrotoTouchDialogResult? result = null;
        var stateDialog = IxrotoTouchDialog.Create(this, content, "form", null, "Отмена");
        void closeStateDialog(IxrotoTouchDialogResult dialogResult)
        {
            result = dialogResult;
            stateDialog.Hide();
        }

        // These coordinate the dialog with nested prompts. statePicked marks a real choice.
        // promptOpen marks that a prompt is showing, so the Closed event of the state dialog must
        // not end the wait. pickCompletion is the signal the caller ultimately awaits.
        bool statePicked = false;
        bool promptOpen = false;
        var pickCompletion = new TaskCompletionSource<bool>();

        // Sets statePicked before hiding, so the Closed handler sees a pick and leaves result as
        // set.
        void finishPicked(IxrotoTouchDialogResult pickResult)
        {
            statePicked = true;
            closeStateDialog(pickResult);
            pickCompletion.TrySetResult(true);
        }

        paidNowButton.Click += (_, _) => finishPicked(new IxrotoTouchDialogResult(true, invoiceTotal.Amount, null, null));
        // promptOpen is raised before the prompt opens, so the state dialog closing meanwhile does
        // not complete pickCompletion. A cancelled prompt reopens the state dialog, and the caller
        // keeps waiting.
        partialButton.Click += async (_, _) =>
        {
            promptOpen = true;
            var amount = await PromptDecimal("Сумма оплаты при приходе", 0d);
            promptOpen = false;
            if (amount is null)
            {
                ShowAction("Сумма частичной оплаты не указана.");
                // The state dialog is reopened without awaiting. The caller keeps waiting until a
                // value is picked in the reopened dialog or it is cancelled.
                stateDialog.ShowAsync();
                return;
            }

            finishPicked(new IxrotoTouchDialogResult(true, NormalizeDecimal(amount.Value), null, null));
        };
        dueDateButton.Click += (_, _) => finishPicked(new IxrotoTouchDialogResult(true, null, DateTime.Now.AddDays(14), null));
        customDateButton.Click += async (_, _) =>
        {
            promptOpen = true;
            var date = await PromptToday("Когда оплачивать поставщику?", 14);
            promptOpen = false;
            if (date is null)
            {
                ShowAction("Дата погашения долга поставщику не указана.");
                stateDialog.ShowAsync();
                return;
            }

            // The prompted text is parsed with DateTime.Parse under the current culture.
            finishPicked(new IxrotoTouchDialogResult(true, null, DateTime.Parse(date), null));
        };
        unpaidButton.Click += (_, _) => finishPicked(new IxrotoTouchDialogResult(true, null, null, true));
        // Completes the wait with false only for a close that is neither a pick nor caused by an
        // open prompt, such as Cancel or Escape.
        stateDialog.Closed += (_, _) =>
        {
            if (!statePicked)
            {
                result = null;
                if (!promptOpen)
                {
                    pickCompletion.TrySetResult(false);
                }
            }
        };

        // Awaiting pickCompletion as well as the first ShowAsync lets a choice made in a reopened
        // dialog still reach this method. The first ShowAsync returns as soon as the dialog closes
        // for a prompt.
        var state = await stateDialog.ShowAsync();
        await pickCompletion.Task;
        // Hide produces None, so picks arrive here as None. Any result other than Secondary or
        // None returns null.
        if (state != ContentDialogResult.Secondary && state != ContentDialogResult.None)
        {
            return null;
        }

        return result is null ? null : BuildSupplierPayable(supplier, invoiceTotal, result.Value);
    }

    /// <summary>
    /// Writes the payable first as fully open: paid zero, remaining equal to the original amount,
    /// status Open. A positive initial payment is then recorded as a separate SupplierPayment plus
    /// a matching finance entry carrying the same note. For example, an original 1000 with 300 paid
    /// stores an open payable of 1000, then a payment and an entry of 300 each.
    /// </summary>
    private async Task PersistSupplierPayableWithInitialPaymentAsync(SupplierPayable payable, Supplier supplier, string note)
    {
        var initialPaid = payable.PaidAmount;
        var openPayable = payable with
        {
            PaidAmount = Money.Zero(payable.OriginalAmount.Currency),
            RemainingAmount = payable.OriginalAmount,
            Status = InvoicePaymentStatus.Open,
        };
        await operationalStore.UpsertSupplierPayableAsync(openPayable);
        // A zero or negative initial amount stops after the payable, so unpaid and credit invoices
        // create no payment rows.
        if (initialPaid.Amount <= 0)
        {
            return;
        }

        var payment = new SupplierPayment(
            Guid.NewGuid(),
            storeId,
            supplier.Id,
            payable.PurchaseInvoiceId,
            initialPaid,
            DateTimeOffset.UtcNow,
            currentUser.Id,
            note);
        await operationalStore.AddSupplierPaymentAsync(payment);
        await operationalStore.AddFinanceEntryAsync(new FinanceEntry(
            Guid.NewGuid(),
            storeId,
            FinanceEntryKind.SupplierPayment,
            "Оплата поставщику: " + supplier.Name,
            initialPaid,
            note,
            payment.OccurredAtUtc,
            currentUser.Id));
    }

    /// <summary>
    /// Runs only if the comparison dialog returns true. It needs a non-empty catalog and a selected
    /// product. Candidates are every other product, narrowed by the search text when one is given.
    /// The first remaining candidate is compared; the rest are ignored.
    /// </summary>
    private async void CompareProducts_Click(object sender, RoutedEventArgs e)
    {
        if (!await ShowProductCompareDialogAsync())
        {
            return;
        }

        if (!products.Any())
        {
            PlayErrorAnimation("Сравнение недоступно");
            ShowAction("Сначала добавьте минимум 2 товара в каталог, чтобы сравнивать товары или коробки.");
            return;
        }

        if (ProductList.SelectedItem is not Product selectedProduct)
        {
            PlayErrorAnimation("Сравнение недоступно");
            ShowAction("Выберите товар в каталоге и найдите для него подходящую карточку второй коробки, партии или цены.");
            return;
        }

        var query = CompareSearchField.Text.Trim();
        var candidates = products.Where(product => product.Id != selectedProduct.Id).ToList();
        if (!string.IsNullOrWhiteSpace(query))
        {
            candidates = candidates.Where(product => MatchesProductSearch(product, query)).ToList();
        }

        if (!candidates.Any())
        {
            PlayErrorAnimation("Сравнение недоступно");
            ShowAction("Не найдено подходящей карточки для сравнения по запросу: " + query);
            return;
        }

        var compareProduct = candidates.First();
        FillProductComparison(selectedProduct, compareProduct);
        PlayActionAnimation(ProductCompareAnimation);
        ShowAction("Сравниваются: " + selectedProduct.NameRu + " и " + compareProduct.NameRu + ". Карточка: " + compareProduct.Sku + ".");
    }

    /// <summary>
    /// Clears both comparison collections and refills them, so they only ever hold the latest pair.
    /// Margin is the primary sell price minus the reference purchase price: price 25 and cost 18
    /// give 7. Each row names the better product. Higher wins for sales, POS price and margin;
    /// lower wins for stock and cost; the later date wins for expiry; a tie shows the equal text.
    /// </summary>
    private void FillProductComparison(Product first, Product second)
    {
        CompareRows.Clear();
        CompareMetricRows.Clear();
        var firstSold = ProductSoldQuantity(first.Id);
        var secondSold = ProductSoldQuantity(second.Id);
        var firstStock = lots.Where(x => x.ProductId == first.Id).Sum(x => x.QuantityBase);
        var secondStock = lots.Where(x => x.ProductId == second.Id).Sum(x => x.QuantityBase);
        var firstExpiry = NextExpiration(first.Id);
        var secondExpiry = NextExpiration(second.Id);
        var firstCost = ReferencePurchasePrice(first.Id);
        var secondCost = ReferencePurchasePrice(second.Id);
        var firstPrice = PrimarySellPrice(first);
        var secondPrice = PrimarySellPrice(second);
        var firstMargin = firstPrice - firstCost;
        var secondMargin = secondPrice - secondCost;
        var firstExpiryDays = ExpiryDays(firstExpiry);
        var secondExpiryDays = ExpiryDays(secondExpiry);
        var firstSupplier = BestSupplierName(first.Id);
        var secondSupplier = BestSupplierName(second.Id);
        ComparisonTitleText.Text = first.NameRu + " / " + second.NameRu;
        ComparisonSummaryText.Text = $"Лучше по продажам: {BetterHigher(first.NameRu, second.NameRu, firstSold, secondSold)}. Лучше по марже: {BetterHigher(first.NameRu, second.NameRu, firstMargin, secondMargin)}. Дешевле закупка: {BetterLower(first.NameRu, second.NameRu, firstCost, secondCost)}.";
        CompareRows.Add(first.NameRu + " ↔ " + second.NameRu);
        CompareRows.Add($"Срок годности: {DisplayExpiry(firstExpiry)} / {DisplayExpiry(secondExpiry)} · лучше: {BetterLater(first.NameRu, second.NameRu, firstExpiry, secondExpiry)}");
        CompareRows.Add($"Скорость продаж: {firstSold:0.###} / {secondSold:0.###} · лучше: {BetterHigher(first.NameRu, second.NameRu, firstSold, secondSold)}");
        CompareRows.Add($"Остаток: {firstStock:0.###} / {secondStock:0.###} · меньше заморожено: {BetterLower(first.NameRu, second.NameRu, firstStock, secondStock)}");
        CompareRows.Add($"Закупочная цена: {firstCost:0.00} / {secondCost:0.00} · дешевле: {BetterLower(first.NameRu, second.NameRu, firstCost, secondCost)}");
        CompareRows.Add($"Мин. цена в POS: {firstPrice:0.00} / {secondPrice:0.00}");
        CompareRows.Add($"Маржа по справочной цене: {firstMargin:0.00} / {secondMargin:0.00} · лучше: {BetterHigher(first.NameRu, second.NameRu, firstMargin, secondMargin)}");
        AddMetric("Срок годности", DisplayExpiry(firstExpiry), DisplayExpiry(secondExpiry), firstExpiryDays, secondExpiryDays, BetterLater(first.NameRu, second.NameRu, firstExpiry, secondExpiry), "Позже срок обычно безопаснее для новой закупки.");
        AddMetric("Скорость продаж", $"{firstSold:0.###}", $"{secondSold:0.###}", firstSold, secondSold, BetterHigher(first.NameRu, second.NameRu, firstSold, secondSold), "Больше продаж означает быстрее оборот денег.");
        AddMetric("Остаток", $"{firstStock:0.###}", $"{secondStock:0.###}", firstStock, secondStock, BetterLower(first.NameRu, second.NameRu, firstStock, secondStock), "Меньший остаток означает меньше замороженного товара.");
        AddMetric("Закупочная цена", $"{firstCost:0.00} TJS", $"{secondCost:0.00} TJS", firstCost, secondCost, BetterLower(first.NameRu, second.NameRu, firstCost, secondCost), $"Поставщики: {firstSupplier} / {secondSupplier}.");
        AddMetric("Цена POS", $"{firstPrice:0.00} TJS", $"{secondPrice:0.00} TJS", firstPrice, secondPrice, BetterHigher(first.NameRu, second.NameRu, firstPrice, secondPrice), "Показывает текущую цену продажи в кассе.");
        AddMetric("Маржа", $"{firstMargin:0.00} TJS", $"{secondMargin:0.00} TJS", firstMargin, secondMargin, BetterHigher(first.NameRu, second.NameRu, firstMargin, secondMargin), "Разница между POS ценой и справочной закупочной ценой.");
    }

    /// <summary>
    /// Sums quantities of product-kind lines across all completed sales. Lines of other kinds for
    /// the same product id are not counted.
    /// </summary>
    private decimal ProductSoldQuantity(Guid productId)
        => completedSales
            .SelectMany(sale => sale.Lines)
            .Where(line => line.ProductId == productId && line.Kind == SaleLineKind.Product)
            .Sum(line => line.Quantity);

    /// <summary>
    /// Days from today to the expiry date, clamped at 0. A date ten days ahead gives 10, a past
    /// date gives 0, and no lot (null) also gives 0.
    /// </summary>
    private static decimal ExpiryDays(DateOnly? expiry)
        => expiry is null ? 0 : Math.Max(0, expiry.Value.DayNumber - DateOnly.FromDateTime(DateTime.Today).DayNumber);

    /// <summary>
    /// Picks the active supplier item with the lowest purchase price; OrderBy is stable, so ties
    /// keep list order. Returns a fixed text when no such item exists, and a generic label when its
    /// supplier id is not among the loaded suppliers.
    /// </summary>
    private string BestSupplierName(Guid productId)
    {
        var supplierItem = supplierItems
            .Where(item => item.ProductId == productId && item.IsActive)
            .OrderBy(item => item.PurchasePrice.Amount)
            .FirstOrDefault();
        return supplierItem is null
            ? "нет поставщика"
            : suppliers.FirstOrDefault(item => item.Id == supplierItem.SupplierId)?.Name ?? "поставщик";
    }

    /// <summary>
    /// Names up to 18 characters are kept as is. Longer ones keep 17 characters plus an ellipsis,
    /// so the result is never longer than 18.
    /// </summary>
    private static string ShortProductName(string name)
        => name.Length <= 18 ? name : name[..17] + "…";

    private static string DisplayExpiry(DateOnly? value)
        => value?.ToString("dd.MM.yyyy") ?? "нет партии";

    private static string BetterHigher(string firstName, string secondName, decimal first, decimal second)
        => first == second ? "равно" : first > second ? firstName : secondName;

    private static string BetterLower(string firstName, string secondName, decimal first, decimal second)
        => first == second ? "равно" : first < second ? firstName : secondName;

    /// <summary>
    /// A null date means the product has no lot, so the other product wins. Two nulls compare equal
    /// and return the tie text.
    /// </summary>
    private static string BetterLater(string firstName, string secondName, DateOnly? first, DateOnly? second)
    {
        if (first == second)
        {
            return "равно";
        }

        if (first is null)
        {
            return secondName;
        }

        if (second is null)
        {
            return firstName;
        }

        return first > second ? firstName : secondName;
    }

    /// <summary>
    /// Returns the trimmed text, or null for null, empty or whitespace-only input.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string DefaultIfEmpty(string? value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>
    /// Cancelling the save picker writes nothing. Otherwise the PDF bytes are built in memory from
    /// the current report rows and written to the chosen path.
    /// </summary>
    private async void ExportPdfReport_Click(object sender, RoutedEventArgs e)
    {
        var file = await PickReportSaveFileAsync("PDF отчет", ".pdf", "PDF document");
        if (file is null)
        {
            return;
        }

        await File.WriteAllBytesAsync(file.Path, BuildPdfReport(BuildReportExportRows()));
        PlaySuccessAnimation("PDF отчет готов");
        ShowAction("PDF отчет сохранен: " + file.Name + ".");
    }

    private async void ExportExcelReport_Click(object sender, RoutedEventArgs e)
    {
        var file = await PickReportSaveFileAsync("Excel отчет", ".xlsx", "Excel workbook");
        if (file is null)
        {
            return;
        }

        await WriteExcelReportAsync(file, BuildReportExportRows());
        PlaySuccessAnimation("Excel отчет готов");
        ShowAction("Excel отчет сохранен: " + file.Name + ".");
    }

    /// <summary>
    /// The picker must be tied to this window's handle before use in a desktop WinUI app. The
    /// suggested name carries today's date.
    /// </summary>
    private async Task<StorageFile?> PickReportSaveFileAsync(string title, string extension, string typeName)
    {
        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            DefaultFileExtension = extension,
            SuggestedFileName = "IXROTO отчет " + DateTimeOffset.Now.ToString("yyyy-MM-dd")
        };
        picker.FileTypeChoices.Add(typeName, new List<string> { extension });
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        return await picker.PickSaveFileAsync();
    }

    /// <summary>
    /// The first row records when the export was made, followed by one section per report
    /// collection. The comparison section is empty unless a comparison has been filled in this
    /// session.
    /// </summary>
    private List<ReportExportRow> BuildReportExportRows()
    {
        var rows = new List<ReportExportRow>
        {
            new("Информация", "Дата", DateTimeOffset.Now.ToString("dd.MM.yyyy HH:mm"), "IXROTO")
        };
        rows.AddRange(ReportRows.Select(row => new ReportExportRow("Отчеты", row, string.Empty, string.Empty)));
        rows.AddRange(MonthlySalesRows.Select(row => new ReportExportRow("Продажи по месяцам", row.Label, row.ValueText, row.DetailText)));
        rows.AddRange(ProductSalesRows.Select(row => new ReportExportRow("Лучшие товары", row.Label, row.ValueText, row.DetailText)));
        rows.AddRange(SupplierSalesRows.Select(row => new ReportExportRow("Поставщики", row.Label, row.ValueText, row.DetailText)));
        rows.AddRange(ExpiryRiskRows.Select(row => new ReportExportRow("Сроки годности", row.Label, row.ValueText, row.DetailText)));
        rows.AddRange(CompareMetricRows.Select(row => new ReportExportRow("Сравнение", row.Metric, $"{row.FirstLabel}: {row.FirstValue}; {row.SecondLabel}: {row.SecondValue}", row.WinnerText + ". " + row.Recommendation)));
        return rows;
    }

    private static async Task WriteExcelReportAsync(StorageFile file, IReadOnlyList<ReportExportRow> rows)
    {
        // SetLength(0) truncates a file being overwritten; without it, leftover bytes from a
        // longer old file would remain after the new package.
        await using var stream = await file.OpenStreamForWriteAsync();
        stream.SetLength(0);
        using var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook);
        var workbookPart = document.AddWorkbookPart();
        // Creates the worksheet part and the single sheet entry that references it by relationship
        // id. The next line fetches that part back through the same id.
        workbookPart.Workbook = new Workbook(new Sheets(new Sheet { Id = workbookPart.GetIdOfPart(workbookPart.AddNewPart<WorksheetPart>()), SheetId = 1, Name = "IXROTO отчеты" }));
        var worksheetPart = (WorksheetPart)workbookPart.GetPartById(workbookPart.Workbook.Sheets!.Elements<Sheet>().First().Id!);
        // The header row is placed first, so data rows start on the second sheet row.
        var sheetData = new SheetData(CreateExcelRow("Раздел", "Показатель", "Значение", "Детали"));
        foreach (var row in rows)
        {
            sheetData.Append(CreateExcelRow(row.Section, row.Metric, row.Value, row.Detail));
        }
        worksheetPart.Worksheet = new Worksheet(sheetData);
        workbookPart.Workbook.Save();
    }

    /// <summary>
    /// Writes every value as an inline string cell, so the workbook needs no shared-strings part.
    /// Null values become empty cells.
    /// </summary>
    private static Row CreateExcelRow(params string[] values)
    {
        var row = new Row();
        foreach (var value in values)
        {
            row.Append(new Cell
            {
                DataType = CellValues.InlineString,
                InlineString = new InlineString(new Text(value ?? string.Empty)),
            });
        }

        return row;
    }

    /// <summary>
    /// Builds the PDF from a three-line heading plus one line per row. Fields are joined by " | ",
    /// and Detail is left out when blank. Lines are split into pages of 38; 100 lines give pages of
    /// 38, 38 and 24. Each page takes two object numbers, content then page, so those three pages
    /// use 5–6, 7–8 and 9–10.
    /// </summary>
    private static byte[] BuildPdfReport(IReadOnlyList<ReportExportRow> rows)
    {
        var lines = new List<string>
        {
            "IXROTO отчет",
            DateTimeOffset.Now.ToString("dd.MM.yyyy HH:mm"),
            string.Empty
        };
        lines.AddRange(rows.Select(row => string.IsNullOrWhiteSpace(row.Detail)
            ? $"{row.Section} | {row.Metric} | {row.Value}"
            : $"{row.Section} | {row.Metric} | {row.Value} | {row.Detail}"));

        const int linesPerPage = 38;
        var pages = lines.Chunk(linesPerPage).ToList();
        // Object numbers are fixed: 1 is the catalog, 2 is the page tree (added once every page id
        // is known), 3 and 4 are the font and its encoding, and pages start at 5. The xref writer
        // needs every id from 1 to the maximum to be present.
        var objects = new SortedDictionary<int, byte[]>
        {
            [1] = PdfAscii("<< /Type /Catalog /Pages 2 0 R >>"),
            [3] = PdfAscii("<< /Type /Font /Subtype /TrueType /BaseFont /ArialMT /Encoding 4 0 R >>"),
            // Codes 128–255 name the Windows-1251 characters, so the font draws Cyrillic by name.
            [4] = PdfAscii("<< /Type /Encoding /BaseEncoding /WinAnsiEncoding /Differences [128 " +
                string.Join(' ', Enumerable.Range(128, 128).Select(code => $"/uni{(int)PdfTextEncoding.GetChars([(byte)code])[0]:X4}")) + "] >>"),
        };
        var pageObjectIds = new List<string>();
        var objectNumber = 5;
        foreach (var pageLines in pages)
        {
            var contentId = objectNumber++;
            var pageId = objectNumber++;
            var content = BuildPdfPageContent(pageLines);
            objects[contentId] = PdfConcat(PdfAscii($"<< /Length {content.Length} >>\nstream\n"), content, PdfAscii("\nendstream"));
            objects[pageId] = PdfAscii($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {contentId} 0 R >>");
            pageObjectIds.Add($"{pageId} 0 R");
        }
        // Written last because the Kids array needs every page id produced by the loop.
        objects[2] = PdfAscii($"<< /Type /Pages /Kids [{string.Join(' ', pageObjectIds)}] /Count {pageObjectIds.Count} >>");
        return BuildPdfDocument(objects);
    }

    /// <summary>
    /// Starts the text at x 50, y 800 in 10-point F1 with 14-point leading. Each line is shown as a
    /// hex string and followed by T* to move down one line. With 38 lines the last baseline is at
    /// 800 − 37 × 14 = 282, still on the 842-point page. Lines are cut to 120 characters.
    /// </summary>
    private static byte[] BuildPdfPageContent(IEnumerable<string> lines)
    {
        var builder = new StringBuilder();
        builder.Append("BT\n/F1 10 Tf\n50 800 Td\n14 TL\n");
        foreach (var line in lines)
        {
            builder.Append(ToPdfHex(line.Length > 120 ? line[..120] : line));
            builder.Append(" Tj\nT*\n");
        }
        builder.Append("ET\n");
        return Encoding.ASCII.GetBytes(builder.ToString());
    }

    /// <summary>
    /// Writes the header, then each object in key order while recording its byte offset. The xref
    /// table lists entry 0 as free and then ten-digit offsets for ids 1 to the maximum. startxref
    /// points at the table's own offset.
    /// </summary>
    private static byte[] BuildPdfDocument(SortedDictionary<int, byte[]> objects)
    {
        using var stream = new MemoryStream();
        WritePdfAscii(stream, "%PDF-1.7\n%âãÏÓ\n");
        var offsets = new Dictionary<int, long>();
        foreach (var item in objects)
        {
            offsets[item.Key] = stream.Position;
            WritePdfAscii(stream, $"{item.Key} 0 obj\n");
            stream.Write(item.Value);
            WritePdfAscii(stream, "\nendobj\n");
        }

        var xrefOffset = stream.Position;
        var maxObject = objects.Keys.Max();
        WritePdfAscii(stream, $"xref\n0 {maxObject + 1}\n0000000000 65535 f \n");
        for (var id = 1; id <= maxObject; id++)
        {
            WritePdfAscii(stream, $"{offsets[id]:0000000000} 00000 n \n");
        }
        WritePdfAscii(stream, $"trailer\n<< /Size {maxObject + 1} /Root 1 0 R >>\nstartxref\n{xrefOffset}\n%%EOF");
        return stream.ToArray();
    }

    /// <summary>
    /// Taken straight from the provider instance, so Encoding.GetEncoding needs no registration
    /// step for this code page.
    /// </summary>
    private static readonly Encoding PdfTextEncoding = CodePagesEncodingProvider.Instance.GetEncoding(1251)!;

    private static string ToPdfHex(string text)
    {
        // Text is emitted in the font's Windows-1251 codes, whose upper half the encoding object
        // names, so the font draws Cyrillic; a character outside the code page becomes "?". CR and
        // LF become spaces so one report row stays on one Tj line.
        var bytes = PdfTextEncoding.GetBytes(text.Replace('\r', ' ').Replace('\n', ' '));
        // Hex strings need no escaping of parentheses or backslashes; bytes 0x41 0x42 become
        // <4142>.
        return "<" + Convert.ToHexString(bytes) + ">";
    }

    private static byte[] PdfAscii(string value) => Encoding.ASCII.GetBytes(value);

    /// <summary>
    /// Copies the parts end to end into one array sized to their total length, in argument order.
    /// </summary>
    private static byte[] PdfConcat(params byte[][] parts)
    {
        var result = new byte[parts.Sum(x => x.Length)];
        var offset = 0;
        foreach (var part in parts)
        {
            Buffer.BlockCopy(part, 0, result, offset, part.Length);
            offset += part.Length;
        }

        return result;
    }

    private static void WritePdfAscii(Stream stream, string value)
    {
        var bytes = Encoding.ASCII.GetBytes(value);
        stream.Write(bytes);
    }

    /// <summary>
    /// Lets the user pick a .csv, .txt or .xlsx file through a picker tied to this window.
    /// Cancelling shows a warning.
    /// </summary>
    private async void CsvImport_Click(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            FileTypeFilter = { ".csv", ".txt", ".xlsx" }
        };

        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        var file = await picker.PickSingleFileAsync();
        if (file is null)
        {
            ShowAction("CSV импорт отменен.", InfoSeverity.Warning);
        }
    }
}
