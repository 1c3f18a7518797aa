using System.Windows;
using CYRODOR.Launcher.Services;

namespace CYRODOR.Launcher.Views;

/// <summary>Aviso de versão nova do launcher (feed do Velopack): atualizar e reabrir, ou lembrar amanhã.</summary>
public partial class UpdateWindow : Window
{
    private readonly string _feed;

    private UpdateWindow(string version, string feed)
    {
        _feed = feed;
        InitializeComponent();
        TitleText.Text = $"Nova versão do CYRODOR Tools: {version}";
        SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(this);
    }

    /// <summary>
    /// Procura versão nova do launcher e, havendo, pergunta. <paramref name="playSound"/> = pedido do usuário:
    /// toca o aviso e passa por cima do "lembrar amanhã". True se havia atualização para oferecer.
    /// </summary>
    public static async Task<bool> CheckAndPromptAsync(Window? owner, bool playSound)
    {
        if (Hub.IsMock) return false;
        if (!playSound && Hub.Prefs.UpdateSnoozedUntil > DateTimeOffset.Now) return false;
        var feed = Hub.Config.Updates.LauncherFeedUrl;
        var version = await LauncherSelfUpdate.CheckAsync(feed, Hub.Channel);
        if (version is null) return false;
        if (playSound) System.Media.SystemSounds.Asterisk.Play();
        var w = new UpdateWindow(version, feed);
        if (owner is { IsVisible: true }) w.Owner = owner;
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        w.ShowDialog();
        return true;
    }

    private void Later_Click(object sender, RoutedEventArgs e)
    {
        Hub.Prefs.UpdateSnoozedUntil = DateTimeOffset.Now.AddDays(1);
        try { Hub.Prefs.Save(); } catch { }
        Close();
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        UpdateButton.IsEnabled = LaterButton.IsEnabled = false;
        Ui.Show(Message, null);
        Progress.Visibility = Visibility.Visible;
        try
        {
            // reinicia o launcher na versão nova; só volta se já não havia o que baixar
            await LauncherSelfUpdate.DownloadApplyRestartAsync(_feed, Hub.Channel,
                p => Dispatcher.BeginInvoke(() => Progress.Value = p));
            Close();
        }
        catch (Exception ex)
        {
            AppLog.Error("atualizar o launcher", ex);
            Ui.Show(Message, "Não foi possível atualizar: " + ex.Message, true);
            UpdateButton.IsEnabled = LaterButton.IsEnabled = true;
            Progress.Visibility = Visibility.Collapsed;
        }
    }
}
