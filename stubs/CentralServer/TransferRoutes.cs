// Stand-in for the Ixroto central server, which is not in this repo: stock transfers between the
// stores of a business, and the warehouse transfer-task queue with its proof photos.
namespace Ixroto.Stubs.CentralServer;

public static class TransferRoutes
{
    public const int MaxPhotoBytes = 5 * 1024 * 1024;

    // Transfer-task statuses as the owner app (TransferTaskStatus) reads them.
    private const string PendingApproval = "pending_approval", Approved = "approved", Rejected = "rejected",
        Picking = "picking", Ready = "ready", InTransit = "in_transit", Delivered = "delivered",
        Completed = "completed", Cancelled = "cancelled";

    public static void MapTransferRoutes(this WebApplication app)
    {
        app.MapGet("/api/erp/transfers", (Caller me, ServerState state) => state.Run(() =>
            Results.Ok(me.Business.Transfers.Values.Where(t => Sees(me, t.SourceStoreId, t.DestinationStoreId))
                .OrderByDescending(t => t.RequestedAtUtc).ToList())));

        app.MapPost("/api/erp/transfers", (CreateTransferRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            CheckRoute(me, request.SourceStoreId, request.DestinationStoreId, request.Lines?.Select(l => l.QuantityBase));
            var transfer = NewTransfer(me.Business, me.UserId, request.SourceStoreId, request.DestinationStoreId, state.Now,
                request.Lines!.Select(l => new TransferLineDto(Guid.NewGuid(), l.ProductId, l.LotId, l.QuantityBase)).ToList());
            return Results.Ok(transfer);
        }));

