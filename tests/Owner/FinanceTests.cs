using Ixroto.Owner.Android;
using Ixroto.Owner.Android.Pages.Finance;
using Ixroto.Owner.Android.Pages.Pos;
using Ixroto.Stubs.CentralServer;
using Ixroto.Stubs.OwnerHost;
using Ixroto.Tests.CentralServer;
using Microsoft.Maui.Controls.Internals;
using static Ixroto.Tests.Owner.MoreNavigation;

namespace Ixroto.Tests.Owner;

/// <summary>
/// The Finance tab and the debt pages, through their own buttons and dialogs, against what the
/// stand-in server keeps and computes per store: receipts, entries, debts and payables.
/// </summary>
[Collection(OwnerAppCollection.Name)]
public sealed class FinanceTests(CentralServerFixture server)
{
    /// <summary>
    /// Looks up the store's finance records on the server: entries, debts and payables.
    /// </summary>
    private MobileFinance Finance(TestBusiness business) => server.State.Businesses[business.Id].Finance(business.StoreId);

    /// <summary>A delivery from the supplier taken on credit, as a goods receipt with a payable leaves it.</summary>
    private void ReceivedOnCredit(TestBusiness business, string supplier, decimal total)
    {
        // The lock is taken around every direct change to server.State, like the reads further
        // down.
        lock (server.State)
        {
            // A goods receipt for the supplier with the given total, dated today. The test expects
            // it to produce a supplier payable of that total.
            server.State.Businesses[business.Id].Mobile(business.StoreId).GoodsReceipts[Guid.NewGuid()] = new MobileGoodsReceipt(Guid.NewGuid(),
                Guid.NewGuid(), supplier, "INV-1", DateOnly.FromDateTime(DateTime.UtcNow), total, true, null, Guid.NewGuid(), DateTimeOffset.UtcNow);
        }
    }

    private MobileDebt DebtOf(TestBusiness business, string debtor, decimal amount)
    {
        // An open debt: nothing paid and no close time. The created record is returned so a test
        // can inspect it later.
        var debt = new MobileDebt(Guid.NewGuid(), business.StoreId, debtor, null, amount, DateTimeOffset.UtcNow, null, null);
        lock (server.State) Finance(business).Debts[debt.Id] = debt;
        return debt;
    }

    /// <summary>
    /// Opens the phone on the Finance tab. It waits until the page is current and the new-debt
    /// button is on screen, which comes only after all of the page's loads.
    /// </summary>
    private OwnerPhone OnFinance(TestBusiness business)
    {
        var phone = server.OwnerPhoneOf(business);
        phone.ChooseTab("Финансы");
        // The summary, the period's sales for the P&L, then the debts list load in turn.
        phone.Wait(() => phone.Host.CurrentPage is FinancePage && phone.Texts.Contains("+ Новый долг"), "the finance page");
        return phone;
    }

    [Fact]
    public void Summary_and_profit_and_loss_come_from_the_stored_receipts_entries_debts_and_payables()
    {
        var business = TestBusiness.Register(server);
        var paracetamol = Guid.NewGuid();
        lock (server.State)
        {
            // One lot of this product at a cost of 6 per unit. The page's profit estimate for the
            // sale below uses this cost.
            server.State.Businesses[business.Id].Mobile(business.StoreId).Lots[Guid.NewGuid()] = new MobileLot(Guid.NewGuid(), business.StoreId, paracetamol,
                "B-1", DateOnly.FromDateTime(DateTime.UtcNow.AddYears(1)), 100, new MobileMoney(6m, "TJS"), DateTimeOffset.UtcNow);
            var finance = Finance(business);
            // A manual income of 100 and a manual expense of 30.
            foreach (var (kind, amount) in new[] { ("Income", 100m), ("Expense", 30m) })
            {
                var entry = new MobileFinanceEntry(Guid.NewGuid(), business.StoreId, kind, "Прочее", amount, null, DateTimeOffset.UtcNow, Guid.Empty);
                finance.Entries[entry.Id] = entry;
            }
        }
        // A sale of 2 units at 10 gives revenue of 20. At a cost of 6, the estimated profit is 20
        // − 12 = 8.
        server.PostSales(business, Receipt(business, DateTimeOffset.UtcNow, [Sold(paracetamol, "Paracetamol 500", 2, 10m)]));
        DebtOf(business, "Farrukh", 40m);
        ReceivedOnCredit(business, "Pharmaimpex", 300m);

        using var phone = OnFinance(business);

        var tiles = Screen.Tiles(phone.Page);
        // The tiles show the customer debt of 40, the supplier payable of 300, and the manual
        // income and expense.
        Assert.Equal((Formats.MoneyText(40m), Formats.MoneyText(300m), Formats.MoneyText(100m), Formats.MoneyText(30m)),
            (tiles["Долги клиентов"], tiles["Долги поставщикам"], tiles["Доход вручную"], tiles["Расходы"]));
        var texts = phone.Texts;
        // Ten texts in a row from the revenue label. The estimated total is 8 + 100 − 30 = 78.
        // Income is shown with a plus sign and the expense with a minus sign.
        Assert.Equal(["Выручка (продажи)", Formats.MoneyText(20m), "Прибыль с продаж (оценка)", Formats.MoneyText(8m),
                "Доход вручную", "+" + Formats.MoneyText(100m), "Расходы вручную", "−" + Formats.MoneyText(30m), "Итог (оценка)", Formats.MoneyText(78m)],
            texts.Skip(texts.IndexOf("Выручка (продажи)")).Take(10));
    }

