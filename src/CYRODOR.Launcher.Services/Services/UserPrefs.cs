using System.IO;
using System.Text.Json;

namespace CYRODOR.Launcher.Services;

/// <summary>
/// Estado do LAUNCHER na máquina do usuário (%LocalAppData%\MTA\Launcher\settings.json) —
/// operacional (idioma, tema, pastas), NÃO licença.
/// </summary>
public sealed class UserPrefs
{
    public string? LastEmail { get; set; }        // e-mail no campo de login (nunca a senha)
    public string? PluginsFolder { get; set; }    // null = pasta padrão do Autodesk
    public string? LocalPackageFolder { get; set; } // null = pasta padrão de pacotes
    public string? Channel { get; set; }          // null = canal do appsettings
    public bool InstallWithoutCompatibleAs { get; set; }
    /// <summary>Adiamento da bolha "nova atualização".</summary>
    public DateTimeOffset? UpdateSnoozedUntil { get; set; }
    public string Language { get; set; } = "pt-BR";
    public string? Theme { get; set; }            // "dark" | "light" | null (= dark)

    /// <summary>
    /// settings.json lives in this folder, under LocalApplicationData\CYRODOR\Launcher.
    /// </summary>
    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CYRODOR", "Launcher");
    private static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>Pasta padrão de instalação dos plugins — a do Autodesk em %AppData%.</summary>
    public static string DefaultPluginsFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "ApplicationPlugins");

    /// <summary>
    /// Pasta padrão dos pacotes baixados, visível ao usuário em Documentos; criada já
    /// ao ser consultada.
    /// </summary>
    public static string DefaultPackageFolder => EnsureDir(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CYRODOR Tools", "Pacotes"));

    /// <summary>
    /// A blank or whitespace-only value counts as unset and falls back to the default folder.
    /// </summary>
    public string EffectivePackageFolder => string.IsNullOrWhiteSpace(LocalPackageFolder)
        ? DefaultPackageFolder : LocalPackageFolder;

    /// <summary>
    /// A failure to create the folder is swallowed and the path is still returned, so the folder
    /// may not exist.
    /// </summary>
    private static string EnsureDir(string d)
    { try { Directory.CreateDirectory(d); } catch { } return d; }

    public string EffectivePluginsFolder => string.IsNullOrWhiteSpace(PluginsFolder)
        ? DefaultPluginsFolder : PluginsFolder;

    /// <summary>
    /// A missing file, an unreadable file or bad JSON gives fresh defaults instead of an error.
    /// </summary>
    public static UserPrefs Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<UserPrefs>(File.ReadAllText(FilePath), LauncherConfig.Json) ?? new();
        }
        catch { }
        return new();
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        // Writing to .tmp and then moving it over the real file means an interrupted write leaves
        // the previous settings.json intact. IO errors are not caught and reach the caller.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, LauncherConfig.Json));
        File.Move(tmp, FilePath, overwrite: true);
    }
}
