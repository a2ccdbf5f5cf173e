// The warehouse replenishment request and result are the shared ERP contracts under the names the
// phone app gives them.
global using ApplyReplenishmentReq = Ixroto.Application.Erp.ApplyReplenishmentRequest;
global using ApplyReplenishmentTransferLineReq = Ixroto.Application.Erp.ApplyReplenishmentTransferLine;
global using ApplyReplenishmentRes = Ixroto.Application.Erp.ApplyReplenishmentResult;
