/*
 * Reads the Advance Steel profile database and writes CYRODOR profile families into it, and can
 * also export those families back out as a Biblioteca. Reads go through Ler, which loads every row
 * into memory and normalizes numeric types. Aplicar validates the library and computes a plan with
 * Diferenca.Calcular. It then reads the state again inside one transaction, plans again, copies
 * each existing table before its first write, and inserts subtypes, classes, new tables, profile
 * rows, master rows and INFO rows in that order. After the commit, Registrar writes a summary to
 * the sync-record table, creating or widening that table as needed.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace CYRODOR.LibPerfis;

/// <summary>Lê e grava, na ordem certa, no banco real do Advance Steel.</summary>
internal static class BibliotecaBanco
{
    /// <summary>
    /// System tables whose columns LerEstado tries to load, together with the table of each family
    /// in the library.
    /// </summary>
    static readonly string[] Sistema = { "ProfileMasterTable", "INFO", "ProfileTypeClassDefinition", "ProfileSubtypes" };

    /// <summary>Nomes são identificadores fixos (nunca vindos de usuário): colchete simples basta.</summary>
    internal static string Q(string id) => "[" + id.Replace("]", "]]") + "]";

    /// <summary>
    /// A table missing from the state gives an empty list, and Inserir then writes nothing into it.
    /// </summary>
    static List<string> Cols(Estado e, string t) => e.Colunas.TryGetValue(t, out var c) ? c : new List<string>();

    /// <summary>
    /// A null value is sent as DBNull, and the timeout is 300 seconds. The command uses the given
    /// transaction, so it runs inside that transaction when tx is not null.
    /// </summary>
    internal static DbCommand Cmd(DbConnection c, DbTransaction? tx, string sql, params (string Nome, object? Valor)[] args)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = tx;
        cmd.CommandTimeout = 300;
        foreach (var (nome, valor) in args)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = nome;
            p.Value = valor ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }
        return cmd;
    }

    /// <summary>
    /// Loads every row into arrays before the reader is disposed, so callers can run further
    /// commands afterward. nomes holds the column names in result order, which callers use with
    /// FindIndex to locate columns.
    /// </summary>
    internal static List<object?[]> Ler(DbConnection c, DbTransaction? tx, string sql, out List<string> nomes,
        params (string Nome, object? Valor)[] args)
    {
        using var cmd = Cmd(c, tx, sql, args);
        using var r = cmd.ExecuteReader();
        nomes = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToList();
        var linhas = new List<object?[]>();
        while (r.Read())
        {
            var linha = new object?[r.FieldCount];
            for (var i = 0; i < r.FieldCount; i++)
                linha[i] = r.IsDBNull(i) ? null : Normal(r.GetValue(i));
            linhas.Add(linha);
        }
        return linhas;
    }

    // O provedor SqlClient novo devolve real-simples como float e número exato como decimal: qualquer
    // aritmética seguinte somaria float e decimal e daria errado em silêncio. Ponto flutuante vira double;
    // inteiro continua inteiro (`long`).
    static object? Normal(object? v) => v switch
    {
        float f => (double)f,
        decimal d => (double)d,
        int i => (long)i,
        short s => (long)s,
        byte b => (long)b,
        _ => v,
    };

    /// <summary>
    /// Returns names in column_id order. An unknown table makes OBJECT_ID return NULL, so the list
    /// comes back empty.
    /// </summary>
    internal static List<string> Colunas(DbConnection c, DbTransaction? tx, string tabela)
        => Ler(c, tx, "SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@t) ORDER BY column_id", out _,
            ("@t", tabela)).Select(r => (string)r[0]!).ToList();

    /// <summary>
    /// The 'U' argument limits the check to user tables, so a view with the same name counts as not
    /// existing.
    /// </summary>
    internal static bool Existe(DbConnection c, DbTransaction? tx, string tabela)
    {
        using var cmd = Cmd(c, tx, "SELECT CASE WHEN OBJECT_ID(@t, 'U') IS NULL THEN 0 ELSE 1 END", ("@t", tabela));
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    /// <summary>
    /// This name is placed into SQL text without brackets.
    /// </summary>
    public const string Registro = "CYRODOR_Biblioteca_Sync";

    /// <summary>Colunas de texto do registro e seus tamanhos.</summary>
    internal static readonly (string Nome, int Tamanho)[] ColunasRegistro =
    {
        ("Versao", 64), ("Origem", 200), ("Usuario", 128), ("Maquina", 128), ("Resumo", -1), // -1 = nvarchar(max)
    };

    /// <summary>
    /// Builds, for example, "Versao nvarchar(64) NULL" and "Resumo nvarchar(max) NULL", after an
    /// identity key and a non-null Quando column.
    /// </summary>
    internal static string SqlCriarRegistro() =>
        $"CREATE TABLE {Registro} (Id int IDENTITY(1,1) PRIMARY KEY, Quando datetime NOT NULL, " +
        string.Join(", ", ColunasRegistro.Select(x => $"{x.Nome} {TipoTexto(x.Tamanho)} NULL")) + ")";

    /// <summary>
    /// atuais holds COL_LENGTH results, which are byte lengths: each nvarchar character takes 2
    /// bytes, and max reports -1. A null entry means the column is missing, so it gets an ADD. For
    /// example, Origem reporting 100 bytes (nvarchar(50)) is below 200×2 and gets ALTER to
    /// nvarchar(200). Usuario reporting 256 bytes is kept.
    /// </summary>
    internal static List<string> AjustesRegistro(IReadOnlyDictionary<string, int?> atuais)
    {
        var sql = new List<string>();
        foreach (var (nome, tamanho) in ColunasRegistro)
        {
            if (!atuais.TryGetValue(nome, out var a) || a is null)
            {
                // Coluna que não existe: acrescenta, sem perder linha.
                sql.Add($"ALTER TABLE {Registro} ADD {nome} {TipoTexto(tamanho)} NULL");
                continue;
            }
            if (a == -1)
                continue;                                          // já é nvarchar(max): nunca mais estoura
            // For Resumo, tamanho is -1, so any existing length other than -1 falls through to the
            // ALTER and becomes nvarchar(max).
            if (tamanho >= 0 && a >= tamanho * 2)
                continue;                                          // 2× o necessário basta
            sql.Add($"ALTER TABLE {Registro} ALTER COLUMN {nome} {TipoTexto(tamanho)} NULL");
        }
        return sql;
    }

    /// <summary>Mensagem clara quando a gravação em lote falha no banco do Advance.</summary>
    internal static string TextoFalha(string erro, string comando, string arquivoLog)
    {
        // Keyword groups are tested in order, ignoring case, and the first match picks the cause.
        // A message containing both "truncated" and "denied" is reported as truncation. Detail
        // beyond 300 characters is cut and ends with an ellipsis.
        erro ??= "";
        var causa =
            Any(erro, "truncated", "truncad") ? "Uma tabela de controle do banco de perfis estava com um campo curto (versão anterior do plugin). Esta versão corrige isso sozinha ao tentar de novo." :
            Any(erro, "network-related", "instance", "LocalDB", "timeout", "tempo limite") ? "O banco de dados do Advance Steel ainda não estava disponível." :
            Any(erro, "permission", "denied", "negad", "read-only", "somente leitura") ? "O Windows não deixou gravar no banco de perfis do Advance Steel (permissão)." :
            "Erro ao gravar no banco de perfis do Advance Steel.";
        return "A biblioteca de perfis CYRODOR não foi instalada neste Advance Steel: macros com perfis CYRODOR podem dizer " +
               "\"perfil não reconhecido\".\n\n" + causa + "\n\nO que fazer: rode o comando " + comando +
               " (aba CYRODOR > Biblioteca) para refazer o que faltou e reinicie o Advance Steel. Se continuar, mande o " +
               "log pelo Reportar problema:\n" + arquivoLog + "\n\nDetalhe técnico: " + (erro.Length > 300 ? erro[..300] + "…" : erro);
        static bool Any(string s, params string[] xs) => xs.Any(x => s.Contains(x, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Null passes through, and a negative size (the max marker) never cuts. For example, "abcdef"
    /// with size 4 gives "abcd".
    /// </summary>
    internal static string? Cortar(string? s, int tamanho) =>
        s is not null && tamanho >= 0 && s.Length > tamanho ? s[..tamanho] : s;

    /// <summary>
    /// A freshly created table already has every column, so the method returns at once. Otherwise
    /// it reads each column's byte length, storing null when the column is missing, and runs the
    /// ALTERs from AjustesRegistro. Nothing here uses a transaction.
    /// </summary>
    internal static void GarantirRegistro(DbConnection c)
    {
        if (!Existe(c, null, Registro))
        {
            using var criar = Cmd(c, null, SqlCriarRegistro());
            criar.ExecuteNonQuery();
            return;
        }
        var atuais = new Dictionary<string, int?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (nome, _) in ColunasRegistro)
        {
            using var q = Cmd(c, null, "SELECT COL_LENGTH(@t, @c)", ("@t", Registro), ("@c", nome));
            var v = q.ExecuteScalar();
            atuais[nome] = v is null or DBNull ? null : Convert.ToInt32(v);
        }
        foreach (var sql in AjustesRegistro(atuais))
        {
            using var ajuste = Cmd(c, null, sql);
            ajuste.ExecuteNonQuery();
        }
    }

    /// <summary>Registra em CYRODOR_Biblioteca_Sync o que foi gravado e de onde veio.
    /// Nunca trava a aplicação se o registro falha.
    /// Devolve o aviso quando algo não foi gravado.</summary>
    internal static string? Registrar(DbConnection c, string versao, string origem, string resumo)
    {
        // Looks up the size declared in ColunasRegistro. First throws if the name is not listed
        // there.
        int T(string n) => ColunasRegistro.First(x => x.Nome == n).Tamanho;
        // Any failure, including in GarantirRegistro, becomes a warning string. Aplicar calls this
        // after its commit, so the profile writes are kept either way.
        try
        {
            GarantirRegistro(c);
            using var cmd = Cmd(c, null,
                $"INSERT INTO {Registro} (Quando, Versao, Origem, Usuario, Maquina, Resumo) VALUES (GETDATE(), @v, @o, @u, @m, @r)",
                ("@v", Cortar(versao, T("Versao"))),
                ("@o", Cortar(origem, T("Origem"))),
                ("@u", Cortar(Environment.UserName, T("Usuario"))),
                ("@m", Cortar(Environment.MachineName, T("Maquina"))),
                ("@r", resumo));
            cmd.ExecuteNonQuery();
            return null;
        }
        catch (Exception ex)
        {
            return "registro CYRODOR_Biblioteca_Sync não gravado (perfis gravados normalmente): " + ex.Message;
        }
    }

    /// <summary>
    /// Only tables that exist get an entry in Colunas, and the later existence checks rely on those
    /// entries. ProfileMasterTable is queried without that check, so this method requires it to
    /// exist.
    /// </summary>
    public static Estado LerEstado(DbConnection c, Biblioteca b, DbTransaction? tx = null)
    {
        var e = new Estado();
        foreach (var t in Sistema.Concat(b.Familias.Select(f => f.Tabela)))
            if (Existe(c, tx, t))
                e.Colunas[t] = Colunas(c, tx, t);

        foreach (var l in Ler(c, tx, "SELECT TableName, TypeNameText FROM ProfileMasterTable WHERE TableName IS NOT NULL", out _))
            e.Master[(string)l[0]!] = l[1] as string ?? "";
        if (e.Existe("INFO"))
            foreach (var l in Ler(c, tx, "SELECT Short FROM INFO WHERE Short IS NOT NULL", out _))
                e.Info.Add((string)l[0]!);
        if (e.Existe("ProfileTypeClassDefinition"))
            foreach (var l in Ler(c, tx, "SELECT TypeName, ISNULL(TypeClass, '') FROM ProfileTypeClassDefinition WHERE TypeName IS NOT NULL", out _))
                e.Classes[(string)l[0]!] = (string)l[1]!;
        if (e.Existe("ProfileSubtypes"))
            foreach (var l in Ler(c, tx, "SELECT SubtypeName FROM ProfileSubtypes WHERE SubtypeName IS NOT NULL", out _))
                e.Subtipos.Add((string)l[0]!);

        // Key values are converted with the invariant culture, trimmed, and kept in a
        // case-insensitive set. A family whose table is missing, or lacks its key column, gets no
        // entry in Secoes.
        foreach (var f in b.Familias)
            if (e.Colunas.TryGetValue(f.Tabela, out var cols) && cols.Contains(f.Chave, StringComparer.OrdinalIgnoreCase))
                e.Secoes[f.Tabela] = Ler(c, tx, $"SELECT {Q(f.Chave)} FROM {Q(f.Tabela)}", out _)
                    .Select(r => (Convert.ToString(r[0], CultureInfo.InvariantCulture) ?? "").Trim())
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return e;
    }

    /// <summary>
    /// Reads the state without a transaction and returns the plan only, so nothing is written.
    /// </summary>
    public static Plano Conferir(DbConnection c, Biblioteca b) => Diferenca.Calcular(b, LerEstado(c, b));

    /// <summary>Grava só o que falta, numa transação só. <paramref name="log"/> recebe uma frase por alteração.</summary>
    public static Resultado Aplicar(DbConnection c, Biblioteca b, string origem, Action<string>? log = null)
    {
        var erro = b.Validar();
        if (erro is not null)
            throw new InvalidOperationException("biblioteca inválida: " + erro);

        // Planning once outside a transaction avoids opening one when there is nothing to write.
        var plano = Conferir(c, b);
        if (plano.Vazio)
            return new Resultado(plano, false, Array.Empty<string>());

        var backups = new List<string>();
        using var tx = c.BeginTransaction();
        try
        {
            // The state is read again inside the transaction, so the plan that drives the writes
            // matches what this transaction sees. If that plan is empty, the method rolls back and
            // reports that nothing was written.
            var e = LerEstado(c, b, tx);
            plano = Diferenca.Calcular(b, e);
            if (plano.Vazio) { tx.Rollback(); return new Resultado(plano, false, backups); }

            // The stamp goes into every backup name made in this run, for example
            // CYRODOR_bkp_INFO_ followed by the stamp.
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // Copies a table once per run with SELECT INTO, cutting the name to 128 characters. It
            // skips tables absent from the state and names already copied. If a table with that
            // name already exists, it is listed without being copied again.
            void Bkp(string t)
            {
                var nome = "CYRODOR_bkp_" + t + "_" + stamp;
                if (nome.Length > 128)
                    nome = nome[..128];
                if (!e.Existe(t) || backups.Contains(nome, StringComparer.OrdinalIgnoreCase))
                    return;
                if (!Existe(c, tx, nome))
                    using (var cmd = Cmd(c, tx, $"SELECT * INTO {Q(nome)} FROM {Q(t)}"))
                        cmd.ExecuteNonQuery();
                backups.Add(nome);
            }

            // Subtypes and classes are written before the family tables and master rows that refer
            // to them.
            if (plano.SubtiposNovos.Count > 0)
            {
                Bkp("ProfileSubtypes");
                Inserir(c, tx, "ProfileSubtypes", b.Subtipos.Colunas, plano.SubtiposNovos, Cols(e, "ProfileSubtypes"));
            }
            if (plano.ClassesNovas.Count + plano.ClassesAjuste.Count > 0)
            {
                Bkp("ProfileTypeClassDefinition");
                if (plano.ClassesNovas.Count > 0)
                    Inserir(c, tx, "ProfileTypeClassDefinition", b.Classes.Colunas, plano.ClassesNovas, Cols(e, "ProfileTypeClassDefinition"));
                foreach (var (codigo, atual, novo) in plano.ClassesAjuste)
                    using (var cmd = Cmd(c, tx, "UPDATE ProfileTypeClassDefinition SET TypeClass=@c WHERE TypeName=@t",
                        ("@c", novo), ("@t", codigo)))
                    {
                        cmd.ExecuteNonQuery();
                        log?.Invoke($"classe de forma {codigo}: {atual} -> {novo}");
                    }
            }

            // Recording the new table's columns in the state is required, because Cols would
            // otherwise return an empty list and Inserir would insert no rows.
            foreach (var f in plano.TabelasNovas)
            {
                Criar(c, tx, f);
                e.Colunas[f.Tabela] = f.Perfis.Colunas.Select(x => x.Nome).ToList();
            }
            foreach (var (f, linhas) in plano.Linhas)
            {
                // Tables created in this transaction are not copied, since they held nothing
                // before it.
                if (!plano.TabelasNovas.Contains(f))
                    Bkp(f.Tabela);
                Inserir(c, tx, f.Tabela, f.Perfis.Colunas, linhas, Cols(e, f.Tabela));
                log?.Invoke($"{f.Tabela}: {linhas.Count} perfil(is)");
            }
            if (plano.MasterNovos.Count > 0)
            {
                Bkp("ProfileMasterTable");
                foreach (var f in plano.MasterNovos)
                    Inserir(c, tx, "ProfileMasterTable", f.Master.Colunas, f.Master.Linhas, Cols(e, "ProfileMasterTable"));
            }
            // INFO rows are written only when the INFO table exists.
            if (plano.InfoNovos.Count > 0 && e.Existe("INFO"))
            {
                Bkp("INFO");
                foreach (var f in plano.InfoNovos)
                    Inserir(c, tx, "INFO", f.Info.Colunas, f.Info.Linhas, Cols(e, "INFO"));
            }

            tx.Commit();
        }
        catch
        {
            // Rollback can itself throw when the transaction is already reverted. That error is
            // swallowed so the original exception is the one rethrown.
            try { tx.Rollback(); } catch { /* já revertida */ }
            throw;
        }

        // The record is written outside the finished transaction. Its text is the plan summary,
        // then the backup names and the warnings, each group after " | ".
        var aviso = Registrar(c, b.Versao, origem,
            plano.Resumo() +
            (backups.Count > 0 ? " | cópias: " + string.Join(", ", backups) : "") +
            (plano.Avisos.Count > 0 ? " | avisos: " + string.Join("; ", plano.Avisos) : ""));
        if (aviso is not null)
            log?.Invoke(aviso);
        // The second argument true marks that something was written. A failed record shows up only
        // in AvisoRegistro.
        return new Resultado(plano, true, backups) { AvisoRegistro = aviso };
    }

    /// <summary>
    /// -1 gives nvarchar(max), and 64 gives nvarchar(64).
    /// </summary>
    static string TipoTexto(int tamanho) => tamanho < 0 ? "nvarchar(max)" : $"nvarchar({tamanho})";

    /// <summary>
    /// The table name and each column type are checked before the DDL is built, because both are
    /// placed into the SQL text. The key column is forced to NOT NULL because it becomes the
    /// primary key, named PK_ followed by the table name.
    /// </summary>
    static void Criar(DbConnection c, DbTransaction tx, Familia f)
    {
        if (!Biblioteca.TabelaValida(f.Tabela))
            throw new InvalidOperationException("tabela inválida: " + f.Tabela);
        var colunas = f.Perfis.Colunas.Select(x =>
        {
            if (!Biblioteca.TipoValido(x.Tipo))
                throw new InvalidOperationException("tipo inválido " + x.Tipo);
            // A coluna-chave é sempre NOT NULL, mesmo que a exportação a traga como anulável.
            var nulo = x.Nulo && !string.Equals(x.Nome, f.Chave, StringComparison.OrdinalIgnoreCase);
            return $"{Q(x.Nome)} {x.Tipo} {(nulo ? "NULL" : "NOT NULL")}";
        }).ToList();
        colunas.Add($"CONSTRAINT {Q("PK_" + f.Tabela)} PRIMARY KEY ({Q(f.Chave)})");
        using var cmd = Cmd(c, tx, $"CREATE TABLE {Q(f.Tabela)} ({string.Join(", ", colunas)})");
        cmd.ExecuteNonQuery();
    }

    static void Inserir(DbConnection c, DbTransaction? tx, string tabela, List<Coluna> cols,
        List<object?[]> linhas, List<string> destino)
    {
        var usa = cols.Select((x, i) => (x.Nome, i))
            .Where(x => destino.Contains(x.Nome, StringComparer.OrdinalIgnoreCase)).ToList();
        if (usa.Count == 0 || linhas.Count == 0)
            return;
        using var cmd = Cmd(c, tx,
            $"INSERT INTO {Q(tabela)} ({string.Join(",", usa.Select(x => Q(x.Nome)))}) " +
            $"VALUES ({string.Join(",", usa.Select((_, j) => "@p" + j))})");
        var ps = usa.Select((_, j) => { var p = cmd.CreateParameter(); p.ParameterName = "@p" + j; cmd.Parameters.Add(p); return p; }).ToList();
        foreach (var linha in linhas)
        {
            for (var i = 0; i < usa.Count; i++)
                ps[i].Value = linha[usa[i].i] ?? DBNull.Value;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Builds a library from the master rows whose type text starts with CYRODOR. Each family takes
    /// its table's column types, key, rows and INFO row, and the result carries the classes and
    /// subtypes those families use.
    /// </summary>
    public static Biblioteca Exportar(DbConnection c, string origem)
    {
        var b = new Biblioteca { Origem = origem, Gerado = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) };
        var master = Ler(c, null, "SELECT * FROM ProfileMasterTable WHERE TypeNameText LIKE 'CYRODOR%' ORDER BY TableName", out var mNomes);
        Colunas(c, null, "ProfileMasterTable");

        var codigos = new List<string>();
        var subtipos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var secoes = new List<string>();
        // FindIndex gives -1 when the master table lacks the column. The code guards the type and
        // subtype columns with >= 0 checks.
        var iTab = mNomes.FindIndex(x => x.Equals("TableName", StringComparison.OrdinalIgnoreCase));
        var iTip = mNomes.FindIndex(x => x.Equals("TypeName", StringComparison.OrdinalIgnoreCase));
        var iSub = mNomes.FindIndex(x => x.Equals("SubTypeName", StringComparison.OrdinalIgnoreCase));
        var masterTipos = Tipos(c, "ProfileMasterTable");

        // Tabelas criadas por importações ainda não desfeitas ficam fora da exportação.
        var tabelasImportadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Tables listed in import records not yet undone are collected. A record whose data fails
        // to parse is skipped without stopping the export.
        if (Existe(c, null, "CYRODOR_Biblioteca_Importacoes"))
            foreach (var l in Ler(c, null, "SELECT Dados FROM CYRODOR_Biblioteca_Importacoes WHERE Desfeita IS NULL", out _))
            {
                try { foreach (var t in RegistroImportacao.Ler(l[0] as string ?? "{}").TabelasNovas) tabelasImportadas.Add(t); }
                catch { }
            }

        foreach (var l in master)
        {
            var tabela = l[iTab] as string ?? "";
            // Rows are skipped when their table name is invalid, came from a pending import, or
            // points to a table that does not exist.
            if (!Biblioteca.TabelaValida(tabela) || tabelasImportadas.Contains(tabela) || !Existe(c, null, tabela))
                continue;                          // nome inválido viraria SQL
            // Uses the table's primary key column, or "SectionName" when the table has none.
            var f = new Familia { Tabela = tabela, Chave = ChavePrimaria(c, tabela) ?? "SectionName" };
            // Each family's master table holds only its own master row. Column types come from the
            // master table's definitions, or "" when a type is not found.
            f.Master = new Tabela
            {
                Colunas = mNomes.Select(x => new Coluna { Nome = x, Tipo = masterTipos.TryGetValue(x, out var ti) ? ti.Tipo : "" }).ToList(),
                Linhas = { l },
            };
            var tipos = Tipos(c, tabela);
            var perfis = Ler(c, null, "SELECT * FROM " + Q(tabela), out var pNomes);
            f.Perfis = new Tabela
            {
                Colunas = pNomes.Select(x => new Coluna { Nome = x, Tipo = tipos[x].Tipo, Nulo = tipos[x].Nulo }).ToList(),
            };
            var ik = pNomes.FindIndex(x => x.Equals(f.Chave, StringComparison.OrdinalIgnoreCase));
            // Rows are sorted by key text in ordinal order, so repeated exports of the same data
            // come out in the same order. The keys also feed the class filter below.
            f.Perfis.Linhas = perfis.OrderBy(r => Convert.ToString(r[ik], CultureInfo.InvariantCulture), StringComparer.Ordinal).ToList();
            secoes.AddRange(f.Perfis.Chaves(f.Chave));

            if (Existe(c, null, "INFO"))
            {
                // Keeps at most the first INFO row whose Short equals the table name.
                var inf = Ler(c, null, "SELECT * FROM INFO WHERE Short=@t", out var iNomes, ("@t", tabela));
                f.Info = new Tabela { Colunas = iNomes.Select(x => new Coluna { Nome = x }).ToList(), Linhas = inf.Take(1).ToList() };
            }
            if (iTip >= 0 && l[iTip] is string cod)
                codigos.Add(cod);
            if (iSub >= 0 && l[iSub] is string sub)
                subtipos.Add(sub);
            b.Familias.Add(f);
        }

        // Classes are kept when Diferenca.ClasseInteressa accepts them for the collected type
        // codes and section keys. Subtypes are kept only when an exported master row names them.
        var classes = Ler(c, null, "SELECT * FROM ProfileTypeClassDefinition ORDER BY TypeName", out var cNomes);
        var iCod = cNomes.FindIndex(x => x.Equals("TypeName", StringComparison.OrdinalIgnoreCase));
        b.Classes = new Tabela
        {
            Colunas = cNomes.Select(x => new Coluna { Nome = x }).ToList(),
            Linhas = classes.Where(r => Diferenca.ClasseInteressa(r[iCod] as string ?? "", codigos, secoes)).ToList(),
        };
        var subs = Ler(c, null, "SELECT * FROM ProfileSubtypes ORDER BY SubtypeName", out var sNomes);
        var iN = sNomes.FindIndex(x => x.Equals("SubtypeName", StringComparison.OrdinalIgnoreCase));
        b.Subtipos = new Tabela
        {
            Colunas = sNomes.Select(x => new Coluna { Nome = x }).ToList(),
            Linhas = subs.Where(r => subtipos.Contains(r[iN] as string ?? "")).ToList(),
        };
        // The version is computed only after all content is in place, then the whole library is
        // validated. The export throws instead of returning an invalid library.
        b.Versao = b.CalcularVersao();
        var erro = b.Validar();
        if (erro is not null)
            throw new InvalidOperationException("exportação inválida: " + erro);
        return b;
    }

    /// <summary>
    /// Returns a column of the table's primary key, or null when the table has none.
    /// </summary>
    internal static string? ChavePrimaria(DbConnection c, string t)
    {
        var r = Ler(c, null, @"SELECT TOP 1 col.name FROM sys.indexes i JOIN sys.index_columns ic ON ic.object_id=i.object_id AND ic.index_id=i.index_id
                                   JOIN sys.columns col ON col.object_id=i.object_id AND col.column_id=ic.column_id WHERE i.object_id=OBJECT_ID(@t) AND i.is_primary_key=1",
            out _, ("@t", t));
        return r.Count > 0 ? r[0][0] as string : null;
    }

    /// <summary>
    /// Turns sys.columns rows into DDL type text, keyed by column name ignoring case. max_length is
    /// in bytes, so nvarchar and nchar are halved: 100 gives nvarchar(50), and -1 gives max.
    /// decimal and numeric take precision and scale, such as decimal(10,2). Other types keep their
    /// bare name.
    /// </summary>
    internal static Dictionary<string, (string Tipo, bool Nulo)> Tipos(DbConnection c, string t)
    {
        var d = new Dictionary<string, (string Tipo, bool Nulo)>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in Ler(c, null, @"SELECT c.name, ty.name, c.max_length, c.precision, c.scale, c.is_nullable FROM sys.columns c
                                             JOIN sys.types ty ON ty.user_type_id=c.user_type_id WHERE c.object_id=OBJECT_ID(@t) ORDER BY c.column_id",
            out _, ("@t", t)))
        {
            var ty = ((string)l[1]!).ToLowerInvariant();
            var n = Convert.ToInt32(l[2]);
            var p = Convert.ToInt32(l[3]);
            var s = Convert.ToInt32(l[4]);
            var tipo = ty switch
            {
                "nvarchar" or "nchar" => ty + "(" + (n < 0 ? "max" : (n / 2).ToString()) + ")",
                "varchar" or "char" => ty + "(" + (n < 0 ? "max" : n.ToString()) + ")",
                "decimal" or "numeric" => $"{ty}({p},{s})",
                _ => ty,
            };
            d[(string)l[0]!] = (tipo, Convert.ToBoolean(l[5]));
        }
        return d;
    }
}
