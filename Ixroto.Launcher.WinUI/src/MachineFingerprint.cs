using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Ixroto.Launcher.WinUI;

/// <summary>
/// Identifies the computer for the server's device limit, beside the random DeviceIdentity. It is
/// derived from the machine every time (Windows MachineGuid, machine name, processors) and never
/// stored, so a copied IXROTO folder does not carry it to another computer.
/// </summary>
public static class MachineFingerprint
{
    public static string GetOrCreate()
    {
        string? machineGuid = null;
        try
        {
            if (OperatingSystem.IsWindows())
                machineGuid = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
        }
        catch
        {
            // Without the registry value the other parts still tell machines apart.
        }

        var source = string.Join('|', machineGuid ?? string.Empty, Environment.MachineName, Environment.ProcessorCount, RuntimeInformation.OSArchitecture);
        return "fp-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))).ToLowerInvariant();
    }
}
