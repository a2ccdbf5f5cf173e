namespace Ixroto.Application.Chat;

/// <summary>
/// How a chat message is shown in the thread list.
/// </summary>
public static class ChatPolicy
{
    public const int PreviewLength = 80;

    /// <summary>
    /// The body on one line (runs of whitespace become one space), cut to PreviewLength characters
    /// with an ellipsis.
    /// </summary>
    public static string BuildPreview(string body)
    {
        var text = string.Join(' ', (body ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return text.Length <= PreviewLength ? text : text[..(PreviewLength - 1)] + "…";
    }
}
