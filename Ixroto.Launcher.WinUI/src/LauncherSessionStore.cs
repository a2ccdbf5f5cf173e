namespace Ixroto.Launcher.WinUI;

/// <summary>
/// Keeps the owner's bearer token between launcher starts, in
/// %LocalAppData%\IXROTO\launcher-session.txt. Load gives null when there is none.
/// </summary>
public static class LauncherSessionStore
{
    public static string FilePath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXROTO", "launcher-session.txt");

    public static string? Load()
    {
        try
        {
            var token = File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : string.Empty;
            return token.Length == 0 ? null : token;
        }
        catch
        {
            return null;
        }
    }

    public static void Save(string accessToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, accessToken);
    }

    public static void Clear()
    {
        try
        {
            File.Delete(FilePath);
        }
        catch
        {
            // A session that cannot be removed is replaced at the next sign-in.
        }
    }
}
