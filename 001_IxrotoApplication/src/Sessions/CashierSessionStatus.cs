using Ixroto.Core;
using Ixroto.Domain.Users;
using Ixroto.Domain.Sessions;
using System.Text.Json;
using Ixroto.Application.Tenant;

namespace Ixroto.Application.Sessions;

/// <summary>
/// Numbers follow declaration order, so reordering members renumbers them; Active is the default.
/// </summary>
public enum CashierSessionStatus
{
    Active,
    PendingClose,
    Closed,
    FailedClose
}
