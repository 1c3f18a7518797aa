namespace CYRODOR.LibDetalhamento;

/// <summary>O que o passo prepara de forma confirmável, antes de escrever.</summary>
internal sealed class Plano
{
    public string Banco { get; set; } = "";

    /// <summary>O banco do alvo é outro (ex.: pasta USA) — o passo não mexe.</summary>
    public bool BaseDiferente { get; set; }

    /// <summary>
    /// Mapa, Conflitos, Pulados and Avisos are not counted here, so a plan whose only content is a
    /// map change still counts as empty.
    /// </summary>
    public bool Vazio => Insercoes.Count == 0 && Atualizacoes.Count == 0 && Grupos.Count == 0;

    public bool MapaMudou => Mapa.Count > 0;

    public List<Insercao> Insercoes { get; } = new();
    public List<Atualizacao> Atualizacoes { get; } = new();
    public List<SubstituicaoGrupo> Grupos { get; } = new();
    public List<NovoMapa> Mapa { get; } = new();
    public List<string> Conflitos { get; } = new();
    public List<string> Pulados { get; } = new();
    public List<string> Avisos { get; } = new();

    /// <summary>
    /// Chaves novas (as do pacote estavam ocupadas): para cada texto, a chave
    /// do pacote e a que ficou no lugar dela.
    /// </summary>
    public Dictionary<string, Dictionary<long, long>> Remapeadas { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Table names that differ only in letter case are treated as one table.
    /// </summary>
    public IEnumerable<string> TabelasTocadas() =>
        Insercoes.Select(i => i.Tabela)
            .Concat(Atualizacoes.Select(a => a.Tabela))
            .Concat(Grupos.Select(g => g.Tabela))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    public string Resumo()
    {
        // This check comes first, so when the target's database differs, the summary reports no
        // counts at all.
        if (BaseDiferente)
            return "base do AS diferente da do CYRODOR (ex.: pasta USA) — não instalado";
        if (Vazio && Conflitos.Count == 0 && Pulados.Count == 0)
            return "completo (nada a gravar)";

        var partes = new List<string>();
        if (Insercoes.Count > 0) partes.Add($"{Insercoes.Count} linha(s) nova(s)");
        if (Atualizacoes.Count > 0) partes.Add($"{Atualizacoes.Count} ajuste(s)");
        if (Grupos.Count > 0) partes.Add($"{Grupos.Count} grupo(s) de itens refeitos");
        // This sums the remapped keys across every table. For example, 2 in one table and 3 in
        // another gives 5.
        var comChaveNova = Remapeadas.Sum(x => x.Value.Count);
        if (comChaveNova > 0) partes.Add($"{comChaveNova} com chave nova (as do pacote estavam ocupadas)");
        if (Conflitos.Count > 0) partes.Add($"{Conflitos.Count} mantido(s) como o cliente deixou");
        if (Pulados.Count > 0) partes.Add($"{Pulados.Count} fora (base do AS diferente)");
        return partes.Count == 0 ? "completo (nada a gravar)" : string.Join(", ", partes);
    }
}
