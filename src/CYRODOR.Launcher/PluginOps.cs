using System.Windows;
using CYRODOR.Launcher.Models;
using CYRODOR.Launcher.Services;
using Microsoft.Win32;

namespace CYRODOR.Launcher;

/// <summary>
/// O plugin do Advance Steel (o bundle do Hub.Installer) como a Home e a aba Plugin o mostram, e as ações
/// sobre ele: instalar o release ou um .zip, voltar atrás, desinstalar, restaurar o bundle de desenvolvimento.
/// </summary>
public static class PluginOps
{
    /// <summary>Instalado × release mais novo × AutoCAD, com os textos da tela.</summary>
    public sealed record State(BundleInstall Installed, ReleaseInfo? Latest, bool HasUpdate, bool AcadRunning)
    {
        public string Headline => !Installed.Installed ? "O plugin não está instalado"
            : HasUpdate ? $"Versão nova do plugin: {Latest!.Version}"
            : Latest is null ? "O plugin está instalado" : "O plugin está em dia";
        public string InstalledText => Installed.Installed ? "Instalado: " + (Installed.AppVersion ?? "?") : "Não instalado";
        public string AvailableText => Latest is null ? "Nenhuma versão disponível" : "Disponível: " + Latest.Version;
        public string AcadText => AcadRunning
            ? "O AutoCAD está aberto: uma atualização fica pendente até ele fechar."
            : "O AutoCAD está fechado.";
        public string ActionText => !Installed.Installed ? "Instalar" : HasUpdate ? "Atualizar para " + Latest!.Version : "Reinstalar";
    }

    private static DateTimeOffset? _checkedAt;
    private static volatile bool _busy;   // instalação, volta ou desinstalação em curso

    public static State Compute(ReleaseInfo? latest)
    {
        var inst = Hub.Installer.GetInstalled();
        if (latest is not null) _checkedAt ??= DateTimeOffset.Now;
        return new State(inst, latest, AppProducts.HasUpdate(new ProductState(inst.Installed, inst.AppVersion, latest?.Version)),
            BundleInstaller.IsAutoCadRunning());
    }

    /// <summary>Observação sob a versão instalada; null = nada a dizer.</summary>
    public static string? Detail(State s) => s.Installed.Installed && !Hub.Installer.InstalledByLauncher
        ? "bundle de desenvolvimento (não instalado pelo CYRODOR Tools)" : null;

    public static string CheckText => _checkedAt is { } t ? $"Verificado às {t.ToLocalTime():HH:mm}" : "Ainda não verificado";

    /// <summary>Por que não instalar com este plano; null = pode.</summary>
    public static string? BlockReason(PlanStatus? plan)
    {
        if (Hub.IsMock) return null;
        if (plan is null) return "Não foi possível confirmar o seu plano. Verifique a conexão e tente de novo.";
        return AppProducts.Included(plan, AppProducts.PluginAsCode) ? null
            : "O seu plano não inclui o plugin do Advance Steel. Veja a aba Plano.";
    }

    /// <summary>Baixa o pacote do release (sha256 conferido no download) e instala.</summary>
    public static async Task<InstallResult> InstallLatestAsync(ReleaseInfo latest, IProgress<double>? progress = null)
    {
        _busy = true;
        try
        {
            var zip = await Hub.Updates.DownloadPackageAsync(latest, progress);
            return await InstallFileAsync(zip);
        }
        finally { _busy = false; }
    }

    public static Task<InstallResult> InstallFileAsync(string zip) => Task.Run(() => Guard(() => Hub.Installer.Install(zip)));
    public static Task<InstallResult> RollbackAsync() => Task.Run(() => Guard(Hub.Installer.Rollback));
    public static Task<InstallResult> UninstallAsync() => Task.Run(() => Guard(Hub.Installer.Uninstall));
    public static InstallResult RestoreDevBundle() => Guard(Hub.Installer.RestoreDevBundle);
    public static string? LatestDevBackup() => Hub.Installer.LatestDevBackup();

    /// <summary>Marca a operação em curso e, com um bundle do launcher no lugar, mantém a pasta como caminho confiável.</summary>
    private static InstallResult Guard(Func<InstallResult> work)
    {
        _busy = true;
        try
        {
            var result = work();
            if (result.Changed && Hub.Installer.InstalledByLauncher)
                try { TrustedPaths.Add(Hub.Installer.BundleDir); } catch (Exception ex) { AppLog.Error("caminho confiável", ex); }
            return result;
        }
        finally { _busy = false; }
    }

    /// <summary>Escolhe um pacote .zip do plugin; null = cancelou.</summary>
    public static string? PickPackage(Window? owner)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Instalar o plugin de um arquivo",
            Filter = "Pacote do plugin (*.zip)|*.zip",
            InitialDirectory = Hub.Prefs.EffectivePackageFolder,
        };
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }

    public static bool ConfirmUninstall(Window? owner) => MessageBox.Show(owner!,
        "Desinstalar o CYRODOR Tools do Advance Steel? A versão anterior guardada também sai.",
        "Desinstalar", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    /// <summary>
    /// Revisa o plugin no servidor (checkHub: também o plano e a licença deste PC). Com uma operação do plugin em
    /// curso não mexe em nada: devolve o último release e, se notifyIfBusy, avisa.
    /// </summary>
    public static async Task<(ReleaseInfo? release, string summary)> CheckAllAsync(bool notifyIfBusy = true, bool checkHub = true)
    {
        if (_busy)
        {
            const string busy = "uma operação do plugin está em andamento; verifique de novo quando ela terminar.";
            if (notifyIfBusy) MessageBox.Show(MainWindow.Instance!, "Há " + busy, "CYRODOR Tools", MessageBoxButton.OK, MessageBoxImage.Information);
            return (await DataCache.Latest(), busy);
        }
        if (checkHub)
        {
            DataCache.Clear();
            if (Hub.Auth.Current is { } session) Http.LicenseSync.Start(session.AccessToken);
        }
        else DataCache.InvalidateRelease();
        var release = await DataCache.Latest();
        _checkedAt = DateTimeOffset.Now;
        var s = Compute(release);
        var summary = release is null ? DataCache.LatestError ?? "nenhuma versão do plugin publicada neste canal."
            : s.HasUpdate || !s.Installed.Installed ? $"o plugin {release.Version} está disponível."
            : $"plugin {s.Installed.AppVersion} e CYRODOR Tools {Hub.LauncherVersion}.";
        return (release, summary);
    }
}
