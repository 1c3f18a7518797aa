using System.Windows;
using System.Windows.Threading;
using CYRODOR.Launcher.Services;
using CYRODOR.Licensing;

namespace CYRODOR.Launcher;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException += (_, args) => { AppLog.Error("Task não observada", args.Exception); args.SetObserved(); };
        AppDomain.CurrentDomain.UnhandledException += (_, args) => AppLog.Error("Erro fatal" + (args.IsTerminating ? " (encerrando)" : ""), args.ExceptionObject as Exception);

        base.OnStartup(e);

        // Antes de criar a janela: se a inicialização falha, mostra o motivo numa caixa nativa
        // e encerra de forma limpa.
        try { Hub.Init(); }
        catch (Exception ex)
        {
            AppLog.Error("Falha ao iniciar", ex);
            MessageBox.Show("O CYRODOR Tools não conseguiu iniciar: " + ex.Message +
                            "\n\nDetalhes em " + AppLog.FilePath,
                            "CYRODOR Tools", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        ThemeManager.Apply(Hub.Prefs.Theme); // tema antes de qualquer tela aparecer

        // Aplica a atualização baixada na sessão anterior, antes de abrir a janela.
        try
        {
            var pending = Hub.Installer.ApplyPending();
            if (pending.Changed || pending.Pending) Hub.StartupNotice = pending.Message;
        }
        catch (Exception ex)
        {
            AppLog.Error("ApplyPending", ex);
            Hub.StartupNotice = "Não foi possível aplicar a atualização pendente: " + ex.Message;
        }

        // Registra a pasta do pacote instalado como caminho confiável.
        try
        {
            if (!Hub.IsMock && Hub.Installer.InstalledByLauncher)
                TrustedPaths.Add(Hub.Installer.BundleDir);
        }
        catch { /* confiança melhor-esforço */ }

        // Biblioteca de perfis: verificada a cada abertura, em segundo plano.
        try
        {
            if (!Hub.IsMock && Hub.Installer.InstalledByLauncher)
            {
                var impl = Hub.Installer.ImplPath;
                _ = System.Threading.Tasks.Task.Run(() => BibliotecaPerfisInstaller.TalvezInstalar(impl, false));
            }
        }
        catch (Exception ex) { AppLog.Error("biblioteca de perfis", ex); }

        // Detalhamento: mesmo padrão (verificado a cada abertura).
        try
        {
            if (!Hub.IsMock && Hub.Installer.InstalledByLauncher)
            {
                var implDet = Hub.Installer.ImplPath;
                _ = System.Threading.Tasks.Task.Run(() => DetalhamentoInstaller.TalvezInstalar(implDet, false));
                // Modelos de reparo, também em segundo plano.
                _ = System.Threading.Tasks.Task.Run(() => ModelosReparoInstaller.TalvezReparar());
            }
        }
        catch (Exception ex) { AppLog.Error("detalhamento CYRODOR", ex); }

        var w = new MainWindow();
        MainWindow = w;
        w.Show();
    }

    /// <summary>Última rede: erro na UI vira aviso e o launcher segue aberto.</summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        AppLog.Error("Erro na interface", e.Exception);
        e.Handled = true; // o launcher continua vivo; o erro vai pro diário
        try
        {
            var msg = "Algo deu errado: " + e.Exception.Message + "\n\nO launcher continua aberto. Detalhes em " + AppLog.FilePath;
            var owner = MainWindow; // pode ser null (erro antes da MainWindow existir): sem owner = centro da tela, não crash
            if (owner is { IsVisible: true })
                MessageBox.Show(owner, msg, "CYRODOR Tools", MessageBoxButton.OK, MessageBoxImage.Warning);
            else
                MessageBox.Show(msg, "CYRODOR Tools", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch { }
    }
}
