namespace Ixroto.Application.Chat;

/// <summary>
/// The server answered 410 Gone: the attachment existed but is no longer kept.
/// </summary>
public sealed class ChatAttachmentExpiredException : Exception
{
    public ChatAttachmentExpiredException()
        : base("The chat attachment has expired.")
    {
    }
}
