namespace Ixroto.Application.Chat;

public sealed record ChatThreadDto(
    Guid Id,
    string Title,
    int UnreadCount,
    string? LastMessagePreview,
    string? LastSenderName,
    DateTimeOffset? LastMessageAtUtc,
    long LastSeq);

/// <summary>
/// Seq orders the messages of one thread. The Attachment members are null for a text message;
/// AttachmentKind 0 is a voice note, AttachmentDuration is in seconds and AttachmentSize in bytes.
/// </summary>
public sealed record ChatMessageDto(
    Guid Id,
    Guid ThreadId,
    long Seq,
    Guid SenderUserId,
    string SenderName,
    string Body,
    DateTimeOffset CreatedAtUtc,
    Guid? AttachmentId = null,
    int? AttachmentKind = null,
    string? AttachmentName = null,
    int? AttachmentDuration = null,
    long? AttachmentSize = null);

/// <summary>
/// Unread counts per thread id; threads without unread messages may be left out.
/// </summary>
public sealed record ChatUnreadDto(
    int Total,
    Dictionary<Guid, int> PerThread);

public sealed record CreateChatThreadRequest(string Title);

public sealed record SendChatMessageRequest(string Body);

/// <summary>
/// Marks every message up to and including UpToSeq as read.
/// </summary>
public sealed record MarkChatReadRequest(long UpToSeq);
