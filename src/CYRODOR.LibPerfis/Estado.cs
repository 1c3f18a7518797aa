using System;
using System.Collections.Generic;

namespace CYRODOR.LibPerfis;

/// Estado relevante de uma base CYRODOR: quais tabelas de perfis
/// existem (+ colunas e seções presentes) e o que vai no catálogo.
sealed class Estado
{
    /// tabela -> colunas existentes
    public Dictionary<string, List<string>> Colunas { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// tabela -> chaves (SectionName/SectionIndex) presentes
    public Dictionary<string, HashSet<string>> Secoes { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A table counts as existing only if it has an entry in Colunas.
    /// </summary>
    public bool Existe(string tabela) => Colunas.ContainsKey(tabela);

    /// tabela -> ProfileMasterTable.TableName
    public Dictionary<string, string> Master { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// famílias com linhas na ProfileInfoTable
    public HashSet<string> Info { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// TypeName -> TypeClass
    public Dictionary<string, string> Classes { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Unlike Classes, subtype names are matched case-insensitively.
    /// </summary>
    public HashSet<string> Subtipos { get; } = new(StringComparer.OrdinalIgnoreCase);
}
