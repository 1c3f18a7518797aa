/*
 * Builds, in code, a panel of product cards from the catalog. Each card shows the product's
 * install state, its newest release, whether the user's plan includes it, and its action buttons.
 * On the first Loaded event, LoadAsync fetches the plan and catalog together, then looks up the
 * latest release of each eligible product in parallel and calls Build. Ready completes when
 * loading ends, whether it succeeded or failed. The cards read the shared _plan, _latest and
 * _latestError. After every install or update attempt all cards are rebuilt, and resizing keeps
 * them at equal widths in one to four columns.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CYRODOR.Launcher.Models;
using CYRODOR.Launcher.Services;

namespace CYRODOR.Launcher.Views;

// Aba "Programas": cada ferramenta do CYRODOR (Calc, Advance Struct, plugins), com a
// versão instalada e a mais nova, e o botão de instalar/atualizar.
public sealed class ProgramsPanel : UserControl
{
    private readonly WrapPanel _cards;
    private readonly ProgressBar _progress;
    private readonly TextBlock _message, _source;
    /// <summary>
    /// Latest release per product Id, plus the fixed key "plugin-as" for the plugin's release.
    /// LoadAsync fills it; State and RunAsync read it, and a missing entry means no install is
    /// possible.
    /// </summary>
    private readonly Dictionary<string, ReleaseInfo> _latest = new();
    /// <summary>
    /// Error message from a failed release lookup, keyed by product Id. StatusText shows it only
    /// for an included product that is not installed and has no known release.
    /// </summary>
    private readonly Dictionary<string, string> _latestError = new();
    private PlanStatus? _plan;
    private IReadOnlyList<CatalogProduct> _products = Array.Empty<CatalogProduct>();

    /// <summary>
    /// The starting width until the first SizeChanged arrives. Card reads the current value, so
    /// cards built later take the latest width.
    /// </summary>
    public double CardWidth { get; private set; } = 264;

    public ProgramsPanel()
    {
        _source = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed }
            .Apply(t => t.SetResourceReference(FrameworkElement.StyleProperty, "Hint"));
        _cards = new WrapPanel();
        _progress = new ProgressBar { Height = 6, Maximum = 1, Margin = new Thickness(0, 0, 14, 8), Visibility = Visibility.Collapsed };
        _message = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        var root = new StackPanel();
        foreach (var e in new UIElement[] { _source, _cards, _progress, _message }) root.Children.Add(e);
        Content = root;
        Loaded += OnLoaded;
        SizeChanged += OnSizeChanged;
    }

    private void Resize(double w)
    {
        if (w <= 0) return;
        // Adding 14 offsets the right margin of the last card, and each column needs 274 (a 260
        // card plus its 14 margin). At w=1082, (1096)/274=4 columns, each floor(1096/4-14)=260
        // wide. At w=800 it gives 2 columns of 393.
        int cols = Math.Max(1, Math.Min(4, (int)((w + 14) / 274)));
        CardWidth = Math.Floor((w + 14) / cols - 14);
        // Only Border children are cards, so only they get the new width.
        foreach (var c in _cards.Children.OfType<Border>()) c.Width = CardWidth;  // homogêneos, sem lacuna
    }

    private readonly TaskCompletionSource _ready = new();
    public Task Ready => _ready.Task;
    private bool _loaded;

    private async Task LoadAsync()
    {
        // Loaded can fire again when the control re-enters the visual tree; this guard keeps the
        // catalog and release fetch to a single run.
        if (_loaded) return;
        _loaded = true;
        // If the catalog, the plan or the plugin lookup throws, Build is skipped and the error
        // goes to the log and to _message. The finally still completes Ready.
        try
        {
            // catálogo e plano ao mesmo tempo
            var catalogTask = AppCatalog.LoadAsync();
            // The plan is awaited before the release lookups because the filter below needs it to
            // decide which products are included.
            _plan = await DataCache.Plan();
            _products = await catalogTask;
            // Only installer-based products that have a release name and are in the plan are
            // queried. Each lookup catches its own failure, so one bad product never cancels the
            // others or the whole load.
            await Task.WhenAll(_products
                .Where(p => p.IsInno && p.ReleaseProduct != null && AppProducts.Included(_plan, p.LicenseCode))
                .Select(async p =>
                {
                    try { _latest[p.Id] = await Hub.Updates.GetLatestProductAsync(p.ReleaseProduct!, Hub.Channel); }
                    catch (Exception ex) { _latestError[p.Id] = ex.Message; }  // o cartão mostra o erro real
                }));
            // The plugin release is fetched whenever the catalog has the plugin, without checking
            // the plan.
            if (_products.Any(p => p.IsPluginAs))
                _latest["plugin-as"] = await DataCache.Latest();
            Build();
        }
        catch (Exception ex) { AppLog.Error("programas", ex); Ui.Show(_message, ex.Message, true); }
        finally { _ready.TrySetResult(); }  // libera a troca de aba mesmo com erro
    }

    private void Build()
    {
        // Every card is recreated from the current detection and _latest, so no card keeps stale
        // state.
        _cards.Children.Clear();
        foreach (var p in _products) _cards.Children.Add(Card(p));
        // A cached catalog always shows a notice. The built-in list shows one only outside mock
        // mode; any other source clears the notice.
        _source.Text = AppCatalog.CurrentSource switch
        {
            CatalogSource.Cache => "Sem conexão com o servidor: lista de programas guardada neste computador.",
            CatalogSource.Builtin when !Hub.IsMock && _loaded => "Sem conexão com o servidor: lista básica de programas.",
            _ => ""
        };
        _source.Visibility = _source.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // A plan error is shown only when no plan could be obtained at all.
        if (_plan == null && DataCache.PlanError != null && _loaded)
            Ui.Show(_message, DataCache.PlanError, true);
    }

    /// <summary>
    /// Installed state comes from the plugin installer for the plugin and from
    /// ProgramInstaller.Detect for every other product. Available is null whenever no release was
    /// fetched.
    /// </summary>
    private ProductState State(CatalogProduct p)
    {
        if (p.IsPluginAs)
        {
            var inst = Hub.Installer?.GetInstalled();
            return new ProductState(inst?.Installed ?? false, inst?.AppVersion, _latest.GetValueOrDefault("plugin-as")?.Version);
        }
        var installed = ProgramInstaller.Detect(p);
        return new ProductState(installed.Installed, installed.Version, _latest.GetValueOrDefault(p.Id)?.Version);
    }

    // Ícone por tipo de programa (traço do mesmo conjunto da barra lateral).
    private static Geometry IconFor(CatalogProduct p) => (Geometry)Application.Current.Resources[
        (p.Icon ?? p.LicenseCode) switch { "calc" => "I.Calc", "struct" => "I.Truss", "plugin-as" => "I.Plug", _ => "I.Package" }];

    // Logo empacotado no executável. Ausente, o cartão usa o ícone monocromático.
    private static ImageSource? LogoFor(CatalogProduct p)
    {
        try
        {
            var uri = new Uri($"pack://application:,,,/Assets/programs/{p.Id}.png", UriKind.Absolute);
            // The resource stream is opened only to test that the logo exists and is closed right
            // away. A missing logo yields null, either here or through the IOException handler.
            if (Application.GetResourceStream(uri) is not { } res) return null;
            res.Stream.Dispose();
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.UriSource = uri;
            image.DecodePixelWidth = 92;  // decodificado neste tamanho
            // OnLoad decodes the pixels during EndInit, and Freeze then makes the image immutable
            // so cards can share it.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (IOException ex) { AppLog.Info($"logo {p.Id}: {ex.Message}"); return null; }
    }

    private Border Card(CatalogProduct p)
    {
        // The plan check runs once per card and drives the badge, the status text and which
        // actions appear.
        var included = AppProducts.Included(_plan, p.LicenseCode);
        var state = State(p);

        var iconPath = new System.Windows.Shapes.Path
        {
            Data = IconFor(p), Width = 22, Height = 22, Stretch = Stretch.Uniform,
            StrokeThickness = 1.8, StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        iconPath.Stroke = (System.Windows.Media.Brush)Application.Current.Resources["BrandCoral"];
        var tile = new Border { Width = 46, Height = 46, CornerRadius = new CornerRadius(11), Child = iconPath, Margin = new Thickness(0, 0, 12, 0) };
        tile.Background = (System.Windows.Media.Brush)Application.Current.Resources["BrandTile"];
        var logo = LogoFor(p);
        if (logo != null)  // com logo, o fundo do ladrilho fica transparente
        {
            tile.Child = new Image { Source = logo, Width = 46, Height = 46, Stretch = Stretch.Uniform };
            tile.Background = System.Windows.Media.Brushes.Transparent;
        }

        var nameText = new TextBlock { Text = p.Name, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        nameText.SetResourceReference(TextBlock.ForegroundProperty, "HeaderText");
        var infoPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        infoPanel.Children.Add(nameText);
        infoPanel.Children.Add(new TextBlock { Text = p.Kind == "plugin" ? "Plugin" : "Programa", FontSize = 11.5 }.Apply(t => t.SetResourceReference(TextBlock.ForegroundProperty, "Muted")));

        var top = new DockPanel();
        DockPanel.SetDock(tile, Dock.Left);
        top.Children.Add(tile);
        top.Children.Add(infoPanel);

        var description = new TextBlock { Text = p.Description, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0), FontSize = 12.5, MinHeight = 52 };
        description.SetResourceReference(TextBlock.ForegroundProperty, "Label");

        var planText = new TextBlock { Text = included ? "No seu plano" : "Não incluído", FontSize = 11.5, FontWeight = FontWeights.SemiBold };
        planText.SetResourceReference(TextBlock.ForegroundProperty, included ? "Ok" : "Muted");
        var plan = new Border { Child = planText, Margin = new Thickness(0, 12, 0, 0) }.Apply(b =>
        {
            b.SetResourceReference(FrameworkElement.StyleProperty, "Badge");
            b.SetResourceReference(Border.BackgroundProperty, included ? "OkSoft" : "Nav");
        });

        var status = new TextBlock { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        status.SetResourceReference(FrameworkElement.StyleProperty, "Hint");
        status.Text = StatusText(p, state, included);

        // O que o plano libera neste programa.
        var featureText = AppProducts.ModulesText(_plan, p.LicenseCode, p);
        var content = new StackPanel();
        content.Children.Add(top);
        content.Children.Add(description);
        content.Children.Add(plan);
        // The modules line is left out for the plugin and when the plan grants nothing.
        if (featureText.Length > 0 && !p.IsPluginAs)
        {
            var features = new TextBlock { Text = "Módulos: " + featureText, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap, FontSize = 12 };
            features.SetResourceReference(TextBlock.ForegroundProperty, "Label");
            content.Children.Add(features);
        }
        content.Children.Add(status);

        var buttons = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        // The first action returned gets the Primary style and every later one gets Secondary, so
        // the order from AppProducts.Actions picks the main button.
        bool primary = true;
        foreach (var a in AppProducts.Actions(p, included, state))
        {
            buttons.Children.Add(Button(AppProducts.Label(a, p, state), primary ? "Primary" : "Secondary", async (_, _) => await RunAsync(a, p)));
            primary = false;
        }
        content.Children.Add(buttons);

        return new Border
        {
            Child = content,
            Width = CardWidth,
            Padding = new Thickness(20, 18, 20, 16),
            Margin = new Thickness(0, 0, 14, 14)
        }.Apply(b => b.SetResourceReference(FrameworkElement.StyleProperty, "Card"));
    }

    /// <summary>
    /// The clauses after the version are exclusive, checked in order: a known release, then a
    /// lookup error, then "not yet published". For example, installed 1.2 with 1.3 available and an
    /// update detected gives "Instalado: 1.2 · disponível: 1.3". A non-installer product that is
    /// not the plugin gets an empty status.
    /// </summary>
    private string StatusText(CatalogProduct p, ProductState s, bool included)
    {
        if (p.IsPluginAs)
        {
            if (!s.Installed) return "Não instalado neste computador";
            return $"Instalado: {s.InstalledVersion ?? "?"} · no Advance Steel";
        }
        if (!p.IsInno) return "";
        var text = s.Installed ? "Instalado: " + (s.InstalledVersion ?? "?") : "Não instalado neste computador";
        // Detect runs a second time here, just to read the development-build flag.
        if (s.Installed && ProgramInstaller.Detect(p).Dev) text += " · build de desenvolvimento";
        if (included && s.Available != null)
        {
            if (!s.Installed || AppProducts.HasUpdate(s)) text += " · disponível: " + s.Available;
        }
        else if (included && !s.Installed && _latestError.TryGetValue(p.Id, out var error))
        {
            text += " · " + error;
        }
        else if (included && !s.Installed && _loaded && s.Available == null)
        {
            text += " · instalador ainda não publicado";
        }
        return text;
    }

    private Button Button(string text, string style, RoutedEventHandler click)
    {
        var b = new Button { Content = text, Margin = new Thickness(0, 0, 8, 6), HorizontalAlignment = HorizontalAlignment.Left };
        b.SetResourceReference(FrameworkElement.StyleProperty, style);
        b.Click += click;
        return b;
    }

    /// <summary>
    /// Runs on a card button click. Install and Update share one path, and only Open and install
    /// show the busy state.
    /// </summary>
    private async Task RunAsync(ProductAction a, CatalogProduct p)
    {
        switch (a)
        {
            case ProductAction.Buy:
                MainWindow.OpenUrl(p.SalesUrl);
                break;
            case ProductAction.LearnMore:
                MainWindow.OpenUrl(p.InfoUrl);
                break;
            case ProductAction.ManagePlugin:
                MainWindow.Instance.GoPlugin();
                break;
            case ProductAction.Open:
                await Ui.Busy(this, async () =>
                {
                    var error = await ProgramInstaller.OpenAsync(p);
                    Ui.Show(_message, error ?? p.Name + " aberto.", error != null);
                });
                break;
            case ProductAction.Install:
            case ProductAction.Update:
            {
                var rel = _latest.GetValueOrDefault(p.Id);
                // With no fetched release the click does nothing, since there is nothing to
                // install.
                if (rel == null) return;
                // If the program is running, the user must confirm, because the installer will
                // close it. Answering No returns before any busy state starts.
                if (ProgramInstaller.IsRunning(p) &&
                    MessageBox.Show(MainWindow.Instance, $"O {p.Name} está aberto. O instalador vai fechá-lo (salve o trabalho antes). Continuar?",
                        "CYRODOR Tools", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                await Ui.Busy(this, async () =>
                {
                    // The bar's Maximum is 1, so progress is reported as a fraction from 0 to 1.
                    // The Progress created here posts its updates back to the UI thread.
                    _progress.Visibility = Visibility.Visible;
                    // Success or failure, the finally hides the bar and rebuilds every card, so
                    // the new installed version or the error state appears.
                    try
                    {
                        var result = await ProgramInstaller.InstallAsync(p, rel, new Progress<double>(v => _progress.Value = v));
                        Ui.Show(_message, result.Message, !result.Ok);
                    }
                    catch (Exception ex) { Ui.Show(_message, ex.Message, true); AppLog.Error("instalar " + p.Name, ex); }
                    finally { _progress.Visibility = Visibility.Collapsed; Build(); }
                });
                break;
            }
        }
    }

    /// <summary>
    /// The handler is async void; LoadAsync catches its own errors, so none escape through here.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Relays the new width so the cards are resized to fit.
        Resize(e.NewSize.Width);
    }
}
