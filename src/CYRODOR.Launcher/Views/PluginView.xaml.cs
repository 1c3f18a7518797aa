/*
 * Shows the state of the plugin and of the acad application, and runs install, update, install
 * from a zip file, rollback, dev-bundle restore and uninstall. On load it starts the release fetch
 * and the plan fetch together, fills the view once the release arrives, then refreshes again when
 * the plan arrives. Every action goes through Run, which clears the message, runs the work inside
 * Ui.Busy, shows the result or the exception text, then calls Refresh. Refresh rebuilds all labels
 * and button states from PluginOps.Compute(_latest) each time.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CYRODOR.Launcher.Models;
using CYRODOR.Launcher.Services;

namespace CYRODOR.Launcher.Views
{
    /// <summary>Aba Plugin: estado do plugin e do AutoCAD, progresso e ações (instalar/atualizar, conferir, instalar de um arquivo zip, voltar atrás, desinstalar).</summary>
    public partial class PluginView : UserControl
    {
        /// <summary>
        /// Latest release. It is null until loaded, or when the fetch or check returned nothing,
        /// which keeps Install disabled and makes Install_Click return early.
        /// </summary>
        private ReleaseInfo? _latest;
        /// <summary>
        /// Plan status, passed to BlockReason before installing. It must be non-null for the
        /// Install button to be enabled.
        /// </summary>
        private PlanStatus? _plan;

        public PluginView()
        {
            InitializeComponent();
            BundlePath.Text = $"Pasta do bundle: {Hub.Installer.BundleDir}";
            // Botão "Restaurar o bundle de desenvolvimento" só aparece se houver o backup da pasta de dev.
            RestoreDevButton.Visibility = PluginOps.LatestDevBackup() != null ? Visibility.Visible : Visibility.Collapsed;
            ChannelText.Text = "canal " + (Hub.Channel == "beta" ? "beta" : "estável");
            Loaded += async (_, _) =>
            {
                // Both tasks start before either is awaited, so the two fetches overlap and the
                // body can appear without waiting for the plan.
                Task<ReleaseInfo?> latestTask = DataCache.Latest();
                Task<PlanStatus?> planTask = DataCache.Plan();
                _latest = await latestTask;
                Refresh();
                Ui.Reveal(Skeleton, Body);
                _plan = await planTask; // chega depois; reavalia a ação
                Refresh();
                // The plan error shows only when no plan arrived; a release error is written into
                // AvailableVersion by Refresh instead.
                if (_plan == null && DataCache.PlanError != null)
                {
                    Ui.Show(PluginMessage, DataCache.PlanError!, error: true);
                }
            };
        }

        private void Refresh()
        {
            PluginOps.State s = PluginOps.Compute(_latest);
            Headline.Text = s.Headline;
            InstalledVersion.Text = s.InstalledText;
            // When Detail returns null, the text is empty if the plugin is installed, otherwise an
            // install hint.
            InstalledDetail.Text = PluginOps.Detail(s) ?? (s.Installed.Installed ? "" : "instale para usar no AS");
            AvailableVersion.Text = s.AvailableText;
            AcadShort.Text = s.AcadRunning ? "Aberto" : "Fechado";
            AcadState.Text = s.AcadText;
            InstallButton.Content = s.ActionText;
            // The secondary style is used only when the plugin is installed with no update
            // pending; a missing install or an available update gets the hero style.
            InstallButton.Style = (Style)FindResource(s.Installed.Installed && !s.HasUpdate ? "Secondary" : "Hero");
            InstallButton.IsEnabled = _latest != null && _plan != null;
            CheckInfo.Text = PluginOps.CheckText + " · " + Prereqs.DetectedText;
            // This replaces the constructor's channel text and adds the account note when the
            // server supplied the channel.
            ChannelText.Text = "canal " + (Hub.Channel == "beta" ? "beta" : "estável") +
                (Hub.ServerChannel != null ? " (da sua conta)" : "");
            // This runs after the normal text is set, so the fetch error overrides it.
            if (_latest == null && DataCache.LatestError != null)
            {
                AvailableVersion.Text = DataCache.LatestError!;
            }
            UninstallButton.IsEnabled = s.Installed.Installed;
            RollbackButton.IsEnabled = s.Installed.Installed;
        }

        /// <summary>"Conferir o plugin": vê se há versões novas do launcher e do plugin e avisa.</summary>
        private async void Check_Click(object sender, RoutedEventArgs e)
        {
            CheckButton.IsEnabled = false;
            try
            {
                // When the launcher check prompted something, the "all up to date" message below
                // is skipped.
                bool any = await UpdateWindow.CheckAndPromptAsync(MainWindow.Instance, true);
                (ReleaseInfo? release, string summary) = await PluginOps.CheckAllAsync();
                _latest = release;
                Refresh();
                if (!any)
                {
                    Ui.Show(PluginMessage, "Tudo em dia: " + summary);
                }
            }
            finally
            {
                // The button is re-enabled even if either check throws.
                CheckButton.IsEnabled = true;
            }
        }

        /// <summary>Instalar / Atualizar: recusa quando há motivo de bloqueio; mostra o progresso do download.</summary>
        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            if (_latest == null)
            {
                return;
            }
            string? block = PluginOps.BlockReason(_plan);
            if (block != null)
            {
                Ui.Show(PluginMessage, block, error: true);
                return;
            }
            await Run(async () =>
            {
                // The bar lives only inside Run's busy section, and the finally hides it even when
                // installing throws; Run then reports the exception.
                Progress.Visibility = Visibility.Visible;
                Progress.Value = 0;
                try
                {
                    // The Progress<double> is created on the UI thread, so it posts each report
                    // back there and the bar can be set directly.
                    return await PluginOps.InstallLatestAsync(_latest, new Progress<double>(
                        p => Progress.Value = p));
                }
                finally
                {
                    Progress.Visibility = Visibility.Collapsed;
                }
            });
        }

        /// <summary>"Baixar de um arquivo": instala um pacote .zip escolhido.</summary>
        private async void FromFile_Click(object sender, RoutedEventArgs e)
        {
            string? zip = PluginOps.PickPackage(Window.GetWindow(this));
            if (zip == null)
            {
                return;
            }
            await Run(() => PluginOps.InstallFileAsync(zip));
        }

        private async void Rollback_Click(object sender, RoutedEventArgs e)
        {
            await Run(PluginOps.RollbackAsync);
        }

        /// <summary>Restaura o bundle de desenvolvimento a partir do backup mais novo, depois de confirmar.</summary>
        private async void RestoreDev_Click(object sender, RoutedEventArgs e)
        {
            string? from = PluginOps.LatestDevBackup();
            var ask = MessageBox.Show(Window.GetWindow(this),
                $"Restaurar o bundle de desenvolvimento do backup {from}?\nA beta instalada sai.",
                "Restaurar", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ask != MessageBoxResult.Yes)
            {
                return;
            }
            // The restore is synchronous, so Task.Run keeps the UI thread free while Run awaits
            // it.
            await Run(() => Task.Run(PluginOps.RestoreDevBundle));
        }

        private async void Uninstall_Click(object sender, RoutedEventArgs e)
        {
            if (!PluginOps.ConfirmUninstall(Window.GetWindow(this)))
            {
                return;
            }
            await Run(PluginOps.UninstallAsync);
        }

        /// <summary>
        /// Shared wrapper for every action: the work returns an InstallResult whose Ok flag picks
        /// the error styling.
        /// </summary>
        private async Task Run(Func<Task<InstallResult>> work)
        {
            Ui.Show(PluginMessage, null);
            await Ui.Busy(this, async () =>
            {
                try
                {
                    InstallResult result = await work();
                    Ui.Show(PluginMessage, result.Message, error: !result.Ok);
                }
                catch (Exception ex)
                {
                    Ui.Show(PluginMessage, ex.Message, error: true);
                }
                // Refresh runs after both success and failure, so the buttons match whatever state
                // the work left.
                Refresh();
            });
        }
    }
}
