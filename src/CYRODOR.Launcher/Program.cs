using System;
using System.Linq;
using System.Threading;
using System.Windows;
using NuGet.Versioning;
using Velopack;
using CYRODOR.Launcher.Models;
using CYRODOR.Launcher.Services;
using CYRODOR.Launcher.Views;

namespace CYRODOR.Launcher;

public static class Program
{
    /// <summary>
    /// The Local\ prefix limits single-instance to the current user session. Another session can
    /// run its own copy.
    /// </summary>
    private const string MutexName = @"Local\CYRODOR.Launcher.SingleInstance";

    // instância única, também ENTRE cópias do launcher, e sinal "--update" pra janela já
    // aberta abrir o diálogo de atualização dela.
    private const string UpdateEventName = @"Local\CYRODOR.Launcher.UpdateRequested";
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    /// <summary>
    /// Restores a minimized window before it is brought to the front.
    /// </summary>
    private const int SwRestore = 9;

    [STAThread]
    public static int Main(string[] args)
    {
        // Velopack: hook de desinstalação.
        VelopackApp.Build().OnBeforeUninstallFastCallback(_ => UninstallHook.Run()).Run();

        var licIdx = Array.FindIndex(args, a => string.Equals(a, "--license-refresh", StringComparison.OrdinalIgnoreCase));
        if (licIdx >= 0)
        {
            // licença do PC dos produtos instalados.
            // --product <slug>: pede a licença daquele produto.
            try
            {
                // The value after --license-refresh is used only if it is not another flag.
                // Otherwise "launcher" is used.
                var slug = licIdx + 1 < args.Length && !args[licIdx + 1].StartsWith("--", StringComparison.Ordinal)
                    ? args[licIdx + 1] : "launcher";
                var prodIdx = Array.FindIndex(args, a => string.Equals(a, "--product", StringComparison.OrdinalIgnoreCase));
                var prodSlug = prodIdx >= 0 && prodIdx + 1 < args.Length
                    ? args[prodIdx + 1].Trim().ToLowerInvariant() : null;
                // Accepts 3 to 40 characters of lowercase letters, digits and hyphens, with no
                // hyphen at either end. "ab-1" passes, "a1" and "-ab" fail.
                if (prodSlug != null && !System.Text.RegularExpressions.Regex.IsMatch(prodSlug, "^[a-z0-9][a-z0-9-]{1,38}[a-z0-9]$"))
                    prodSlug = null;   // id inválido — cai na licença de casa (safe)
                var res = CYRODOR.Licensing.LicenseClient.RefreshLicenseAsync(
                    null, null, slug, "?",
                    "CYRODOR.Launcher/" + Hub.LauncherVersion, default, prodSlug)
                    .GetAwaiter().GetResult();
                CYRODOR.Licensing.HelperResult.Save(res);
                AppLog.Info($"license-refresh: {res.Outcome} {res.Message} {res.Detail}");
                // Exit codes: 0 means refreshed, 2 means any other outcome, 3 means an exception
                // was thrown.
                return res.Outcome == CYRODOR.Licensing.RefreshOutcome.Ok ? 0 : 2;
            }
            catch (Exception ex)
            {
                AppLog.Error("license-refresh", ex);
                return 3;   // erro de execução
            }
        }

        if (args.Any(a => string.Equals(a, "--selftest", StringComparison.OrdinalIgnoreCase)))
        {
            // modo de validação: roda antes do mutex e da UI.
            return SelfTest.Run();
        }

        // --print <arquivo.png>: modo de teste (só no build Debug).
        int printIdx = Array.FindIndex(args, a => string.Equals(a, "--print", StringComparison.OrdinalIgnoreCase));
        if (printIdx >= 0)
        {
            var pngPath = printIdx + 1 < args.Length ? args[printIdx + 1] : "cyrodor-tools.png";
            return PrintScreen.Run(pngPath);
        }

        // firstInstance is false when another process in this session already created the mutex.
        using var mutex = new Mutex(true, MutexName, out var firstInstance);
        if (!firstInstance)
        {
            // 2ª invocação: com "--update", avisa a janela já aberta pra abrir o diálogo de
            // atualização; em todo caso, traz a janela já aberta pra frente.
            if (args.Any(a => string.Equals(a, "--update", StringComparison.OrdinalIgnoreCase)))
                SignalUpdate();
            BringExistingToFront();
            return 0;
        }

        // sinal de outra instância → abre o diálogo de atualização desta janela
        using var updateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, UpdateEventName);
        // AutoReset makes each Set fire exactly one callback. The wait is not one-shot, so every
        // later --update is also seen.
        var regWait = ThreadPool.RegisterWaitForSingleObject(updateEvent, (_, _) => OnUpdateSignal(), null, Timeout.Infinite, false);

        // o splash aparece enquanto a janela principal não termina de montar
        try { new SplashScreen("Assets/splash.png").Show(autoClose: true, topMost: false); }
        catch { }

        var app = new App();
        app.InitializeComponent();
        var exit = app.Run();
        // Unregisters before the event handle is disposed at the end of Main, so no callback runs
        // against a closed handle.
        regWait.Unregister(null);
        GC.KeepAlive(mutex);   // o handle não pode ser liberado durante o Run()
        return exit;
    }

    private static void SignalUpdate()
    {
        try
        {
            if (EventWaitHandle.TryOpenExisting(UpdateEventName, out var h))
            {
                using (h) h.Set();
            }
        }
        catch (Exception ex) { AppLog.Error("sinal --update", ex); }
    }

    private static void OnUpdateSignal()
    {
        // This runs on a thread-pool thread. Application.Current is null before the App exists or
        // after shutdown, and then the signal is dropped.
        Application.Current?.Dispatcher.BeginInvoke(new Action(async () =>
        {
            try
            {
                if (Hub.Auth?.Current is null || MainWindow.Instance is null)
                {
                    // The request is kept in Hub and handled after login instead of showing a
                    // modal over the login screen.
                    Hub.UpdateRequested = true;   // login/splash ainda: pede depois
                    return;
                }
                await UpdateWindow.CheckAndPromptAsync(MainWindow.Instance, playSound: true);
            }
            catch (Exception ex) { AppLog.Error("abrir atualização (--update)", ex); }
        }));
    }

    private static void BringExistingToFront()
    {
        try
        {
            var self = System.Diagnostics.Process.GetCurrentProcess();
            // Picks the first other process with the same name that has a main window. Processes
            // without one are skipped.
            foreach (var other in System.Diagnostics.Process.GetProcessesByName(self.ProcessName))
            {
                if (other.Id == self.Id) continue;
                var hwnd = other.MainWindowHandle;
                if (hwnd == IntPtr.Zero) continue;
                ShowWindow(hwnd, SwRestore);
                SetForegroundWindow(hwnd);
                break;
            }
        }
        catch { }
    }
}
