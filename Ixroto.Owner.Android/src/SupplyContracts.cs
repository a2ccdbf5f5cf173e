// The supplier cabinet's offers, links and invites are the shared supplier contracts under the
// names the phone app gives them.
global using SupplyCatalogOfferDto = Ixroto.Application.Suppliers.SupplierCatalogOfferDto;
global using SupplyCatalogOfferUpsertRequest = Ixroto.Application.Suppliers.SupplierCatalogOfferUpsertRequest;
global using SupplyLinkDto = Ixroto.Application.Suppliers.SupplierLinkDto;
global using SupplyProfileDto = Ixroto.Application.Suppliers.SupplierProfileDto;
global using RedeemSupplyInviteRequest = Ixroto.Application.Suppliers.RedeemSupplierInviteRequest;
global using SupplyOrderLineRequest = Ixroto.Application.Suppliers.DistributionOrderLineRequest;

namespace Ixroto.Owner.Android;

/// <summary>
/// An order the supplier sends to a linked pharmacy (POST /api/supplier/orders); LinkId is the
/// supplier link to that pharmacy.
/// </summary>
public sealed record CreateSupplyOrderRequest(Guid LinkId, string? Note, IReadOnlyList<SupplyOrderLineRequest> Lines);
