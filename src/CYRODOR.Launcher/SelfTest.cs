using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using CYRODOR.Launcher.Models;
using CYRODOR.Launcher.Services;
using CYRODOR.Launcher.Views;
using CYRODOR.Licensing;

namespace CYRODOR.Launcher;

/// <summary>
/// Diagnóstico sem janela: instancia o XAML de cada tela (pega erros que só aparecem em runtime)
/// e confere licença em DPAPI, configuração, temas, catálogo de programas e imagens do pacote.
/// Escreve o resultado no console e em selftest.log.
/// </summary>
internal static class SelfTest
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int pid);

    /// <summary>
    /// Returns 0 when every check passes and 1 otherwise. A failing check is logged and counted,
    /// and the remaining checks still run.
    /// </summary>
    public static int Run()
    {
        // Build GUI não tem console próprio: anexa ao console do processo pai para o resultado
        // aparecer no terminal.
        try { AttachConsole(-1); } catch { }

        var log = new StringBuilder();
        var failures = 0;
        // Each check runs in isolation. An exception becomes a [FAIL] line and increments failures
        // instead of aborting Run.
        void Check(string name, Func<string> test)
        {
            try { log.AppendLine($"[ok]   {name}: {test()}"); }
            catch (Exception ex) { failures++; log.AppendLine($"[FAIL] {name}: {ex.GetType().Name}: {ex.Message}"); }
        }
        static void Expect(bool ok, string what) { if (!ok) throw new Exception("falhou: " + what); }

        // A licença não toca a pasta real: CYRODOR_LICENSE_DIR aponta para uma pasta temporária só neste processo.
        Check("licença (DPAPI, máquina, token)", () =>
        {
            // The "N" format gives 32 hex digits with no dashes, so every run gets its own empty
            // folder.
            var tmp = Path.Combine(Path.GetTempPath(), "cyrodor-selftest-" + Guid.NewGuid().ToString("N"));
            // The previous value, null included, is kept so the finally block can restore it for
            // the later checks.
            var old = Environment.GetEnvironmentVariable("CYRODOR_LICENSE_DIR");
            Environment.SetEnvironmentVariable("CYRODOR_LICENSE_DIR", tmp);
            try
            {
                LicenseStore.SaveSession(new SessionData { Email = "a@b.c", RefreshToken = "rt" });
                if (LicenseStore.LoadSession()?.RefreshToken != "rt") throw new Exception("sessão DPAPI não voltou");
                LicenseStore.SaveToken("x.y");
                if (LicenseStore.LoadToken() != "x.y") throw new Exception("token DPAPI não voltou");
                // Token que não é do nosso servidor tem de ser recusado.
                if (LicenseValidator.Verify("x.y", null) is not null) throw new Exception("token falso aceito");
                // This evaluates the stored token "x.y" saved above. It must come back not
                // Allowed.
                var v = LicenseValidator.EvaluateStored(null);
                if (v.Allowed) throw new Exception("licença inválida liberada");
                // [..12] throws if the hash is shorter than 12 characters, which fails this check.
                return $"DPAPI ok, máquina {MachineId.Hash()[..12]}…, token falso recusado ({v.State}), " +
                       $"Advance Steel: {(Prereqs.NoneFound ? "nenhum" : string.Join(", ", Prereqs.InstalledYears()))}" +
                       (Prereqs.OnlyIncompatible ? " (incompatível)" : "");
            }
            finally
            {
                Environment.SetEnvironmentVariable("CYRODOR_LICENSE_DIR", old);
                // Leftover temp folders are tolerated. A failed delete must not turn a passing
                // check into a failure.
                try { Directory.Delete(tmp, true); } catch { }
            }
        });
        Check("config", () =>
        {
            Services.Hub.Init();
            return $"UseMock={Services.Hub.Config.Api.UseMock}, Api={Services.Hub.Config.Api.BaseUrl}, " +
                   $"Site={Services.Hub.Config.Links.Site}, Conta={Services.Hub.Config.Links.Account}";
        });

        // Carrega os dicionários de recursos de App.xaml.
        Check("App.xaml", () =>
        {
            // Constructing App makes it Application.Current, which the "temas" check reads. WPF
            // allows only one Application per AppDomain, so Run must execute before any other App
            // is created.
            var app = new App();
            app.InitializeComponent();
            if (app.Resources["Accent"] is null) throw new Exception("recurso Accent ausente");
            return "recursos carregados";
        });
        Check("temas", () =>
        {
            ThemeManager.Apply("light");
            var light = Application.Current.Resources["Accent"]?.ToString();
            ThemeManager.Apply("dark");
            var dark = Application.Current.Resources["Accent"]?.ToString();
            // The check fails if both themes define the same Accent value.
            if (light == dark) throw new Exception("o tema não trocou");
            return $"claro {light}, escuro {dark}, ícones e LogoMark: " +
                   $"{(Application.Current.Resources["LogoMark"] is null ? "ausente" : "ok")}";
        });

        // Instanciar cada tela pega erro de XAML antes de abrir uma janela.
        Check("telas (XAML)", () =>
        {
            var window = new MainWindow();
            UserControl[] views =
            {
                new LoginView(),
                new CodeFlowView(CodeFlowView.Mode.FirstAccess),
                new CodeFlowView(CodeFlowView.Mode.Reset),
                new CodeFlowView(CodeFlowView.Mode.Invite),
                new HomeView(), new ProductsView(), new PluginView(), new NewsView(), new PlanView(),
                new SettingsView(),
            };
            // The window is closed so no open window outlives the check.
            window.Close();
            return $"{views.Length} telas + janela principal carregadas";
        });

        // Confere os itens embutidos do catálogo e resolve a lista de programas que o usuário vê.
        Check("catálogo de programas", () =>
        {
            Expect(AppCatalog.Builtin.All(AppCatalog.Usable), "item embutido inválido");
            // Task.Run moves the async work off the calling thread, so blocking on GetResult does
            // not wait on a continuation that needs this thread's context.
            var (products, source) = Task.Run(() => AppCatalog.ResolveAsync(null, AppCatalog.CacheFile)).GetAwaiter().GetResult();
            return $"{products.Count} programa(s) ({source}): " +
                   string.Join(", ", products.Select(p => p.Name + (p.IsInno ? " → " + p.ExeName : "")));
        });

        // Decodifica cada imagem do pacote e informa o maior quadro.
        foreach (var asset in new[] { "Assets/logo.png", "Assets/logo-mark.png", "Assets/app.ico", "Assets/splash.png" })
            Check(asset, () =>
            {
                // OnLoad decodes the whole image now, so a corrupt file fails inside this check.
                var decoder = BitmapDecoder.Create(new Uri("pack://application:,,,/" + asset),
                                                   BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                // First throws when the decoder yields no frames, which counts as a failure.
                var big = decoder.Frames.OrderByDescending(x => x.PixelWidth).First();
                return $"{decoder.Frames.Count} quadro(s), maior {big.PixelWidth}x{big.PixelHeight}";
            });

        log.AppendLine(failures == 0 ? "SELFTEST OK" : $"SELFTEST FALHOU ({failures})");
        var text = log.ToString();
        Console.Out.Write(text);
        Console.Out.Flush();
        try
        {
            // Console output is already written. A failure to save the log file is ignored and
            // does not change the exit code.
            Directory.CreateDirectory(UserPrefs.Folder);
            File.WriteAllText(Path.Combine(UserPrefs.Folder, "selftest.log"), text);
        }
        catch { }
        return failures == 0 ? 0 : 1;
    }
}
