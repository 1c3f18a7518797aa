using System.Windows;
using System.Windows.Controls;
using CYRODOR.Launcher.Services;

namespace CYRODOR.Launcher.Views;

/// <summary>
/// Primeira tela: retoma a sessão salva (uma vez por abertura) ou pede e-mail e senha; leva aos fluxos de
/// primeiro acesso, convite e recuperação de senha. A caixinha mostra o Hub.StartupNotice.
/// </summary>
public partial class LoginView : UserControl
{
    private static bool _resumeTried;
    private readonly string? _notice;

    public LoginView()
    {
        InitializeComponent();
        Email.Text = Hub.Prefs.LastEmail ?? "";
        _notice = Hub.StartupNotice;
        Hub.StartupNotice = null;   // mostrado uma vez
        if (!string.IsNullOrWhiteSpace(_notice))
        {
            NoticeText.Text = _notice;
            NoticeBox.Visibility = Visibility.Visible;
        }

        Loaded += async (_, _) =>
        {
            if (Email.Text.Length > 0) Password.Focus(); else Email.Focus();
            if (_resumeTried) return;
            _resumeTried = true;
            await Ui.Busy(Form, async () =>
            {
                if (!await Hub.Auth.ResumeAsync()) return;
                MainWindow.Instance!.Navigate(new HomeView());
                // o aviso da abertura (atualização do plugin aplicada…) não se perde com a entrada automática
                if (!string.IsNullOrWhiteSpace(_notice))
                    MessageBox.Show(MainWindow.Instance, _notice, "CYRODOR Tools", MessageBoxButton.OK, MessageBoxImage.Information);
            });
        };
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        Ui.Show(Message, null);
        var email = Email.Text.Trim();
        if (email.Length < 5 || !email.Contains('@') || Password.Password.Length == 0)
        {
            Ui.Show(Message, "Informe o e-mail e a senha.", true);
            return;
        }

        await Ui.Busy(Form, async () =>
        {
            var login = await Hub.Auth.LoginAsync(email, Password.Password);
            if (!login.Ok) { Ui.Show(Message, login.Error, true); return; }

            Hub.Prefs.LastEmail = email;   // memoriza o e-mail (nunca a senha)
            try { Hub.Prefs.Save(); } catch { }
            MainWindow.Instance!.Navigate(new HomeView());
        });
    }

    private void FirstAccess_Click(object sender, RoutedEventArgs e) => Go(CodeFlowView.Mode.FirstAccess);
    private void Invite_Click(object sender, RoutedEventArgs e) => Go(CodeFlowView.Mode.Invite);
    private void Reset_Click(object sender, RoutedEventArgs e) => Go(CodeFlowView.Mode.Reset);

    private void Go(CodeFlowView.Mode mode) => MainWindow.Instance!.Navigate(new CodeFlowView(mode, Email.Text.Trim()));
}
