namespace CYRODOR.Launcher.Services;

/// <summary>
/// Desinstalação do launcher (hook do Velopack, rápido e sem janela): desfaz o que o launcher pôs
/// fora da própria pasta — o plugin que ele instalou e o caminho confiável do bundle no AutoCAD. Um
/// bundle de desenvolvimento e as configurações do usuário ficam.
/// </summary>
public static class UninstallHook
{
    public static void Run()
    {
        try
        {
            var installer = new BundleInstaller(UserPrefs.Load().EffectivePluginsFolder);
            if (!installer.InstalledByLauncher) return;
            TrustedPaths.Remove(installer.BundleDir);
            AppLog.Info("desinstalação do launcher: " + installer.Uninstall().Message);
        }
        catch (Exception ex) { AppLog.Error("desinstalação do launcher", ex); }
    }
}
