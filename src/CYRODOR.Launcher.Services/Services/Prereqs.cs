namespace CYRODOR.Launcher.Services;

using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

/// <summary>
/// O CYRODOR Tools é para o Advance Steel 2025, 2026 e superiores. Sem o Advance Steel instalado, o
/// plugin não carrega e os comandos do ribbon não aparecem. O launcher detecta o AutoCAD/Advance
/// Steel pelas pastas de instalação e pelo registro de desinstalação e mostra um aviso na tela inicial.
/// </summary>
public static class Prereqs
{
    public const int MinimoAno = 2025;
    public const string AutodeskTrialUrl = "https://www.autodesk.com/products/advance-steel/free-trial";
    public const string MissingText =
        "Advance Steel não encontrado neste computador. O CYRODOR Tools é compatível com o Advance Steel 2025, 2026 e superiores: instale-o antes de usar.";
    public const string Untested2025Text =
        "Advance Steel 2025: versão ainda não testada — pode haver comandos com erro; reporte pelo botão Reportar problema.";

    private static int[]? _years;

    /// <summary>Anos do Advance Steel instalados (detecção leve, no máx. algumas leituras de registro/arquivo).</summary>
    public static IReadOnlyList<int> InstalledYears() => _years ??= Detect();

    /// <summary>Algum Advance Steel compatível (2025+) instalado.</summary>
    public static bool HasCompatible => InstalledYears().Any(y => y >= MinimoAno);
    public static bool Has2026 => InstalledYears().Contains(2026);
    /// <summary>Só tem Advance Steel antigo (2024 ou menos).</summary>
    public static bool OnlyIncompatible => InstalledYears().Count > 0 && !HasCompatible;
    public static bool NoneFound => InstalledYears().Count == 0;

    /// <summary>
    /// True for any year of 2025 or later, not only 2026.
    /// </summary>
    public static bool AdvanceSteel2026Installed() => HasCompatible;

    public static string OldText =>
        "O Advance Steel " + string.Join(", ", InstalledYears()) +
        " não é compatível com esta versão do CYRODOR Tools (o plugin não carrega). Instale o Advance Steel 2025 ou mais novo (pode ser a versão de avaliação) e rode o instalador de novo.";

    public static string DetectedText
    {
        get
        {
            var years = InstalledYears();
            if (years.Count == 0) return "Advance Steel não detectado";
            return "Advance Steel " + string.Join(" e ", years) + (years.Count > 1 ? " detectados" : " detectado")
                + (OnlyIncompatible ? " (não compatível)" : "");
        }
    }

    /// <summary>Aviso 2-3 linhas para a tela inicial: (título, texto, nível) ou null se tudo ok (2025+ sem nada a comunicar).</summary>
    public static (string Title, string Text, string Level)? Notice()
    {
        // Checked first, so OnlyIncompatible below always has at least one year.
        if (NoneFound)
            return ("Advance Steel não encontrado", MissingText, "Error");

        if (OnlyIncompatible)
            return ("Advance Steel " + string.Join("/", InstalledYears()) + " não é compatível", OldText, "Error");

        // The 2025 warning takes priority over the newer-year message, even when years above 2026
        // are also present.
        if (InstalledYears().Contains(2025))
            return (Has2026 ? "Advance Steel 2025 e 2026 encontrados" : "Advance Steel 2025 encontrado", (Has2026 ? "O plugin vale para as duas versões. " : "") + Untested2025Text, "Warn");

        var newer = InstalledYears().Where(y => y > 2026).ToList();
        // Newer years are reported only without 2026. For example, {2026, 2027} gives null.
        if (newer.Count > 0 && !Has2026)
            return ("Advance Steel " + string.Join("/", newer) + " encontrado",
                "Advance Steel " + string.Join("/", newer) + ": mais novo que a versão testada (2026) — o plugin carrega; reporte pelo botão Reportar problema o que der erro.", "Warn");
        return null;
    }

    private static int[] Detect()
    {
        // Removes years found by both folder and registry, and keeps them ascending for the joined
        // texts, e.g. "2024 e 2025".
        var years = new SortedSet<int>();
        try
        {
            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var pd = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // The folder scan covers only 2018–2030. The registry pass can still add any 20xx
            // year.
            for (int y = 2018; y <= 2030; y++)
            {
                // Any one of the three paths counts as installed.
                if (File.Exists(Path.Combine(pf, "Autodesk", "AutoCAD " + y, "ADVS", "ASMgd.dll"))
                    || Directory.Exists(Path.Combine(pf, "Autodesk", "Advance Steel " + y))
                    || Directory.Exists(Path.Combine(pd, "Autodesk", "Advance Steel " + y)))
                    years.Add(y);
            }
        }
        catch { }

        // Runs even if the folder scan threw, and keeps the years already found.
        try
        {
            // Explicit 64-bit view, so a 32-bit process still reads the native Uninstall keys.
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var uninst = machine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (uninst != null)
            {
                foreach (var sub in uninst.GetSubKeyNames())
                {
                    using var k = uninst.OpenSubKey(sub);
                    if (k?.GetValue("DisplayName") is not string name) continue;
                    // DisplayName must match exactly. The year is in group 1 or group 2, depending
                    // on which alternative matched.
                    var m = Regex.Match(name, @"^Autodesk Advance Steel (20\d\d)$|^Advance Steel (20\d\d)$");
                    if (m.Success && int.TryParse(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value, out int y))
                        years.Add(y);
                }
            }
        }
        catch { }

        return years.ToArray();
    }
}
