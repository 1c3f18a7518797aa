using System;
using System.Collections.Generic;
using System.Linq;

namespace CYRODOR.LibPerfis;

static class Diferenca
{
    /// O que o acrescentar faria nessa base — sem escrever nada.
    public static Plano Calcular(Biblioteca b, Estado e)
    {
        var p = new Plano();
        foreach (var f in b.Familias)
        {
            // 1) a mesma classe de forma na base com OUTRO nome de tabela
            //    (renomeação): nunca duplicar a classe
            var tnt = f.TypeNameText;
            // FirstOrDefault on a dictionary returns a default pair whose Key is null when nothing
            // matches, which is why the test below is on hom.Key.
            var hom = e.Master.FirstOrDefault(kv =>
                            string.Equals(kv.Value, tnt, StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(kv.Key, f.Tabela, StringComparison.OrdinalIgnoreCase));
            if (hom.Key != null)
            {
                p.Avisos.Add($"família \"{tnt}\" já existe com outra tabela ({hom.Key}): {f.Tabela} ficou de fora");
                // A renamed family is skipped entirely, so it also gets no master or info entries
                // further down.
                continue;
            }

            if (!e.Existe(f.Tabela))
            {
                p.TabelasNovas.Add(f);
                if (f.Perfis.Linhas.Count > 0) p.Linhas.Add((f, f.Perfis.Linhas.ToList()));
            }
            else
            {
                // 2) família na base: só as seções que ela não tem
                var cols = e.Colunas[f.Tabela];
                // Without the key column, existing sections can't be matched, so no rows are
                // planned for this table.
                if (!cols.Contains(f.Chave, StringComparer.OrdinalIgnoreCase))
                {
                    p.Avisos.Add($"{f.Tabela} existe sem a coluna {f.Chave}: perfis não conferidos");
                }
                else
                {
                    // A table may be in Colunas without any entry in Secoes; it is then treated as
                    // having no sections.
                    var secoes = e.Secoes.TryGetValue(f.Tabela, out var ss) ? ss : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var vistos = new HashSet<string>(secoes, StringComparer.OrdinalIgnoreCase);
                    // vistos.Add returns false for a trimmed key that is already in the base or
                    // earlier in the library, so the first occurrence wins. ToList runs this side
                    // effect exactly once.
                    var novas = f.Perfis.Linhas.Where(l => vistos.Add(f.Perfis.Texto(l, f.Chave).Trim())).ToList();
                    if (novas.Count > 0) p.Linhas.Add((f, novas));

                    // colunas nossas que a base não tem: avisar de uma vez
                    var falta = f.Perfis.Colunas.Where(c => !cols.Contains(c.Nome, StringComparer.OrdinalIgnoreCase))
                                                .Select(c => c.Nome).ToList();
                    // Missing columns only matter when rows will be inserted.
                    if (novas.Count > 0 && falta.Count > 0)
                        p.Avisos.Add($"{f.Tabela}: colunas que não existem aqui ficam de fora ({string.Join(", ", falta)})");
                }
            }

            // This runs for both new and existing tables, so an existing table can still get a
            // master or info entry.
            if (!e.Master.ContainsKey(f.Tabela)) p.MasterNovos.Add(f);
            if (f.Info.Linhas.Count > 0 && !e.Info.Contains(f.Tabela)) p.InfoNovos.Add(f);
        }

        // classes de forma: só as que a biblioteca traz
        foreach (var l in b.Classes.Linhas)
        {
            var tn = b.Classes.Texto(l, "TypeName");
            var tc = b.Classes.Texto(l, "TypeClass");
            if (tn.Length == 0) continue;
            // Classes uses an ordinal comparer, so a TypeName differing only in case counts as
            // new. TypeClass is compared trimmed and case-insensitively.
            if (!e.Classes.TryGetValue(tn, out var atual)) p.ClassesNovas.Add(l);
            else if (!string.Equals(atual.Trim(), tc.Trim(), StringComparison.OrdinalIgnoreCase))
                p.ClassesAjuste.Add((tn, atual, tc));
        }
        foreach (var l in b.Subtipos.Linhas)
        {
            var n = b.Subtipos.Texto(l, "SubtypeName");
            if (n.Length > 0 && !e.Subtipos.Contains(n)) p.SubtiposNovos.Add(l);
        }
        return p;
    }

    /// Classes de forma das nossas famílias: nome entre os códigos
    /// ou prefixo de alguma seção.
    public static bool ClasseInteressa(string typeName, IEnumerable<string> codigos,
                                       IEnumerable<string> secoes)
        => typeName.Length > 0 && (codigos.Contains(typeName, StringComparer.OrdinalIgnoreCase)
                                   || secoes.Any(s => s.StartsWith(typeName, StringComparison.Ordinal)));
}
