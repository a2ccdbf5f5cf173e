// Stands in for the device services of MAUI Essentials that the app uses (on a phone: Android
// SharedPreferences, the Keystore-backed secure storage, the app's folders, the network state, the
// device and app descriptions, the clipboard, the browser, the share sheet). Preferences and secure storage are
// kept as JSON files in the data folder.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace Ixroto.Stubs.OwnerHost;

public static class EssentialsStandIns
{
    /// <summary>
    /// Puts the stand-ins behind Preferences.Default, SecureStorage.Default, FileSystem.Current,
    /// Connectivity.Current, DeviceInfo.Current, AppInfo.Current, Clipboard.Default, Launcher.Default,
    /// Share.Default and MainThread, and the camera and file chooser (PhoneMedia) behind MediaPicker.Default and
    /// FilePicker.Default, through the setters MAUI keeps internal for the platform.
    /// </summary>
    public static void Install(string dataFolder, MainLoop loop)
    {
        Directory.CreateDirectory(dataFolder);
        LastOpenedFile = null;
        SetInternal(typeof(Preferences), "SetDefault", new FolderPreferences(Path.Combine(dataFolder, "preferences.json")));
        SetInternal(typeof(SecureStorage), "SetDefault", new FolderSecureStorage(Path.Combine(dataFolder, "secure-storage.json")));
        SetInternal(typeof(FileSystem), "SetCurrent", new FolderFileSystem(dataFolder));
        SetInternal(typeof(Connectivity), "SetCurrent", network = new WifiConnectivity());
        SetInternal(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
        SetInternal(typeof(AppInfo), "SetCurrent", new HostAppInfo());
        SetInternal(typeof(Clipboard), "SetDefault", new MemoryClipboard());
        SetInternal(typeof(Launcher), "SetDefault", new NotingLauncher());
        SetInternal(typeof(Share), "SetDefault", new NotingShare());
        PhoneMedia.Install(SetInternal);
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [new Func<bool>(() => loop.IsMainThread), new Action<Action>(action => loop.Dispatch(action))]);
    }

    private static WifiConnectivity? network;

    /// <summary>
    /// Takes the phone off the network (airplane mode) or back onto Wi-Fi; the app hears of it
    /// through Connectivity.ConnectivityChanged. A started phone is online.
    /// </summary>
    public static void SetOnline(bool online) =>
        (network ?? throw new InvalidOperationException("No phone is started.")).SetOnline(online);

    /// <summary>The last address the app handed to the browser (Launcher.Default), if any.</summary>
    public static Uri? LastOpened { get; private set; }

    /// <summary>
    /// The last file the app handed to the system's installer or viewer (Launcher.Default), with its
    /// type ("" when given without one), if any since the phone started.
    /// </summary>
    public static (string Path, string ContentType)? LastOpenedFile { get; private set; }

    /// <summary>The last request the app handed to the share sheet (Share.Default), if any.</summary>
    public static ShareRequestBase? LastShared { get; private set; }

    private static void SetInternal(Type owner, string method, object implementation) =>
        owner.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!
            .Invoke(null, [implementation]);

    /// <summary>One JSON file of string values; a shared name prefixes the key.</summary>
    private sealed class JsonFileStore(string path)
    {
        private readonly object gate = new();
        private Dictionary<string, string>? values;

        public string? Get(string key)
        {
            lock (gate) return Load().GetValueOrDefault(key);
        }

        public void Set(string key, string? value)
        {
            lock (gate)
            {
                var all = Load();
                if (value is null) all.Remove(key); else all[key] = value;
                File.WriteAllText(path, JsonSerializer.Serialize(all));
            }
        }

        public void Clear(Func<string, bool> match)
        {
            lock (gate)
            {
                var all = Load();
                foreach (var key in all.Keys.Where(match).ToList()) all.Remove(key);
                File.WriteAllText(path, JsonSerializer.Serialize(all));
            }
        }

        private Dictionary<string, string> Load() =>
            values ??= File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
                : new();
    }

    private sealed class FolderPreferences(string path) : IPreferences
    {
        private readonly JsonFileStore store = new(path);

        private static string Key(string key, string? sharedName) => string.IsNullOrEmpty(sharedName) ? key : sharedName + "/" + key;

        public bool ContainsKey(string key, string? sharedName = null) => store.Get(Key(key, sharedName)) is not null;

        public void Remove(string key, string? sharedName = null) => store.Set(Key(key, sharedName), null);

        public void Clear(string? sharedName = null) =>
            store.Clear(key => string.IsNullOrEmpty(sharedName) ? !key.Contains('/') : key.StartsWith(sharedName + "/", StringComparison.Ordinal));

