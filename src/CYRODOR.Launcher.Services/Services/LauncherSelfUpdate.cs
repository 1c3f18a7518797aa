using Velopack;
using Velopack.Sources;

namespace CYRODOR.Launcher.Services;

/// <summary>
/// Auto-update do launcher pelo Velopack, a partir do feed configurado (só https).
/// </summary>
public static class LauncherSelfUpdate
{
    /// <summary>
    /// Canal do Velopack: "beta" para o canal beta, "win" para os demais.
    /// </summary>
    public static string VelopackChannel(string? channel)
        => channel == "beta" ? "beta" : "win";

    /// <summary>
    /// Downgrades are refused, so a feed with an older version offers nothing. Only the exact,
    /// case-sensitive "beta" maps to the beta channel.
    /// </summary>
    private static UpdateManager Manager(string feedUrl, string? channel) =>
        new(feedUrl, new UpdateOptions { ExplicitChannel = VelopackChannel(channel), AllowVersionDowngrade = false });

    /// <summary>
    /// Update achado na última verificação: DownloadApplyRestartAsync o reutiliza em vez
    /// de consultar o feed outra vez.
    /// </summary>
    private static UpdateInfo? _pending;

    /// <summary>Versão nova do launcher no feed, ou null se nenhuma.</summary>
    public static async Task<string?> CheckAsync(string feedUrl, string? channel)
    {
        // Only an absolute https URL gets past here. The empty default feed fails this check,
        // which is how auto-update is turned off.
        if (!Uri.TryCreate(feedUrl, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
            return null;
        try
        {
            var mgr = Manager(feedUrl, channel);
            if (!mgr.IsInstalled) return null;
            // This overwrites _pending even with null, so after a check that finds nothing,
            // DownloadApplyRestartAsync queries the feed again.
            _pending = await mgr.CheckForUpdatesAsync();
            return _pending?.TargetFullRelease.Version.ToString();
        }
        catch (Exception e)
        {
            AppLog.Info("verificar launcher: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// "Atualizar e reabrir": baixa o update com progresso, aplica e reinicia o launcher
    /// na versão nova.
    /// </summary>
    public static async Task DownloadApplyRestartAsync(string feedUrl, string? channel,
        Action<int> progress, CancellationToken ct = default)
    {
        // There is no https check or try/catch here, so invalid URLs and feed errors reach the
        // caller.
        var mgr = Manager(feedUrl, channel);
        // _pending is reused whatever feedUrl and channel are passed now.
        var info = _pending ?? await mgr.CheckForUpdatesAsync();
        if (info is null) return;                   // já em dia
        await mgr.DownloadUpdatesAsync(info, progress, ct);
        // This hands the update to Velopack and restarts the launcher.
        mgr.ApplyUpdatesAndRestart(info.TargetFullRelease);
    }

    /// <summary>Verifica e baixa (se houver) na inicialização; devolve a versão baixada.</summary>
    public static async Task<string?> CheckAndDownloadAsync(string feedUrl, string? channel = null,
        CancellationToken ct = default)
    {
        if (!Uri.TryCreate(feedUrl, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
            return null;
        try
        {
            var mgr = Manager(feedUrl, channel);
            if (!mgr.IsInstalled) return null;      // rodando do source/portátil: nada a atualizar
            var info = await mgr.CheckForUpdatesAsync();
            if (info is null) return null;
            // _pending is set only after the download completes, so a cancelled or failed download
            // leaves it unchanged.
            await mgr.DownloadUpdatesAsync(info, progress: null, cancelToken: ct);
            _pending = info;
            return info.TargetFullRelease.Version.ToString();
        }
        catch (Exception e)
        {
            AppLog.Info("auto-update do launcher: " + e.Message);
            return null;
        }
    }

    /// <summary>Aplica o update já baixado, se houver, e reinicia o launcher.</summary>
    public static void ApplyAndRestart(string feedUrl, string? channel = null)
    {
        var mgr = Manager(feedUrl, channel);
        // This reads the update already staged on disk by Velopack, not _pending. It does nothing
        // when none is staged.
        var pending = mgr.UpdatePendingRestart;
        if (pending is not null)
            mgr.ApplyUpdatesAndRestart(pending);
    }
}
