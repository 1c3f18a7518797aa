using System;
using System.Collections.Generic;
using System.Linq;

namespace CYRODOR.LibPerfis;

/// O que um acrescentar vai fazer.
sealed class Plano
{
    /// Famílias a criar por inteiro (tabela + master + info + perfis).
    public List<Familia> TabelasNovas { get; } = new();

    /// Perfis a inserir: (família, linhas).
    public List<(Familia F, List<object[]> Linhas)> Linhas { get; } = new();

    /// Famílias da biblioteca que faltavam no catálogo do utilizador.
    public List<Familia> MasterNovos { get; } = new();
    public List<Familia> InfoNovos { get; } = new();
    /// <summary>
    /// ClassesNovas and SubtiposNovos hold the library's raw rows.
    /// </summary>
    public List<object[]> ClassesNovas { get; } = new();
    /// TypeName -> (atual, novo) quando a mesma classe vem com outro
    /// TypeClass.
    public List<(string Type, string Atual, string Novo)> ClassesAjuste { get; } = new();
    public List<object[]> SubtiposNovos { get; } = new();

    public List<string> Avisos { get; } = new();

    /// <summary>
    /// For example, two families with 3 and 2 rows give 5.
    /// </summary>
    public int PerfisNovos => Linhas.Sum(x => x.Linhas.Count);
    /// <summary>
    /// Avisos is ignored, so a plan with only warnings counts as empty.
    /// </summary>
    public bool Vazio => TabelasNovas.Count == 0 && PerfisNovos == 0
                         && MasterNovos.Count == 0 && InfoNovos.Count == 0
                         && ClassesNovas.Count == 0 && ClassesAjuste.Count == 0
                         && SubtiposNovos.Count == 0;

    /// Tipo + nome de cada perfil a inserir.
    public IEnumerable<(string Tipo, string Nome)> PerfisAcrescentados() =>
        Linhas.SelectMany(x => x.Linhas.Select(l => (x.F.TypeNameText,
                                                     x.F.Perfis.Texto(l, x.F.Chave))));

    /// <summary>
    /// InfoNovos is not counted here, and new and adjusted classes are reported as one total.
    /// </summary>
    public string Resumo()
    {
        if (Vazio) return "biblioteca completa (nada a acrescentar)";
        var p = new List<string>();
        if (TabelasNovas.Count > 0) p.Add($"{TabelasNovas.Count} família(s) nova(s)");
        // Linhas.Count is the number of families with rows, not the number of rows.
        if (PerfisNovos > 0) p.Add($"{PerfisNovos} perfil(is) em {Linhas.Count} família(s)");
        if (MasterNovos.Count > 0) p.Add($"{MasterNovos.Count} na lista de famílias");
        if (ClassesNovas.Count + ClassesAjuste.Count > 0)
            p.Add($"{ClassesNovas.Count + ClassesAjuste.Count} classe(s) de forma");
        if (SubtiposNovos.Count > 0) p.Add($"{SubtiposNovos.Count} categoria(s)");
        return string.Join(", ", p);
    }
}
