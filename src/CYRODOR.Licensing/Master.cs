using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace CYRODOR.Licensing;

//Usuário Windows (SID).
internal static class UserId
{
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
