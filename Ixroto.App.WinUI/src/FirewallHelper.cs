using System.ComponentModel;
using System.Diagnostics;

namespace Ixroto.App.WinUI;

/// <summary>
/// The Windows firewall rules the phone scanner needs (ScannerPairingDialog): TCP 51337 for the
/// bridge, UDP 51338 for discovery, and a rule for this program. Rules are read and added through
/// netsh; adding them needs the administrator prompt.
/// </summary>
internal static class FirewallHelper
{
    public const int TcpPort = 51337;
    private const string TcpRuleName = "IXROTO phone scanner (TCP)";
    private const string UdpRuleName = "IXROTO phone scanner discovery (UDP)";
    private const string ProgramRuleName = "IXROTO";

    public static bool TcpRuleExists() => RuleExists(TcpRuleName);

    public static bool UdpRuleExists() => RuleExists(UdpRuleName);

    public static bool ProgramRuleExists() => RuleExists(ProgramRuleName);

    /// <summary>
    /// Adds the three rules in one elevated netsh run. Returns false when the prompt is declined or
    /// netsh cannot be started.
    /// </summary>
    public static bool TryCreateElevated()
    {
        var program = Environment.ProcessPath ?? string.Empty;
        var commands = string.Join(" & ",
            $"netsh advfirewall firewall add rule name=\"{TcpRuleName}\" dir=in action=allow protocol=TCP localport={TcpPort}",
            $"netsh advfirewall firewall add rule name=\"{UdpRuleName}\" dir=in action=allow protocol=UDP localport={DesktopScannerBridge.DiscoveryPort}",
            $"netsh advfirewall firewall add rule name=\"{ProgramRuleName}\" dir=in action=allow program=\"{program}\"");
        try
        {
            using var process = Process.Start(new ProcessStartInfo("cmd.exe", "/c " + commands)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            });
            if (process is null) return false;
            process.WaitForExit(30_000);
            return true;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    private static bool RuleExists(string name)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("netsh", $"advfirewall firewall show rule name=\"{name}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            });
            if (process is null) return false;
            process.StandardOutput.ReadToEnd();
            process.WaitForExit(10_000);
            return process.ExitCode == 0;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }
}
