/*
 * Gives the device a persistent identifier: the first call writes a random one to a text file
 * under local application data, and later calls read that file back, trimmed.
 */
namespace Ixroto.App.WinUI;

public static class DeviceIdentity
{
    static readonly string PathValue = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXROTO", "device-id.txt");

    public static string GetOrCreate()
    {
        if (System.IO.File.Exists(PathValue)) return System.IO.File.ReadAllText(PathValue).Trim();
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PathValue)!);
        // 16 random bytes become 32 lowercase hex characters after the win- prefix.
        var id = "win-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        System.IO.File.WriteAllText(PathValue, id);
        return id;
    }
}
