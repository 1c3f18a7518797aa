using System.IO;
using CYRODOR.LibDetalhamento;

namespace CYRODOR.Launcher.Services;

/// <summary>
/// Chama o reparo de modelos de prancha antigos do instalador do detalhamento (v1.5.0).
/// Quando o Advance Steel está aberto e use_similar_drawing_template está ativo, espera
/// fechar o Advance Steel antes de tocar nos arquivos detalhamento do app inteiro.
/// </summary>
internal static class ModelosReparoInstaller
{
    /// <summary>
    /// Serializes repairs so the deferred run after closing and a direct call never run
    /// ReparoModelos.Reparar at the same time.
    /// </summary>
    private static readonly object Gate = new();
    private static int _esperando;

    private static string PastaCyrodor => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CYRODOR", "AdvanceSteel", "detalhamento");
    internal static string Registro => Path.Combine(PastaCyrodor, "dwg_gerados.json");
    internal static string Regerar => Path.Combine(PastaCyrodor, "regerar_gabaritos.json");

    /// <summary>Roda após a instalação/atualização silenciosa (instance) — retorna aviso para o LOG, ou null.</summary>
    public static string? TalvezReparar()
    {
        if (BundleInstaller.IsAutoCadRunning())
        {
            EsperarFechar();          // só toca nos arquivos detalhamento do app inteiro com o Advance Steel fechado
            // Returns null while waiting. The result of the later repair goes only to the log,
            // because EsperarFechar discards TalvezReparar's return value.
            return null;
        }
        lock (Gate)
        {
            try
            {
                var r = ReparoModelos.Reparar(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Registro, Regerar, s => AppLog.Info(s));
                if (r.Erros.Count > 0)
                    AppLog.Info("modelos CYRODOR: erros: " + string.Join("; ", r.Erros));
                if (!r.Mudou) return null;
                AppLog.Info("modelos CYRODOR: " + r.Resumo);
                return $"Modelos de prancha CYRODOR de outra versão do Advance Steel guardados em _backup_CYRODOR ({r.Feitos.Count}); o plugin refaz ao abrir o Advance Steel.";
            }
            catch (Exception ex) { AppLog.Error("modelos CYRODOR", ex); return null; }
        }
    }

    /// <summary>Instalação (instance) com o Advance Steel aberto: marca um conserto para quando fechar (e o plugin também confere ao abrir).</summary>
    private static void EsperarFechar()
    {
        // Only one waiting task at a time. Further calls while it waits return at once.
        if (Interlocked.Exchange(ref _esperando, 1) == 1) return;
        AppLog.Info("modelos CYRODOR: Advance Steel aberto — conserto agendado para quando ele fechar (o plugin também confere ao abrir)");
        _ = Task.Run(async () =>
        {
            try
            {
                while (BundleInstaller.IsAutoCadRunning())
                    await Task.Delay(TimeSpan.FromSeconds(15));
                // Waits 3 more seconds after the process check reports closed before touching the
                // files.
                await Task.Delay(TimeSpan.FromSeconds(3));
                // Cleared before TalvezReparar, so if Advance Steel reopened meanwhile, that call
                // can schedule a new wait.
                Interlocked.Exchange(ref _esperando, 0);
                TalvezReparar();
            }
            catch (Exception ex)
            {
                AppLog.Error("modelos CYRODOR: espera", ex);
                // Cleared on failure too, so a later install can schedule the wait again.
                Interlocked.Exchange(ref _esperando, 0);
            }
        });
    }
}
