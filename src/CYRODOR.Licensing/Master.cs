/*
 * Derives two stable lowercase hex SHA-256 identifiers, one for the current Windows user and one
 * for the machine. Each is cached in a static field after the first call. When the Windows source
 * is empty or throws, each falls back to environment names. The input is trimmed and upper-cased,
 * and a distinct label prefix makes identical inputs hash differently for user and machine.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace CYRODOR.Licensing;

//Usuário Windows (SID).
internal static class UserId
{
    /// <summary>
    /// Null until the first Hash call, then reused for the life of the process.
    /// </summary>
    static string? _hash;
    public static string Hash()
    {
        if (_hash is not null) return _hash;
        string sid;
        try { sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? ""; }
        catch { sid = ""; }
        if (sid.Length == 0) sid = Environment.UserDomainName + "\\" + Environment.UserName;
        return _hash = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes("cyrodor-user-v1|" + sid.Trim().ToUpperInvariant()))).ToLowerInvariant();
    }
}

//Computador (MachineGuid do Windows).
internal static class MachineId
{
    static string? _hash;
    public static string Hash()
    {
        if (_hash is not null) return _hash;
        string id;
        try
        {
            // Registry64 reads the 64-bit key even from a 32-bit process; off Windows, k is null
            // and id becomes empty.
            using var k = OperatingSystem.IsWindows()
                ? Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography") : null;
            id = k?.GetValue("MachineGuid") as string ?? "";
        }
        catch { id = ""; }
        // A whitespace-only MachineGuid counts as missing too.
        if (id.Trim().Length == 0) id = Environment.MachineName;
        return _hash = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes("cyrodor-machine-v1|" + id.Trim().ToUpperInvariant()))).ToLowerInvariant();
    }
}
