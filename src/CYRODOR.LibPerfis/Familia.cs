using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CYRODOR.LibPerfis;

/// Coluna de uma tabela: nome, tipo SQL e se aceita NULL.
sealed class Coluna
{
    public string Nome { get; set; } = "";
    public string Tipo { get; set; } = "";
    public bool Nulo { get; set; } = true;
}

/// Tabela lida ou a gravar: colunas e linhas na ordem das colunas.
sealed class Tabela
{
    public List<Coluna> Colunas { get; set; } = new();
    public List<object[]> Linhas { get; set; } = new();

    /// Posição da coluna (sem olhar maiúsculas) ou -1.
    public int Indice(string coluna) =>
        Colunas.FindIndex(c => string.Equals(c.Nome, coluna, StringComparison.OrdinalIgnoreCase));

    /// Valor da coluna na linha como texto ("" quando falta ou é nulo).
    public string Texto(object[] linha, string coluna)
    {
        int i = Indice(coluna);
        return i < 0 || i >= linha.Length ? "" : Convert.ToString(linha[i], CultureInfo.InvariantCulture) ?? "";
    }

    /// Os valores (sem espaços nas pontas) de uma coluna, os vazios de fora.
    public IEnumerable<string> Chaves(string coluna) =>
        Linhas.Select(l => Texto(l, coluna).Trim()).Where(s => s.Length > 0);
}

/// Uma família de perfis: a tabela, a linha do ProfileMasterTable, a da INFO e os perfis.
sealed class Familia
{
    public string Tabela { get; set; } = "";
    public string Chave { get; set; } = "SectionName";
    public Tabela Master { get; set; } = new();
    public Tabela Info { get; set; } = new();
    public Tabela Perfis { get; set; } = new();

    public string TypeNameText => DoMaster("TypeNameText");
    public string RunName => DoMaster("RunName");

    string DoMaster(string coluna) => Master.Linhas.Count > 0 ? Master.Texto(Master.Linhas[0], coluna) : "";
}
