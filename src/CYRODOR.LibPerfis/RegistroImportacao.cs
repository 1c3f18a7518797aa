/*
 * Records what an import inserted, saves it as JSON and builds the SQL that undoes it. De fills
 * the record from a Resultado and a Biblioteca, Json and Ler round-trip it, and SqlDesfazer turns
 * it into a list of statements. Each affected table is copied to a backup first, then the inserted
 * rows are deleted by name. New tables are renamed rather than dropped.
 */
using System.Text.Json;

namespace CYRODOR.LibPerfis;

internal sealed class RegistroImportacao
{
    public List<string> TabelasNovas { get; set; } = new();
    //tabela -> perfis originais (CHAVE)
    public Dictionary<string, List<string>> Perfis { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Master { get; set; } = new();
    public List<string> Info { get; set; } = new();
    public List<string> Classes { get; set; } = new();
    public List<string> Subtipos { get; set; } = new();
    public List<string> Backups { get; set; } = new();

    //Linhas realmente inseridas como novas
    public static RegistroImportacao De(Resultado r, Biblioteca b)
    {
        var p = r.Plano;
        var reg = new RegistroImportacao
        {
            TabelasNovas = p.TabelasNovas.Select(f => f.Tabela).ToList(),
            Master = p.MasterNovos.Select(f => f.Tabela).ToList(),
            Info = p.InfoNovos.Select(f => f.Tabela).ToList(),
            Classes = p.ClassesNovas.Select(l => b.Classes.Texto(l, "TypeName"))
                .Where(s => s.Length > 0).ToList(),
            Subtipos = p.SubtiposNovos.Select(l => b.Subtipos.Texto(l, "SubtypeName"))
                .Where(s => s.Length > 0).ToList(),
            Backups = r.Backups.ToList()
        };
        // Each entry pairs a table with the rows inserted into it, and the key text of each row is
        // read from that table's Chave column.
        foreach (var (f, inseridas) in p.Linhas)
        {
            if (p.TabelasNovas.Contains(f)) continue;   //tabela inteira: a perda é o DROP
            // Perfis ignores case, so table names that differ only in case share one key list.
            if (!reg.Perfis.TryGetValue(f.Tabela, out var lista))
                reg.Perfis[f.Tabela] = lista = new List<string>();
            lista.AddRange(inseridas.Select(x => f.Perfis.Texto(x, f.Chave).Trim()));
        }
        return reg;
    }

    public string Json() =>
        JsonSerializer.Serialize(this);

    /// <summary>
    /// A JSON "null" yields an empty record instead of null.
    /// </summary>
    public static RegistroImportacao Ler(string json) =>
        JsonSerializer.Deserialize<RegistroImportacao>(json) ?? new RegistroImportacao();

    //total estimado de linhas de perfil inseridas (perfis + perfis de tabelas novas)
    public int TotalPerfis(IReadOnlyDictionary<string, int> perfisTabelasNovas) =>
        Perfis.Values.Sum(l => l.Count) + TabelasNovas.Sum(t => perfisTabelasNovas.TryGetValue(t, out var c) ? c : 0);

    /// <summary>
    /// Doubles closing brackets, so "a]b" becomes "[a]]b]".
    /// </summary>
    static string Q(string id) => "[" + id.Replace("]", "]]") + "]";

    /// <summary>
    /// Doubles single quotes, so O'Neil becomes N'O''Neil'.
    /// </summary>
    static string N(string s) => "N'" + s.Replace("'", "''") + "'";

    static string Lista(IEnumerable<string> l) => string.Join(",", l.Select(N));

    //SQL interpretado por ExecutorSqlLocal.
    //Perfis e metadados: DELETE por identificador (só das linhas INSERIDAS).
    //Tabelas novas: RENAME (o dado mantém-se com outro nome), nunca DROP.
    public List<string> SqlDesfazer(string stamp)
    {
        string Bkp(string t)
        {
            var n = $"CYRODOR_bkp_{t}_{stamp}_desfazer";
            // Cuts the name to SQL Server's 128-character identifier limit.
            if (n.Length > 128) n = n[..128];
            // The copy runs only if the source table exists and no backup with this name exists
            // yet, so running the same stamp twice does not fail.
            return $"IF OBJECT_ID({N(t)}, 'U') IS NOT NULL AND OBJECT_ID({N(n)}, 'U') IS NULL " +
                   $"SELECT * INTO {Q(n)} FROM {Q(t)}";
        }
        var sql = new List<string>();
        foreach (var (t, chaves) in Perfis)
        {
            if (chaves.Count == 0) continue;
            sql.Add(Bkp(t));
            // Each DELETE lists at most 500 keys, so 1200 keys give three statements of 500, 500
            // and 200.
            foreach (var lote in chaves.Chunk(500))
                sql.Add($"IF OBJECT_ID({N(t)}, 'U') IS NOT NULL " +
                        $"DELETE FROM {Q(t)} WHERE SectionName IN ({Lista(lote)})");
        }
        if (Master.Count > 0)
        {
            sql.Add(Bkp("ProfileMasterTable"));
            sql.Add("DELETE FROM ProfileMasterTable WHERE TableName IN (" + Lista(Master) + ")");
        }
        if (Info.Count > 0)
        {
            sql.Add(Bkp("INFO"));
            sql.Add("IF OBJECT_ID('INFO', 'U') IS NOT NULL DELETE FROM INFO WHERE Short IN (" + Lista(Info) + ")");
        }
        if (Classes.Count > 0)
        {
            sql.Add(Bkp("ProfileTypeClassDefinition"));
            sql.Add("DELETE FROM ProfileTypeClassDefinition WHERE TypeName IN (" + Lista(Classes) + ")");
        }
        if (Subtipos.Count > 0)
        {
            sql.Add(Bkp("ProfileSubtypes"));
            // A subtype is kept while any ProfileMasterTable row still names it.
            sql.Add("DELETE FROM ProfileSubtypes WHERE SubtypeName IN (" + Lista(Subtipos) + ") AND NOT EXISTS " +
                    "(SELECT 1 FROM ProfileMasterTable m WHERE m.SubTypeName = ProfileSubtypes.SubtypeName)");
        }
        foreach (var t in TabelasNovas)
        {
            var n = $"CYRODOR_bkp_{t}_{stamp}_desfeita";
            if (n.Length > 128) n = n[..128];
            // The primary key is renamed to PK_ plus the backup name, cut to 128 characters.
            var pk = ("PK_" + n).Length > 128 ? ("PK_" + n)[..128] : "PK_" + n;
            // The table's primary key constraint is found in sys.key_constraints and renamed
            // before the table itself is renamed. Both steps are skipped if the table is missing
            // or the target name is already taken.
            sql.Add($"IF OBJECT_ID({N(t)}, 'U') IS NOT NULL AND OBJECT_ID({N(n)}, 'U') IS NULL " +
                    $"BEGIN DECLARE @pk nvarchar(300) = (SELECT QUOTENAME(SCHEMA_NAME(schema_id)) + '.' + QUOTENAME(name) " +
                    $"FROM sys.key_constraints WHERE parent_object_id = OBJECT_ID({N(t)}) AND type = 'PK'); " +
                    $"IF @pk IS NOT NULL EXEC sp_rename @pk, {N(pk)}, 'OBJECT'; EXEC sp_rename {N(t)}, {N(n)} END");
        }
        return sql;
    }
}
