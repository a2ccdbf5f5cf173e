using System.Text.Json;

namespace Ixroto.App.WinUI;

/// <summary>
/// Which optional POS operations the till offers: manual discount, owner withdrawal, customer
/// return and sale on credit. Saved as JSON in the store's folder, beside its local database; a
/// missing or unreadable file gives every operation switched on.
/// </summary>
public sealed class PosFeatureSettings
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public bool DiscountEnabled { get; set; } = true;

    public bool OwnerWithdrawalEnabled { get; set; } = true;

    public bool ReturnEnabled { get; set; } = true;

    public bool LoanSalesEnabled { get; set; } = true;

    /// <summary>How many days before expiry a lot on the sales floor shows in the reminders.</summary>
    public int ExpiryReminderDays { get; set; } = 60;

    public static PosFeatureSettings Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<PosFeatureSettings>(File.ReadAllText(path), JsonOptions) ?? new PosFeatureSettings()
                : new PosFeatureSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new PosFeatureSettings();
        }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
    }
}
