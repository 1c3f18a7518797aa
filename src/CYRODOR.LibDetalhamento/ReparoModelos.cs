using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace CYRODOR.LibDetalhamento;

/// <summary>
/// Reparo dos modelos de prancha CYRODOR que vêm de outra versão do Advance Steel: nas pastas
/// Autodesk\Advance Steel {ano} do ProgramData, os modelos CYRODOR (os do registro de gerados,
/// dwg_gerados.json, e os CYRODOR*.dwg do pacote) com objetos do Advance de outro ano vão para
/// _backup_CYRODOR ao lado, saem do registro e entram em regerar_gabaritos.json: o plugin os refaz
/// ao abrir o Advance Steel.
/// </summary>
internal static class ReparoModelos
{
    public const string PastaBackup = "_backup_CYRODOR";

    internal sealed class Resultado
    {
        public List<string> Feitos { get; } = new();
        public List<string> Erros { get; } = new();
        public bool Mudou => Feitos.Count > 0;
        public string Resumo => Mudou
            ? $"{Feitos.Count} modelo(s) de outra versão do Advance Steel em {PastaBackup}, a refazer: " + string.Join(", ", Feitos.Select(Path.GetFileName))
            : "modelos em dia";
    }

    /// <summary><paramref name="registro"/>: caminho do .dwg → ano do Advance que o gerou (null = símbolo do pacote, sem carimbo).
    /// <paramref name="regerar"/>: lista dos caminhos que o plugin refaz.</summary>
    public static Resultado Reparar(string programData, string registro, string regerar, Action<string>? log)
    {
        var r = new Resultado();
        // The registry is read before anything is moved. If it is unreadable, Ler throws and
        // nothing is touched. Keys compare case-insensitively, as Windows paths do.
        var gerados = new Dictionary<string, int?>(Ler<Dictionary<string, int?>>(registro) ?? new(), StringComparer.OrdinalIgnoreCase);
        var refazer = Ler<List<string>>(regerar) ?? new();
        var autodesk = Path.Combine(programData, "Autodesk");
        if (!Directory.Exists(autodesk)) return r;

        foreach (var raiz in Directory.GetDirectories(autodesk, "Advance Steel *"))
        {
            // NumberStyles.None accepts digits only, so "Advance Steel 2024" gives 2024. Names
            // with a sign, spaces or other text are skipped.
            if (!int.TryParse(Path.GetFileName(raiz)["Advance Steel ".Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var ano)) continue;
            foreach (var dwg in Directory.GetFiles(raiz, "*.dwg", SearchOption.AllDirectories))
            {
                var gerado = gerados.TryGetValue(dwg, out var carimbo);
                // Files already in the backup folder are skipped so that earlier backups are never
                // moved again on later runs. An unregistered file is considered only if its name
                // starts with CYRODOR.
                if (string.Equals(Path.GetFileName(Path.GetDirectoryName(dwg)), PastaBackup, StringComparison.OrdinalIgnoreCase)
                    || !gerado && !Path.GetFileName(dwg).StartsWith("CYRODOR", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    var insp = DwgInspecao.Inspecionar(dwg);
                    if (!insp.TemObjetosAs) continue;
                    string sha;
                    // The sharing flags let the hash be read while another process has the file
                    // open.
                    using (var fs = new FileStream(dwg, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        sha = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
                    if (!DwgInspecao.DeOutroAs(insp, sha, carimbo, ano, carimbo is null)) continue;

                    var pasta = Path.Combine(Path.GetDirectoryName(dwg)!, PastaBackup);
                    Directory.CreateDirectory(pasta);
                    var destino = Path.Combine(pasta, Path.GetFileName(dwg));
                    // A timestamp suffix keeps an earlier backup of the same name from being
                    // overwritten.
                    if (File.Exists(destino))
                        destino = Path.Combine(pasta, Path.GetFileNameWithoutExtension(dwg) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".dwg");
                    File.Move(dwg, destino);
                    gerados.Remove(dwg);
                    if (!refazer.Contains(dwg, StringComparer.OrdinalIgnoreCase)) refazer.Add(dwg);
                    r.Feitos.Add(dwg);
                    log?.Invoke($"modelos CYRODOR: {dwg} ({insp}) é de outro Advance Steel que o {ano} → {destino}");
                }
                catch (Exception e) { r.Erros.Add(dwg + ": " + e.Message); }
            }
        }

        // Both lists are rewritten only when something moved. If writing fails, the moved files
        // stay moved.
        if (r.Mudou)
            try
            {
                Gravar(registro, gerados);
                Gravar(regerar, refazer);
            }
            catch (Exception e) { r.Erros.Add("registro: " + e.Message); }
        return r;
    }

    static T? Ler<T>(string arquivo) where T : class
    {
        try { return File.Exists(arquivo) ? JsonSerializer.Deserialize<T>(File.ReadAllText(arquivo)) : null; }
        catch (Exception e) { throw new IOException(arquivo + ": " + e.Message, e); }   // ilegível: nada é movido nem regravado
    }

    static void Gravar<T>(string arquivo, T valor)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(arquivo)!);
        File.WriteAllText(arquivo, JsonSerializer.Serialize(valor, new JsonSerializerOptions { WriteIndented = true }));
    }
}
