using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using CYRODOR.Launcher.Services;
using CYRODOR.Launcher.Views;

namespace CYRODOR.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set by each constructed window, so the most recent one wins. Program.OnUpdateSignal uses it
    /// to tell whether a window exists yet.
    /// </summary>
    public static MainWindow? Instance { get; private set; }
    /// <summary>
    /// True only while Navigate checks a nav button itself, so Nav_Checked does not build a second
    /// view and navigate again.
    /// </summary>
    private bool _syncingNav;
    /// <summary>
    /// Holds the login state from the previous Navigate call, so the catalog preload runs once per
    /// logged-out to logged-in transition.
    /// </summary>
    private bool _wasLogged;

    public MainWindow()
    {
        Instance = this;
        InitializeComponent();
        VersionText.Text = $"CYRODOR Tools {Hub.LauncherVersion}" + (Hub.IsBetaBuild ? "  ·  BETA" : "");
        ModeBadge.Visibility = Hub.IsMock ? Visibility.Visible : Visibility.Collapsed;
        if (!Hub.IsMock)
            // mostra pra onde o cliente está realmente apontando, sem ter que abrir o appsettings.json
            ModeBadge.ToolTip = "Servidor: " + Hub.Config.Api.BaseUrl;
        UpdateThemeButton();
        ThemeManager.Changed += UpdateThemeButton;
        SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(this);
        Navigate(new LoginView());

        Loaded += async (_, _) =>
        {
            // Checa atualização em paralelo ao login (não atrasa a tela de entrada),
            // só depois de 20s e só se ainda não houver sessão.
            await Task.Delay(20000);
            // The 20 s wait can end after a login has happened, so the session is checked again
            // only now.
            if (Hub.Auth.Current is null)
                await UpdateWindow.CheckAndPromptAsync(this, playSound: false);
        };

        // atualização em segundo plano: a cada 4h com o app aberto.
        var updateTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(4) };
        updateTimer.Tick += async (_, _) =>
        {
            // The timer keeps ticking while logged out and simply skips those ticks.
            if (Hub.Auth.Current is null) return;   // nada de modal por cima da tela de login
            if (Host.Content is HomeView home) await home.CheckAsync(interactive: false);
            else await PluginOps.CheckAllAsync(notifyIfBusy: false);
        };
        updateTimer.Start();

        // sessão expirada (algum pedido autenticado respondeu 401): volta pra tela de login
        // dentro do app, com o aviso na caixinha que aparece em seguida.
        Hub.SessionExpired += OnSessionExpired;
        // Hub is static and holds this handler, so without this a closed window would stay alive
        // and still try to navigate.
        Closed += (_, _) => Hub.SessionExpired -= OnSessionExpired;
    }

    private void OnSessionExpired()
    {
        // pode vir de qualquer thread — volta pra UI antes de mexer em nada
        Dispatcher.BeginInvoke(() =>
        {
            // Several 401 responses can queue this callback. Only the first one finds a session,
            // so logout and the notice happen once.
            if (Hub.Auth.Current is null) return;   // já saiu por conta própria enquanto o pedido rodava
            Hub.Auth.Logout();
            DataCache.Clear();
            Hub.StartupNotice = "Sua sessão expirou. Entre de novo.";   // aparece na caixinha do login
            Navigate(new LoginView());              // a tela de login dentro do app, na hora
        });
    }

    public void Navigate(System.Windows.Controls.UserControl view)
    {
        var logged = Hub.Auth.Current is not null;

        // login recém-feito (inclusive o automático): baixa logo o catálogo dos programas —
        // aí a primeira vez que abrir "Programas" já aparece sem tela em branco.
        if (logged && !_wasLogged) DataCache.Preload();
        _wasLogged = logged;
        if (!logged)
        {
            // login é a 1ª tela de um app de desktop — vale um fade, ninguém espera abrir um programa.
            Shell.Visibility = Visibility.Collapsed;
            // Drops the logged-in view so it is released and a later login starts from a fresh
            // view.
            Host.Content = null;
            AuthHost.Content = view;
            AuthHost.Visibility = Visibility.Visible;
            Ui.FadeIn(view, 8, 200);
            return;
        }

        AuthHost.Content = null;
        AuthHost.Visibility = Visibility.Collapsed;
        Shell.Visibility = Visibility.Visible;
        // Not null here, because the logged-out case already returned above.
        var s = Hub.Auth.Current!;
        UserName.Text = s.Name;
        UserEmail.Text = s.Email;
        Avatar.Text = Ui.Initials(s.Name, s.Email);
        // A view type not listed here gets the generic title and leaves the nav selection
        // unchanged.
        var (title, subtitle, nav) = view switch
        {
            HomeView => ("Início", "Seus programas CYRODOR, o plano e o que há de novo.", NavHome),
            ProductsView => ("Programas", "CYRODOR Calc, CYRODOR Struct e o plugin do Advance Steel: instalar, atualizar e abrir com o mesmo login.", NavProducts),
            PluginView => ("Plugin", "Instalar, atualizar e gerenciar o CYRODOR Tools no Advance Steel 2025 ou superior.", NavPlugin),
            NewsView => ("Novidades", "O que mudou em cada versão.", NavNews),
            PlanView => ("Plano", "Assinatura, validade e pagamento.", NavPlan),
            SettingsView => ("Configurações", "Pastas, canal de atualização e aparência.", NavSettings),
            _ => ("CYRODOR Tools", "", (System.Windows.Controls.RadioButton?)null)
        };
        PageTitle.Text = title;
        PageSubtitle.Text = subtitle;
        _syncingNav = true;
        if (nav is not null) nav.IsChecked = true;
        _syncingNav = false;
        Host.Content = view;
        Ui.FadeIn(view);
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        if (_syncingNav || Hub.Auth.Current is null) return;     // sem sessão, nada de menu
        System.Windows.Controls.UserControl view =
            sender == NavProducts ? new ProductsView() :
            sender == NavPlugin ? new PluginView() :
            sender == NavNews ? new NewsView() :
            sender == NavPlan ? new PlanView() :
            sender == NavSettings ? new SettingsView() :
            new HomeView();
        Navigate(view);
    }

    /// <summary>Leva direto pra página do plugin.</summary>
    public void GoPlugin() => Navigate(new PluginView());

    /// <summary>Leva pra página de programas.</summary>
    public void GoProducts() => Navigate(new ProductsView());

    public void GoNews() => Navigate(new NewsView());
    public void GoPlan() => Navigate(new PlanView());

    private void Theme_Click(object sender, RoutedEventArgs e) => ThemeManager.Toggle();

    private void UpdateThemeButton()
    {
        ThemeButton.Content = ThemeManager.IsDark ? "Tema claro" : "Tema escuro";
        // FindResource throws if the icon key is missing from the merged resources.
        ThemeButton.Tag = FindResource(ThemeManager.IsDark ? "I.Sun" : "I.Moon");
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        // Sair encerra a sessão e volta pro login.
        Hub.Auth.Logout();
        DataCache.Clear();
        Navigate(new LoginView());
    }

    public static void OpenUrl(string url)
    {
        // só https/mailto
        if (!IsSafeUrl(url)) return;
        // Without UseShellExecute a URL is not handed to the default browser or mail handler, and
        // the start fails.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { AppLog.Error("OpenUrl", ex); }
    }

    public static bool IsSafeUrl(string url) => AppCatalog.IsSafeUrl(url);

    // aviso de nova versão do launcher — pergunta aqui e reinicia pra aplicar
    private async Task CheckLauncherUpdateAsync()
    {
        if (Hub.IsMock) return;   // modo offline: sem feed
        var feed = Hub.Config.Updates.LauncherFeedUrl;
        var newVer = await LauncherSelfUpdate.CheckAndDownloadAsync(feed, Hub.Channel);
        if (newVer is null) return;
        var go = System.Windows.MessageBox.Show(this,
            $"Uma nova versão do CYRODOR Tools ({newVer}) foi baixada. Reiniciar agora para atualizar?",
            "CYRODOR Tools", MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (go == MessageBoxResult.Yes) LauncherSelfUpdate.ApplyAndRestart(feed, Hub.Channel);
    }
}
