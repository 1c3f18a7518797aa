/*
 * Builds the launcher's home screen: a greeting, collapsible module cards, and status cards for
 * the plugin, the subscription plan, the news and the machine license. On load the four status
 * loaders run concurrently, then an automatic plugin install is tried if the conditions allow,
 * then the launcher update prompt runs. The fields _latest and _plan are shared state:
 * RefreshPlugin, AccountOff and the auto-install gate all read them, so each loader refreshes the
 * plugin card after setting its field. One notice box is reused by the prerequisite, plan,
 * license, account and install messages, and each call overwrites the previous text.
 */
using System.Windows;
using System.Windows.Controls;
using CYRODOR.Launcher.Models;
using CYRODOR.Launcher.Services;

namespace CYRODOR.Launcher.Views;

public partial class HomeView : UserControl
{
    /// <summary>
    /// Card width in pixels, 340 by default. Modules_SizeChanged recomputes it, and as a dependency
    /// property it can be bound from XAML.
    /// </summary>
    public static readonly DependencyProperty CardWidthProperty =
        DependencyProperty.Register(nameof(CardWidth), typeof(double), typeof(HomeView), new PropertyMetadata(340d));

    /// <summary>Módulos como cartões dobráveis — as ferramentas só aparecem ao abrir.</summary>
    private readonly List<ModuleCard> _cards;

    /// <summary>
    /// Latest release. It stays null until ShowPluginAsync finishes or when the fetch fails, and
    /// InstallAsync and MaybeAutoInstallAsync do nothing while it is null.
    /// </summary>
    private ReleaseInfo? _latest;
    /// <summary>
    /// Plan status. It is null before ShowPlanAsync finishes or after a failed load, and AccountOff
    /// reads that null case from the cached error text.
    /// </summary>
    private PlanStatus? _plan;

    public double CardWidth
    {
        get => (double)GetValue(CardWidthProperty);
        set => SetValue(CardWidthProperty, value);
    }