        // Accepting moves the lines' stock from the source store to the destination store.
        app.MapPost("/api/erp/transfers/{transferId:guid}/resolve", (Guid transferId, AcceptTransferRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var business = me.Business;
            if (!business.Transfers.TryGetValue(transferId, out var transfer) || !Sees(me, transfer.SourceStoreId, transfer.DestinationStoreId))
                throw new ApiError(404, $"Transfer {transferId} does not exist.");
            if (transfer.Status != TransferStatus.Requested) throw new ApiError(409, $"Transfer is already {transfer.Status}.");
            if (!request.Accept) return Results.Ok(business.Transfers[transferId] = transfer with { Status = TransferStatus.Rejected });
            foreach (var line in transfer.Lines)
                MoveStock(business, state, transfer.SourceStoreId, transfer.DestinationStoreId, line.ProductId, line.QuantityBase);
            return Results.Ok(business.Transfers[transferId] = transfer with
            {
                Status = TransferStatus.Accepted, AcceptedAtUtc = state.Now, AcceptedByUserId = me.UserId,
            });
        }));

        app.MapGet("/api/erp/transfer-tasks", (Caller me, ServerState state) => state.Run(() =>
            Results.Ok(VisibleTasks(me).OrderByDescending(t => t.CreatedAtUtc).ToList())));

        app.MapGet("/api/erp/transfer-tasks/badge", (Caller me, ServerState state) => state.Run(() =>
        {
            var tasks = VisibleTasks(me).ToList();
            int Count(params string[] statuses) => tasks.Count(t => statuses.Contains(t.Status));
            return Results.Ok(new TransferTaskBadgeDto(Count(PendingApproval), Count(Approved, Picking), Count(Ready), Count(InTransit), Count(Delivered)));
        }));

        app.MapPost("/api/erp/transfer-tasks", (CreateTransferTaskRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            CheckRoute(me, request.SourceStoreId, request.DestinationStoreId, request.Lines?.Select(l => l.QuantityBase));
            var b = me.Business;
            var task = new TransferTaskDto(Guid.NewGuid(), null,
                request.SourceStoreId, b.StoreName(request.SourceStoreId), request.DestinationStoreId, b.StoreName(request.DestinationStoreId),
                PendingApproval, "manual", request.Note, me.Name, null, null, null, null, null, null,
                state.Now, null, null, null, null, null, me.UserId,
                request.Lines!.Select(l => new TransferTaskLineDto(Guid.NewGuid(), l.ProductId, b.ProductName(l.ProductId, state), l.QuantityBase, null)).ToList());
            return Results.Ok(b.Tasks[task.Id] = task);
        }));

        app.MapPost("/api/erp/transfer-tasks/{taskId:guid}/approve", (Guid taskId, Caller me, ServerState state) => state.Run(() =>
        {
            me.Demand(me.Account.ManagesStaff, "approve transfer tasks");
            var task = Step(me, taskId, PendingApproval);
            return Save(me, task with { Status = Approved, ApprovedByName = me.Name, ApprovedAtUtc = state.Now });
        }));
        app.MapPost("/api/erp/transfer-tasks/{taskId:guid}/decline", (Guid taskId, DeclineTransferTaskRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            me.Demand(me.Account.ManagesStaff, "decline transfer tasks");
            var task = Step(me, taskId, PendingApproval);
            return Save(me, task with { Status = Rejected, DeclineReason = NetworkRoutes.Required(request.Reason, "Reason") });
        }));
        app.MapPost("/api/erp/transfer-tasks/{taskId:guid}/start-picking", (Guid taskId, Caller me, ServerState state) => state.Run(() =>
            Save(me, Step(me, taskId, Approved) with { Status = Picking, PickerName = me.Name })));
        app.MapPut("/api/erp/transfer-tasks/{taskId:guid}/lines/{lineId:guid}", (Guid taskId, Guid lineId, SetPickedLineRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var task = Step(me, taskId, Picking);
            if (request.PickedQuantityBase < 0) throw new ApiError(400, "The picked quantity cannot be negative.");
            var line = task.Lines.FirstOrDefault(l => l.Id == lineId) ?? throw new ApiError(404, $"Line {lineId} is not a line of this task.");
            Save(me, task with { Lines = task.Lines.Select(l => l == line ? l with { PickedQuantityBase = request.PickedQuantityBase } : l).ToList() });
            return Results.NoContent();
        }));
        app.MapPost("/api/erp/transfer-tasks/{taskId:guid}/ready", (Guid taskId, Caller me, ServerState state) => state.Run(() =>
        {
            var task = Step(me, taskId, Picking);
            if (task.Lines.Any(l => l.PickedQuantityBase is null)) throw new ApiError(409, "Every line must be picked first.");
            return Save(me, task with { Status = Ready, ReadyAtUtc = state.Now });
        }));
        app.MapPost("/api/erp/transfer-tasks/{taskId:guid}/cancel", (Guid taskId, Caller me, ServerState state) => state.Run(() =>
            Save(me, Step(me, taskId, PendingApproval, Approved, Picking, Ready) with { Status = Cancelled })));

        // kind is the photo slot: "prepare" (packed goods) or "delivery".
        app.MapPost("/api/erp/transfer-tasks/{taskId:guid}/photos", async (Guid taskId, string kind, HttpRequest http, Caller me, ServerState state) =>
        {
            if (kind is not ("prepare" or "delivery")) throw new ApiError(400, "kind must be 'prepare' or 'delivery'.");
            var jpeg = await ReadBodyAsync(http, MaxPhotoBytes);
            return state.Run(() =>
            {
                var task = Step(me, taskId, Approved, Picking, Ready, InTransit, Delivered);
                var photoId = Guid.NewGuid();
                me.Business.TaskPhotos[photoId] = new TaskPhoto(taskId, kind, jpeg, state.Now);
                return Save(me, kind == "prepare" ? task with { PreparePhotoId = photoId } : task with { DeliveryPhotoId = photoId });
            });
        });
        app.MapGet("/api/erp/transfer-tasks/{taskId:guid}/photos/{photoId:guid}", (Guid taskId, Guid photoId, Caller me, ServerState state) => state.Run(() =>
            me.Business.TaskPhotos.TryGetValue(photoId, out var photo) && photo.TaskId == taskId && VisibleTasks(me).Any(t => t.Id == taskId)
                ? Results.File(photo.Jpeg, "image/jpeg")
                : throw new ApiError(404, "No such photo.")));
    }

    public static TransferDto NewTransfer(Business business, Guid userId, Guid sourceId, Guid destinationId, DateTimeOffset now, List<TransferLineDto> lines)
    {
        var transfer = new TransferDto(Guid.NewGuid(), business.Id, sourceId, business.StoreName(sourceId), destinationId,
            business.StoreName(destinationId), TransferStatus.Requested, now, userId, null, null, lines);
        return business.Transfers[transfer.Id] = transfer;
    }

    /// <summary>
    /// Takes the quantity from the source's lots (earliest expiry first, as far as they hold it;
    /// MobileStore.TakeFromLots) into lots of the same batch, expiry and cost at the destination,
    /// whose catalogue gets the source's product when it lacks it. No quantity, nothing moves.
    /// </summary>
    public static void MoveStock(Business business, ServerState state, Guid sourceId, Guid destinationId, Guid productId, decimal quantity)
    {
        var (source, target) = (business.Mobile(sourceId), business.Mobile(destinationId));
        if (source.Products.TryGetValue(productId, out var product) && !target.Products.ContainsKey(productId))
            target.Products[productId] = product with { StoreId = destinationId, ImagePath = null };
        if (quantity <= 0) return;
        foreach (var (lot, moved) in source.TakeFromLots(productId, quantity))
        {
            var arrived = lot with { Id = Guid.NewGuid(), StoreId = destinationId, QuantityBase = moved, ReceivedAtUtc = state.Now };
            target.Lots[arrived.Id] = arrived;
        }
    }

    public static async Task<byte[]> ReadBodyAsync(HttpRequest http, int maxBytes)
    {
        using var buffer = new MemoryStream();
        await http.Body.CopyToAsync(buffer);
        if (buffer.Length == 0) throw new ApiError(400, "The request body is empty.");
        if (buffer.Length > maxBytes) throw new ApiError(413, $"The body is larger than {maxBytes} bytes.");
        return buffer.ToArray();
    }

    private static void CheckRoute(Caller me, Guid sourceId, Guid destinationId, IEnumerable<decimal>? quantities)
    {
        me.Business.Store(sourceId);
        me.Business.Store(destinationId);
        if (sourceId == destinationId) throw new ApiError(400, "Source and destination must differ.");
        if (!Sees(me, sourceId, destinationId)) throw new ApiError(403, "This account works at another store.");
        var list = quantities?.ToList() ?? [];
        if (list.Count == 0 || list.Any(q => q <= 0)) throw new ApiError(400, "At least one line with a positive quantity is required.");
    }

    /// <summary>Business-level accounts see every store; a store-bound account sees its own.</summary>
    private static bool Sees(Caller me, Guid sourceId, Guid destinationId) =>
        me.Account.StoreId == Guid.Empty || me.Account.StoreId == sourceId || me.Account.StoreId == destinationId;

    private static IEnumerable<TransferTaskDto> VisibleTasks(Caller me) =>
        me.Business.Tasks.Values.Where(t => Sees(me, t.SourceStoreId, t.DestinationStoreId));

    /// <summary>The task, if it is in one of the statuses the step starts from; 409 otherwise.</summary>
    private static TransferTaskDto Step(Caller me, Guid taskId, params string[] from)
    {
        var task = VisibleTasks(me).FirstOrDefault(t => t.Id == taskId) ?? throw new ApiError(404, $"Transfer task {taskId} does not exist.");
        return from.Contains(task.Status) ? task : throw new ApiError(409, $"The task is {task.Status}; this step needs {string.Join(" or ", from)}.");
    }

    private static IResult Save(Caller me, TransferTaskDto task) => Results.Ok(me.Business.Tasks[task.Id] = task);
}
