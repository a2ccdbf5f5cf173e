namespace Ixroto.Launcher.WinUI;

/// <summary>
/// A program to start: a built exe, or "dotnet run --project ..." from a source tree
/// (IsDevelopment).
/// </summary>
public sealed record IxrotoLaunchTarget(
    string FileName,
    string Arguments,
    string WorkingDirectory,
    bool UseShellExecute,
    bool IsDevelopment = false)
{
    public string DisplayPath => string.IsNullOrWhiteSpace(Arguments) ? FileName : $"{FileName} {Arguments}";
}
