/*
 * Immutable draft invoice line: product, supplier, quantities, batch, expiry, purchase and sale
 * prices, and an optional package count and piece price.
 */
using Ixroto.Domain;
using Ixroto.Domain.Inventory;

namespace Ixroto.App.WinUI;

public sealed record InvoiceDraftLine(
    Product Product,
    Supplier Supplier,
    decimal PackageQuantity,
    decimal QuantityBase,
    string BatchNumber,
    DateOnly ExpirationDate,
    Money PurchasePackagePrice,
    Money PurchaseUnitCost,
    Money SalePrice,
    int? PackageCount,
    Money? PieceSalePrice);
