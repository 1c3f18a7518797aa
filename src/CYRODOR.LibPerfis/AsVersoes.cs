using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CYRODOR.LibPerfis;

/// Onde cada Advance Steel instalado guarda o banco de perfis (AstorProfiles).
static class AsVersoes
{
    /// Anos dos Advance Steel com pasta em ProgramData\Autodesk ("Advance Steel 2026"), do mais novo ao mais velho.
    public static List<int> AnosInstalados(string programData)
    {
        var raiz = Path.Combine(programData, "Autodesk");
        if (!Directory.Exists(raiz)) return new();
        return Directory.GetDirectories(raiz, "Advance Steel *")
            .Select(d => int.TryParse(Path.GetFileName(d)["Advance Steel ".Length..], out var a) ? a : 0)
            .Where(a => a > 2000).OrderByDescending(a => a).ToList();
    }

    /// Os AstorProfiles (.mdf + _log.ldf) de cada ano e pasta de conteúdo (BRA, USA, ...).
    public static List<(string Mdf, string Ldf, string Nome)> PastasConteudo(string programData)
    {
        var lista = new List<(string, string, string)>();
        foreach (var ano in AnosInstalados(programData))
        {
            var raiz = Path.Combine(programData, "Autodesk", $"Advance Steel {ano}");
            foreach (var sub in Directory.GetDirectories(raiz).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                var dados = Path.Combine(sub, "Steel", "Data");
                var mdf = Path.Combine(dados, "AstorProfiles.mdf");
                var ldf = Path.Combine(dados, "AstorProfiles_log.ldf");
                if (File.Exists(mdf) && File.Exists(ldf))
                    lista.Add((mdf, ldf, $"Advance Steel {ano} {Path.GetFileName(sub)}"));
            }
        }
        return lista;
    }

    /// Versão interna do .mdf → série da LocalDB que o abre (null = desconhecida).
    public static string? LocalDbParaArquivo(int versao) => versao switch
    {
        904 => "15.0",
        957 => "16.0",
        _ => null
    };
}
