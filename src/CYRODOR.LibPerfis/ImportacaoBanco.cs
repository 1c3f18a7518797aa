/*
 * Moves a profile library between SQL Server databases and this program. The library can be read
 * from an open connection, or from an .mdf or .bak file that is attached or restored under a
 * temporary name, read, and then dropped along with its work folder. The current contents of a
 * target database are gathered so they can be compared with an import. An import is applied
 * through BibliotecaBanco.Aplicar and then logged in a registry table. Entries in that table can
 * be listed, and only the newest entry that is still active can be undone, inside a transaction.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace CYRODOR.LibPerfis;

/// <summary>Uma importação registrada no banco (com a data em que foi desfeita, se foi).</summary>
internal sealed record ImportacaoFeita(int Id, DateTime Quando, string Origem, string Resumo, DateTime? Desfeita);

/// <summary>Leitura e gravação no AstorProfiles: lê uma biblioteca de um arquivo (.mdf/.bak) ou do banco deste programa, e grava a importação.</summary>
internal static class ImportacaoBanco
{
    /// <summary>Tabela onde ficam registradas as importações (para desfazê-las depois).</summary>
    public const string Registro = "CYRODOR_Biblioteca_Importacoes";

    /// <summary>
    /// Schema created on first use by Importar; a row whose Desfeita is NULL is still active, and
    /// Dados holds the JSON that Desfazer later replays.
    /// </summary>
    const string SqlCriar = "CREATE TABLE CYRODOR_Biblioteca_Importacoes (Id int IDENTITY(1,1) PRIMARY KEY, Quando datetime NOT NULL, Usuario nvarchar(128) NULL, Origem nvarchar(400) NULL, Resumo nvarchar(max) NULL, Dados nvarchar(max) NULL, Desfeita datetime NULL)";

    /// <summary>Nomes das tabelas que são famílias (têm a coluna SectionName).</summary>
    static HashSet<string> TabelasComSecao(DbConnection c) =>
        BibliotecaBanco.Ler(c, null,
            "SELECT t.name FROM sys.tables t JOIN sys.columns col ON col.object_id = t.object_id WHERE col.name = 'SectionName'", out _)
            .Select(r => (string)r[0]!).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// When tipos is null, or a column is missing from it, that column gets an empty Tipo and Nulo
    /// true; only columns found in tipos carry their real type and nullability.
    /// </summary>
    static Tabela TabelaDe(List<string> cols, List<object?[]> linhas, Dictionary<string, (string Tipo, bool Nulo)>? tipos = null) =>
        new()
        {
            Colunas = cols.Select(x => new Coluna { Nome = x, Tipo = tipos != null && tipos.TryGetValue(x, out var t) ? t.Tipo : "", Nulo = tipos == null || !tipos.TryGetValue(x, out t) || t.Nulo }).ToList(),
            Linhas = linhas
        };

    /// <summary>Lê a biblioteca de um banco que está aberto nesta conexão (famílias com SectionName + definições).</summary>
    public static Biblioteca LerFonte(DbConnection c, string origem, Action<string>? progresso = null)
    {
        // Checked first so a database of another kind fails with a clear message instead of an
        // error from a later query.
        if (!BibliotecaBanco.Existe(c, null, "ProfileMasterTable"))
            throw new InvalidOperationException("Este banco não é uma biblioteca de perfis do Advance Steel (não tem a tabela ProfileMasterTable).");
        // Gerado uses the invariant culture with minute resolution, so the stamp looks the same on
        // every machine.
        var db = new Biblioteca { Origem = origem, Gerado = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) };
        // Only master rows whose TableName is in this set become families, so tables without a
        // SectionName column are never read as profile tables.
        var tabOrigem = TabelasComSecao(c);
        var mRows = BibliotecaBanco.Ler(c, null, "SELECT * FROM ProfileMasterTable", out var mCols);
        var mTipos = BibliotecaBanco.Tipos(c, "ProfileMasterTable");
        // Looked up by name, ignoring case; without it no master row can be tied to its table.
        int iTable = mCols.FindIndex(x => x.Equals("TableName", StringComparison.OrdinalIgnoreCase));
        if (iTable < 0) throw new InvalidOperationException("ProfileMasterTable sem a coluna TableName.");
        // tabela INFO (uma linha por família), lida de carona
        var info = new Dictionary<string, object?[]>(StringComparer.OrdinalIgnoreCase);
        var infoCols = new List<string>();
        // INFO is optional; if it is missing, each family gets an empty Info table.
        if (BibliotecaBanco.Existe(c, null, "INFO"))
        {
            var rows = BibliotecaBanco.Ler(c, null, "SELECT * FROM INFO", out infoCols);
            int iShort = infoCols.FindIndex(x => x.Equals("Short", StringComparison.OrdinalIgnoreCase));
            // Indexed by the Short column; the first row for each name wins, and rows whose Short
            // is not a string are skipped.
            if (iShort >= 0) foreach (var r in rows) if (r[iShort] is string k) info.TryAdd(k, r);
        }
        // Tracks table names already turned into families, ignoring case, so a second master row
        // that points at the same table is dropped.
        var usadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var famN = 0;
        foreach (var mr in mRows)
        {
            // The counter grows before the skip test, so skipped rows still count toward the 'of
            // N' total.
            famN++;
            var nome = mr[iTable] as string ?? "";
            // como o Advance Steel, ignora linhas com a tabela sumida ou repetida
            if (nome.Length == 0 || !tabOrigem.Contains(nome) || !usadas.Add(nome)) continue;
            // A message is sent only when the counter is a multiple of 20 on a row that was not
            // skipped, e.g. rows 20 and 40 of 55.
            if (famN % 20 == 0) progresso?.Invoke($"Lendo {famN} de {mRows.Count} famílias…");
            var perfTipos = BibliotecaBanco.Tipos(c, nome);
            // The table name comes from the master row and goes through BibliotecaBanco.Q before
            // it is joined into the SELECT.
            var perfRows = BibliotecaBanco.Ler(c, null, "SELECT * FROM " + BibliotecaBanco.Q(nome), out var perfCols);
            db.Familias.Add(new Familia
            {
                Tabela = nome,
                Chave = "SectionName",
                Master = TabelaDe(mCols, new() { mr }, mTipos),
                Info = info.TryGetValue(nome, out var inf) ? TabelaDe(infoCols, new() { inf }) : new Tabela(),
                Perfis = TabelaDe(perfCols, perfRows, perfTipos)
            });
        }
        if (BibliotecaBanco.Existe(c, null, "ProfileTypeClassDefinition"))
        {
            var cRows = BibliotecaBanco.Ler(c, null, "SELECT * FROM ProfileTypeClassDefinition", out var cCols);
            db.Classes = TabelaDe(cCols, cRows);
        }
        if (BibliotecaBanco.Existe(c, null, "ProfileSubtypes"))
        {
            var sRows = BibliotecaBanco.Ler(c, null, "SELECT * FROM ProfileSubtypes", out var sCols);
            db.Subtipos = TabelaDe(sCols, sRows);
        }
        return db;
    }

    /// <summary>Texto SQL Unicode entre aspas (aspas simples dobradas).</summary>
    static string N(string s) => "N'" + s.Replace("'", "''") + "'";

    /// <summary>Executa um comando sem resultado, com o tempo limite dado (em segundos).</summary>
    static void Exec(DbConnection c, string sql, int timeout = 600)
    {
        using var cmd = BibliotecaBanco.Cmd(c, null, sql);
        cmd.CommandTimeout = timeout;
        cmd.ExecuteNonQuery();
    }

    /// <summary>Lê uma biblioteca de um arquivo .mdf/.bak: cria o banco numa instância local, lê e apaga. Precisa de uma instância SQL Server local acessível pelo [servidor] (base master) e que consiga ler o caminho do arquivo.</summary>
    public static Biblioteca LerArquivo(DbConnection servidor, string arquivo, string pasta, string db, Action<string>? progresso = null, Action<string>? log = null)
    {
        var full = Path.GetFullPath(arquivo);
        if (!File.Exists(full)) throw new InvalidOperationException("Arquivo não encontrado: " + full);
        string ext = Path.GetExtension(full).ToLowerInvariant();
        if (ext != ".mdf" && ext != ".bak") throw new InvalidOperationException("Escolha o banco de perfis (AstorProfiles.mdf) ou uma cópia de segurança dele (.bak).");
        // The name is placed inside [ ] in RESTORE, CREATE and DROP text rather than passed as a
        // parameter, so only 1 to 100 letters, digits or underscores are accepted.
        if (!Regex.IsMatch(db, @"^[A-Za-z0-9_]{1,100}$")) throw new ArgumentException("nome de banco inválido", nameof(db));
        // Files are restored or copied into this folder; the finally block deletes the whole
        // folder recursively.
        Directory.CreateDirectory(pasta);
        var c = servidor;
        // Remembered so the connection can go back to it after the temporary database is dropped.
        var dbAntes = c.Database;
        try
        {
            if (ext == ".bak")
            {
                progresso?.Invoke("Restaurando a cópia de segurança…");
                // Lists the logical files stored in the backup; the file path is passed as a
                // parameter.
                var files = BibliotecaBanco.Ler(c, null, "RESTORE FILELISTONLY FROM DISK = @p", out var filesCols, ("@p", full));
                int iLog = filesCols.FindIndex(x => x.Equals("LogicalName", StringComparison.OrdinalIgnoreCase));
                int iType = filesCols.FindIndex(x => x.Equals("Type", StringComparison.OrdinalIgnoreCase));
                if (files.Count == 0 || iLog < 0) throw new InvalidOperationException("A cópia de segurança não tem arquivos de banco.");
                // Each logical file is moved to a new name made from db and its position. For
                // example, with db Tmp and files A (type D) and B (type L), the result is MOVE
                // N'A' TO N'pasta\Tmp_0.mdf' and MOVE N'B' TO N'pasta\Tmp_1.ldf'. This keeps the
                // restore from overwriting the files of the original database.
                var moves = files.Select((f, i) => "MOVE " + N(Convert.ToString(f[iLog]) ?? "") + " TO "
                    + N(Path.Combine(pasta, db + "_" + i + (iType >= 0 && Convert.ToString(f[iType]) == "L" ? ".ldf" : ".mdf"))));
                // RECOVERY brings the restored database online so it can be read at once; the
                // default timeout of 600 seconds applies.
                try { Exec(c, $"RESTORE DATABASE [{db}] FROM DISK = {N(full)} WITH {string.Join(", ", moves)}, RECOVERY"); }
                catch (DbException ex) { throw new InvalidOperationException(Falha(ex.Message, true), ex); }
            }
            else
            {
                progresso?.Invoke("Copiando o banco de perfis…");
                var mdf = Path.Combine(pasta, db + ".mdf");
                try { File.Copy(full, mdf); }
                catch (IOException ex) { throw new InvalidOperationException("Não deu para copiar o arquivo (está aberto por outro Advance Steel?). Feche o programa que usa ele ou use uma cópia .bak.\n\n" + ex.Message, ex); }
                // Clears attributes carried over from the source, such as read-only, from the copy
                // that will be attached.
                File.SetAttributes(mdf, FileAttributes.Normal);
                var dir = Path.GetDirectoryName(full)!;
                var nomeBase = Path.GetFileNameWithoutExtension(full);
                // Looks next to the .mdf for name_log.ldf, then name.ldf, and takes the first one
                // that exists.
                var origLog = new[] { nomeBase + "_log.ldf", nomeBase + ".ldf" }.Select(x => Path.Combine(dir, x)).FirstOrDefault(File.Exists);
                string? ldf = null;
                if (origLog != null)
                {
                    // o log pode estar bloqueado; se não der para copiar, anexa sem ele
                    try { ldf = Path.Combine(pasta, db + "_log.ldf"); File.Copy(origLog, ldf); File.SetAttributes(ldf, FileAttributes.Normal); }
                    catch (IOException) { ldf = null; }
                }
                progresso?.Invoke("Anexando a cópia…");
                bool comLog = false;
                if (ldf != null)
                {
                    // comLog is set only after the attach with the log succeeds.
                    try { Exec(c, $"CREATE DATABASE [{db}] ON (FILENAME = {N(mdf)}), (FILENAME = {N(ldf)}) FOR ATTACH"); comLog = true; }
                    catch (DbException ex) { log?.Invoke("anexar com o log: " + ex.Message); try { File.Delete(ldf); } catch { /* sem log, o SQL reconstrói */ } }
                }
                // Runs when no log was copied or the attach with it failed; SQL Server then builds
                // a new log for the copied .mdf.
                if (!comLog)
                    try { Exec(c, $"CREATE DATABASE [{db}] ON (FILENAME = {N(mdf)}) FOR ATTACH_REBUILD_LOG"); }
                    catch (DbException ex) { throw new InvalidOperationException(Falha(ex.Message, false), ex); }
            }
            // Switching to the temporary database makes the unqualified queries in LerFonte read
            // the copy.
            c.ChangeDatabase(db);
            progresso?.Invoke("Lendo as famílias…");
            // Only the file name, not the full path, is recorded as the origin.
            return LerFonte(c, Path.GetFileName(full), progresso);
        }
        finally
        {
            // Runs whether reading worked or not. If there was no earlier database, or it had the
            // temporary name, the connection moves to master so the drop can go ahead. SINGLE_USER
            // WITH ROLLBACK IMMEDIATE ends other sessions on the copy before DROP. Errors are only
            // logged, so they do not replace the result or the original exception.
            try { c.ChangeDatabase(string.IsNullOrEmpty(dbAntes) || dbAntes.Equals(db, StringComparison.OrdinalIgnoreCase) ? "master" : dbAntes); Exec(c, $"IF DB_ID({N(db)}) IS NOT NULL BEGIN ALTER DATABASE [{db}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE [{db}] END", 120); }
            catch (Exception ex) { log?.Invoke("tirar " + db + ": " + ex.Message); }
            try { Directory.Delete(pasta, true); } catch (Exception ex) { log?.Invoke("apagar " + pasta + ": " + ex.Message); }
        }
    }

    /// <summary>Texto de falha traduzido (versão de SQL diferente, cópia local, permissão, etc).</summary>
    internal static string Falha(string erro, bool bak)
    {
        // A message that mentions 'version' or 'versão', ignoring case, is treated as a SQL Server
        // version mismatch, for both .bak and .mdf.
        string txt = erro.Contains("version", StringComparison.OrdinalIgnoreCase) || erro.Contains("versão", StringComparison.OrdinalIgnoreCase)
            ? "Este banco é de uma versão mais nova do SQL Server que a deste Advance Steel: abra num Advance Steel mais novo ou peça a biblioteca exportada por ele."
            : bak ? "Não deu para restaurar a cópia de segurança (.bak): confira se é uma cópia do AstorProfiles."
                  : "Não deu para anexar a cópia do banco (o .mdf pode estar incompleto: copie com o Advance Steel fechado, junto do AstorProfiles_log.ldf, ou use um .bak).";
        // The raw error is appended, cut at 300 characters; a 450-character message keeps its
        // first 300 plus an ellipsis.
        return txt + "\n\nDetalhe: " + (erro.Length > 300 ? erro[..300] + "…" : erro);
    }

    /// <summary>Faz backup (cópia) do banco para [pasta] e devolve o caminho do arquivo.</summary>
    public static string CopiarBanco(DbConnection c, string pasta)
    {
        Directory.CreateDirectory(pasta);
        // The timestamp has second resolution, so backups taken in different seconds get different
        // file names.
        string arq = Path.Combine(pasta, "AstorProfiles_antes_importacao_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bak");
        // COPY_ONLY leaves the database's regular backup sequence untouched, and INIT overwrites a
        // file with the same name.
        Exec(c, $"BACKUP DATABASE {BibliotecaBanco.Q(c.Database)} TO DISK = {N(arq)} WITH COPY_ONLY, INIT", 600);
        return arq;
    }

    /// <summary>Lê o que existe num banco para comparar com uma importação: tabelas, master, famílias CYRODOR, códigos, classes e subtipos.</summary>
    public static DestinoImp LerDestino(DbConnection c)
    {
        var d = new DestinoImp();
        // Every table name is collected, not only profile tables, so name clashes can be detected.
        foreach (var r in BibliotecaBanco.Ler(c, null, "SELECT name FROM sys.tables", out _))
            d.Tabelas.Add((string)r[0]!);
        var tabs = TabelasComSecao(c);
        var mRows = BibliotecaBanco.Ler(c, null, "SELECT * FROM ProfileMasterTable", out var mCols);
        var mTipos = BibliotecaBanco.Tipos(c, "ProfileMasterTable");
        int iT = mCols.FindIndex(x => x.Equals("TableName", StringComparison.OrdinalIgnoreCase));
        int iTN = mCols.FindIndex(x => x.Equals("TypeNameText", StringComparison.OrdinalIgnoreCase));
        int iCode = mCols.FindIndex(x => x.Equals("TypeName", StringComparison.OrdinalIgnoreCase));
        foreach (var mr in mRows)
        {
            // A missing TableName or TypeNameText column gives an empty string instead of an
            // error.
            var nome = iT < 0 ? "" : mr[iT] as string ?? "";
            var txt = iTN < 0 ? "" : mr[iTN] as string ?? "";
            // Type codes are collected before the empty-name check, so rows without a table still
            // reserve their code.
            if (iCode >= 0 && mr[iCode] is string cod) d.Codigos.Add(cod);
            if (nome.Length == 0) continue;
            // TryAdd keeps the first master row for each table and ignores later duplicates.
            d.Master.TryAdd(nome, txt);
            // Full details are captured only for tables whose label starts with CYRODOR, that pass
            // Biblioteca.TabelaValida, and that have SectionName, once per table.
            if (txt.StartsWith("CYRODOR", StringComparison.OrdinalIgnoreCase) && Biblioteca.TabelaValida(nome) && tabs.Contains(nome) && !d.MasterCyrodor.ContainsKey(nome))
            {
                d.MasterCyrodor[nome] = TabelaDe(mCols, new() { mr }, mTipos);
                d.ColunasCyrodor[nome] = BibliotecaBanco.Tipos(c, nome).Select(kv => new Coluna { Nome = kv.Key, Tipo = kv.Value.Tipo, Nulo = kv.Value.Nulo }).ToList();
            }
        }
        // ToList takes a snapshot of the matching keys before Secoes is filled. Section names are
        // trimmed and compared ignoring case.
        foreach (var nome in d.Master.Keys.Where(tabs.Contains).ToList())
            d.Secoes[nome] = BibliotecaBanco.Ler(c, null, "SELECT SectionName FROM " + BibliotecaBanco.Q(nome) + " WHERE SectionName IS NOT NULL", out _)
                .Select(r => (Convert.ToString(r[0], CultureInfo.InvariantCulture) ?? "").Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (BibliotecaBanco.Existe(c, null, "ProfileTypeClassDefinition"))
            foreach (var r in BibliotecaBanco.Ler(c, null, "SELECT TypeName, ISNULL(TypeClass, '') FROM ProfileTypeClassDefinition WHERE TypeName IS NOT NULL", out _))
            { d.Classes[(string)r[0]!] = (string)r[1]!; d.Codigos.Add((string)r[0]!); }
        if (BibliotecaBanco.Existe(c, null, "ProfileSubtypes"))
            foreach (var r in BibliotecaBanco.Ler(c, null, "SELECT SubtypeName FROM ProfileSubtypes WHERE SubtypeName IS NOT NULL", out _))
                d.Subtipos.Add((string)r[0]!);
        return d;
    }

    /// <summary>Aplica as famílias/categorias escolhidas em cima da biblioteca deste usuário (no banco [c]) e grava o registro da importação em CYRODOR_Biblioteca_Importacoes (pra poder desfazer depois).</summary>
    public static (Resultado R, int Id, List<AlvoImp> Alvos) Importar(DbConnection c, Importacao imp, string origem, Action<string>? log = null)
    {
        // Montar builds the library to write and reports, through alvos, what each chosen family
        // brings in.
        var novo = imp.Montar(origem, out var alvos);
        var r = BibliotecaBanco.Aplicar(c, novo, "importação: " + origem, log);
        // If nothing was applied, no registry row is written and Id 0 is returned.
        if (!r.Aplicado) return (r, 0, alvos);
        var info = RegistroImportacao.De(r, novo);
        int id = 0;
        try
        {
            // The registry table is created on the first import into this database.
            if (!BibliotecaBanco.Existe(c, null, Registro)) using (var cmdT = BibliotecaBanco.Cmd(c, null, SqlCriar)) cmdT.ExecuteNonQuery();
            // One entry per target, e.g. a family Tubos bringing 5 profiles into new table T1
            // gives 'Tubos: 5 perfil(is) (nova, T1)'.
            string resumo = string.Join("; ", alvos.Select(a => $"{a.Nome}: {a.Entram} perfil(is){(a.Nova ? " (nova, " + a.Tabela + ")" : "")}"));
            // User and origin are cut to the column sizes, 128 and 400.
            using var cmd = BibliotecaBanco.Cmd(c, null, "INSERT INTO CYRODOR_Biblioteca_Importacoes (Quando, Usuario, Origem, Resumo, Dados) OUTPUT INSERTED.Id VALUES (GETDATE(), @u, @o, @r, @d)",
                ("@u", BibliotecaBanco.Cortar(Environment.UserName, 128)), ("@o", BibliotecaBanco.Cortar(origem, 400)), ("@r", resumo), ("@d", info.Json()));
            // OUTPUT INSERTED.Id returns the new identity. If recording fails, the error is only
            // logged and Id stays 0, because the library change has already been applied.
            id = Convert.ToInt32(cmd.ExecuteScalar());
        }
        catch (Exception ex) { log?.Invoke("registro da importação não gravado (desfazer só pelas cópias CYRODOR_bkp_*): " + ex.Message); }
        return (r, id, alvos);
    }

    /// <summary>Lista as importações registradas (mais novas primeiro). Vazio se o banco ainda não recebeu nenhuma.</summary>
    public static List<ImportacaoFeita> Historico(DbConnection c)
    {
        // A database that never received an import has no registry table, so an empty list is
        // returned instead of an error.
        if (!BibliotecaBanco.Existe(c, null, Registro)) return new();
        // ISNULL on Origem and Resumo makes the string casts valid; Desfeita stays null for
        // imports still in effect.
        return BibliotecaBanco.Ler(c, null, "SELECT Id, Quando, ISNULL(Origem, ''), ISNULL(Resumo, ''), Desfeita FROM CYRODOR_Biblioteca_Importacoes ORDER BY Id DESC", out _)
            .Select(r => new ImportacaoFeita(Convert.ToInt32(r[0]), (DateTime)r[1]!, (string)r[2]!, (string)r[3]!, r[4] as DateTime?))
            .ToList();
    }

    /// <summary>Desfaz uma importação: só a última que ainda não foi desfeita (as mais novas precisam ser desfeitas antes). Devolve o resumo do que foi feito.</summary>
    public static string Desfazer(DbConnection c, int id, Action<string>? log = null)
    {
        if (!BibliotecaBanco.Existe(c, null, Registro)) throw new InvalidOperationException("Nenhuma importação registrada neste banco.");
        // Finds the newest import that is still active.
        var ult = BibliotecaBanco.Ler(c, null, "SELECT TOP 1 Id FROM CYRODOR_Biblioteca_Importacoes WHERE Desfeita IS NULL ORDER BY Id DESC", out _);
        // Undo runs strictly from newest to oldest. With records 3, 4 and 5 where 5 is already
        // undone, only id 4 is accepted.
        if (ult.Count == 0 || Convert.ToInt32(ult[0][0]) != id)
            throw new InvalidOperationException("Só dá para desfazer a última importação (desfaça as mais novas antes).");
        var regRows = BibliotecaBanco.Ler(c, null, "SELECT Dados FROM CYRODOR_Biblioteca_Importacoes WHERE Id=@i", out _, ("@i", id));
        // Missing or NULL Dados is read as an empty JSON object.
        var info = RegistroImportacao.Ler(regRows.Count > 0 ? regRows[0][0] as string ?? "{}" : "{}");
        // A second-resolution stamp plus the import id names the backup copies made while undoing,
        // so repeated undos do not clash.
        string sufixo = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + "_imp" + id;
        // The undo statements and the Desfeita mark commit together or not at all.
        using var t = c.BeginTransaction();
        try
        {
            // Each statement from SqlDesfazer runs in order inside the transaction; the first
            // failure stops the loop.
            foreach (var s in info.SqlDesfazer(sufixo))
            { using var cmd = BibliotecaBanco.Cmd(c, t, s); cmd.ExecuteNonQuery(); }
            using (var mark = BibliotecaBanco.Cmd(c, t, "UPDATE CYRODOR_Biblioteca_Importacoes SET Desfeita = GETDATE() WHERE Id=@i", ("@i", id))) mark.ExecuteNonQuery();
            t.Commit();
        }
        catch { try { t.Rollback(); } catch { /* já revertido ou conexão caiu */ } throw; }
        // Totals the profiles taken out across all families, for the summary text only.
        int perfis = info.Perfis.Values.Sum(l => l.Count);
        // The profile clause is added only when at least one profile was removed.
        string txt = $"Importação {id} desfeita: {info.TabelasNovas.Count} família(s) nova(s) guardada(s) como cópia CYRODOR_bkp_*_{sufixo}_desfeita" + (perfis > 0 ? $", {perfis} perfil(is) tirado(s) das famílias CYRODOR" : "") + ".";
        log?.Invoke(txt);
        return txt;
    }
}
