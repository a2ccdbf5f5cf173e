/*
 * Static helpers for the main window. They find a companion app executable or its project by
 * probing fixed paths under the base directory, its ancestors and the local application-data
 * folder. They also resolve a business id from an environment variable or a JSON license file, and
 * keep a device id that persists across runs. The rest map enums and dates to Russian display
 * text.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.IO;
using System.Collections.Generic;
using Ixroto.Domain;
using Ixroto.Domain.Network;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Yields paths lazily without checking that they exist, so callers must test each one. The
    /// same path can be yielded more than once, since the first loop pass repeats the first two
    /// candidates.
    /// </summary>
    private static IEnumerable<string> IxrotoAppExecutableCandidates()
    {
        var baseDir = AppContext.BaseDirectory;
        yield return Path.Combine(baseDir, "Ixroto.App.WinUI.exe");
        yield return Path.Combine(baseDir, "Ixroto.App.WinUI", "Ixroto.App.WinUI.exe");

        // BaseDirectory ends with a separator, and GetParent would return that same folder. For
        // example, "C:\x\bin\" is trimmed to "C:\x\bin", whose parent is "C:\x".
        var parent = Directory.GetParent(baseDir.TrimEnd(Path.DirectorySeparatorChar))?.FullName;
        if (parent is not null)
            yield return Path.Combine(parent, "Ixroto.App.WinUI", "Ixroto.App.WinUI.exe");

        var localAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXROTO");
        yield return Path.Combine(localAppData, "current", "Ixroto.App.WinUI", "Ixroto.App.WinUI.exe");
        yield return Path.Combine(localAppData, "Ixroto.App.WinUI.exe");
        yield return Path.Combine(localAppData, "app", "Ixroto.App.WinUI.exe");

        // Walks every ancestor up to the drive root, including source-tree build output folders.
        var current = new DirectoryInfo(baseDir);
        while (current is not null)
        {
            yield return Path.Combine(current.FullName, "Ixroto.App.WinUI.exe");
            yield return Path.Combine(current.FullName, "Ixroto.App.WinUI", "Ixroto.App.WinUI.exe");
            yield return Path.Combine(current.FullName, "src", "Ixroto.App.WinUI", "bin", "Debug",
                "net9.0-windows10.0.19041.0", "Ixroto.App.WinUI.exe");
            yield return Path.Combine(current.FullName, "src", "Ixroto.App.WinUI", "bin", "Release",
                "net9.0-windows10.0.19041.0", "Ixroto.App.WinUI.exe");
            current = current.Parent;
        }
    }

    /// <summary>
    /// Returns the nearest ancestor's project file, or null once the root has been checked without
    /// a match.
    /// </summary>
    private static string? FindIxrotoAppProject()
    {
        var current = new DirectoryInfo(AppContext.BaseDirectory);
        while (current is not null)
        {
            var project = Path.Combine(current.FullName, "src", "Ixroto.App.WinUI", "Ixroto.App.WinUI.csproj");
            if (File.Exists(project))
                return project;

            current = current.Parent;
        }

        return null;
    }

    private static Guid? ResolveBusinessId()
    {
        // The environment variable wins over the file. An unset or malformed value falls through
        // to the file.
        if (Guid.TryParse(Environment.GetEnvironmentVariable("IXROTO_BUSINESS_ID"), out var businessId))
            return businessId;

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXROTO");
        var path = Path.Combine(folder, "ixroto-license.json");
        if (!File.Exists(path))
            return null;

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // A missing property, a non-GUID string or a non-string value all give null, because
            // GetString throws on other value kinds and that is caught below.
            return document.RootElement.TryGetProperty("businessId", out var value) && Guid.TryParse(value.GetString(), out var id)
                ? id
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static string GetOrCreateDeviceId()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXROTO");
        // Ensures the folder exists before the write below. If it already exists, nothing happens.
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "device-id.txt");
        if (File.Exists(path))
        {
            var existing = File.ReadAllText(path).Trim();
            // An empty or whitespace-only file is treated as absent and gets overwritten with a
            // new id.
            if (!string.IsNullOrWhiteSpace(existing))
                return existing;
        }

        // 12 random bytes become 24 lowercase hex characters, so the id is 31 characters long.
        var generated = "device-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        File.WriteAllText(path, generated);
        return generated;
    }

    /// <summary>
    /// Unlisted roles fall back to the enum name.
    /// </summary>
    private static string RoleLabel(UserRole role) => role switch
    {
        UserRole.Admin => "Администратор",
        UserRole.Owner => "Владелец",
        UserRole.Cashier => "Кассир",
        UserRole.Manager => "Менеджер",
        UserRole.Warehouse => "Склад",
        _ => role.ToString()
    };

    private static string KindLabel(PharmacyNodeKind kind) => kind switch
    {
        PharmacyNodeKind.Pharmacy => "Аптека",
        PharmacyNodeKind.CentralWarehouse => "Центральный склад",
        PharmacyNodeKind.LocalWarehouse => "Локальный склад",
        PharmacyNodeKind.Filial => "Филиал",
        _ => kind.ToString()
    };

    private sealed record NavItem(ErpNav Nav, string Label, string Glyph, string AccentKey);

    private sealed record NavGroup(string Header, IReadOnlyList<NavItem> Items);

    /// <summary>
    /// Converts to local time, then uses the current culture's short date and time pattern. Null
    /// shows a fixed "none" text.
    /// </summary>
    private static string FormatDate(DateTimeOffset? value)
        => value is null ? "нет" : value.Value.LocalDateTime.ToString("g", System.Globalization.CultureInfo.CurrentCulture);
}
