namespace Ixroto.Application.Importing;

/// <summary>
/// An image to recognise rows from: its bytes, a file name and its content type, checked against
/// the formats the caller accepts.
/// </summary>
public sealed record ImportImageReadRequest(string FileName, byte[] Content, string ContentType)
{
    /// <summary>Reads an image file; a file of another format than those given is refused.</summary>
    public static ImportImageReadRequest FromPath(string path, IReadOnlyList<string> formats)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (!formats.Contains(extension, StringComparer.OrdinalIgnoreCase))
        {
            throw new NotSupportedException($"Формат {extension} не поддерживается. Выберите файл: {string.Join(", ", formats)}.");
        }

        return From(File.ReadAllBytes(path), formats) with { FileName = Path.GetFileName(path) };
    }

    /// <summary>
    /// An image in memory (a camera frame). Its format is told by its first bytes: JPEG or PNG.
    /// </summary>
    public static ImportImageReadRequest From(byte[] content, IReadOnlyList<string> formats)
    {
        var (extension, contentType) = content switch
        {
            [0xFF, 0xD8, 0xFF, ..] => (".jpg", "image/jpeg"),
            [0x89, 0x50, 0x4E, 0x47, ..] => (".png", "image/png"),
            _ => (string.Empty, string.Empty)
        };
        if (extension.Length == 0 || !formats.Any(format => format.Equals(extension, StringComparison.OrdinalIgnoreCase) || (extension == ".jpg" && format.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))))
        {
            throw new NotSupportedException($"Изображение не распознано как {string.Join(", ", formats)}.");
        }

        return new ImportImageReadRequest("photo" + extension, content, contentType);
    }
}
