using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CYRODOR.Licensing;

/// <summary>Sessão do Launcher gravada no login, para o plugin e o <c>--license-refresh</c> renovarem sozinhos.</summary>
internal sealed class SessionData
{
    public string Email { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public string ApiBaseUrl { get; set; } = "";
}

/// <summary>
/// Arquivos da licença deste computador (token, sessão, último horário visto), protegidos com DPAPI
/// do usuário atual. Pasta compartilhada entre o Launcher e o plugin; CYRODOR_LICENSE_DIR troca a pasta.
/// </summary>
internal static class LicenseStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("cyrodor-license-v1");

    public static string Folder
    {
        get
        {
            var dir = Environment.GetEnvironmentVariable("CYRODOR_LICENSE_DIR");
            return string.IsNullOrWhiteSpace(dir)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CYRODOR", "License")
                : dir;
        }
    }

    public static void SaveToken(string? token) => Write("license.dat", token ?? "");
    public static string? LoadToken() => Read("license.dat");

    public static void SaveSession(SessionData s) => Write("session.dat", JsonSerializer.Serialize(s));
    public static SessionData? LoadSession()
    {
        try { var j = Read("session.dat"); return j == null ? null : JsonSerializer.Deserialize<SessionData>(j); }
        catch { return null; }
    }

    /// <summary>Horário mais recente já visto (servidor ou relógio local): o relógio voltar não estende a licença.</summary>
    public static void SaveLastSeen(DateTimeOffset t) => Write("lastseen.dat", t.ToString("O", CultureInfo.InvariantCulture));
    public static DateTimeOffset? LoadLastSeen()
        => DateTimeOffset.TryParse(Read("lastseen.dat"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t) ? t : null;

    private static void Write(string name, string text)
    {
        Directory.CreateDirectory(Folder);
        var bytes = Encoding.UTF8.GetBytes(text);
        // DPAPI só existe no Windows; nos outros sistemas (testes em Linux) os bytes ficam sem proteção.
        if (OperatingSystem.IsWindows()) bytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(Path.Combine(Folder, name), bytes);
    }

    private static string? Read(string name)
    {
        var path = Path.Combine(Folder, name);
        if (!File.Exists(path)) return null;
        try
        {
            var bytes = File.ReadAllBytes(path);
            if (OperatingSystem.IsWindows()) bytes = ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch { return null; } // de outro usuário/PC ou corrompido: como se não houvesse
    }
}
