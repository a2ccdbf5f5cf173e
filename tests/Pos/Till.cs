/*
 * Holds one SQLite-backed local store in its own temporary folder and repeats the window's audit
 * and sync steps against it. OpenAsync has to be used rather than the constructor, because the
 * store needs InitializeAsync before any call. AuditAsync chains each entry's hash to the previous
 * one and queues the entry for sync. PushPendingAsync sends one batch of pending outbox entries
 * through Client, which callers must assign and sign in, and SynchronizeAsync repeats that until a
 * push sends nothing.
 */
using System.Text.Json;
using Ixroto.Application;
using Ixroto.Application.Sync;
using Ixroto.Domain;
using Ixroto.Infrastructure.Http;
using Ixroto.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Ixroto.Tests.Pos;

/// <summary>
/// The POS window's local database and server client, set up as MainWindow's constructor does
/// (a SqliteLocalIxrotoStore over a file with the default, pooled connection string), with the
/// steps of MainWindow.Core.cs the jobs share. The WinUI window can't be built here, so these make
/// its calls with the same arguments in the same order: AuditAsync is AddAudit followed by
/// SaveAuditEventsAsync, PushPendingAsync is PushPendingOutboxAsync and SynchronizeAsync is the
/// push loop of SynchronizePendingEventsAsync.
/// </summary>
internal sealed class Till : IDisposable
{
    /// <summary>
    /// At most 200 outbox entries are sent per push.
    /// </summary>
    private const int OutboxBatchSize = 200;
    /// <summary>
    /// The hash of the last entry AuditAsync made on this instance; it is null before the first, so
    /// the first entry has no previous hash.
    /// </summary>
    private string? previousAuditHash;

    private Till(Guid storeId)
    {
        StoreId = storeId;
        Folder = Path.Combine(Path.GetTempPath(), $"ixroto-pos-{Guid.NewGuid():N}");
        Directory.CreateDirectory(Folder);
        DbPath = Path.Combine(Folder, "ixroto-local.db");
        // The default connection string leaves pooling on, which is why Dispose clears the pools
        // before deleting the file.
        Store = new SqliteLocalIxrotoStore(new SqliteConnectionStringBuilder { DataSource = DbPath }.ToString());
    }

    public Guid StoreId { get; }
    public Guid SessionId { get; set; } = Guid.NewGuid();
    public string DeviceId { get; } = "device-" + Guid.NewGuid().ToString("N")[..8];
    public string Folder { get; }
    public string DbPath { get; }
    public SqliteLocalIxrotoStore Store { get; }
    public HttpCentralSyncClient Client { get; set; } = null!;

    public static async Task<Till> OpenAsync(Guid storeId)
    {
        var till = new Till(storeId);
        await till.Store.InitializeAsync();
        return till;
    }

    public Task<PendingSyncSummary> SummaryAsync() => Store.GetPendingSyncSummaryAsync(StoreId);

    public async Task<AuditEvent> AuditAsync(AuditAction action, string entityType, Guid entityId, object payload, Guid? userId)
    {
        var occurredAtUtc = DateTimeOffset.UtcNow;
        var payloadJson = JsonSerializer.Serialize(payload);
        var storeId = StoreId;
        var sessionId = SessionId;
        // The previous hash goes into StableHash alongside the fields and is also stored on the
        // entry.
        var hash = StableHash.Sha256(new { storeId, userId, sessionId, action = action.ToString(), entityType, entityId, occurredAtUtc, payloadJson }, previousAuditHash);
        var audit = new AuditEvent(Guid.NewGuid(), StoreId, userId, SessionId, action, entityType, entityId.ToString(), occurredAtUtc, payloadJson, previousAuditHash, hash);
        previousAuditHash = hash;
        await Store.AddAuditEventAsync(audit);
        // The envelope carries the audit entry as JSON, keyed "audit:" plus its id in N format.
        await Store.EnqueueOutboxAsync(new SyncEventEnvelope(Guid.NewGuid(), StoreId, SessionId, SyncEventType.AuditEvent, nameof(AuditEvent),
            audit.Id, JsonSerializer.Serialize(audit), "audit:" + audit.Id.ToString("N"), audit.OccurredAtUtc));
        return audit;
    }

    public async Task<(bool SignedIn, int Flushed, string? Error)> PushPendingAsync()
    {
        // When not signed in, the outbox is left untouched and the result reports SignedIn false.
        if (!Client.IsAuthenticated)
        {
            return (false, 0, null);
        }

        var pending = await Store.ListPendingOutboxAsync(StoreId, OutboxBatchSize);
        if (pending.Count == 0)
        {
            return (true, 0, null);
        }

        var result = await Client.PushLogoutAsync(new SyncPushRequest(StoreId, SessionId, DeviceId, pending), CancellationToken.None);
        if (!result.Accepted)
        {
            // When the whole batch is refused, nothing is marked; the entries stay pending and the
            // joined messages become the error.
            return (true, 0, string.Join(" ", result.Messages));
        }

        var rejected = result.RejectedEventIds.ToHashSet();
        if (rejected.Count > 0)
        {
            // Rejected events are marked failed with the server's messages; the rest are marked
            // synced at the server's processed time. The returned count includes the rejected
            // ones.
            await Store.MarkOutboxFailedAsync(rejected, string.Join(" ", result.Messages));
        }

        await Store.MarkOutboxSyncedAsync(pending.Where(x => !rejected.Contains(x.Id)).Select(x => x.Id).ToList(), result.ProcessedAt);
        return (true, pending.Count, null);
    }

    public async Task<int> SynchronizeAsync()
    {
        var sent = 0;
        while (true)
        {
            // Pushes until one sends nothing; any error fails the test at once through
            // Assert.Null.
            var (_, flushed, error) = await PushPendingAsync();
            Assert.Null(error);
            if (flushed == 0)
            {
                return sent;
            }

            sent += flushed;
        }
    }

    public void Dispose()
    {
        // Pooled connections can keep the database file open; clearing the pools first lets the
        // folder be deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}
