using System.Reflection;
using CYRODOR.Launcher.Services.Http;

namespace CYRODOR.Launcher.Services;

/// <summary>
/// Ponto único de montagem dos serviços do BE.
/// Views e ViewModels pedem as interfaces daqui (ou via construtor) e
/// nunca instanciam serviço nenhum, para a troca ser 1 linha no Init().
/// </summary>
public static class Hub
{
    /// <summary>
    /// Stays null until Init runs; it is the only member here typed as nullable for that reason.
    /// </summary>
    public static ApiClient? Api { get; private set; }

    /// <summary>
    /// Aviso que o Boot guarda antes de o shell aparecer; o shell lê daqui assim que sobe.
    /// </summary>
    public static string? StartupNotice { get; set; }

    /// <summary>O BE avisou que o token expirou ou foi revogado — qualquer view escuta.</summary>
    public static event Action? SessionExpired;

    public static LauncherConfig Config { get; private set; } = new();
    public static UserPrefs Prefs { get; private set; } = new();

    public static bool IsMock => Config.Api.UseMock;

    /// <summary>
    /// The null! defaults mean Auth, License, Updates, Changelog and Installer hold null until Init
    /// runs, despite the non-nullable types.
    /// </summary>
    public static IAuthService Auth { get; private set; } = null!;
    public static ILicenseService License { get; private set; } = null!;
    public static IUpdateService Updates { get; private set; } = null!;
    public static IChangelogService Changelog { get; private set; } = null!;

    public static BundleInstaller Installer { get; private set; } = null!;

    /// <summary>
    /// O canal que o BE mandou neste boot ("stable"/"beta"; null = não falou). Fica
    /// guardado aqui e não no Prefs, porque o canal do servidor vale só para este boot.
    /// </summary>
    public static string? ServerChannel { get; set; }

    /// <summary>
    /// Canal efetivo para resolver updates. Vale o que o servidor mandou no boot; sem ele,
    /// o canal fixado na máquina (Prefs); sem nada, o padrão do appsettings (stable).
    /// </summary>
    public static string Channel => ServerChannel ?? Prefs.Channel ?? Config.Updates.Channel;

    public static bool IsBetaBuild =>
        LauncherVersion.Contains("-beta", StringComparison.OrdinalIgnoreCase);

    /// <summary>True se o app foi aberto com --update na linha de comando.</summary>
    public static bool UpdateRequested { get; set; } = Environment.GetCommandLineArgs()
        .Any(a => string.Equals(a, "--update", StringComparison.OrdinalIgnoreCase));

    /// <summary>Versão do launcher: a informacional do assembly, sem o "+sha" que o SDK põe.</summary>
    public static string LauncherVersion { get; } = ReadVersion();

    private static string ReadVersion()
    {
        var asm = typeof(Hub).Assembly;
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // With no informational version, this falls back to a three-part assembly version such as
        // 1.2.3, or "?" when there is none at all.
        if (string.IsNullOrWhiteSpace(info)) return asm.GetName().Version?.ToString(3) ?? "?";
        // For example, "1.4.0-beta+abc123" becomes "1.4.0-beta". A '+' at index 0 keeps the whole
        // string, because the slice would otherwise be empty.
        var i = info.IndexOf('+');
        return i > 0 ? info[..i] : info;
    }

    /// <summary>
    /// Versão do plugin instalado segundo o instalador; sem install válido, null.
    /// </summary>
    public static string? InstalledPluginVersion()
    {
        try
        {
            // Installer can still be null before Init. The ?. and the catch make that case, and
            // any failure inside GetInstalled, read as "no install".
            var i = Installer?.GetInstalled();
            return i is { Installed: true } ? i.AppVersion : null;
        }
        catch { return null; }
    }

    /// <summary>True se o app foi aberto com --mock na linha de comando.</summary>
    public static bool MockRequested(IEnumerable<string>? args = null)
        => (args ?? Environment.GetCommandLineArgs()).Any(a =>
            string.Equals(a, "--mock", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Liga a fiação inteira: ApiClient real sobre o BE + serviços de domínio.
    /// </summary>
    public static void Init()
    {
        Config = LauncherConfig.Load();
        // Init always forces UseMock off, whatever appsettings.json says, so IsMock is false after
        // Init.
        Config.Api.UseMock = false;
        Prefs = UserPrefs.Load();
        // Prefs must be loaded before this line, because the installer folder comes from Prefs.
        Installer = new BundleInstaller(Prefs.EffectivePluginsFolder);

        var api = new ApiClient(Config.Api.BaseUrl, TimeSpan.FromSeconds(Config.Api.TimeoutSeconds));
        Api = api;
        // This relays the client's event through Hub, so views subscribe here without holding the
        // ApiClient.
        api.SessionExpired += () => SessionExpired?.Invoke();
        Auth = new HttpAuthService(api);
        License = new HttpLicenseService(api);
        Updates = new HttpUpdateService(api);
        Changelog = new HttpChangelogService(api);
    }

    /// <summary>
    /// Recria o instalador com a pasta vigente — chame depois de mudar a pasta de
    /// instalação do plugin nos Ajustes.
    /// </summary>
    public static void ReloadInstaller() => Installer = new BundleInstaller(Prefs.EffectivePluginsFolder);
}