    public HomeView()
    {
        InitializeComponent();
        var session = Hub.Auth.Current;
        // Only the first word of the name is used, so a name "A B" gives "Olá, A".
        Greeting.Text = session is null ? "Início" : "Olá, " + session.Name.Split(' ')[0];
        // One card per catalog module. They are kept in _cards so the expand-all and collapse-all
        // handlers can toggle them.
        _cards = ProductCatalog.Modules.Select(m => new ModuleCard(m)).ToList();
        Modules.ItemsSource = _cards;
        // The tool count is the sum of Macros over all catalog modules.
        ModulesSummary.Text = $"{_cards.Count} módulos · {ProductCatalog.Modules.Sum(m => m.Macros.Count)} ferramentas. Clique num módulo para ver as ferramentas.";
        var prereq = Prereqs.Notice();
        if (prereq is not null)
        {
            // The level doubles as the border and icon brush key, and "Error" selects the error
            // background while every other level uses the accent background.
            Notice(prereq.Value.Title, prereq.Value.Text, prereq.Value.Level,
                prereq.Value.Level == "Error" ? "ErrorSoft" : "AccentSoft");
            if (AsBlocks) NoticeActions.Visibility = Visibility.Visible; // trial/instalar mesmo assim
        }

        // Loading waits for Loaded so the async work starts after the control is in the visual
        // tree.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>Incompatível confirmado (tudo ausente ou só versões antigas) = bloqueio direto.</summary>
    private static bool AsBlocks => (Prereqs.NoneFound || Prereqs.OnlyIncompatible)
        && !Hub.Prefs.InstallWithoutCompatibleAs;

    private void AsTrial_Click(object sender, RoutedEventArgs e)
        => MainWindow.OpenUrl(Prereqs.AutodeskTrialUrl);

    private async void AsAnyway_Click(object sender, RoutedEventArgs e)
    {
        // Saving this preference makes AsBlocks false from now on.
        Hub.Prefs.InstallWithoutCompatibleAs = true; // assumir o risco e não perguntar de novo
        // A failed save is ignored, and the preference still holds in memory for this run.
        try { Hub.Prefs.Save(); } catch { /* ignora */ }
        NoticeActions.Visibility = Visibility.Collapsed;
        // Clears the one-shot flag so MaybeAutoInstallAsync re-evaluates now that the prerequisite
        // block is lifted.
        _autoInstallTried = false;
        await MaybeAutoInstallAsync();
    }

    private async Task LoadAsync()
    {
        // Auto-install must wait for all four loaders because its gate needs both _latest and
        // _plan.
        await Task.WhenAll(ShowPluginAsync(), ShowPlanAsync(), ShowNewsAsync(), ShowLicenseAsync());
        await MaybeAutoInstallAsync();
        var manual = Hub.UpdateRequested; // o item "Atualizar" do menu antecipa o aviso
        // The flag is consumed once, so later loads do not treat the check as a manual request.
        Hub.UpdateRequested = false;
        // A true result means an update was acted on, so the release is fetched again and the
        // plugin card redrawn.
        if (await UpdateWindow.CheckAndPromptAsync(MainWindow.Instance, manual))
        {
            _latest = await DataCache.Latest();
            RefreshPlugin();
        }
    }

    /// <summary>
    /// Static, so it is shared by all HomeView instances and returning to this view does not retry.
    /// AsAnyway_Click and CheckAsync reset it.
    /// </summary>
    private static bool _autoInstallTried;

    private async Task MaybeAutoInstallAsync()
    {
        if (_autoInstallTried || Hub.IsMock || _latest is null || _plan is null
            || PluginOps.BlockReason(_plan) is not null || AsBlocks) return;
        var st = PluginOps.Compute(_latest);
        // Nothing installed means a fresh install.
        var fresh = !st.Installed.Installed; // primeira instalação (sem pedir plugin novo)
        // Updates only run automatically when the launcher did the earlier install and the host
        // application is not running.
        var autoUpdate = st.HasUpdate && Hub.Installer.InstalledByLauncher && !st.AcadRunning;
        // When neither case applies the flag stays unset, so a later call can still try, for
        // example after the host application closes.
        if (!fresh && !autoUpdate) return;
        // The flag is set before installing, so a failed install is not retried automatically.
        _autoInstallTried = true;
        await InstallAsync();
    }

    /// <summary>
    /// The brush key colours the border and icon, and the soft key colours the background.
    /// BuyMachine is always hidden here, so a caller that needs it must show it afterwards.
    /// </summary>
    private void Notice(string title, string text, string brush, string soft)
    {
        NoticeTitle.Text = title;
        NoticeText.Text = text;
        NoticeBox.Background = Ui.Res(soft);
        NoticeBox.BorderBrush = Ui.Res(brush);
        NoticeIcon.Stroke = Ui.Res(brush);
        NoticeBox.Visibility = Visibility.Visible;
        BuyMachine.Visibility = Visibility.Collapsed;
    }

    private void BuyMachine_Click(object sender, RoutedEventArgs e)
        => MainWindow.OpenUrl("https://conta.vendor.example/?maquinas=1");

    private async Task ShowLicenseAsync()
    {
        // The last started license sync task. It is null when no sync has run, and then nothing is
        // shown.
        var pending = Http.LicenseSync.Last;
        if (pending is null) return;
        try
        {
            var r = await pending;
            if (r.Outcome == CYRODOR.Licensing.RefreshOutcome.Ok) return;
            // The machine-limit notice is skipped when the account is off, because the account
            // notice takes priority.
            if (r.Outcome == CYRODOR.Licensing.RefreshOutcome.Denied
                && MachineLimit.IsHit(r.Detail, r.Message) && AccountOff() is null)
            {
                Notice("Limite de computadores atingido",
                    (string.IsNullOrWhiteSpace(r.Message) ? "Limite de máquinas atingido." : r.Message)
                    + " Para usar o CYRODOR Tools neste computador, compre mais um computador na sua conta (ou libere outro).",
                    "Warn", "AccentSoft");
                NoticeActions.Visibility = Visibility.Collapsed;
                PlanAction.Visibility = Visibility.Collapsed;
                BuyMachine.Visibility = Visibility.Visible;
                return;
            }
            // The generic license notice never overwrites another notice. Because the loaders run
            // concurrently, whether it appears depends on which finishes first.
            if (NoticeBox.Visibility == Visibility.Visible) return; // plugin/plano já dão o aviso
            Notice("Licença deste computador", r.Message
                + (r.Outcome == CYRODOR.Licensing.RefreshOutcome.Offline
                    ? " O plugin funciona com a última licença por até 7 dias sem internet." : " Fale com a CYRODOR se o problema continuar."),
                "Warn", "AccentSoft");
        }
        catch { /* silencioso: os outros cartões já mostram o plano/plugin */ }
    }

    /// <summary>Colunas confortáveis conforme a largura (3 amplas / 2 médias / 1 estreita).</summary>
    private void Modules_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var w = e.NewSize.Width;
        // A zero width can occur during layout, and it would give a zero CardWidth.
        if (w <= 0) return;
        // Examples: 1000 px gives 2 columns of 500, and 1200 px gives 3 columns of floor(400) =
        // 400.
        var cols = w >= 1180 ? 3 : w >= 640 ? 2 : 1;
        CardWidth = Math.Floor(w / cols);
    }

