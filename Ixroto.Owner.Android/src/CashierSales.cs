/*
 * Carries a sales summary payload: generation time, a period label, metrics, top products,
 * per-cashier sales and a dated trend of revenue and receipt counts.
 */
using System;
using System.Collections.Generic;

namespace Ixroto.Owner.Android
{
    public sealed class MobileSalesResponse
    {
        public DateTimeOffset GeneratedAtUtc { get; set; }
        public string Period { get; set; } = "7d";
        public MobileMetrics Metrics { get; set; } = new();
        /// <summary>
        /// Collections start as empty instances rather than null, so readers can iterate them
        /// unless a caller assigns null.
        /// </summary>
        public List<TopProduct> TopProducts { get; set; } = new();
        public List<CashierSales> Cashiers { get; set; } = new();
        public IReadOnlyList<TrendPoint> Trend { get; set; } = Array.Empty<TrendPoint>();
    }

    public sealed record TrendPoint(DateOnly Date, decimal Revenue, int ReceiptCount);
}
