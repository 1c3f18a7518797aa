using System.Data.Common;
using System.Globalization;

namespace CYRODOR.LibDetalhamento;

/// <summary>O que o passo fez num banco do Advance Steel.</summary>
internal sealed record ResultadoBanco(Plano Plano, bool Gravado, IReadOnlyList<string> Backups)
{
    public string Mensagem => Gravado
        ? "gravado: " + Plano.Resumo() + (Backups.Count > 0 ? " (cópias: " + string.Join(", ", Backups) + ")" : "")
        : Plano.Resumo();
}

/// <summary>
/// Instala o pacote de detalhamento num banco do Advance Steel: lê as tabelas do pacote no banco
/// do cliente (Estado), planeja sem escrever (Planejar) e grava numa transação só, com cópia das
/// tabelas tocadas. O mapa de proveniência (CYRODOR_Detalhamento_Mapa) guarda onde cada linha do
/// pacote ficou, para a segunda passada não acrescentar nada.
/// </summary>
internal static class DetalhamentoBanco
{
    public const string TabelaMapa = "CYRODOR_Detalhamento_Mapa";

    /// <summary>Lê, planeja e grava o que falta de <paramref name="p"/> no <paramref name="banco"/> aberto em <paramref name="c"/>.</summary>
    public static ResultadoBanco Aplicar(DbConnection c, Pacote p, string banco, string origem, Action<string>? log)
    {
        var erro = p.Validar();
        if (erro is not null)
            throw new InvalidOperationException("pacote inválido: " + erro);

        var backups = new List<string>();
        using var tx = c.BeginTransaction();
        Plano plano;
        try
        {
            var e = LerEstado(c, tx, p, banco);
            plano = Planejar(p, banco, e);
            if (plano.BaseDiferente || plano.Vazio)
            {
                tx.Rollback();
                return new ResultadoBanco(plano, false, backups);
            }

            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            foreach (var t in plano.TabelasTocadas())
            {
                var nome = "CYRODOR_bkp_" + t + "_" + stamp;
                if (nome.Length > 128) nome = nome[..128];
                if (!PadraoAs.Existe(c, tx, nome))
                    using (var cmd = PadraoAs.Cmd(c, tx, $"SELECT * INTO {Q(nome)} FROM {Q(t)}"))
                        cmd.ExecuteNonQuery();
                backups.Add(nome);
            }

            // as linhas novas antes dos grupos e dos ajustes que apontam para elas
            foreach (var ins in plano.Insercoes.GroupBy(i => i.Tabela, StringComparer.OrdinalIgnoreCase))
            {
                Inserir(c, tx, p.Tabela(banco, ins.Key)!, e.T(ins.Key)!, ins.Select(i => i.Linha).ToList());
                log?.Invoke($"{ins.Key}: {ins.Count()} linha(s) nova(s)");
            }
            foreach (var g in plano.Grupos)
            {
                using (var cmd = PadraoAs.Cmd(c, tx, $"DELETE FROM {Q(g.Tabela)} WHERE [Key] = @k", ("@k", g.Grupo)))
                    cmd.ExecuteNonQuery();
                Inserir(c, tx, p.Tabela(banco, g.Tabela)!, e.T(g.Tabela)!, g.Linhas);
                log?.Invoke($"{g.Tabela}: grupo {g.Grupo} refeito ({g.Linhas.Count} item(ns))");
            }
            foreach (var a in plano.Atualizacoes)
            {
                var sets = a.Valores.Keys.Select((col, j) => $"{Q(col)} = @p{j}").ToList();
                var args = a.Valores.Values.Select((v, j) => ("@p" + j, v)).Append(("@k", (object?)a.Chave)).ToArray();
                using var cmd = PadraoAs.Cmd(c, tx, $"UPDATE {Q(a.Tabela)} SET {string.Join(", ", sets)} WHERE [Key] = @k", args);
                cmd.ExecuteNonQuery();
                log?.Invoke($"{a.Tabela} {a.Chave}: {string.Join(", ", a.Valores.Keys)}");
            }

            if (plano.MapaMudou)
            {
                if (!PadraoAs.Existe(c, tx, TabelaMapa))
                    using (var cmd = PadraoAs.Cmd(c, tx, $"CREATE TABLE {TabelaMapa} (Tabela nvarchar(128) NOT NULL, Hash varchar(32) NOT NULL, " +
                                                "ChavePacote nvarchar(400) NULL, ChaveCliente nvarchar(400) NULL, Versao nvarchar(64) NULL, " +
                                                $"Origem nvarchar(200) NULL, Quando datetime NOT NULL, CONSTRAINT PK_{TabelaMapa} PRIMARY KEY (Tabela, Hash))"))
                        cmd.ExecuteNonQuery();
                foreach (var m in plano.Mapa)
                    using (var cmd = PadraoAs.Cmd(c, tx, $"INSERT INTO {TabelaMapa} (Tabela, Hash, ChavePacote, ChaveCliente, Versao, Origem, Quando) VALUES (@t, @h, @p, @c, @v, @o, GETDATE())",
                        ("@t", m.Tabela), ("@h", m.Hash), ("@p", m.ChavePacote), ("@c", m.ChaveCliente), ("@v", p.Versao), ("@o", origem)))
                        cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch
        {
            try { tx.Rollback(); } catch { /* já revertida */ }
            throw;
        }
        return new ResultadoBanco(plano, true, backups);
    }

    // ===== planejamento (puro: pacote + estado → plano) =====

    /// <summary>O que gravar de <paramref name="p"/> no <paramref name="banco"/> cujo conteúdo está em <paramref name="e"/>.</summary>
    internal static Plano Planejar(Pacote p, string banco, Estado e)
    {
        var plano = new Plano { Banco = banco };
        var tabelas = new List<(TabelaPacote T, EstadoTabela E)>();
        foreach (var t in p.Do(banco))
        {
            var et = e.T(t.Nome);
            if (et is null) { plano.Avisos.Add($"{t.Nome}: tabela que não existe aqui ficou de fora"); continue; }
            var falta = t.Colunas.Where(c => !et.Tem(c.Nome)).Select(c => c.Nome).ToList();
            if (falta.Count > 0) plano.Avisos.Add($"{t.Nome}: colunas que não existem aqui ficam de fora ({string.Join(", ", falta)})");
            tabelas.Add((t, et));
        }

        // 1) as linhas de fábrica: menos de 80% delas no cliente e a base é outra (como na lista de nomes do PadraoAs)
        int fabrica = 0, reconhecidas = 0;
        var outras = new HashSet<(string, long)>();   // chaves de fábrica que aqui são outra coisa
        foreach (var (t, et) in tabelas)
            foreach (var l in t.Fabrica)
            {
                fabrica++;
                if (Achar(t, et, l) is { } c && t.ColunasIdentidade.All(col => Pacote.Igual(et.Valor(c, col), V(t, l, col)))) reconhecidas++;
                else if (t.Chave(l) is long k) outras.Add((t.Nome, k));
            }
        if (fabrica > 0 && reconhecidas < 0.8 * fabrica)
        {
            plano.BaseDiferente = true;
            return plano;
        }

        // 2) chaves das linhas novas: a do mapa, a do pacote, ou uma nova quando outra linha a ocupa
        var chaves = new Dictionary<string, Dictionary<long, long>>(StringComparer.OrdinalIgnoreCase);
        var proxima = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        void Segue(string tabela, long de, long para, bool nova)
        {
            if (de == para) return;
            (chaves.TryGetValue(tabela, out var m) ? m : chaves[tabela] = new())[de] = para;
            if (nova) (plano.Remapeadas.TryGetValue(tabela, out var r) ? r : plano.Remapeadas[tabela] = new())[de] = para;
        }
        long Livre(TabelaPacote t, EstadoTabela et)
        {
            if (!proxima.TryGetValue(t.Nome, out var k))
                k = et.Linhas.Keys.Concat(et.Grupos.Keys).Concat(t.Novas.Concat(t.Fabrica).Select(l => t.Chave(l) ?? 0)).DefaultIfEmpty(0).Max();
            return proxima[t.Nome] = k + 1;
        }
        bool Mapeada(TabelaPacote t, string id, long? k)
        {
            if (!e.Mapa.TryGetValue((t.Nome, id), out var m)) return false;
            if (k is long de && long.TryParse(m.Cliente, NumberStyles.Integer, CultureInfo.InvariantCulture, out var para)) Segue(t.Nome, de, para, false);
            return true;
        }

        var novas = new List<(TabelaPacote T, EstadoTabela E, object?[] Linha, string Id)>();
        // as tabelas referenciadas antes das que as referenciam: as chaves que as referências seguem já estão decididas
        foreach (var (t, et) in tabelas.OrderBy(x => Profundidade(x.T.Nome)))
        {
            if (t.Tipo == TabelaPacote.Linhas)
                foreach (var l in t.Novas.Where(l => !DeDonoFora(l)))
                {
                    var k = t.Chave(l)!.Value;
                    var id = Id(t, l);
                    if (Mapeada(t, id, k)) continue;
                    if (et.Linhas.TryGetValue(k, out var c))
                    {
                        if (Mesma(t, et, Seguir(t, l, chaves, outras, out _), c)) continue;   // a mesma linha já está
                        Segue(t.Nome, k, Livre(t, et), true);
                    }
                    novas.Add((t, et, l, id));
                }
            else if (t.Tipo == TabelaPacote.Itens)
                foreach (var g in t.Novas.Where(l => !DeDonoFora(l)).GroupBy(l => t.Chave(l)!.Value))
                {
                    var id = Id(t, g.First());
                    if (Mapeada(t, id, g.Key)) continue;
                    // o grupo vai inteiro ou fica de fora inteiro, como nos grupos de fábrica
                    string? fora = null;
                    var seguidas = new List<object?[]>();
                    foreach (var l in g) { seguidas.Add(Seguir(t, l, chaves, outras, out var f)); fora ??= f; }
                    if (fora is not null) { plano.Pulados.Add($"{t.Nome} {g.Key}: {fora}"); continue; }
                    if (et.Grupos.TryGetValue(g.Key, out var atual))
                    {
                        var cols = Comparadas(t, et, true).ToList();
                        if (HashP(t, cols, seguidas) == HashC(et, cols, atual)) continue;   // o mesmo grupo já está
                        Segue(t.Nome, g.Key, Livre(t, et), true);
                    }
                    novas.AddRange(g.Select(l => (t, et, (object?[])l, id)));
                }
            else if (t.Tipo == TabelaPacote.Identidade)
                foreach (var l in t.Novas.Where(l => !DeDonoFora(l)))
                {
                    var id = Id(t, l);
                    var k = t.Chave(l);
                    if (Mapeada(t, id, k)) continue;
                    if (Achar(t, et, Seguir(t, l, chaves, outras, out _)) is { } c)
                    {
                        // já está aqui, talvez com outra chave: as referências seguem a dela
                        if (k is long de && Pacote.Long(et.Valor(c, "Key")) is long para) Segue(t.Nome, de, para, false);
                        continue;
                    }
                    if (k is long kk && et.Linhas.ContainsKey(kk)) Segue(t.Nome, kk, Livre(t, et), true);
                    novas.Add((t, et, l, id));
                }
        }
        foreach (var (t, et) in tabelas.Where(x => x.T.Tipo == TabelaPacote.Config))
            foreach (var l in t.Novas)
                if (!Esquema.ConfigFora(Pacote.Texto(V(t, l, "Key"))) && !et.Config.ContainsKey(Pacote.Texto(V(t, l, "Key"))))
                    novas.Add((t, et, l, ""));

        // 3) as linhas novas, com as referências seguindo as chaves novas
        var mapeados = new HashSet<(string, string)>();
        foreach (var (t, et, l, id) in novas)
        {
            var s = Seguir(t, l, chaves, outras, out var fora);
            if (fora is not null) { plano.Pulados.Add($"{t.Nome} {Pacote.Texto(V(t, l, "Key"))}: {fora}"); continue; }
            plano.Insercoes.Add(new Insercao(t.Nome, s));
            if (id.Length > 0 && mapeados.Add((t.Nome, id)))
                plano.Mapa.Add(new NovoMapa(t.Nome, Pacote.Texto(V(t, l, "Key")), Pacote.Texto(V(t, s, "Key")), id));
        }

        // 4) ajustes: só onde o cliente ainda tem o "antes"
        foreach (var (t, et) in tabelas.Where(x => x.T.Tipo != TabelaPacote.Itens))
            foreach (var m in t.Mudancas)
            {
                var config = t.Tipo == TabelaPacote.Config;
                if (config && Esquema.ConfigFora(Pacote.Texto(m.Chave))) continue;
                object?[]? c = null;
                if (config) et.Config.TryGetValue(Pacote.Texto(m.Chave), out c);
                else if (Pacote.Long(m.Chave) is long k) et.Linhas.TryGetValue(Seguida(chaves, t.Nome, k), out c);
                if (c is null) { plano.Conflitos.Add($"{t.Nome} {Pacote.Texto(m.Chave)}: linha que não está aqui"); continue; }
                var chave = et.Valor(c, "Key")!;
                var valores = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach (var (col, (antes, depois)) in m.Colunas)
                {
                    if (!et.Tem(col) || Ignorada(t.Nome, col)) continue;
                    var alvo = Esquema.Alvo(t.Nome, col);
                    var novo = alvo is not null && Pacote.Long(depois) is long d ? Seguida(chaves, alvo, d) : depois;
                    var atual = et.Valor(c, col);
                    if (Pacote.Igual(atual, novo)) continue;
                    if (Pacote.Igual(atual, antes)) valores[col] = novo;
                    else plano.Conflitos.Add($"{t.Nome} {Pacote.Texto(chave)}.{col}");
                }
                if (valores.Count > 0) plano.Atualizacoes.Add(new Atualizacao(t.Nome, chave, valores));
            }

        // 5) grupos de itens: refeitos só onde o cliente ainda tem a sequência de fábrica
        foreach (var (t, et) in tabelas.Where(x => x.T.Tipo == TabelaPacote.Itens))
            foreach (var g in t.Grupos)
            {
                var gk = Seguida(chaves, t.Nome, g.Grupo);
                var cols = Comparadas(t, et, false).ToList();
                var atual = HashC(et, cols, et.Grupos.TryGetValue(gk, out var ls) ? ls : new());
                string? fora = null;
                var depois = new List<object?[]>();
                foreach (var l in g.Depois) { depois.Add(Seguir(t, l, chaves, outras, out var f)); fora ??= f; }
                if (atual == HashP(t, cols, depois)) continue;   // já refeito
                if (fora is not null) plano.Pulados.Add($"{t.Nome} grupo {gk}: {fora}");
                else if (atual == HashP(t, cols, g.Antes)) plano.Grupos.Add(new SubstituicaoGrupo(t.Nome, gk, depois));
                else plano.Conflitos.Add($"{t.Nome} grupo {gk}");
            }
        return plano;
    }

    /// <summary>Põe uma linha lida do cliente no lugar certo de <paramref name="et"/> conforme o tipo da tabela.</summary>
    internal static void Acrescentar(TabelaPacote t, EstadoTabela et, object?[] linha)
    {
        et.Todas.Add(linha);
        var chave = et.Valor(linha, "Key");
        if (t.Tipo == TabelaPacote.Config) et.Config[Pacote.Texto(chave)] = linha;
        else if (Pacote.Long(chave) is not long k) return;
        else if (t.Tipo == TabelaPacote.Itens) (et.Grupos.TryGetValue(k, out var g) ? g : et.Grupos[k] = new()).Add(linha);
        else et.Linhas[k] = linha;
    }

    static object? V(TabelaPacote t, object?[] l, string col) { var i = t.Indice(col); return i >= 0 && i < l.Length ? l[i] : null; }

    static bool Ignorada(string tabela, string col) =>
        Esquema.ColunasIgnoradas.TryGetValue(tabela, out var cs) && cs.Contains(col, StringComparer.OrdinalIgnoreCase);

    /// <summary>Linha de um dono sem resolução: fica de fora.</summary>
    static bool DeDonoFora(object?[] l) => l.Any(v => v is string s && Esquema.DonosFora.Contains(s, StringComparer.OrdinalIgnoreCase));

    /// <summary>Identidade da linha do pacote no mapa: o hash das colunas de identidade, ou o da Key.</summary>
    static string Id(TabelaPacote t, object?[] l) =>
        Pacote.Hash(t.Tipo != TabelaPacote.Itens && t.ColunasIdentidade.Count > 0 ? t.ColunasIdentidade.Select(c => V(t, l, c)) : new[] { V(t, l, "Key") });

    /// <summary>Colunas comparadas: as do pacote que o cliente tem, menos as ignoradas; sem a Key, se <paramref name="semChave"/>.</summary>
    static IEnumerable<string> Comparadas(TabelaPacote t, EstadoTabela et, bool semChave) =>
        t.Colunas.Select(c => c.Nome).Where(c => et.Tem(c) && !Ignorada(t.Nome, c) &&
            !(semChave && c.Equals("Key", StringComparison.OrdinalIgnoreCase)));

    /// <summary>Quantos passos de referência (Esquema) há abaixo da tabela: 0 para a que não referencia outra.</summary>
    static int Profundidade(string tabela) =>
        Esquema.Referencias.Where(r => r.Tabela.Equals(tabela, StringComparison.OrdinalIgnoreCase) && !r.Alvo.Equals(tabela, StringComparison.OrdinalIgnoreCase))
            .Select(r => Profundidade(r.Alvo) + 1).DefaultIfEmpty(0).Max();

    static string HashP(TabelaPacote t, List<string> cols, IEnumerable<object?[]> ls) =>
        Pacote.Hash(ls.OrderBy(l => Pacote.Long(V(t, l, "Order")) ?? 0).SelectMany(l => cols.Select(c => V(t, l, c))));

    static string HashC(EstadoTabela et, List<string> cols, IEnumerable<object?[]> ls) =>
        Pacote.Hash(ls.OrderBy(l => Pacote.Long(et.Valor(l, "Order")) ?? 0).SelectMany(l => cols.Select(c => et.Valor(l, c))));

    /// <summary>A linha do pacote (com as referências já seguidas) e a do cliente são a mesma: pelas colunas de identidade, ou pelo conteúdo fora a Key.</summary>
    static bool Mesma(TabelaPacote t, EstadoTabela et, object?[] l, object?[] c) =>
        (t.ColunasIdentidade.Count > 0 ? t.ColunasIdentidade : Comparadas(t, et, true)).All(col => Pacote.Igual(V(t, l, col), et.Valor(c, col)));

    /// <summary>A linha do cliente no lugar da linha <paramref name="l"/> do pacote, ou null.</summary>
    static object?[]? Achar(TabelaPacote t, EstadoTabela et, object?[] l)
    {
        var chave = V(t, l, "Key");
        if (t.Tipo == TabelaPacote.Config) return et.Config.TryGetValue(Pacote.Texto(chave), out var c) ? c : null;
        if (t.Tipo == TabelaPacote.Identidade && t.ColunasIdentidade.Count > 0)
            return et.Todas.FirstOrDefault(r => t.ColunasIdentidade.All(col => Pacote.Igual(et.Valor(r, col), V(t, l, col))));
        if (Pacote.Long(chave) is not long k) return null;
        if (t.Tipo == TabelaPacote.Itens)
            return et.Grupos.TryGetValue(k, out var g) ? g.FirstOrDefault(r => Pacote.Igual(et.Valor(r, "Order"), V(t, l, "Order"))) : null;
        return et.Linhas.TryGetValue(k, out var x) ? x : null;
    }

    static long Seguida(Dictionary<string, Dictionary<long, long>> chaves, string tabela, long k) =>
        chaves.TryGetValue(tabela, out var m) && m.TryGetValue(k, out var n) ? n : k;

    /// <summary>Cópia da linha com a Key e as referências (Esquema) levadas às chaves novas. <paramref name="fora"/> diz
    /// quando a linha aponta para uma linha de fábrica que, no cliente, é outra.</summary>
    static object?[] Seguir(TabelaPacote t, object?[] l, Dictionary<string, Dictionary<long, long>> chaves,
        HashSet<(string, long)> outras, out string? fora)
    {
        fora = null;
        var s = (object?[])l.Clone();
        for (var i = 0; i < t.Colunas.Count && i < s.Length; i++)
        {
            var col = t.Colunas[i].Nome;
            var proprio = col.Equals("Key", StringComparison.OrdinalIgnoreCase);
            var alvo = proprio ? t.Nome : Esquema.Alvo(t.Nome, col);
            if (alvo is null || Pacote.Long(s[i]) is not long v) continue;
            if (!proprio && outras.Contains((alvo, v))) fora ??= $"{col} aponta para {alvo} {v}, que neste AS é outra";
            if (chaves.TryGetValue(alvo, out var m) && m.TryGetValue(v, out var n)) s[i] = n;
        }
        return s;
    }

    // ===== banco =====

    internal static string Q(string id) => "[" + id.Replace("]", "]]") + "]";

    static List<object?[]> Ler(DbConnection c, DbTransaction? tx, string sql, out List<string> nomes)
    {
        using var cmd = PadraoAs.Cmd(c, tx, sql);
        using var r = cmd.ExecuteReader();
        nomes = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToList();
        var linhas = new List<object?[]>();
        while (r.Read())
        {
            var linha = new object?[r.FieldCount];
            for (var i = 0; i < r.FieldCount; i++)
                linha[i] = r.IsDBNull(i) ? null : r.GetValue(i) switch
                {
                    // número inteiro é long e real é double, como no pacote
                    float f => (double)f, decimal d => (double)d, int n => (long)n, short n => (long)n, byte n => (long)n,
                    DateTime d => d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),   // a data como o pacote a grava
                    var v => v,
                };
            linhas.Add(linha);
        }
        return linhas;
    }

    /// <summary>As tabelas do pacote deste banco como o cliente as tem, e o mapa de proveniência.</summary>
    internal static Estado LerEstado(DbConnection c, DbTransaction? tx, Pacote p, string banco)
    {
        var e = new Estado();
        foreach (var t in p.Do(banco))
        {
            if (!PadraoAs.Existe(c, tx, t.Nome)) continue;
            var et = new EstadoTabela();
            var linhas = Ler(c, tx, "SELECT * FROM " + Q(t.Nome), out var nomes);
            et.Colunas = nomes;
            foreach (var l in linhas) Acrescentar(t, et, l);
            e.Tabelas[t.Nome] = et;
        }
        if (PadraoAs.Existe(c, tx, TabelaMapa))
            foreach (var l in Ler(c, tx, $"SELECT Tabela, Hash, ChaveCliente FROM {TabelaMapa}", out _))
                e.Mapa[((string)l[0]!, (string)l[1]!)] = new EntradaMapa(Convert.ToString(l[2], CultureInfo.InvariantCulture) ?? "", (string)l[1]!);
        return e;
    }

    /// <summary>Insere as linhas (na ordem das colunas do pacote) nas colunas que o cliente tem.</summary>
    static void Inserir(DbConnection c, DbTransaction tx, TabelaPacote t, EstadoTabela et, List<object?[]> linhas)
    {
        var usa = t.Colunas.Select((x, i) => (x.Nome, i)).Where(x => et.Tem(x.Nome)).ToList();
        if (usa.Count == 0 || linhas.Count == 0) return;
        // as chaves vêm do pacote: numa coluna IDENTITY o valor explícito precisa do IDENTITY_INSERT
        string? colunaIdentidade;
        using (var q = PadraoAs.Cmd(c, tx, "SELECT name FROM sys.identity_columns WHERE object_id = OBJECT_ID(@t)", ("@t", "dbo." + Q(t.Nome))))
            colunaIdentidade = q.ExecuteScalar() as string;
        var identidade = usa.Any(x => x.Nome.Equals(colunaIdentidade, StringComparison.OrdinalIgnoreCase));
        if (identidade) using (var on = PadraoAs.Cmd(c, tx, $"SET IDENTITY_INSERT {Q(t.Nome)} ON")) on.ExecuteNonQuery();
        using (var cmd = PadraoAs.Cmd(c, tx, $"INSERT INTO {Q(t.Nome)} ({string.Join(",", usa.Select(x => Q(x.Nome)))}) " +
                                    $"VALUES ({string.Join(",", usa.Select((_, j) => "@p" + j))})"))
        {
            var ps = usa.Select((_, j) => { var p = cmd.CreateParameter(); p.ParameterName = "@p" + j; cmd.Parameters.Add(p); return p; }).ToList();
            foreach (var linha in linhas)
            {
                for (var j = 0; j < usa.Count; j++)
                    ps[j].Value = linha[usa[j].i] ?? DBNull.Value;
                cmd.ExecuteNonQuery();
            }
        }
        if (identidade) using (var off = PadraoAs.Cmd(c, tx, $"SET IDENTITY_INSERT {Q(t.Nome)} OFF")) off.ExecuteNonQuery();
    }
}
