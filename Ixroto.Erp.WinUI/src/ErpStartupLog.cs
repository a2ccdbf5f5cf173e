/*
 * Appends timestamped lines to a crash log under local app data, first halving the file once it
 * exceeds 5 MiB; every failure is swallowed, so Write never throws to callers.
 */
namespace Ixroto.Erp.WinUI;

internal static class ErpStartupLog
{
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IXROTO",
        "ixroto-erp-crash.log");

    private const long MaxLogBytes = 5L * 1024L * 1024L;

    public static void Write(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            TruncateIfOversized();
            File.AppendAllText(LogPath, $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    private static void TruncateIfOversized()
    {
        try
        {
            var info = new FileInfo(LogPath);
            if (!info.Exists || info.Length <= MaxLogBytes)
                return;

            var text = File.ReadAllText(LogPath);
            // This keeps the later half of the characters and then drops the partial line at the
            // cut. For example, a 6,000,000-character log keeps the last 3,000,000 characters from
            // just after their first newline.
            var trimmed = text[(text.Length / 2)..];
            var newline = trimmed.IndexOf('\n');
            if (newline >= 0 && newline + 1 < trimmed.Length)
                trimmed = trimmed[(newline + 1)..];

            File.WriteAllText(LogPath, trimmed);
        }
        catch
        {
        }
    }
}