    private async Task ShowPluginAsync()
    {
        _latest = await DataCache.Latest();
        RefreshPlugin();
        Ui.Reveal(PluginSkeleton, PluginContent);
    }

    private void RefreshPlugin()
    {
        // Compute is also called with a null release, so the card can render before the release
        // loads or after it fails.
        var st = PluginOps.Compute(_latest);
        Headline.Text = st.Headline;
        var off = AccountOff();
        if (off != null) Headline.Text = "Plugin desativado";
        InstalledVersion.Text = st.InstalledText;
        AvailableVersion.Text = st.AvailableText;
        AcadState.Text = st.AcadText;
        InstallButton.Content = st.ActionText;
        // The quieter style is used only when the plugin is installed and up to date.
        InstallButton.Style = (Style)FindResource(st.Installed.Installed && !st.HasUpdate ? "Secondary" : "Hero");
        CheckInfo.Text = PluginOps.CheckText + " · " + Prereqs.DetectedText;
        // The button needs both the release and the plan, and the account-off check below can
        // disable it again.
        InstallButton.IsEnabled = _latest is not null && _plan is not null;
        if (_latest is null && DataCache.LatestError is not null)
            AvailableVersion.Text = off != null ? "—" : DataCache.LatestError;
        if (off != null)
        {
            InstallButton.IsEnabled = false;
            AcadState.Text = off;
        }

        if (_latest is null && Hub.IsMock)
            AcadState.Text += "  Gere um pacote com scripts\\package.ps1 ou use Mais opções → Instalar de arquivo.";
    }

    private async void Install_Click(object sender, RoutedEventArgs e) => await InstallAsync();

    private async Task InstallAsync()
    {
        if (_latest is null) return;
        var blockReason = PluginOps.BlockReason(_plan);
        if (blockReason is not null)
        {
            // A block reason is shown as an error and no install starts.
            Ui.Show(PluginMessage, blockReason, true);
            return;
        }

        await Ui.Busy(PluginBox, async () =>
        {
            Ui.Show(PluginMessage, null, false);
            Progress.Visibility = Visibility.Visible;
            Progress.Value = 0;
            try
            {
                // Progress<double> posts reports to the context it was created on, here the UI
                // thread, so the bar can be set directly.
                var result = await PluginOps.InstallLatestAsync(_latest, new Progress<double>(p => Progress.Value = p));
                Ui.Show(PluginMessage, result.Message, !result.Ok);
                // The "ready" notice needs a completed change. NeedsReload picks the text asking
                // the user to reopen the running host application.
                if (result.Ok && result.Changed && !result.Pending)
                    Notice("Pronto! Abra o Advance Steel",
                        result.NeedsReload
                            ? "O Advance Steel já está aberto: feche e abra de novo para carregar o CYRODOR Tools " + _latest.Version + "."
                            : "O CYRODOR Tools " + _latest.Version + " foi instalado. Abra o Advance Steel (2025 ou superior): as abas \"CYRODOR | Modelagem\", \"CYRODOR | Detalhamento\" e \"CYRODOR | Gerenciamento\" aparecem no menu.",
                        "Ok", "OkSoft");
            }
            catch (Exception ex)
            {
                Ui.Show(PluginMessage, ex.Message, true);
            }
            finally
            {
                // Runs on success and on failure alike, so the bar never stays visible and the
                // card shows the new installed state.
                Progress.Visibility = Visibility.Collapsed;
                RefreshPlugin();
            }
        });
    }

