/*
 * Shows a referral link card for plans that ReferralInfo.ShowFor accepts. LoadAsync checks the
 * plan, fetches referral data from DataCache, and then either fills the text, badge colours and
 * link fields or collapses the card. The _info field set by Fill is what the copy, WhatsApp and
 * rules buttons read, so once the card is hidden they do nothing or pass null. A two-second timer
 * restores the copy button label after a successful copy.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CYRODOR.Launcher.Models;
using CYRODOR.Launcher.Services;

namespace CYRODOR.Launcher.Views;

// Aba Conta: indicações do plano equipe. Mantém o botão simples de copiar o link e
// fica invisível para qualquer outro plano ou falha do catálogo.
public partial class ReferralCard : UserControl
{
    /// <summary>
    /// Runs once per copy: the Tick handler stops it before resetting the label.
    /// </summary>
    private readonly DispatcherTimer _copiedTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private ReferralInfo? _info;

    public ReferralCard()
    {
        InitializeComponent();
        _copiedTimer.Tick += (_, _) =>
        {
            _copiedTimer.Stop();
            CopyButton.Content = "Copiar link";
        };
    }

    public async Task LoadAsync(PlanStatus? plan)
    {
        // Exits before the cache fetch, so plans that never show the card cost no lookup.
        if (!ReferralInfo.ShowFor(plan))
        {
            Hide();
            return;
        }

        ReferralInfo? configured;
        // Any fetch exception is treated like missing data and collapses the card.
        try { configured = await DataCache.Referral(); }
        catch { configured = null; }
        if (configured == null || !ReferralInfo.ShowFor(plan))
        {
            Hide();
            return;
        }

        Fill(configured);
    }

    private void Hide()
    {
        _info = null;
        Visibility = Visibility.Collapsed;
    }

    private void Fill(ReferralInfo info)
    {
        _info = info;
        TitleText.Text = info.Title;
        RuleText.Text = info.RuleText;
        CountText.Text = info.StatusText;
        CountBadge.Background = Ui.Res(info.ActiveReferrals > 0 ? "OkSoft" : "AccentSoft");
        CountText.Foreground = Ui.Res(info.ActiveReferrals > 0 ? "Ok" : "Accent");
        LinkBox.Text = info.Link;
        RulesLink.Visibility = MainWindow.IsSafeUrl(info.RulesUrl)
            ? Visibility.Visible
            : Visibility.Collapsed;
        Message.Visibility = Visibility.Collapsed;
        // Fade in only when the card was hidden, so reloading a visible card does not animate
        // again.
        var firstShow = Visibility != Visibility.Visible;
        Visibility = Visibility.Visible;
        if (firstShow) Ui.FadeIn(this, offsetY: 6);
    }

    // Copiar o texto não deixa ruído no campo; sempre feedback no botão.
    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (_info == null) return;
        try
        {
            Clipboard.SetText(_info.Link);
            CopyButton.Content = "Link copiado";
            Message.Visibility = Visibility.Collapsed;
            // Stop then Start resets the interval, so repeated clicks keep the label for two
            // seconds after the last one.
            _copiedTimer.Stop();
            _copiedTimer.Start();
        }
        catch (Exception ex)
        {
            AppLog.Info("copiar link de indicação: " + ex.Message);
            // When the clipboard fails, the link is selected so the user can copy it by hand.
            LinkBox.Focus();
            LinkBox.SelectAll();
            Ui.Show(Message, "Não foi possível copiar. O link está selecionado: use Ctrl+C.", true);
        }
    }

    private void WhatsApp_Click(object sender, RoutedEventArgs e)
    {
        if (_info != null) MainWindow.OpenUrl(_info.WhatsAppUrl);
    }

    private void Rules_Click(object sender, RoutedEventArgs e)
        => MainWindow.OpenUrl(_info?.RulesUrl);
}
