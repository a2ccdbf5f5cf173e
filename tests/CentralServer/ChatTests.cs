/*
 * Checks chat on the shared central server: the owner posts into a thread and a store manager
 * reads it, with unread counts, listing by sequence number and attachment download. The second
 * test shortens the server's attachment retention to see an existing attachment refused as
 * expired.
 */
using Ixroto.Application.Chat;
using Ixroto.Domain;

namespace Ixroto.Tests.CentralServer;

[Collection(CentralServerCollection.Name)]
public class ChatTests(CentralServerFixture server)
{
    [Fact]
    public async Task Chat_messages_and_attachments_reach_colleagues_and_unread_counts_follow()
    {
        var owner = await server.OwnerAsync();
        var store = await server.NewStoreAsync(owner);
        var (manager, _) = await server.StaffAsync(owner, store.Id, UserRole.Manager);
        var thread = await owner.CreateChatThreadAsync(new CreateChatThreadRequest("Orders " + Guid.NewGuid().ToString("N")[..4]), default);

        var text = await owner.SendChatMessageAsync(thread.Id, new SendChatMessageRequest("Need 10 boxes"), default);
        var voice = new byte[] { 7, 7, 7, 1 };
        // This message gets sequence 2 after the text at 1; the 3 passed is read back as
        // AttachmentDuration, and the size is the four bytes sent.
        var note = await owner.SendChatAttachmentAsync(thread.Id, 0, "note.ogg", "audio/ogg", voice, 3, default);

        var seen = (await manager.ListChatThreadsAsync(default)).Single(t => t.Id == thread.Id);
        // The preview of an attachment message is its file name with a paperclip prefix, and the
        // manager, who sent nothing, has both messages unread.
        Assert.Equal((2, "📎 note.ogg", 2L), (seen.UnreadCount, seen.LastMessagePreview, seen.LastSeq));
        Assert.Equal(2, (await manager.GetChatUnreadAsync(default)).PerThread[thread.Id]);
        var messages = await manager.ListChatMessagesAsync(thread.Id, 0, 50, default);
        // An attachment message has an empty body.
        Assert.Equal(new[] { "Need 10 boxes", "" }, messages.Select(m => m.Body));
        Assert.Equal((note.AttachmentId, 3, 4L), (messages[1].AttachmentId, messages[1].AttachmentDuration, messages[1].AttachmentSize));
        // Listing after the text's sequence returns only the later message, so that argument is an
        // exclusive lower bound.
        Assert.Equal(note.Seq, Assert.Single(await manager.ListChatMessagesAsync(thread.Id, text.Seq, 50, default)).Seq);

        await manager.MarkChatReadAsync(thread.Id, new MarkChatReadRequest(note.Seq), default);
        // Reading up to the last sequence removes the thread from the unread map instead of
        // leaving a zero entry.
        Assert.False((await manager.GetChatUnreadAsync(default)).PerThread.ContainsKey(thread.Id));
        Assert.Equal(voice, await manager.GetChatAttachmentAsync(note.AttachmentId!.Value, default));
        // An unknown attachment id gives null rather than an exception.
        Assert.Null(await manager.GetChatAttachmentAsync(Guid.NewGuid(), default));
    }

    [Fact]
    public async Task An_attachment_past_its_retention_is_gone()
    {
        var owner = await server.OwnerAsync();
        var thread = await owner.CreateChatThreadAsync(new CreateChatThreadRequest("Photos"), default);
        var photo = await owner.SendChatAttachmentAsync(thread.Id, 1, "shelf.jpg", "image/jpeg", [1, 2], null, default);
        var retention = server.State.ChatAttachmentRetention;
        // Zero retention makes the photo count as expired at once; finally restores the old value
        // because every test on this server shares the state.
        server.State.ChatAttachmentRetention = TimeSpan.Zero;
        try
        {
            await Assert.ThrowsAsync<ChatAttachmentExpiredException>(() => owner.GetChatAttachmentAsync(photo.AttachmentId!.Value, default));
        }
        finally
        {
            server.State.ChatAttachmentRetention = retention;
        }
    }
}
