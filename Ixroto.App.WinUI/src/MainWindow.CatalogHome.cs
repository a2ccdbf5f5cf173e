using System;
using System.Collections.Generic;
using System.Linq;
using Ixroto.Application.Recommendations;
using Ixroto.Application.Security;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;
using Ixroto.Domain.Security;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// 31 December 9999 is used as the expiration date for items that never expire in practice.
    /// </summary>
    private static readonly DateOnly LongTermExpirationDate = new(9999, 12, 31);
    private static readonly TimeSpan MinAutoFlushBackoff = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MaxAutoFlushBackoff = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ReferencePullInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan PoisonOutboxAge = TimeSpan.FromHours(24);

    // Разделы навигации: ключ, глиф, заголовок и модуль прав.
    private static readonly (string Key, string Glyph, string Title, AppModule? Module)[] NavCatalog =
    [
        ("dashboard", "\uE80F", "Главная", null),
        ("products", "\uE719", "Товары", AppModule.Products),
        ("sales", "\uE7BF", "Продажи", AppModule.Sales),
        ("pos", "\uE7BD", "Касса", AppModule.Pos),
        ("purchases", "\uE7B8", "Поставки", AppModule.Purchases),
        ("inventory", "\uE8F1", "Склад", AppModule.Inventory),
        ("suppliers", "\uE8D6", "Поставщики", AppModule.Suppliers),
        ("staff", "\uE902", "Сотрудники", AppModule.Staff),
        ("chat", "\uE8BD", "Чат", null),
        ("analytics", "\uE9D9", "Аналитика и финансы", AppModule.Analytics),
        ("recommendations", "", "Рекомендации", AppModule.Analytics),
        ("erp", "\uE825", "Аптеки и склады", AppModule.Erp),
        ("cameras", "\uE714", "Камеры", AppModule.Settings),
        ("settings", "\uE713", "Настройки", AppModule.Settings),
        ("backups", "\uE74E", "Резервные копии", AppModule.Settings),
    ];

    /// <summary>Сумма чека; если итог недоступен — подытог.</summary>
    internal static decimal TransactionAmount(SaleTransaction t)
    {
        // Reading Total can throw, so any failure falls back to Subtotal and the amount shown is
        // never missing.
        try
        {
            return t.Total.Amount;
        }
        catch
        {
            return t.Subtotal.Amount;
        }
    }

    private ProductSalesMetric BuildProductSalesMetric(IGrouping<Guid, SaleLine> group)
    {
        var product = products.FirstOrDefault(x => x.Id == group.Key);
        var quantity = group.Sum(x => x.Quantity);
        var revenue = group.Sum(x => x.LineTotal.Amount);
        // Margin uses the current reference purchase price, not the cost at sale time. A unit
        // price of 120 against a reference of 90 on 3 units gives 90.
        var margin = group.Sum(x => (x.UnitPrice.Amount - ReferencePurchasePrice(x.ProductId)) * x.Quantity);
        // A product no longer in the loaded list keeps the name stored on its first sale line.
        var name = product?.NameRu ?? group.First().ProductNameRu;
        return new ProductSalesMetric(name, group.Key, quantity, revenue, margin);
    }

    private decimal LineMargin(SaleLine x)
    {
        return (x.UnitPrice.Amount - ReferencePurchasePrice(x.ProductId)) * x.Quantity;
    }

    private bool HasLineMovements(SaleLine line)
    {
        // Call this before LineMovements, which indexes the dictionary directly and throws for a
        // line with no entry.
        return currentLineMovements.ContainsKey(line.Id);
    }

    private IEnumerable<InventoryMovement> LineMovements(SaleLine line)
    {
        return currentLineMovements[line.Id];
    }

    /// <summary>Поиск товара по названию, артикулу, штрихкоду, производителю,
    /// дозировке и категории.</summary>
    internal static bool ProductMatchesFilter(Product product, string filter)
    {
        // An empty or blank filter matches every product.
        if (string.IsNullOrWhiteSpace(filter))
        {
            return true;
        }

        return new[] { product.NameRu, product.Sku, product.Barcode, product.Manufacturer, product.Dosage, product.Category }
            .Any(value => SearchMatches(value, filter));
    }

    private bool IsStoreUser(UserAccount x)
    {
        return x.StoreId == storeId;
    }

    private bool IsCurrentUser(UserAccount x)
    {
        // A user also counts as current when the user name matches in this store, ignoring case,
        // even if the id differs.
        return x.Id == currentUser.Id
            || (x.StoreId == storeId && x.UserName.Equals(currentUser.UserName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// TotalCost is the sum for one supplier. A null SupplierId groups suggestions that have no
    /// supplier.
    /// </summary>
    private sealed record RecoOrderGroup(Guid? SupplierId, string SupplierName, IReadOnlyList<ReorderSuggestion> Items, double TotalCost);

    private sealed record RecoSummary(int Positions, double TotalCost, int Stockout, int Dead, int NearExpiry, int TrendingUp);

    // Another copy stands in MainWindow.NestedRecords.cs, the one built.
#if IXROTO_OTHER_VERSION
    private sealed partial record RecoResult
    {
        private readonly IReadOnlyList<RecoOrderGroup> groups;
        private readonly RecoSummary summary;
        private readonly IReadOnlyList<InsightRecommendation> insights;
        private readonly RecommendationSummaryResult recommendationSummary;
    }
#endif
}
