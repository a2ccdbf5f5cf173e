/*
 * Lists cashier session states; Active, being first, is zero and the default.
 */
using System.Text.Json;

namespace Ixroto.Application.Sessions;

public enum CashierSessionStatus
{
    Active,
    PendingClose,
    Closed,
    FailedClose
}
