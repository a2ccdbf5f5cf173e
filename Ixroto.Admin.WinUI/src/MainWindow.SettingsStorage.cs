/*
 * Sets the paths for the admin settings file and an updates folder, both under one folder in the
 * user's local application data, plus shared JSON options.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;

namespace Ixroto.Admin.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly string AdminDataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORUADMIN");
    /// <summary>
    /// Both paths derive from the same root, so changing the root moves both.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(AdminDataRoot, "settings.json");
    private static readonly string AdminUpdatesDir = Path.Combine(AdminDataRoot, "updates");

    private sealed partial record AdminSettings(string ApiBase, string AdminKeyProtected);
}