    private void MoreOptions_Click(object sender, RoutedEventArgs e) => MainWindow.Instance.GoPlugin();

    private async void Check_Click(object sender, RoutedEventArgs e) => await CheckAsync(interactive: true);

    /// <summary>Recarrega tudo (ignora o cache) e revisa plano, plugin e atualização do launcher.</summary>
    public async Task CheckAsync(bool interactive)
    {
        // Disabling the button prevents overlapping checks, and the finally block re-enables it.
        CheckButton.IsEnabled = false;
        try
        {
            // Clearing the cache makes the loads below fetch fresh data.
            DataCache.Clear();
            var session = Hub.Auth.Current;
            if (session is not null) Http.LicenseSync.Start(session.AccessToken);
            await ShowPlanAsync();
            // When the account is off, the && short-circuits and no launcher update prompt
            // appears.
            bool any = AccountOff() is null && await UpdateWindow.CheckAndPromptAsync(MainWindow.Instance, interactive);
            // The hub check is off because the launcher update was already handled on the line
            // above.
            var (release, summary) = await PluginOps.CheckAllAsync(notifyIfBusy: interactive, checkHub: false);
            _latest = release;
            RefreshPlugin();
            // The summary appears only for a manual check with no update prompt, and an off
            // account is shown as an error.
            if (interactive && !any)
            {
                var off = AccountOff();
                Ui.Show(PluginMessage, off ?? "Tudo em dia: " + summary, off != null);
            }
            _autoInstallTried = false;   // permite instalar de novo, inclusive sem fechar o Advance Steel
            await MaybeAutoInstallAsync();
        }
        finally
        {
            CheckButton.IsEnabled = true;
        }
    }

    private async Task ShowPlanAsync()
    {
        _plan = await DataCache.Plan();
        // Refreshing at once updates the install button's enabled state for the new plan.
        RefreshPlugin();
        if (_plan is null)
        {
            PlanName.Text = "Não foi possível carregar o plano";
            StatusBadge.Visibility = Visibility.Collapsed;
            DaysLeft.Text = "–";
            if (DataCache.PlanError is not null) Ui.Show(PlanNote, DataCache.PlanError, true);
        }
        else
        {
            PlanName.Text = string.IsNullOrEmpty(_plan.PlanName) ? "Nenhum plano ativo" : _plan.PlanName;
            Ui.SetBadge(StatusBadge, StatusText, _plan.Status, _plan.RawStatus);
            DaysLeft.Text = Ui.DaysLeft(_plan.PaidUntil).ToString();
            ValidUntil.Text = _plan.PaidUntil is { } v ? $"válido até {v:dd/MM/yyyy}" : "";
            if (_plan.Status == SubscriptionStatus.PastDue)
            {
                // Hours left in the grace period, rounded up and never negative. For example 90
                // minutes left gives 2. Without a grace date the text says 24.
                var hours = _plan.GraceUntil is { } g ? Math.Max(0, (int)Math.Ceiling((g - DateTimeOffset.Now).TotalHours)) : 24;
                Notice("Pagamento pendente",
                    $"O acesso ao CYRODOR Tools será bloqueado em {hours} hora{(hours == 1 ? "" : "s")}"
                    + (_plan.GraceUntil is { } hg ? $" ({hg.ToLocalTime():dd/MM HH:mm})" : "")
                    + ". Regularize a assinatura para continuar usando.",
                    "Warn", "AccentSoft");
                PlanAction.Visibility = Visibility.Visible;
                Ui.Show(PlanNote, "Pagamento pendente: regularize para não ser bloqueado.", true);
            }
            else if (_plan.Status is SubscriptionStatus.Cancelled or SubscriptionStatus.Suspended)
            {
                Ui.Show(PlanNote, "Os módulos pagos estão bloqueados.", true);
            }
        }

        Ui.Reveal(PlanSkeleton, PlanContent);
        // Runs after the plan card is filled so an off account overrides the days, the date and
        // the note.
        ShowAccountOff();
        RefreshPlugin();
        // The referral section receives no plan while the account is off.
        await Referral.LoadAsync(AccountOff() is null ? _plan : null);
    }

