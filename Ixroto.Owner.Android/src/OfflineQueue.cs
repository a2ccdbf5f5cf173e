/*
 * Keeps offline work (sales, goods receipts, session start/end events and barcode scans) in memory
 * lists that are written back to the local store after every change, and replays them to the
 * server when a session token is available. The constructor reloads every list, so the queues
 * survive restarts. The `gate` lock guards list changes and their persistence. A separate
 * semaphore per sync kind keeps two passes of the same kind from running at once.
 * `FlushQueuesAsync` fixes the delivery order: session starts, sales, receipts, session ends, and
 * finally scans through the `FlushScansAsync` callback.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Ixroto.Domain;

namespace Ixroto.Owner.Android;

/// <summary>
/// Persistent offline queue for mobile sales, goods receipts, session events and pending barcode scans.
/// </summary>
public sealed class OfflineQueue
{
    private const string ReceiptsCacheKey = "pendingReceipts";

    /// <summary>
    /// Backing store. Sales and scans use its dedicated methods; receipts, rejected sales and
    /// session events are JSON strings under cache keys.
    /// </summary>
    private readonly IMobileLocalStore store;
    private readonly ApiClient api;
    private readonly SessionState session;
    /// <summary>
    /// Held for every read-copy or mutation of the lists together with the save that follows, so a
    /// snapshot never sees a half-applied change.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Each semaphore admits one pass of its own sync kind. The kinds can still run alongside each
    /// other, and network awaits happen outside `gate`.
    /// </summary>
    private readonly SemaphoreSlim salesFlushGate = new(1, 1);
    private readonly SemaphoreSlim receiptsFlushGate = new(1, 1);

    private const string SessionEventsCacheKey = "pendingSessionEvents";
    private const string RejectedSalesCacheKey = "rejectedSales";
    /// <summary>
    /// Number of sales posted per request. For example, 120 queued sales go out as chunks of 50, 50
    /// and 20.
    /// </summary>
    private const int SalesChunkSize = 50;
    private readonly SemaphoreSlim sessionEventsFlushGate = new(1, 1);

    public OfflineQueue(IMobileLocalStore store, ApiClient api, SessionState session)
    {
        this.store = store;
        this.api = api;
        this.session = session;
        // Sales and scans come from the store's own loaders. The other three lists go through the
        // JSON cache helpers, which return an empty list on a missing, blank or unreadable entry.
        PendingSales.AddRange(store.LoadPendingSales());
        PendingScans.AddRange(store.LoadPendingScans());
        PendingReceipts.AddRange(LoadPendingReceipts());
        RejectedSales.AddRange(LoadRejectedSales());
        PendingSessionEvents.AddRange(LoadPendingSessionEvents());
    }

    public List<PendingMobileSale> PendingSales { get; } = [];
    public List<PendingScan> PendingScans { get; } = [];
    public List<PendingReceipt> PendingReceipts { get; } = [];
    /// <summary>
    /// Sales the server refused outright. They are kept here and persisted instead of being retried
    /// or dropped.
    /// </summary>
    public List<PendingMobileSale> RejectedSales { get; } = [];
    public List<PendingSessionEvent> PendingSessionEvents { get; } = [];
    public event Action<string>? StatusChanged;
    /// <summary>
    /// Optional hook that `FlushQueuesAsync` awaits last. Scan delivery itself happens outside this
    /// class, through `SnapshotScans` and `RemoveDeliveredScans`.
    /// </summary>
    public Func<Task>? FlushScansAsync { get; set; }

    public void EnqueueSale(PendingMobileSale sale)
    {
        lock (gate)
        {
            PendingSales.Add(sale);
            SaveLocked();
        }
    }

    public void EnqueueSessionEvent(PendingSessionEvent evt)
    {
        lock (gate)
        {
            // Only one event per session and kind is kept, so a second "start" for the same
            // session is ignored rather than queued twice.
            if (PendingSessionEvents.Any(e => e.SessionId == evt.SessionId && e.Kind == evt.Kind))
                return;

            PendingSessionEvents.Add(evt);
            SaveSessionEventsLocked();
        }
    }

    public void QueueScan(string barcode)
    {
        // Blank or whitespace barcodes are dropped. Others are stored trimmed, with the current
        // UTC time.
        if (string.IsNullOrWhiteSpace(barcode))
            return;

        lock (gate)
        {
            PendingScans.Add(new PendingScan(barcode.Trim(), DateTimeOffset.UtcNow));
            SaveLocked();
        }
    }

    public void EnqueueReceipt(PendingReceipt receipt)
    {
        lock (gate)
        {
            PendingReceipts.Add(receipt);
            SaveReceiptsLocked();
        }
    }

    public List<PendingScan> SnapshotScans()
    {
        lock (gate)
        {
            // Returns a copy so the caller can deliver scans without holding the lock while new
            // ones are queued.
            return [.. PendingScans];
        }
    }

    public void RemoveDeliveredScans(IReadOnlyList<PendingScan> delivered)
    {
        if (delivered.Count == 0)
            return;

        lock (gate)
        {
            // `List.Remove` drops the first equal item. Scans queued after the snapshot stay in
            // the list.
            foreach (var item in delivered)
                PendingScans.Remove(item);
            SaveLocked();
        }
    }

    /// <summary>
    /// Scans and sales are always written together, so any change to either list rewrites both.
    /// Callers must already hold `gate`.
    /// </summary>
    private void SaveLocked()
    {
        store.SavePendingScans([.. PendingScans]);
        store.SavePendingSales([.. PendingSales]);
    }

    private void SaveReceiptsLocked() =>
        store.SetCache(ReceiptsCacheKey, JsonSerializer.Serialize(PendingReceipts, ApiClient.JsonOptions));

    private List<PendingReceipt> LoadPendingReceipts()
    {
        try
        {
            var cached = store.GetCache(ReceiptsCacheKey);
            return string.IsNullOrWhiteSpace(cached)
                ? []
                : JsonSerializer.Deserialize<List<PendingReceipt>>(cached, ApiClient.JsonOptions) ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Delivers every pending sale in chunks of up to 50. Retryable HTTP/transport errors keep the
    /// rest of the queue; 400/403/404/409/422 dead-letter only the rejected sale so one bad row can
    /// no longer block the whole queue.
    /// </summary>
    public async Task<(bool Ok, string? Status)> SyncPendingSalesAsync(bool silent = false)
    {
        // Without a token nothing is sent. The result is a success only when there is nothing to
        // send.
        if (string.IsNullOrWhiteSpace(session.AccessToken))
        {
            return PendingSales.Count == 0
                ? (true, silent ? null : "Очередь продаж пуста.")
                : (false, silent ? null : "Продажи в очереди. Войдите в IXROTO для отправки.");
        }

        // Sales wait until every queued session start has reached the server.
        if (PendingSessionEvents.Any(e => e.Kind == "start"))
            await SyncPendingSessionEventsAsync("start", silent);
        // Checked again after the start sync, because a failed or retryable start keeps its event
        // queued, and sales must not overtake it.
        if (PendingSessionEvents.Any(e => e.Kind == "start"))
            return (false, silent ? null : "Продажи остались в очереди: начало смены ещё не отправлено.");

        await salesFlushGate.WaitAsync();
        try
        {
            List<PendingMobileSale> batch;
            lock (gate)
            {
                // Works on a copy taken under the lock. Sales enqueued during the pass wait for
                // the next one, and removals go through `RemoveSales` or `DeadLetterSale`.
                batch = [.. PendingSales];
            }

            if (batch.Count == 0)
                return (true, silent ? null : "Очередь продаж пуста.");

            var sent = 0;
            var rejected = 0;
            for (var offset = 0; offset < batch.Count; offset += SalesChunkSize)
            {
                var chunk = batch.GetRange(offset, Math.Min(SalesChunkSize, batch.Count - offset));
                var outcome = await FlushSalesChunkAsync(chunk);
                sent += outcome.Sent;
                rejected += outcome.Rejected;
                // A stop means a transport error or a retryable status. The current chunk and all
                // later chunks stay queued, and the result counts as partly successful if any
                // earlier chunk got through.
                if (!outcome.Continue)
                    return (sent > 0, silent ? null : outcome.StopMessage);
            }

            // This status is returned whether or not `silent` is set. `FlushQueuesAsync` forwards
            // any non-null status through `StatusChanged`.
            if (rejected > 0)
            {
                return (sent > 0,
                    $"{rejected} продаж отклонены сервером — обратитесь в поддержку.");
            }

            return (true, "Мобильные продажи синхронизированы.");
        }
        catch (Exception ex)
        {
            return (false, silent ? null : "Нет связи: продажи остались в очереди. " + Formats.Friendly(ex));
        }
        finally
        {
            salesFlushGate.Release();
        }
    }

    /// <summary>Posts one chunk as a single atomic batch; on rejection splits to find the bad sale.</summary>
    private async Task<ChunkOutcome> FlushSalesChunkAsync(List<PendingMobileSale> chunk)
    {
        HttpResponseMessage response;
        try
        {
            // The whole chunk goes out as one `MobileSaleBatchRequest` tagged with the session's
            // store id. A thrown exception stops the pass without touching the queue.
            response = await api.PostAsJsonRawAsync("/api/mobile/pos/sales",
                new MobileSaleBatchRequest(session.StoreId, chunk));
        }
        catch (Exception ex)
        {
            return ChunkOutcome.Stop("Нет связи: продажи остались в очереди. " + Formats.Friendly(ex));
        }

        using (response)
        {
            if (response.IsSuccessStatusCode)
            {
                // Only a successful response removes the chunk's sales from the persisted queue.
                RemoveSales(chunk);
                return ChunkOutcome.Ok(chunk.Count);
            }

            // These five statuses count as a permanent refusal. Any other non-success status (for
            // example 429 or 5xx) is treated as retryable.
            var rejectedOutright = response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Forbidden
                or HttpStatusCode.NotFound or HttpStatusCode.Conflict or HttpStatusCode.UnprocessableEntity;
            if (!rejectedOutright)
            {
                // Retryable (throttled / server error): keep the whole chunk for next time.
                return ChunkOutcome.Stop(await Formats.ReadErrorAsync(response, "Продажи остались в очереди."));
            }

            if (chunk.Count == 1)
            {
                // A single invalid sale can no longer block the rest of the queue.
                DeadLetterSale(chunk[0]);
                return ChunkOutcome.RejectedOne();
            }

            // The server rejected the whole batch; split it to find and isolate the bad sale(s).
            var sent = 0;
            var rejected = 0;
            foreach (var sale in chunk)
            {
                // Each sale is re-posted as a one-item chunk, so each bad sale ends up
                // dead-lettered alone. For a 50-sale chunk refused because of one sale, the result
                // is Sent 49 and Rejected 1.
                var outcome = await FlushSalesChunkAsync(new List<PendingMobileSale> { sale });
                sent += outcome.Sent;
                rejected += outcome.Rejected;
                if (!outcome.Continue)
                    return outcome with { Sent = sent, Rejected = rejected };
            }

            return ChunkOutcome.Drained(sent, rejected);
        }
    }

    /// <summary>
    /// `Continue` is false only for `Stop`. Its message then becomes the sync status, and `Sent`
    /// and `Rejected` add up across chunks.
    /// </summary>
    private readonly record struct ChunkOutcome(bool Continue, int Sent, int Rejected, string? StopMessage)
    {
        public static ChunkOutcome Ok(int sent) => new(true, sent, 0, null);
        public static ChunkOutcome RejectedOne() => new(true, 0, 1, null);
        public static ChunkOutcome Stop(string message) => new(false, 0, 0, message);
        public static ChunkOutcome Drained(int sent, int rejected) => new(true, sent, rejected, null);
    }

    private void RemoveSales(IReadOnlyList<PendingMobileSale> sales)
    {
        lock (gate)
        {
            foreach (var sale in sales)
                PendingSales.Remove(sale);
            SaveLocked();
        }
    }

    private void DeadLetterSale(PendingMobileSale sale)
    {
        lock (gate)
        {
            // Moves the sale from the live queue to the rejected list, then persists both so a
            // restart does not retry it.
            PendingSales.Remove(sale);
            RejectedSales.Add(sale);
            SaveLocked();
            SaveRejectedSalesLocked();
        }
    }

    private void SaveRejectedSalesLocked() =>
        store.SetCache(RejectedSalesCacheKey, JsonSerializer.Serialize(RejectedSales, ApiClient.JsonOptions));

    private List<PendingMobileSale> LoadRejectedSales()
    {
        try
        {
            var cached = store.GetCache(RejectedSalesCacheKey);
            return string.IsNullOrWhiteSpace(cached)
                ? []
                : JsonSerializer.Deserialize<List<PendingMobileSale>>(cached, ApiClient.JsonOptions) ?? [];
        }
        catch
        {
            return [];
        }
    }

    public async Task<(bool Ok, string? Status)> SyncPendingReceiptsAsync(bool silent = false)
    {
        // Uses the same token gate as sales: a success only when nothing is queued.
        if (string.IsNullOrWhiteSpace(session.AccessToken))
        {
            return PendingReceipts.Count == 0
                ? (true, silent ? null : "Очередь приёмок пуста.")
                : (false, silent ? null : "Приёмки в очереди. Войдите в IXROTO для отправки.");
        }

        await receiptsFlushGate.WaitAsync();
        try
        {
            List<PendingReceipt> batch;
            lock (gate)
            {
                // Receipts are sent one request each, in queue order, from a snapshot.
                batch = [.. PendingReceipts];
            }

            if (batch.Count == 0)
                return (true, silent ? null : "Очередь приёмок пуста.");

            var sent = 0;
            var rejected = 0;
            string? rejectionMessage = null;
            foreach (var receipt in batch)
            {
                try
                {
                    using var response = await api.PostAsJsonRawAsync("/api/mobile/goods-receipt", receipt.Request);
                    var rejectedOutright = response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Forbidden
                        or HttpStatusCode.NotFound or HttpStatusCode.Conflict or HttpStatusCode.UnprocessableEntity;
                    // An outright rejection deletes the receipt from the queue rather than keeping
                    // it aside. Only the last rejection's server message is kept for the final
                    // status.
                    if (rejectedOutright)
                    {
                        rejectionMessage = await Formats.ReadErrorAsync(response, "Приёмка отклонена сервером и удалена из очереди.");
                        RemoveReceipt(receipt);
                        rejected++;
                        continue;
                    }

                    // A retryable status ends the pass. This receipt and the later ones stay
                    // queued, in their order.
                    if (!response.IsSuccessStatusCode)
                    {
                        return (false, silent ? null : await Formats.ReadErrorAsync(response, "Приёмка осталась в очереди."));
                    }
                    RemoveReceipt(receipt);
                    sent++;
                }
                catch (Exception ex)
                {
                    return (false, silent ? null : "Нет связи: приёмки остались в очереди. " + Formats.Friendly(ex));
                }
            }

            // The status reports sent and rejected counts, for example "sent 3, rejected 1",
            // followed by the last rejection message.
            return rejected > 0
                ? (sent > 0, $"Приёмки отправлены: {sent}. Отклонено сервером: {rejected}. {rejectionMessage}")
                : (true, $"Приёмки отправлены: {sent}.");
        }
        finally
        {
            receiptsFlushGate.Release();
        }
    }

    private void RemoveReceipt(PendingReceipt receipt)
    {
        lock (gate)
        {
            PendingReceipts.Remove(receipt);
            SaveReceiptsLocked();
        }
    }

    public async Task SyncPendingSessionEventsAsync(string kind, bool silent = false)
    {
        // Does nothing without a token, and reports nothing to the caller in any case.
        if (string.IsNullOrWhiteSpace(session.AccessToken))
            return;

        await sessionEventsFlushGate.WaitAsync();
        try
        {
            List<PendingSessionEvent> batch;
            lock (gate)
            {
                // Only events of the requested kind are sent, so starts and ends can be flushed at
                // different points in `FlushQueuesAsync`.
                batch = [.. PendingSessionEvents.Where(e => e.Kind == kind)];
            }

            foreach (var evt in batch)
            {
                HttpResponseMessage response;
                try
                {
                    // An "end" event is posted with zero cash and no note. Every other kind is
                    // posted as a session start carrying store, local session and device details.
                    response = evt.Kind == "end"
                        ? await api.PostAsJsonRawAsync("/api/sessions/end", new { sessionId = evt.SessionId, cashInAgorot = 0, closeNote = (string?)null })
                        : await api.PostAsJsonRawAsync("/api/sessions/start", new { storeId = evt.StoreId, localSessionId = evt.SessionId, deviceId = evt.DeviceId, deviceName = evt.DeviceName });
                }
                catch
                {
                    // A transport failure ends the pass quietly. This event and those after it
                    // stay queued.
                    return;
                }

                using (response)
                {
                    var rejectedOutright = response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Forbidden
                        or HttpStatusCode.NotFound or HttpStatusCode.Conflict or HttpStatusCode.UnprocessableEntity;
                    // Both success and outright rejection remove the event, so a refused start no
                    // longer holds back queued sales.
                    if (response.IsSuccessStatusCode || rejectedOutright)
                    {
                        RemoveSessionEvent(evt);
                        continue;
                    }

                    // A retryable status keeps this event and every later one for the next pass.
                    return;
                }
            }
        }
        finally
        {
            sessionEventsFlushGate.Release();
        }
    }

    private void RemoveSessionEvent(PendingSessionEvent evt)
    {
        lock (gate)
        {
            PendingSessionEvents.Remove(evt);
            SaveSessionEventsLocked();
        }
    }

    private void SaveSessionEventsLocked() =>
        store.SetCache(SessionEventsCacheKey, JsonSerializer.Serialize(PendingSessionEvents, ApiClient.JsonOptions));

    private List<PendingSessionEvent> LoadPendingSessionEvents()
    {
        try
        {
            var cached = store.GetCache(SessionEventsCacheKey);
            return string.IsNullOrWhiteSpace(cached)
                ? []
                : JsonSerializer.Deserialize<List<PendingSessionEvent>>(cached, ApiClient.JsonOptions) ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Session starts must reach the server before any queued offline sale that references the
    /// same local session; session ends must follow every sale. This pass walks that order:
    /// pending session starts → sales → receipts → session ends → scans.
    /// </summary>
    public async Task FlushQueuesAsync(bool silent)
    {
        // Read once here, so a token that changes during the pass does not change which steps run.
        var authenticated = !string.IsNullOrWhiteSpace(session.AccessToken);

        if (authenticated && PendingSessionEvents.Any(e => e.Kind == "start"))
            await SyncPendingSessionEventsAsync("start", silent);
        // Taken after the start sync. Any start still queued, or every start when unauthenticated,
        // holds back the sales step.
        var startsPending = PendingSessionEvents.Any(e => e.Kind == "start");

        // Sales wait while any session start is still queued. A failed or partial sales sync does
        // not stop receipts; session ends wait until no sales remain queued.
        if (PendingSales.Count > 0 && authenticated && !startsPending)
        {
            var (_, status) = await SyncPendingSalesAsync(silent);
            if (status is not null)
                StatusChanged?.Invoke(status);
        }

        // Receipts run whether the sales step succeeded, stopped or was skipped.
        if (PendingReceipts.Count > 0 && authenticated)
        {
            var (_, status) = await SyncPendingReceiptsAsync(silent);
            if (status is not null)
                StatusChanged?.Invoke(status);
        }

        // Ends go out only once the sales queue is empty, so a session never closes on the server
        // before its offline sales arrive.
        if (authenticated && PendingSales.Count == 0 && PendingSessionEvents.Any(e => e.Kind == "end"))
            await SyncPendingSessionEventsAsync("end", silent);

        // Scans are attempted even without a token. Any auth check is left to the callback.
        if (FlushScansAsync is not null)
            await FlushScansAsync();
    }
}
