// Stand-in for the Ixroto central server, which is not in this repo: the owner phone app's finance
// pages (and the till's owner withdrawal) — the summary, income and expense entries, customers'
// debts with their payments, and supplier payables with theirs — kept per business and store
// (ServerState.MobileFinance.cs). A receipt the phones post as sold on debt becomes a debt of
// its debtor, a goods receipt taken on credit a payable to its supplier.
namespace Ixroto.Stubs.CentralServer;

public static class MobileFinanceRoutes
{
    /// <summary>The summary's hand-made income and expense cover this many days up to today.</summary>
    public const int SummaryDays = 30;

    public static void MapMobileFinanceRoutes(this WebApplication app)
    {
        // Debts and payables still open now; income and expense of the last SummaryDays days.
        app.MapGet("/api/mobile/finance/summary", (Caller me, ServerState state) => state.Run(() =>
        {
            var finances = Finances(me);
            var from = MobileScope.Days(SummaryDays, state.Now);
            var entries = finances.SelectMany(f => f.Entries.Values).Where(e => e.OccurredAtUtc >= from).ToList();
            return Results.Ok(new MobileFinanceSummaryDto(state.Now,
                finances.SelectMany(f => f.Debts.Values).Sum(d => Math.Max(0, d.RemainingAmount)),
                finances.SelectMany(f => f.Payables.Values).Sum(p => Math.Max(0, p.RemainingAmount)),
                entries.Where(e => e.Kind == "Income").Sum(e => e.Amount), entries.Where(e => e.Kind == "Expense").Sum(e => e.Amount), Money.SomoniCode));
        }));

        app.MapGet("/api/mobile/finance/entries", (int? days, Caller me, ServerState state) => state.Run(() =>
        {
            var from = MobileScope.Days(Math.Clamp(days ?? 7, 1, 366), state.Now);
            return Results.Ok(Finances(me).SelectMany(f => f.Entries.Values).Where(e => e.OccurredAtUtc >= from)
                .OrderByDescending(e => e.OccurredAtUtc).Select(ToDto).ToList());
        }));

        app.MapPost("/api/mobile/finance/entries", (MobileFinanceEntryRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            DemandFinance(me);
            var store = MobileScope.StoreOf(me, request.StoreId);
            var kind = request.Kind?.Trim() switch
            {
                { } k when k.Equals("Income", StringComparison.OrdinalIgnoreCase) => "Income",
                { } k when k.Equals("Expense", StringComparison.OrdinalIgnoreCase) => "Expense",
                var k => throw new ApiError(400, $"Kind must be Income or Expense, not '{k}'."),
            };
            var entry = new MobileFinanceEntry(Guid.NewGuid(), store.Id, kind, NetworkRoutes.Required(request.Category, "Category"),
                Positive(request.Amount), MobileInventoryRoutes.Trimmed(request.Note), request.OccurredAtUtc ?? state.Now, me.UserId);
            me.Business.Finance(store.Id).Entries[entry.Id] = entry;
            return Results.Ok(ToDto(entry));
        }));

        app.MapDelete("/api/mobile/finance/entries/{entryId:guid}", (Guid entryId, Caller me, ServerState state) => state.Run(() =>
        {
            DemandFinance(me);
            var finance = Finances(me).FirstOrDefault(f => f.Entries.ContainsKey(entryId))
                ?? throw new ApiError(404, $"Entry {entryId} is not an entry of your stores.");
            finance.Entries.Remove(entryId);
            return Results.NoContent();
        }));

        // Open debts, or every debt with includeClosed=true.
        app.MapGet("/api/mobile/finance/debts", (bool? includeClosed, Caller me, ServerState state) => state.Run(() =>
            Results.Ok(Finances(me).SelectMany(f => f.Debts.Values).Where(d => includeClosed == true || d.RemainingAmount > 0)
                .OrderByDescending(d => d.CreatedAtUtc).Select(d => ToDto(me.Business, d)).ToList())));

