using System.Text.Json;
using Ixroto.Application.Billing;

namespace Ixroto.Launcher.WinUI;

/// <summary>
/// The licence file %LocalAppData%\IXROTO\ixroto-license.json, shared with the ERP (which writes it
/// too) and the POS (which reads businessId and storeId from it). A missing or unreadable file
/// loads as null.
/// </summary>
public sealed class LicenseCache(string? filePath = null)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static string DefaultPath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXROTO", "ixroto-license.json");

    public string FilePath { get; } = filePath ?? DefaultPath;

    public bool Exists() => File.Exists(FilePath);

    public CachedLicense? Load()
    {
        try
        {
            return Exists() ? JsonSerializer.Deserialize<CachedLicense>(File.ReadAllText(FilePath), JsonOptions) : null;
        }
        catch
        {
            return null;
        }
    }

    public void Save(CachedLicense license)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(license, JsonOptions));
    }
}
