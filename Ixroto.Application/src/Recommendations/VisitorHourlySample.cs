using System.Security.Cryptography;
using System.Text;

namespace Ixroto.Application.Recommendations;

/// <summary>
/// One hour's visitor count from the door camera, as queued for the central server.
/// </summary>
public sealed record VisitorHourlySample(Guid StoreId, DateTimeOffset HourUtc, int VisitorsIn, Guid? CameraId)
{
    /// <summary>
    /// The same store, hour and count always give the same id, so a repeated sample is deduplicated
    /// by the outbox's idempotency key.
    /// </summary>
    public static Guid BuildEventId(Guid storeId, DateTimeOffset hourUtc, int visitorsIn)
    {
        var text = $"{storeId:N}|{hourUtc.ToUniversalTime():O}|{visitorsIn}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        return new Guid(hash.AsSpan(0, 16));
    }
}

/// <summary>Visitors counted in one UTC hour.</summary>
public sealed record VisitorHourPoint(DateTimeOffset HourUtc, int VisitorsIn);
