// Stand-in for the Ixroto central server, which is not in this repo: the staff chat of a business,
// with per-user read marks and attachments that expire after ServerState.ChatAttachmentRetention
// (then 410 Gone; an unknown attachment is 404).
namespace Ixroto.Stubs.CentralServer;

public static class ChatRoutes
{
    public const int MaxAttachmentBytes = 25 * 1024 * 1024;
    public const int MaxBodyLength = 4000;

    public static void MapChatRoutes(this WebApplication app)
    {
        app.MapGet("/api/chat/threads", (Caller me, ServerState state) => state.Run(() =>
            Results.Ok(me.Business.ChatThreads.Values.Select(t => ToDto(t, me.UserId))
                .OrderByDescending(t => t.LastMessageAtUtc ?? DateTimeOffset.MinValue).ToList())));

        app.MapPost("/api/chat/threads", (CreateChatThreadRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var thread = new ChatThread { Id = Guid.NewGuid(), Title = NetworkRoutes.Required(request.Title, "Title"), CreatedAtUtc = state.Now };
            me.Business.ChatThreads[thread.Id] = thread;
            return Results.Ok(ToDto(thread, me.UserId));
        }));

        app.MapGet("/api/chat/threads/{threadId:guid}/messages", (Guid threadId, long? afterSeq, int? limit, Caller me, ServerState state) => state.Run(() =>
            Results.Ok(Thread(me, threadId).Messages.Where(m => m.Seq > (afterSeq ?? 0)).Take(Math.Clamp(limit ?? 100, 1, 500)).ToList())));

        app.MapPost("/api/chat/threads/{threadId:guid}/messages", (Guid threadId, SendChatMessageRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var body = NetworkRoutes.Required(request.Body, "Message");
            if (body.Length > MaxBodyLength) throw new ApiError(400, $"A message is at most {MaxBodyLength} characters.");
            return Results.Ok(Post(state, me, Thread(me, threadId), body, null));
        }));

        app.MapPost("/api/chat/threads/{threadId:guid}/read", (Guid threadId, MarkChatReadRequest request, Caller me, ServerState state) => state.Run(() =>
        {
            var thread = Thread(me, threadId);
            thread.ReadUpTo[me.UserId] = Math.Max(thread.ReadUpTo.GetValueOrDefault(me.UserId), Math.Min(request.UpToSeq, thread.LastSeq));
            return Results.NoContent();
        }));

        app.MapGet("/api/chat/unread", (Caller me, ServerState state) => state.Run(() =>
        {
            var perThread = me.Business.ChatThreads.Values.Select(t => (t.Id, Count: t.UnreadFor(me.UserId)))
                .Where(x => x.Count > 0).ToDictionary(x => x.Id, x => x.Count);
            return Results.Ok(new ChatUnreadDto(perThread.Values.Sum(), perThread));
        }));

        // The raw body is the file; kind, fileName and the optional duration come in the query.
        app.MapPost("/api/chat/threads/{threadId:guid}/attachments", async (Guid threadId, int kind, string fileName, int? duration, HttpRequest http, Caller me, ServerState state) =>
        {
            var bytes = await TransferRoutes.ReadBodyAsync(http, MaxAttachmentBytes);
            return state.Run(() =>
            {
                var thread = Thread(me, threadId);
                var attachment = new ChatAttachment
                {
                    Id = Guid.NewGuid(), ThreadId = thread.Id, Bytes = bytes, CreatedAtUtc = state.Now,
                    ContentType = string.IsNullOrWhiteSpace(http.ContentType) ? "application/octet-stream" : http.ContentType,
                };
                me.Business.ChatAttachments[attachment.Id] = attachment;
                return Results.Ok(Post(state, me, thread, "", (attachment, kind, NetworkRoutes.Required(fileName, "fileName"), duration)));
            });
        });

        app.MapGet("/api/chat/attachments/{attachmentId:guid}", (Guid attachmentId, Caller me, ServerState state) => state.Run(() =>
        {
            if (!me.Business.ChatAttachments.TryGetValue(attachmentId, out var attachment)) return Results.NotFound();
            if (attachment.CreatedAtUtc + state.ChatAttachmentRetention <= state.Now) attachment.Bytes = null;
            return attachment.Bytes is { } bytes ? Results.File(bytes, attachment.ContentType) : Results.StatusCode(StatusCodes.Status410Gone);
        }));
    }

    private static ChatThread Thread(Caller me, Guid threadId) =>
        me.Business.ChatThreads.TryGetValue(threadId, out var thread) ? thread : throw new ApiError(404, $"Chat thread {threadId} does not exist.");

    private static ChatMessageDto Post(ServerState state, Caller me, ChatThread thread, string body,
        (ChatAttachment File, int Kind, string Name, int? Duration)? attachment)
    {
        var message = new ChatMessageDto(Guid.NewGuid(), thread.Id, thread.LastSeq + 1, me.UserId, me.Name, body, state.Now,
            attachment?.File.Id, attachment?.Kind, attachment?.Name, attachment?.Duration, attachment?.File.Bytes?.LongLength);
        thread.Messages.Add(message);
        thread.ReadUpTo[me.UserId] = message.Seq;
        return message;
    }

    private static ChatThreadDto ToDto(ChatThread thread, Guid userId)
    {
        var last = thread.Messages.LastOrDefault();
        var preview = last is null ? null : last.AttachmentName is { } name ? $"📎 {name}" : last.Body.Length > ChatPolicy.PreviewLength ? last.Body[..ChatPolicy.PreviewLength] + "…" : last.Body;
        return new ChatThreadDto(thread.Id, thread.Title, thread.UnreadFor(userId), preview, last?.SenderName, last?.CreatedAtUtc, thread.LastSeq);
    }
}
