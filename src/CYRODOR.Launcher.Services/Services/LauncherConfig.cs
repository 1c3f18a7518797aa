/*
 * Reads the launcher's fixed settings from appsettings.json beside the executable, falling back to
 * built-in defaults for anything missing or unreadable; Hub.Init loads it once and builds the API
 * client from the Api section.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CYRODOR.Launcher.Services;

/// <summary>appsettings.json do launcher — ao lado do .exe (configuração fechada, não Prefs).</summary>
public sealed class LauncherConfig
{
    public ApiSection Api { get; set; } = new();
    public UpdatesSection Updates { get; set; } = new();
    public LinksSection Links { get; set; } = new();

    public sealed class ApiSection
    {
        public string BaseUrl { get; set; } = "https://api.launcher-backend.example/";
        /// <summary>
        /// Hub.Init passes this through TimeSpan.FromSeconds, so the default 20 gives a 20-second
        /// client timeout.
        /// </summary>
        public int TimeoutSeconds { get; set; } = 20;
        /// <summary>
        /// Hub.Init sets this to false right after loading, so a true value in the file does not
        /// take effect there.
        /// </summary>
        public bool UseMock { get; set; }
    }

    public sealed class UpdatesSection
    {
        /// <summary>
        /// Last fallback for Hub.Channel, used only when neither the server nor Prefs supplies a
        /// channel.
        /// </summary>
        public string Channel { get; set; } = "stable";
        public string LocalPackageFolder { get; set; } = "";
        /// <summary>Feed do auto-updater do launcher — vazio desliga o auto-update.</summary>
        public string LauncherFeedUrl { get; set; } = "";
    }

    public sealed class LinksSection
    {
        public string Site { get; set; } = "";
        public string Account { get; set; } = "";
        public string Support { get; set; } = "";
    }

    // opções de JSON compartilhadas com o UserPrefs
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static LauncherConfig Load()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        try
        {
            // A missing file, malformed JSON or a null result all yield a fresh default instance.
            if (File.Exists(file))
                return JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(file), Json) ?? new();
        }
        catch { }
        return new();
    }
}