    [Fact]
    public void Supplier_payable_from_a_delivery_on_credit_is_paid_in_part()
    {
        var business = TestBusiness.Register(server);
        ReceivedOnCredit(business, "Pharmaimpex", 300m);
        using var phone = OnFinance(business);

        phone.Press("Поставщикам");
        phone.TapRow("Pharmaimpex");
        // The prompt names the supplier and the remainder of 300. Answering 120 pays part of it.
        Assert.StartsWith($"Pharmaimpex. Остаток {Formats.MoneyText(300m)}.", phone.Prompt("120").Message);

        phone.WaitForText($"Оплата принята: {Formats.MoneyText(120m)} — Pharmaimpex.");
        // The remainder of 300 − 120 = 180 must appear on screen.
        phone.WaitForText(Formats.MoneyText(180m));
        lock (server.State)
        {
            var payable = Assert.Single(Finance(business).Payables.Values);
            // A part payment leaves the payable partly paid, not closed.
            Assert.Equal((120m, 180m, "PartiallyPaid"), (payable.PaidAmount, payable.RemainingAmount, payable.Status));
        }
    }

    [Fact]
    public void Expense_entry_is_added_with_its_category_and_note_and_deleted()
    {
        var business = TestBusiness.Register(server);
        using var phone = OnFinance(business);
        phone.Press("Расходы");
        phone.Press("+ Добавить");
        // The first action sheet picks the kind of entry, and the second picks its category.
        phone.Dialog<ActionSheetArguments>().SetResult("Расход");
        phone.Dialog<ActionSheetArguments>().SetResult("Аренда");
        // The two prompts take the amount, then the note.
        phone.Prompt("1500");
        phone.Prompt("Октябрь");

        phone.WaitForText("Запись добавлена: Аренда.");
        phone.WaitForText("−" + Formats.MoneyText(1500m));
        // The entry's line joins the note with today's date in local time, formatted dd.MM.yyyy.
        Assert.Contains("Октябрь · " + DateTime.Now.ToString("dd.MM.yyyy"), phone.Texts);
        lock (server.State)
        {
            var entry = Assert.Single(Finance(business).Entries.Values);
            Assert.Equal(("Expense", "Аренда", 1500m, "Октябрь"), (entry.Kind, entry.Category, entry.Amount, entry.Note));
        }

        var row = Screen.Find<ListRow>(phone.Page, r => Screen.Texts(r).Contains("Аренда"));
        // The delete button is found by its glyph inside the entry's row. The alert must be
        // accepted before the entry is removed.
        Screen.Click(Screen.Button(row, "\uE5CD"));
        phone.Alert(accept: true);
        phone.WaitForText("Запись удалена.");
        phone.WaitForText("Нет записей за период.");
        lock (server.State) Assert.Empty(Finance(business).Entries);
    }

