// Stands in for the Android platform types the app's Android host code names (Mono.Android is
// only there with the Android workload): application and activity attributes, contexts, content
// values and resolver, MediaStore, Android.Net.Uri, the JNI handle owner and the build-generated
// resource designer base classes. Called members only. The resolver keeps inserted items as files
// in a folder (Application.Context.ContentResolver.Folder), as a gallery would.
using System.Collections.Concurrent;

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2,
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3,
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800,
        Density = 0x1000,
    }
}

namespace Android.Content
{
    public class Context
    {
        public ContentResolver? ContentResolver { get; protected set; }
    }

    public sealed class ContentValues : IDisposable
    {
        public Dictionary<string, string> Values { get; } = new();

        public void Put(string key, string value) => Values[key] = value;

        public void Dispose() { }
    }

    public sealed class ContentResolver
    {
        private readonly ConcurrentDictionary<string, string> paths = new();

        public ContentResolver(string folder) => Folder = folder;

        /// <summary>Where inserted items are written.</summary>
        public string Folder { get; }

        /// <summary>
        /// Only RelativePath and DisplayName are read here, so a MimeType is dropped where
        /// Android's MediaStore stores it, and the returned item address ends in a random hex
        /// string where MediaStore's ends in a row number.
        /// </summary>
        public Android.Net.Uri? Insert(Android.Net.Uri uri, ContentValues values)
        {
            values.Values.TryGetValue(Android.Provider.MediaStore.MediaColumns.RelativePath, out var relative);
            values.Values.TryGetValue(Android.Provider.MediaStore.IMediaColumns.DisplayName, out var name);
            var directory = Path.Combine(Folder, relative ?? string.Empty);
            Directory.CreateDirectory(directory);
            var item = new Android.Net.Uri($"{uri}/{Guid.NewGuid():N}");
            paths[item.ToString()] = Path.Combine(directory, string.IsNullOrWhiteSpace(name) ? Guid.NewGuid().ToString("N") : name);
            return item;
        }

        /// <summary>
        /// An address that Insert did not return gives null here, where Android's ContentResolver
        /// throws FileNotFoundException.
        /// </summary>
        public Stream? OpenOutputStream(Android.Net.Uri uri) =>
            paths.TryGetValue(uri.ToString(), out var path) ? File.Create(path) : null;
    }
}

namespace Android.App
{
    public class Activity : Android.Content.Context
    {
    }

    public class Application : Android.Content.Context
    {
        private static Android.Content.Context context = new GalleryContext();

        /// <summary>
        /// The handle and ownership are ignored here, where Mono.Android wraps the Java object they
        /// name.
        /// </summary>
        public Application(IntPtr handle, Android.Runtime.JniHandleOwnership ownership)
        {
        }

        /// <summary>
        /// Settable here so a host can swap the gallery folder; in Mono.Android this property can
        /// only be read.
        /// </summary>
        public static Android.Content.Context Context
        {
            get => context;
            set => context = value;
        }

        private sealed class GalleryContext : Android.Content.Context
        {
            public GalleryContext() =>
                ContentResolver = new Android.Content.ContentResolver(Path.Combine(Path.GetTempPath(), "ixroto-gallery"));
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string? Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
    }
}

namespace Android.Net
{
    public sealed class Uri
    {
        private readonly string value;

        public Uri(string value) => this.value = value;

        public override string ToString() => value;
    }
}

namespace Android.OS
{
    /// <summary>The app names this namespace in a using; no member of it is called.</summary>
    public static class Build
    {
    }
}

namespace Android.Provider
{
    public static class MediaStore
    {
        public static class IMediaColumns
        {
            public const string DisplayName = "_display_name";
            public const string MimeType = "mime_type";
        }

        public static class MediaColumns
        {
            public const string RelativePath = "relative_path";
        }

        public static class Images
        {
            public static class Media
            {
                public static Android.Net.Uri ExternalContentUri { get; } = new("content://media/external/images/media");
            }
        }
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    public class Resource
    {
    }

    public class ResourceConstant
    {
    }
}
