/*
 * One control serves three code-and-new-password flows, and the mode passed to the constructor
 * chooses the texts and the server calls. Invite mode skips the request step: step 2 is shown from
 * the start and the send and resend buttons are hidden. Send_Click asks the server for a code, and
 * on success replaces step 1 with step 2. Confirm_Click first checks the password locally. It then
 * either creates the password and opens the home view, or completes the reset and goes back to
 * login. Both handlers clear the message area first and make their server calls inside Ui.Busy
 * over the form.
 */
using System.Windows;
using System.Windows.Controls;
using CYRODOR.Launcher.Models;
using CYRODOR.Launcher.Services;

namespace CYRODOR.Launcher.Views;

/// <summary>
/// Tela única para três fluxos de "coloque o código e a nova senha":
/// primeiro acesso, convite e recuperação de senha. O Mode muda textos, os passos visíveis
/// e as chamadas ao servidor.
/// </summary>
public partial class CodeFlowView : UserControl
{
    public enum Mode { FirstAccess, Reset, Invite }
    /// <summary>
    /// Set once in the constructor; Send and Confirm both branch on it.
    /// </summary>
    private readonly Mode _mode;

    public CodeFlowView(Mode mode, string? email = null)
    {
        _mode = mode;
        InitializeComponent();
        // A null email leaves the field empty, so the user types it.
        Email.Text = email ?? "";

        if (mode == Mode.FirstAccess)
        {
            TitleText.Text = "Primeiro acesso";
            Intro.Text = "Informe o seu e-mail e clique em Enviar código. " +
                         "Depois digite o código do convite que a CYRODOR mandou (ex.: ABCD-EFGH) e crie a sua senha.";
            CodeLabel.Text = "Código do convite (ou o recebido por e-mail)";
            ConfirmButton.Content = "Criar senha e entrar";
        }
        else if (mode == Mode.Invite)
        {
            // Fluxo do convite: o código do convite já chega, então não precisa pedir antes.
            TitleText.Text = "Tenho um código de convite";
            Intro.Text = "Digite o e-mail cadastrado pela CYRODOR e o código de convite que você recebeu (ex.: ABCD-EFGH). Depois crie a sua senha.";
            SendButton.Visibility = Visibility.Collapsed;
            // The default button moves to Confirm, so Enter triggers the visible button and not
            // the collapsed Send button.
            SendButton.IsDefault = false;
            Step2.Visibility = Visibility.Visible;   // campos de código + senha já aparecem
            SentBox.Visibility = Visibility.Collapsed;
            ResendButton.Visibility = Visibility.Collapsed;
            CodeLabel.Text = "Código de convite";
            ConfirmButton.Content = "Criar senha e entrar";
            ConfirmButton.IsDefault = true;
        }
        else
        {
            TitleText.Text = "Recuperar senha";
            Intro.Text = "Informe seu e-mail. Enviaremos um código para você definir uma nova senha.";
            ConfirmButton.Content = "Alterar senha";
        }

        Loaded += (_, _) => Email.Focus();
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        Ui.Show(Message, null, false);
        await Ui.Busy(Form, async () =>
        {
            var email = Email.Text.Trim();
            // Any mode other than FirstAccess requests a password reset here; Invite never reaches
            // this because its send button is collapsed.
            var result = _mode == Mode.FirstAccess
                ? await Hub.Auth.RequestFirstAccessCodeAsync(email)
                : await Hub.Auth.RequestPasswordResetAsync(email);

            if (!result.Ok)
            {
                Ui.Show(Message, result.Message, true);
                return;
            }

            Step1.Visibility = Visibility.Collapsed;
            Step2.Visibility = Visibility.Visible;
            SendButton.IsDefault = false;
            ConfirmButton.IsDefault = true;
            SentTo.Text = result.Message ?? "Código enviado para " + email + ".";
            Code.Focus();
        });
    }

    private async void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // The password checks run before Ui.Busy, so a 7-character password or a mismatched
        // confirmation is rejected without a server call.
        Ui.Show(Message, null, false);

        // Validação local da nova senha antes de chamar o servidor.
        if (NewPassword.Password.Length < 8)
        {
            Ui.Show(Message, "A senha precisa ter pelo menos 8 caracteres.", true);
            return;
        }
        if (NewPassword.Password != ConfirmPassword.Password)
        {
            Ui.Show(Message, "As senhas não conferem.", true);
            return;
        }

        await Ui.Busy(Form, async () =>
        {
            var email = Email.Text.Trim();

            if (_mode == Mode.FirstAccess || _mode == Mode.Invite)
            {
                // The email check is only loose: "a@b" fails on length, while "ab@cd" passes. The
                // code must be at least 6 characters after trimming, e.g. ABCD-EFGH has 9.
                if (email.Length < 5 || !email.Contains('@')) { Ui.Show(Message, "Informe o seu e-mail.", true); return; }
                if (Code.Text.Trim().Length < 6) { Ui.Show(Message, _mode == Mode.Invite ? "Informe o código de convite." : "Informe o código.", true); return; }

                var login = _mode == Mode.Invite
                    ? await Hub.Auth.AcceptInviteAsync(email, Code.Text.Trim(), NewPassword.Password)
                    : await Hub.Auth.CompleteFirstAccessAsync(email, Code.Text.Trim(), NewPassword.Password);
                // A failed login shows login.Error, while the reset branch shows reset.Message.
                if (!login.Ok) { Ui.Show(Message, login.Error, true); return; }

                Hub.Prefs.LastEmail = email;   // memoriza o e-mail da conta do app
                // A failure to save preferences is ignored, so the user still reaches the home
                // view.
                try { Hub.Prefs.Save(); } catch { }
                MainWindow.Instance.Navigate(new HomeView());
            }
            else
            {
                // The reset branch does no local email or code check, so the server validates
                // both.
                var reset = await Hub.Auth.CompletePasswordResetAsync(email, Code.Text.Trim(), NewPassword.Password);
                if (!reset.Ok) { Ui.Show(Message, reset.Message, true); return; }

                // The server's reset message is carried to the login view as a startup notice;
                // LastEmail is set here but not saved.
                Hub.StartupNotice = reset.Message;
                Hub.Prefs.LastEmail = email;
                MainWindow.Instance.Navigate(new LoginView());
            }
        });
    }

    private void Back_Click(object sender, RoutedEventArgs e)
        => MainWindow.Instance.Navigate(new LoginView());
}