    [Fact]
    public void Customer_debts_list_the_receipts_sold_on_debt_and_new_ones_also_on_the_quick_page()
    {
        var business = TestBusiness.Register(server);
        // A sale of 4 × 10 = 40 with nothing paid and the payment set to Debt:Farrukh, which is
        // expected to show up as Farrukh's debt of 40.
        server.PostSales(business, new MobileSaleRequest(Guid.NewGuid(), business.StoreId, DateTimeOffset.UtcNow,
            [Sold(Guid.NewGuid(), "Paracetamol 500", 4, 10m)], 40m, null, 0m, "Debt:Farrukh", 0m));
        using var phone = OnFinance(business);
        Assert.Contains(Formats.MoneyText(40m), Screen.Texts(Screen.Find<ListRow>(phone.Page, r => Screen.Texts(r).Contains("Farrukh"))));

        // A new debt asks for the name, the phone number and the amount, in that order.
        phone.Press("+ Новый долг");
        phone.Prompt("Dilshod");
        phone.Prompt("+992 90 123 45 67");
        phone.Prompt("75");
        phone.WaitForText("Долг добавлен: Dilshod.");
        phone.WaitForText("Dilshod");
        Assert.Contains(Formats.MoneyText(75m), Screen.Texts(Screen.Find<ListRow>(phone.Page, r => Screen.Texts(r).Contains("Dilshod"))));

        // The till's debts button opens the quick list of open debts.
        PosPage.ResetSharedState();
        phone.OpenFromMore<PosPage>("Открыть POS");
        // On the till page, the button found by this glyph opens the quick list of open debts.
        Screen.Click(Screen.Button(phone.Page, "\uE7FD"));
        var quick = phone.WaitFor<DebtsQuickPage>(page => Screen.Texts(page).Contains("Dilshod"));
        Assert.Contains("Farrukh", Screen.Texts(quick));
        lock (server.State)
        {
            // The debts are keyed by the debtor's name. The new debt keeps its amount and phone
            // number, and the sold-on-debt receipt gives 40.
            var debts = Finance(business).Debts.Values.ToDictionary(d => d.DebtorName);
            Assert.Equal((75m, "+992 90 123 45 67"), (debts["Dilshod"].RemainingAmount, debts["Dilshod"].DebtorPhone));
            Assert.Equal(40m, debts["Farrukh"].RemainingAmount);
        }
    }

    [Fact]
    public void Payment_of_the_whole_remainder_closes_the_debt()
    {
        var business = TestBusiness.Register(server);
        // The record is kept so that the stored debt can be checked once the page has paid it off.
        var debt = DebtOf(business, "Farrukh", 100m);
        using var phone = OnFinance(business);
        phone.TapRow("Farrukh");
        phone.WaitFor<DebtDetailPage>();

        phone.Press("Принять оплату");
        // The prompt starts with the full remainder of 100, and accepting it as is pays the whole
        // debt.
        Assert.Equal("100", phone.Prompt("100").InitialValue);

        phone.WaitForText("Оплата принята. Долг закрыт.");
        Assert.Contains("Закрыт", phone.Texts);
        Assert.DoesNotContain("Принять оплату", phone.Texts);
        lock (server.State) Assert.Equal((0m, true), (debt.RemainingAmount, debt.ClosedAtUtc is not null));
    }

    [Fact]
    public void Quick_debts_list_shows_the_new_remainder_after_a_payment_on_the_debt_page()
    {
        var business = TestBusiness.Register(server);
        DebtOf(business, "Farrukh", 100m);
        using var phone = server.OwnerPhoneOf(business);
        PosPage.ResetSharedState();
        phone.OpenFromMore<PosPage>("Открыть POS");
        Screen.Click(Screen.Button(phone.Page, "\uE7FD"));
        // Waits for the quick list to finish loading before tapping a row.
        phone.WaitFor<DebtsQuickPage>(page => Screen.Texts(page).Contains("Данные обновлены."));

        phone.TapRow("Farrukh");
        var detail = phone.WaitFor<DebtDetailPage>();
        phone.Press("Принять оплату");
        // 30 is paid out of 100, which leaves 70.
        phone.Prompt("30");
        phone.WaitForText($"Оплата принята: {Formats.MoneyText(30m)}.");
        // Popping the detail page returns to the quick list. The list has to show the new
        // remainder without any other action.
        phone.Host.Run(() => detail.Navigation.PopAsync());

        // The row is matched on both the name and the amount 70, so the old figure of 100 does not
        // count.
        phone.Wait(() => phone.Page is DebtsQuickPage && Screen.All(phone.Page).OfType<ListRow>()
            .Any(r => Screen.Texts(r) is var texts && texts.Contains("Farrukh") && texts.Contains(Formats.MoneyText(70m))), "the new remainder");
    }
}
