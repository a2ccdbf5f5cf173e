/*
 * Immutable report row giving a product batch's expiration date and its estimated loss as Money.
 */
namespace Ixroto.Domain.Reports;

public sealed record ExpiredMedicineLossReport(
    Guid ProductId,
    string ProductNameRu,
    string BatchNumber,
    DateOnly ExpirationDate,
    Money EstimatedLoss);
