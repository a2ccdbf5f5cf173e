namespace Ixroto.Application.Importing;

/// <summary>
/// The file kinds the stock import takes (as picker extensions) and the names of import sources
/// for messages.
/// </summary>
public static class ImportFormatCatalog
{
    private static readonly string[] Photos = [".jpg", ".jpeg", ".png"];

    /// <summary>Spreadsheets, then photos of a list or an invoice.</summary>
    public static IReadOnlyList<string> All { get; } = [".xlsx", ".csv", .. Photos];

    public static IReadOnlyList<string> PhotoScanFormats() => Photos;

    /// <summary>
    /// "mobile_photo" is a phone photo, "device-file" a file sent from the phone; a file name or an
    /// extension is named by its kind. Anything else is shown as it is.
    /// </summary>
    public static string Describe(string? source)
    {
        var value = (source ?? string.Empty).Trim();
        var extension = value.Contains('.') ? Path.GetExtension(value).ToLowerInvariant() : "." + value.ToLowerInvariant();
        return value.ToLowerInvariant() switch
        {
            "" => "файл",
            "mobile_photo" => "фото с телефона",
            "device-file" => "файл с телефона",
            "photo" or "camera" => "фото",
            _ when extension is ".xlsx" or ".xlsm" => "Excel",
            _ when extension == ".csv" => "CSV",
            _ when Photos.Contains(extension) => "фото",
            _ => value
        };
    }
}
