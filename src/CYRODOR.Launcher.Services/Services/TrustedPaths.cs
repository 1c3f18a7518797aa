using Microsoft.Win32;

namespace CYRODOR.Launcher.Services;

/// <summary>
/// Caminhos confiáveis do AutoCAD (variável TRUSTEDPATHS, guardada no registro em
/// HKCU\Software\Autodesk\AutoCAD\{versão}\{produto}\Profiles\{perfil}\Variables). A pasta do bundle
/// entra em todos os perfis, com "\..." para valer também nas subpastas; sem isso, uma pasta de
/// plugins fora da padrão faz o AutoCAD perguntar antes de carregar o plugin.
/// </summary>
public static class TrustedPaths
{
    private const string Root = @"Software\Autodesk\AutoCAD";
    private const string Name = "TRUSTEDPATHS";

    /// <summary>Acrescenta a pasta (e as subpastas) aos caminhos confiáveis de todos os perfis do AutoCAD.</summary>
    public static void Add(string folder) => Update(v => With(v, folder));

    /// <summary>Tira a pasta dos caminhos confiáveis (desinstalação).</summary>
    public static void Remove(string folder) => Update(v => Without(v, folder));

    /// <summary>Lista com a pasta acrescentada; null se ela já está lá.</summary>
    internal static string? With(string? value, string folder)
    {
        var entry = folder.TrimEnd('\\') + @"\...";
        var list = Split(value);
        if (list.Any(p => Same(p, folder))) return null;
        list.Add(entry);
        return string.Join(";", list);
    }

    /// <summary>Lista sem a pasta; null se ela não estava lá.</summary>
    internal static string? Without(string? value, string folder)
    {
        var list = Split(value);
        return list.RemoveAll(p => Same(p, folder)) > 0 ? string.Join(";", list) : null;
    }

    private static List<string> Split(string? value) =>
        (value ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(p => p != ".").ToList();

    private static bool Same(string entry, string folder) => string.Equals(
        entry.Trim('"').Replace(@"\...", "").TrimEnd('\\'), folder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    private static void Update(Func<string?, string?> change)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var acad = Registry.CurrentUser.OpenSubKey(Root);
        if (acad == null) return;   // AutoCAD nunca aberto por este usuário
        foreach (var release in acad.GetSubKeyNames())
        {
            using var rel = acad.OpenSubKey(release);
            foreach (var product in rel?.GetSubKeyNames() ?? [])
            {
                using var profiles = rel!.OpenSubKey(product + @"\Profiles");
                foreach (var profile in profiles?.GetSubKeyNames() ?? [])
                {
                    using var vars = profiles!.OpenSubKey(profile + @"\Variables", writable: true);
                    if (vars == null) continue;
                    var next = change(vars.GetValue(Name) as string);
                    if (next == null) continue;
                    vars.SetValue(Name, next, RegistryValueKind.String);
                    AppLog.Info($"caminhos confiáveis: {release}\\{product}\\{profile} = {next}");
                }
            }
        }
    }
}
