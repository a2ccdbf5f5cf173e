// Stands in for the phone's camera and its file chooser behind MAUI's MediaPicker and FilePicker
// (on Android the camera app and the system document picker): what the user shoots or chooses is
// handed in first (PhoneCamera.Shoot, PhoneFiles.Choose; the gallery picks the chosen file too);
// when nothing is, the user cancels. A file's content type is taken from its name.
// A FileResult reads its content through a platform part that MAUI keeps internal and leaves
// unimplemented on plain net10.0; PhoneFile supplies it, as Android's file result opens its
// content URI, in a type built at run time in an assembly allowed to see MAUI's internals.
using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Emit;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace Ixroto.Stubs.OwnerHost;

public static class PhoneMedia
{
    public static PhoneCamera Camera { get; } = new();

    public static PhoneFiles Files { get; } = new();

    /// <summary>Puts the camera and the file chooser behind MediaPicker.Default and FilePicker.Default, with nothing handed in yet.</summary>
    internal static void Install(Action<Type, string, object> setInternal)
    {
        Camera.Clear();
        Files.Clear();
        setInternal(typeof(MediaPicker), "SetDefault", Camera);
        setInternal(typeof(FilePicker), "SetDefault", Files);
    }

    /// <summary>A file result whose content is the file at <paramref name="path"/>, of the type its name tells.</summary>
    internal static FileResult File(string path)
    {
        var file = (FileResult)Activator.CreateInstance(PhoneFileType.Value, path)!;
        file.ContentType = new FileExtensionContentTypeProvider().TryGetContentType(path, out var type) ? type : "application/octet-stream";
        return file;
    }

    private static readonly Lazy<Type> PhoneFileType = new(BuildPhoneFile);

    /// <summary>
    /// sealed class PhoneFile(string path) : FileResult(path) { internal override Task&lt;Stream&gt;
    /// PlatformOpenReadAsync() => PhoneMedia.Open(this); }, in an assembly marked
    /// [IgnoresAccessChecksTo("Microsoft.Maui.Essentials")].
    /// </summary>
    private static Type BuildPhoneFile()
    {
        var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Ixroto.Stubs.OwnerHost.PhoneFiles"), AssemblyBuilderAccess.Run);
        var module = assembly.DefineDynamicModule("PhoneFiles");

        var attribute = module.DefineType("System.Runtime.CompilerServices.IgnoresAccessChecksToAttribute",
            TypeAttributes.Public | TypeAttributes.Sealed, typeof(Attribute));
        var attributeCtor = attribute.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, [typeof(string)]);
        var il = attributeCtor.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Call, typeof(Attribute).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, Type.EmptyTypes)!);
        il.Emit(OpCodes.Ret);
        assembly.SetCustomAttribute(new CustomAttributeBuilder(attribute.CreateType()!.GetConstructor([typeof(string)])!, [typeof(FileBase).Assembly.GetName().Name!]));

        var file = module.DefineType("PhoneFile", TypeAttributes.Public | TypeAttributes.Sealed, typeof(FileResult));
        var ctor = file.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, [typeof(string)]);
        il = ctor.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Call, typeof(FileResult).GetConstructor([typeof(string)])!);
        il.Emit(OpCodes.Ret);

        var platformOpen = typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var open = file.DefineMethod(platformOpen.Name, MethodAttributes.Assembly | MethodAttributes.Virtual | MethodAttributes.HideBySig,
            typeof(Task<Stream>), Type.EmptyTypes);
        il = open.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Call, typeof(PhoneMedia).GetMethod(nameof(Open), BindingFlags.Static | BindingFlags.Public)!);
        il.Emit(OpCodes.Ret);
        file.DefineMethodOverride(open, platformOpen);
        return file.CreateType()!;
    }

    /// <summary>The content of a PhoneFile (called by its platform part).</summary>
    public static Task<Stream> Open(FileBase file) => Task.FromResult<Stream>(System.IO.File.OpenRead(file.FullPath));
}

/// <summary>The camera: <see cref="Shoot"/> is the photo the user takes next.</summary>
public sealed class PhoneCamera : IMediaPicker
{
    private readonly ConcurrentQueue<byte[]> photos = new();

    /// <summary>The user takes this JPEG with the next capture the app starts.</summary>
    public void Shoot(byte[] jpeg) => photos.Enqueue(jpeg);

    internal void Clear() => photos.Clear();

    public bool IsCaptureSupported => true;

    /// <summary>The photo is saved in the app's cache folder, as the camera app hands it over.</summary>
    public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null)
    {
        if (!photos.TryDequeue(out var jpeg)) return Task.FromResult<FileResult?>(null);
        var path = Path.Combine(FileSystem.Current.CacheDirectory, $"IMG_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.jpg");
        System.IO.File.WriteAllBytes(path, jpeg);
        return Task.FromResult<FileResult?>(PhoneMedia.File(path));
    }

    /// <summary>The gallery: the user picks the file chosen next (<see cref="PhoneFiles.Choose"/>).</summary>
    public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => PhoneMedia.Files.PickAsync();

    public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) => throw NotHere();

    public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) => throw NotHere();

    public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? options = null) => throw NotHere();

    public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) => throw NotHere();

    private static NotSupportedException NotHere() => new("The phone's stand-in camera only takes and picks single photos.");
}

/// <summary>The document picker: <see cref="Choose"/> is the file the user picks next.</summary>
public sealed class PhoneFiles : IFilePicker
{
    private readonly ConcurrentQueue<string> files = new();

    /// <summary>The user picks the file at this path with the next pick the app starts.</summary>
    public void Choose(string path) => files.Enqueue(path);

    internal void Clear() => files.Clear();

    public Task<FileResult?> PickAsync(PickOptions? options = null) =>
        Task.FromResult(files.TryDequeue(out var path) ? PhoneMedia.File(path) : null);

    public Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) =>
        throw new NotSupportedException("The phone's stand-in file picker picks one file at a time.");
}