        public void Set<T>(string key, T value, string? sharedName = null) =>
            store.Set(Key(key, sharedName), value switch
            {
                null => null,
                DateTime time => time.ToString("O", CultureInfo.InvariantCulture),
                DateTimeOffset time => time.ToString("O", CultureInfo.InvariantCulture),
                IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString()
            });

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            var text = store.Get(Key(key, sharedName));
            if (text is null) return defaultValue;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            object value = type == typeof(DateTime) ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                : type == typeof(DateTimeOffset) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            return (T)value;
        }
    }

    private sealed class FolderSecureStorage(string path) : ISecureStorage
    {
        private readonly JsonFileStore store = new(path);

        public Task<string?> GetAsync(string key) => Task.FromResult(store.Get(key));

        public Task SetAsync(string key, string value)
        {
            store.Set(key, value);
            return Task.CompletedTask;
        }

        public bool Remove(string key)
        {
            var had = store.Get(key) is not null;
            store.Set(key, null);
            return had;
        }

        public void RemoveAll() => store.Clear(_ => true);
    }

    /// <summary>The app's private folders live under the data folder; the package is the host's output folder.</summary>
    private sealed class FolderFileSystem(string dataFolder) : IFileSystem
    {
        public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(dataFolder, "files")).FullName;

        public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(dataFolder, "cache")).FullName;

        public Task<Stream> OpenAppPackageFileAsync(string filename) =>
            Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

        public Task<bool> AppPackageFileExistsAsync(string filename) =>
            Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    /// <summary>On Wi-Fi with internet access, unless taken off the network.</summary>
    private sealed class WifiConnectivity : IConnectivity
    {
        private bool online = true;

        public IEnumerable<ConnectionProfile> ConnectionProfiles => online ? [ConnectionProfile.WiFi] : [];

        public NetworkAccess NetworkAccess => online ? NetworkAccess.Internet : NetworkAccess.None;

        public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;

        public void SetOnline(bool value)
        {
            if (online == value) return;
            online = value;
            ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));
        }
    }

    private sealed class HostDeviceInfo : IDeviceInfo
    {
        public string Model => "OwnerHost";
        public string Manufacturer => "Ixroto";
        public string Name => "OwnerHost";
        public string VersionString => "14";
        public Version Version => new(14, 0);
        public DevicePlatform Platform => DevicePlatform.Android;
        public DeviceIdiom Idiom => DeviceIdiom.Phone;
        public DeviceType DeviceType => DeviceType.Virtual;
    }

    /// <summary>The app as its package describes it; the version is the app assembly's.</summary>
    private sealed class HostAppInfo : IAppInfo
    {
        public string PackageName => "com.ixroto.owner";
        public string Name => "IXROTO";
        public Version Version { get; } = typeof(Ixroto.Owner.Android.MauiProgram).Assembly.GetName().Version ?? new Version(1, 0);
        public string VersionString => Version.ToString(3);
        public string BuildString => Version.Revision.ToString(CultureInfo.InvariantCulture);
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;

        public void ShowSettingsUI() { }
    }

    /// <summary>
    /// No browser, installer or viewer here: an address the app opens is only noted (<see cref="LastOpened"/>),
    /// and so is a file (<see cref="LastOpenedFile"/>).
    /// </summary>
    private sealed class NotingLauncher : ILauncher
    {
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

        public Task<bool> OpenAsync(Uri uri)
        {
            LastOpened = uri;
            return Task.FromResult(true);
        }

        public Task<bool> OpenAsync(OpenFileRequest request)
        {
            // A file given without its type has it looked up from its name by the platform, which is not here.
            string type;
            try { type = request.File!.ContentType; }
            catch (NotImplementedException) { type = ""; }
            LastOpenedFile = (request.File!.FullPath, type);
            return Task.FromResult(true);
        }

        public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
    }

    /// <summary>No share sheet here: what the app shares is only noted (<see cref="LastShared"/>).</summary>
    private sealed class NotingShare : IShare
    {
        public Task RequestAsync(ShareTextRequest request) => Note(request);

        public Task RequestAsync(ShareFileRequest request) => Note(request);

        public Task RequestAsync(ShareMultipleFilesRequest request) => Note(request);

        private static Task Note(ShareRequestBase request)
        {
            LastShared = request;
            return Task.CompletedTask;
        }
    }

    private sealed class MemoryClipboard : IClipboard
    {
        private string? text;

        public bool HasText => !string.IsNullOrEmpty(text);

        public Task SetTextAsync(string? value)
        {
            text = value;
            ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        public Task<string?> GetTextAsync() => Task.FromResult(text);

        public event EventHandler<EventArgs>? ClipboardContentChanged;
    }
}
