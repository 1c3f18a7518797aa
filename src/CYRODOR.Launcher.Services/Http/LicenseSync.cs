using CYRODOR.Launcher.Services;
using CYRODOR.Licensing;

namespace CYRODOR.Launcher.Http;

/// <summary>Renova a licença deste PC (license/refresh) em segundo plano logo depois do login;
/// a Home mostra o resultado (limite de computadores, sem conexão...).</summary>
public static class LicenseSync
{
    public static Task<RefreshResult>? Last { get; private set; }

    public static void Start(string accessToken)
        => Last = Task.Run(async () =>
        {
            var years = string.Join(",", Prereqs.InstalledYears());
            var r = await LicenseClient.RefreshLicenseAsync(accessToken, Hub.Config.Api.BaseUrl,
                Hub.InstalledPluginVersion() ?? "launcher", years.Length > 0 ? years : "?", "CYRODOR.Launcher/" + Hub.LauncherVersion);
            AppLog.Info($"licença deste PC: {r.Outcome} {r.Message} {r.Detail}");
            return r;
        });
}