        app.MapPost("/api/mobile/finance/debts", (MobileDebtRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            DemandFinance(me);
            var store = MobileScope.StoreOf(me, request.StoreId);
            var debt = new MobileDebt(Guid.NewGuid(), store.Id, NetworkRoutes.Required(request.DebtorName, "DebtorName"), MobileInventoryRoutes.Trimmed(request.DebtorPhone),
                Positive(request.Amount), state.Now, request.SaleId, MobileInventoryRoutes.Trimmed(request.Note));
            me.Business.Finance(store.Id).Debts[debt.Id] = debt;
            return Results.Ok(ToDto(me.Business, debt));
        }));

        app.MapPost("/api/mobile/finance/debts/{debtId:guid}/payments", (Guid debtId, MobilePaymentRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            DemandFinance(me);
            var debt = Finances(me).Select(f => f.Debts.GetValueOrDefault(debtId)).OfType<MobileDebt>().FirstOrDefault()
                ?? throw new ApiError(404, $"Debt {debtId} is not a debt of your stores.");
            debt.Payments.Add(Payment(request, debt.RemainingAmount, state.Now));
            return Results.Ok(ToDto(me.Business, debt));
        }));

        app.MapGet("/api/mobile/finance/payables", (Caller me, ServerState state) => state.Run(() =>
            Results.Ok(Finances(me).SelectMany(f => f.Payables.Values).OrderByDescending(p => p.CreatedAtUtc)
                .Select(p => ToDto(me.Business, p)).ToList())));

        app.MapPost("/api/mobile/finance/payables/{payableId:guid}/payments", (Guid payableId, MobilePaymentRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            DemandFinance(me);
            var payable = Finances(me).Select(f => f.Payables.GetValueOrDefault(payableId)).OfType<MobilePayable>().FirstOrDefault()
                ?? throw new ApiError(404, $"Payable {payableId} is not a payable of your stores.");
            payable.Payments.Add(Payment(request, payable.RemainingAmount, state.Now));
            return Results.Ok(ToDto(me.Business, payable));
        }));
    }

    /// <summary>Owners, administrators and managers keep the books; a cashier only reads them.</summary>
    private static void DemandFinance(Caller me) => me.Demand(me.Account.ManagesStaff, "change the store's finance records");

    /// <summary>
    /// The finance records of the stores the caller sees. What was stored elsewhere is booked here
    /// once: a debt for the unpaid part of each receipt posted as sold on debt ("Debt:&lt;debtor&gt;"),
    /// and a payable for each goods receipt taken with one (CreatePayable).
    /// </summary>
    private static List<MobileFinance> Finances(Caller me) => MobileScope.VisibleStores(me).Select(store =>
    {
        var finance = me.Business.Finance(store.Id);
        var owed = me.Business.SalesOf([store.Id], DateTimeOffset.MinValue)
            .Where(s => s.PaymentMethod.StartsWith("Debt", StringComparison.OrdinalIgnoreCase) && s.Total > s.Paid);
        foreach (var sale in owed.Where(s => finance.Debts.Values.All(d => d.SaleId != s.Id)))
        {
            var debtor = sale.PaymentMethod.IndexOf(':') is var colon and >= 0 ? sale.PaymentMethod[(colon + 1)..].Trim() : "";
            var debt = new MobileDebt(Guid.NewGuid(), store.Id, debtor.Length > 0 ? debtor : "Customer", null, sale.Total - sale.Paid,
                sale.CompletedAtUtc, sale.Id, $"Receipt {sale.Id}");
            finance.Debts[debt.Id] = debt;
        }

        var received = me.Business.Mobile(store.Id).GoodsReceipts.Values.Where(r => r.CreatePayable && r.Total > 0);
        foreach (var receipt in received.Where(r => finance.Payables.Values.All(p => p.SourceId != r.Id)))
        {
            var payable = new MobilePayable(Guid.NewGuid(), store.Id, receipt.SupplierName, receipt.Total, receipt.ReceivedAtUtc, receipt.Id);
            finance.Payables[payable.Id] = payable;
        }

        return finance;
    }).ToList();

    private static MobileFinancePayment Payment(MobilePaymentRequest request, decimal remaining, DateTimeOffset now)
    {
        if (remaining <= 0) throw new ApiError(409, "Nothing is left to pay.");
        if (Positive(request.Amount) > remaining) throw new ApiError(400, $"The payment is more than the {remaining:0.##} {Money.SomoniCode} left.");
        return new MobileFinancePayment(request.Amount, MobileInventoryRoutes.Trimmed(request.Note), now);
    }

    private static decimal Positive(decimal amount) => amount > 0 ? amount : throw new ApiError(400, "The amount must be more than zero.");

    private static MobileFinanceEntryDto ToDto(MobileFinanceEntry e) => new(e.Id, e.StoreId, e.Kind, e.Category, e.Amount, Money.SomoniCode, e.Note, e.OccurredAtUtc);

    private static MobileDebtDto ToDto(Business business, MobileDebt d) => new(d.Id, d.StoreId, business.StoreName(d.StoreId), d.DebtorName, d.DebtorPhone,
        d.OriginalAmount, d.PaidAmount, d.RemainingAmount, Money.SomoniCode, d.CreatedAtUtc, d.ClosedAtUtc);

    private static MobilePayableDto ToDto(Business business, MobilePayable p) => new(p.Id, p.StoreId, business.StoreName(p.StoreId), p.SupplierName,
        p.OriginalAmount, p.PaidAmount, p.RemainingAmount, Money.SomoniCode, p.Status, p.CreatedAtUtc);
}

public sealed record MobileFinanceSummaryDto(
    DateTimeOffset GeneratedAtUtc, decimal CustomerDebtTotal, decimal SupplierDebtTotal, decimal ManualIncome, decimal ManualExpense, string Currency);

public sealed record MobileFinanceEntryDto(
    Guid Id, Guid StoreId, string Kind, string Category, decimal Amount, string Currency, string? Note, DateTimeOffset OccurredAtUtc);

public sealed record MobileFinanceEntryRequest(Guid StoreId, string? Kind, string? Category, decimal Amount, string? Note, DateTimeOffset? OccurredAtUtc);

public sealed record MobileDebtDto(
    Guid Id, Guid StoreId, string StoreName, string DebtorName, string? DebtorPhone, decimal OriginalAmount, decimal PaidAmount,
    decimal RemainingAmount, string Currency, DateTimeOffset CreatedAtUtc, DateTimeOffset? ClosedAtUtc);

public sealed record MobileDebtRequest(Guid StoreId, string? DebtorName, string? DebtorPhone, decimal Amount, Guid? SaleId, string? Note);

public sealed record MobilePayableDto(
    Guid Id, Guid StoreId, string StoreName, string SupplierName, decimal OriginalAmount, decimal PaidAmount, decimal RemainingAmount,
    string Currency, string Status, DateTimeOffset CreatedAtUtc);

public sealed record MobilePaymentRequest(decimal Amount, string? Note);