    private void Plan_Click(object sender, RoutedEventArgs e) => MainWindow.Instance.GoPlan();

    /// <summary>Conta em que o plugin NÃO libera: assinatura cancelada, suspensa, inexistente ou aguardando
    ///  pagamento, ou acesso bloqueado pela CYRODOR quando o plano não carregou. Mock não.</summary>
    private string? AccountOff()
    {
        // Mock mode never reports the account as off.
        if (Hub.IsMock) return null;
        if (_plan is null)
        {
            var pe = DataCache.PlanError;
            // Without a plan, only an error text containing these phrases (case-insensitive)
            // counts as blocked.
            return pe is not null && (pe.Contains("bloque", StringComparison.OrdinalIgnoreCase)
                                      || pe.Contains("não permite", StringComparison.OrdinalIgnoreCase))
                ? "Acesso bloqueado pela CYRODOR — o plugin foi desativado."
                : null; // plano "nulo" aí é falha de rede — os cartões de status já avisam
        }
        // PastDue and every other status return null here, because PastDue gets the grace-period
        // notice in ShowPlanAsync instead.
        return _plan.Status switch
        {
            SubscriptionStatus.Cancelled => "Assinatura cancelada — o plugin foi desativado.",
            SubscriptionStatus.Suspended => "Assinatura suspensa — o plugin foi desativado.",
            SubscriptionStatus.None => "Nenhuma assinatura ativa — o plugin está desativado.",
            SubscriptionStatus.Pending => "Assinatura aguardando pagamento — o plugin está desativado.",
            _ => null
        };
    }

    private void ShowAccountOff()
    {
        var off = AccountOff();
        if (off is null) return;
        Notice(off, "Os comandos CYRODOR ficam travados no Advance Steel. Para reativar, fale com a CYRODOR (contato@vendor.example) ou veja o seu plano.", "Error", "ErrorSoft");
        NoticeActions.Visibility = Visibility.Collapsed;
        PlanAction.Visibility = Visibility.Visible;
        // Plan details are cleared because they no longer apply while the plugin is disabled.
        DaysLeft.Text = "–";
        ValidUntil.Text = "";
        PlanNote.Visibility = Visibility.Collapsed;
    }

    private void PlanAction_Click(object sender, RoutedEventArgs e)
    {
        // Falls back to the configured account link when the plan has no manage URL, and to the
        // mail link if the URL fails IsSafeUrl.
        var url = _plan?.ManageUrl ?? Hub.Config.Links.Account;
        if (MainWindow.IsSafeUrl(url)) MainWindow.OpenUrl(url);
        else MainWindow.OpenUrl("mailto:contato@vendor.example");
    }

    private async Task ShowNewsAsync()
    {
        var entries = await DataCache.Changelog();
        // Shows at most 3 entries with 4 items each. The record with-expression builds trimmed
        // copies and leaves the cached entries as they are.
        Changelog.ItemsSource = entries.Take(3).Select(c => c with { Items = c.Items.Take(4).ToList() }).ToList();
        if (DataCache.ChangelogError is not null)
            Ui.Show(ChangelogError, "Não foi possível carregar as novidades: " + DataCache.ChangelogError, true);
        Ui.Reveal(NewsSkeleton, Changelog);
    }

    private void News_Click(object sender, RoutedEventArgs e) => MainWindow.Instance.GoNews();

    private void ExpandAll_Click(object sender, RoutedEventArgs e)
    {
        // Each card's IsExpanded setter drives its own open or closed view.
        foreach (var c in _cards) c.IsExpanded = true;
    }

    private void CollapseAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var c in _cards) c.IsExpanded = false;
    }
}
