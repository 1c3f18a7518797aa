namespace CYRODOR.LibDetalhamento;

/// <summary>
/// Estado in-memory da instalacao: as tabelas pelo nome e o mapa de proveniencia.
/// </summary>
sealed class Estado
{
    /// nome -> tabela em memoria
    public Dictionary<string, EstadoTabela> Tabelas { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// tabela pelo nome, ou null se nao existir
    public EstadoTabela? T(string nome) => Tabelas.TryGetValue(nome, out var t) ? t : null;

    /// mapa de proveniencia: (tabela, hash) -> entrada
    public Dictionary<(string Tabela, string Hash), EntradaMapa> Mapa { get; } = new();
}

/// <summary>Uma tabela em memoria: colunas e linhas.</summary>
sealed class EstadoTabela
{
    /// <summary>
    /// The position of a name here is the position of its value in every row array.
    /// </summary>
    public List<string> Colunas { get; set; } = new();
    public Dictionary<long, object?[]> Linhas { get; } = new();
    public Dictionary<long, List<object?[]>> Grupos { get; } = new();
    public Dictionary<string, object?[]> Config { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<object?[]> Todas { get; } = new();

    /// <summary>
    /// A linear, case-insensitive search that returns -1 when the column is absent.
    /// </summary>
    public int Indice(string col) => Colunas.FindIndex(c => string.Equals(c, col, StringComparison.OrdinalIgnoreCase));
    public bool Tem(string col) => Indice(col) >= 0;
    /// <summary>
    /// Null comes back both for an absent column and for a null cell, so the two cannot be told
    /// apart here.
    /// </summary>
    public object? Valor(object?[] linha, string col) { var i = Indice(col); return i >= 0 ? linha[i] : null; }
}

sealed record EntradaMapa(string Cliente, string Hash);

/// <summary>
/// Record equality compares Linha by reference, not by contents.
/// </summary>
sealed record Insercao(string Tabela, object?[] Linha);

sealed record Atualizacao(string Tabela, object Chave, Dictionary<string, object?> Valores);

sealed record SubstituicaoGrupo(string Tabela, long Grupo, List<object?[]> Linhas);

/// <summary>Nova entrada do mapa de proveniencia.</summary>
sealed record NovoMapa(string Tabela, string ChavePacote, string ChaveCliente, string Hash);
