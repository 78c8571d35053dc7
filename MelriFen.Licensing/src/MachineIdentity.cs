using System.Security.Cryptography;
using System.Text;

namespace MelriFen.Licensing;

/// <summary>Who this computer is to the licence server.</summary>
public static class MachineIdentity
{
    /// <summary>
    /// A hash of the operating system's machine id, stable across restarts and reinstalls of the
    /// app; hashed so the raw id never leaves the computer.
    /// </summary>
    public static string Fingerprint()
    {
        string? id = null;
        try
        {
            id = OperatingSystem.IsWindows()
                ? Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
                : File.ReadAllText("/etc/machine-id").Trim();
        }
        catch (Exception) { /* fall back to the computer name below */ }
        if (string.IsNullOrWhiteSpace(id)) id = Environment.MachineName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("MelriFen:" + id)));
    }

    /// <summary>The name the machine is listed under on the licence server.</summary>
    public static string DisplayName() => Environment.MachineName;
}
