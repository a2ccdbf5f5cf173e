namespace Ixroto.Application.Chat;

/// <summary>
/// The size limits of chat attachments by kind (0 voice note, 1 image, 2 file). The server keeps
/// files of any kind up to 25 MB; a voice note longer than 3 MB is refused before it is sent.
/// </summary>
public static class ChatAttachmentPolicy
{
    public const int MaxVoiceBytes = 3 * 1024 * 1024;
    public const int MaxFileBytes = 25 * 1024 * 1024;

    public static int MaxBytes(int kind) => kind == 0 ? MaxVoiceBytes : MaxFileBytes;
}
