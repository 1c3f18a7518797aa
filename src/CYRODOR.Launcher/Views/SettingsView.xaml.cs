/*
 * Edits the machine's Prefs: plugin and package folders, update channel and theme. Every change
 * goes through Save. Save persists the change, refreshes the folder texts and reports either
 * success or the exception message. Only after a successful save are the installer reloaded or the
 * cached release dropped.
 */
using System.Windows;
using System.Windows.Controls;
using CYRODOR.Launcher.Services;
using Microsoft.Win32;

namespace CYRODOR.Launcher.Views;

/// <summary>Configurações da máquina (Prefs): pastas do plugin e dos pacotes, canal de atualização e tema.</summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// Stays false while the constructor checks the initial radio buttons, so the Checked handlers
    /// ignore those checks.
    /// </summary>
    private readonly bool _ready;

    public SettingsView()
    {
        InitializeComponent();
        ShowFolders();
        (Hub.Channel == "beta" ? Beta : Stable).IsChecked = true;
        ShowChannelNote();
        ShowTheme();
        _ready = true;
        // o botão de tema da barra lateral também troca: a escolha aqui acompanha
        Loaded += (_, _) => ThemeManager.Changed += ShowTheme;
        // Removing the handler on Unloaded stops the static event from keeping this view
        // referenced after it leaves the screen.
        Unloaded += (_, _) => ThemeManager.Changed -= ShowTheme;
    }

    private void ShowFolders()
    {
        PluginsFolder.Text = Hub.Prefs.EffectivePluginsFolder;
        PackageFolder.Text = Hub.Prefs.EffectivePackageFolder;
    }

    private void ShowTheme() => (ThemeManager.IsDark ? Dark : Light).IsChecked = true;

    /// <summary>
    /// When the server gives a channel, the note says it overrides this choice. Any value other
    /// than "beta" is shown as stable.
    /// </summary>
    private void ShowChannelNote() => ChannelNote.Text = Hub.ServerChannel is { } server
        ? $"A sua conta segue o canal {(server == "beta" ? "beta" : "estável")}: ele vale sobre esta escolha."
        : "Beta recebe as versões novas antes, ainda em teste.";

    private void PluginsPick_Click(object sender, RoutedEventArgs e)
    {
        if (Pick(Hub.Prefs.EffectivePluginsFolder) is { } folder) SetPluginsFolder(folder);
    }

    /// <summary>
    /// Null clears the stored folder; the text then shows whatever EffectivePluginsFolder reports.
    /// </summary>
    private void PluginsDefault_Click(object sender, RoutedEventArgs e) => SetPluginsFolder(null);

    private void SetPluginsFolder(string? folder)
    {
        Hub.Prefs.PluginsFolder = folder;
        if (Save("Pasta do plugin salva.")) Hub.ReloadInstaller();   // as próximas instalações já vão para ela
    }

    private void PackagesPick_Click(object sender, RoutedEventArgs e)
    {
        if (Pick(Hub.Prefs.EffectivePackageFolder) is { } folder)
        {
            Hub.Prefs.LocalPackageFolder = folder;
            Save("Pasta dos pacotes salva.");
        }
    }

    private void PackagesDefault_Click(object sender, RoutedEventArgs e)
    {
        Hub.Prefs.LocalPackageFolder = null;
        Save("Pasta dos pacotes salva.");
    }

    private void Channel_Checked(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // Either button raises Checked; anything other than Beta checked stores "stable".
        Hub.Prefs.Channel = Beta.IsChecked == true ? "beta" : "stable";
        if (Save("Canal de atualização salvo.")) DataCache.InvalidateRelease();   // o plugin mais novo muda com o canal
    }

    private void Theme_Checked(object sender, RoutedEventArgs e)
    {
        // Toggle runs only when the checked button disagrees with the current theme. ShowTheme's
        // check after an outside toggle therefore does not flip it back.
        if (_ready && ThemeManager.IsDark != (Dark.IsChecked == true)) ThemeManager.Toggle();   // o Toggle grava no Prefs
    }

    private string? Pick(string current)
    {
        var dialog = new OpenFolderDialog { InitialDirectory = current };
        // A cancelled dialog returns null, which callers treat as no change.
        return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FolderName : null;
    }

    private bool Save(string done)
    {
        try
        {
            Hub.Prefs.Save();
            ShowFolders();
            Ui.Show(Message, done);
            return true;
        }
        catch (Exception ex)
        {
            Ui.Show(Message, "Não foi possível salvar: " + ex.Message, true);
            return false;
        }
    }
}
