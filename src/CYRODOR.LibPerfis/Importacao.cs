using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace CYRODOR.LibPerfis;

// Importar perfis de OUTRA biblioteca CYRODOR para dentro de outra BASE. Dois conceitos separados:
//  - FONTE (Biblioteca): a coleção de perfis de onde vem.
//  - DESTINO (DestinoImp): a BASE do Advance Steel que recebe os perfis.
// Cada FAMÍLIA da origem vira: "fica como está" (tabela idêntica já existe na base) ou uma
// nova (EXT_CYRODOR_*) com código XMTAnn (16..99), pasta e RunName (igual aos perfis novos da CYRODOR).
// Cada PERFIL vai para a sua família destino (MESMO NOME: as de FÁBRICA do AS ficam como estão,
// duplicados não entram), com a regra da forma pelo prefixo do nome; e as colunas que o destino
// não tem são ignoradas (salvo as exigidas, sem valor aceitável, que bloqueiam).
internal sealed class Importacao
{
    public Biblioteca Fonte { get; }
    public DestinoImp Destino { get; }
    public List<FamiliaImp> Familias { get; } = new();
    /// <summary>
    /// Folder chosen for each new target family, keyed case-insensitively by the target name.
    /// </summary>
    public Dictionary<string, string> Pastas { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> PrefixosNovos { get; } = new();   // prefixos de nome a registar no motor de forma da 260
    public List<string> Avisos { get; } = new();

    /// <summary>
    /// Maps TypeName to TypeClass. If a TypeName repeats, the last row wins.
    /// </summary>
    readonly Dictionary<string, string> _classesFonte = new(StringComparer.Ordinal);
    readonly Dictionary<string, bool> _prefixoSeguro = new(StringComparer.Ordinal);

    Importacao(Biblioteca fonte, DestinoImp destino)
    {
        Fonte = fonte;
        Destino = destino;
        foreach (var row in fonte.Classes.Linhas)
        {
            var tn = fonte.Classes.Texto(row, "TypeName");
            if (tn.Length > 0) _classesFonte[tn] = fonte.Classes.Texto(row, "TypeClass");
        }
    }

    // O nome de uma família de destino começa sempre por "CYRODOR "
    public static string NomeFamilia(string s)
    {
        s = (s ?? "").Trim();
        if (s.Length == 0) return "";
        if (!s.StartsWith("CYRODOR ", StringComparison.OrdinalIgnoreCase) && !s.Equals("CYRODOR", StringComparison.OrdinalIgnoreCase))
            return "CYRODOR " + s;
        // "CYRODOR" has 7 letters, so the rest is re-prefixed with one space and the prefix
        // written in capitals: "cyrodor   Vigas" becomes "CYRODOR Vigas". A bare "CYRODOR" gives
        // "CYRODOR " (8 characters), which Erros treats as a family with no name.
        return "CYRODOR " + s[7..].Trim();
    }

    /// <summary>
    /// The name must not be empty: NomeFamilia then returns "" and the [8..] slice throws.
    /// </summary>
    public static string Descricao(string nome) => NomeFamilia(nome)[8..]; // "CYRODOR X" -> "X"

    // O nome de origem sem os "zz" do início (ou o próprio, se não sobrar nada)
    static string SemZz(string s)
    {
        // Strips every leading run of two or more z's plus spaces, underscores or dashes. "zzz -
        // zz Tubos" gives "Tubos". An all-z name such as "zz" would become empty, so the original
        // is kept.
        var t = Regex.Replace(s, @"^(?:[zZ]{2,}[\s_\-]*)+", "");
        return t.Length > 0 ? t : s;
    }

    public static Importacao Criar(Biblioteca fonte, DestinoImp destino)
    {
        var imp = new Importacao(fonte, destino);
        foreach (var fam in fonte.Familias)
        {
            var f = new FamiliaImp(fam);
            var iNome = fam.Perfis.Indice("SectionName");
            // A source family with no SectionName column is never added, so none of its profiles
            // can be imported.
            if (iNome < 0) continue;
            foreach (var row in fam.Perfis.Linhas)
            {
                var nome = (Convert.ToString(row[iNome], CultureInfo.InvariantCulture) ?? "").Trim();
                if (nome.Length > 0) f.Perfis.Add(new PerfilImp(f, nome, row));
            }
            f.ClasseCodigo = Formas.DoCodigo(f.Codigo, imp._classesFonte);
            f.TabelaNoDestino = destino.Secoes.ContainsKey(fam.Tabela) || destino.Master.ContainsKey(fam.Tabela);
            var tnt = fam.TypeNameText;
            // The source name is kept only when it names a CYRODOR table of the destination.
            // Otherwise a name is derived from it with the "zz" prefix and "CYRODOR - " removed.
            f.Destino = tnt.StartsWith("CYRODOR", StringComparison.OrdinalIgnoreCase) && destino.TabelaCyrodor(tnt) != null
                ? tnt
                : NomeFamilia(SemZz(tnt.Length > 0 ? tnt : f.Titulo).Replace("CYRODOR - ", "").Trim());
            // O que o AS traz de fábrica não entra
            var fabrica = destino.Secoes.TryGetValue(fam.Tabela, out var sec) && !destino.MasterCyrodor.ContainsKey(fam.Tabela) ? sec : null;
            foreach (var p in f.Perfis)
                if (fabrica != null && fabrica.Contains(p.Origem)) { p.Incluir = false; p.DeFabrica = true; }
            imp.Familias.Add(f);
        }
        // This first pass fills Situacao, which the inclusion rule below reads to skip families
        // whose profiles all exist already.
        imp.Analisar();
        foreach (var f in imp.Familias)
        {
            // A family whose type name or title starts with "zz" counts as legacy and starts
            // unchecked.
            var legado = !SemZz(f.Fonte.TypeNameText).Equals(f.Fonte.TypeNameText) || !SemZz(f.Titulo).Equals(f.Titulo);
            f.Incluir = !legado && f.Perfis.Any(p => p.Incluir && p.Situacao != Situacao.JaExiste);
        }
        // Runs again because Analisar marks profiles of excluded families as Fora, and the flags
        // just changed.
        imp.Analisar();
        return imp;
    }

    // Base sintética para os testes da importação
    internal static Importacao Exemplo()
    {
        static Familia F(string tab, string code, string tnt, string[] s)
        {
            var f = new Familia { Tabela = tab };
            f.Master = NovaTabela(new[] { "TypeName", "TypeNameText", "TableName", "RunName" }, new object[][] { new object[] { code, tnt, tab, tnt } });
            f.Perfis = NovaTabela(new[] { "SectionName", "h" }, s.Select((x, m) => new object[] { x, 100.0 + m }).ToArray());
            return f;
        }
        var cl = NovaTabela(new[] { "TypeName", "TypeClass" }, new object[][] {
            new object[]{"W","I"}, new object[]{"L","W"}, new object[]{"C","C"}, new object[]{"CX","C"}, new object[]{"TQ","H"}});
        var fonte = new Biblioteca
        {
            Classes = cl
        };
        fonte.Familias.Add(F("CLI_PERFIS", "CX", "Perfis U do cliente (antigos)", new[] { "CX 100x50x3", "CX 150x60x3", "CX 200x75x4.75", "QQ 10", "L 70x7 cliente" }));
        fonte.Familias.Add(F("CLI_TUBOS", "TQ", "Tubos quadrados cliente", new[] { "TQ 50x50x2", "TQ 60x60x2", "TQ 80x80x3" }));
        fonte.Familias.Add(F("AISC_W", "W", "AISC W", new[] { "W 200x15", "W 250x17.9", "W 999x1" }));

        var dest = new DestinoImp();
        foreach (var (cod, cls) in new[] { ("W", "I"), ("L", "W"), ("C", "C"), ("SHS", "H") })
        { dest.Classes[cod] = cls; dest.Codigos.Add(cod); }
        dest.Master["AISC_W"] = "AISC W";
        // Two of the three AISC_W sections count as factory profiles, so only "W 999x1" can enter
        // from that family.
        dest.Secoes["AISC_W"] = new(StringComparer.OrdinalIgnoreCase) { "W 200x15", "W 250x17.9" }; // o de fábrica
        dest.Master["EXT_CYRODOR_Cantoneira"] = "CYRODOR Cantoneira";
        // "L 70x7 cliente" already exists in this CYRODOR family.
        dest.Secoes["EXT_CYRODOR_Cantoneira"] = new(StringComparer.OrdinalIgnoreCase) { "L 50x5", "L 70x7 cliente" };
        dest.MasterCyrodor["EXT_CYRODOR_Cantoneira"] = NovaTabela(new[] { "TypeName", "TypeNameText", "TableName", "RunName" }, new object[][] { new object[] { "XMTA04", "CYRODOR Cantoneira", "EXT_CYRODOR_Cantoneira", "CYRODOR - Cantoneira laminada Gerdau" } });
        dest.ColunasCyrodor["EXT_CYRODOR_Cantoneira"] = new() { new() { Nome = "SectionName", Tipo = "nvarchar(255)", Nulo = false }, new() { Nome = "h", Tipo = "float" } };
        foreach (var t in dest.Master.Keys) dest.Tabelas.Add(t);

        return Criar(fonte, dest);
    }

    // Os perfis marcados, agrupados pela família de destino
    public List<AlvoImp> Alvos()
    {
        var d = new Dictionary<string, AlvoImp>(StringComparer.OrdinalIgnoreCase);
        var lista = new List<AlvoImp>();
        foreach (var f in Familias.Where(f => f.Incluir))
            foreach (var p in f.Perfis.Where(p => p.Incluir))
            {
                var t = p.DestinoEfetivo;
                if (!d.TryGetValue(t, out var a))
                {
                    a = new AlvoImp { Nome = t, TabelaExistente = Destino.TabelaCyrodor(t) };
                    // For an existing family the folder comes from the RunName of the first master
                    // row, so that table must have at least one row. New families use the chosen
                    // folder or "Biblioteca do cliente".
                    a.Pasta = a.Nova ? (Pastas.TryGetValue(t, out var pp) ? pp : "Biblioteca do cliente") : CYRODOR.LibPerfis.Pastas.De(Destino.MasterCyrodor[a.TabelaExistente].Texto(Destino.MasterCyrodor[a.TabelaExistente].Linhas[0], "RunName"));
                    d[t] = a; lista.Add(a);
                }
                a.Perfis.Add(p);
            }
        return lista;
    }

    // Uma forma nova é segura se nenhum perfil de FÁBRICA do AS começa por essa sílaba de forma
    // diferente: senão o motor de atribuição (260) passaria a embrulhar esse perfil de fábrica
    bool PrefixoSeguro(string prefixo, string classe)
    {
        // The cache key is the prefix alone, so the answer computed with the first class is reused
        // for any later class.
        if (_prefixoSeguro.TryGetValue(prefixo, out var s)) return s;
        s = true;
        foreach (var sec in Destino.Secoes.Values)
        {
            foreach (var nm in sec)
                if (nm.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase) && !string.Equals(Formas.De(nm, Destino.Classes).classe, classe, StringComparison.OrdinalIgnoreCase)) { s = false; break; }
            if (!s) break;
        }
        return _prefixoSeguro[prefixo] = s;
    }

    // Todos os perfis entram pela forma do prefixo (também os das famílias atuais da biblioteca)
    public void Analisar()
    {
        PrefixosNovos.Clear();
        Avisos.Clear();
        var todos = Familias.SelectMany(f => f.Perfis).ToList();
        var entram = Familias.Where(f => f.Incluir).SelectMany(f => f.Perfis.Where(p => p.Incluir)).ToList();
        foreach (var p in todos)
            p.ClasseOrigem = Formas.De(p.Origem, _classesFonte).classe;
        // Prefixos de nome ainda não registados no destino e que nenhum perfil de fábrica usa
        var classes = new Dictionary<string, string>(Destino.Classes, StringComparer.Ordinal);
        foreach (var p in entram)
        {
            var nome = p.Nome.Trim();
            if (nome.Length == 0 || p.ClasseOrigem.Length == 0) continue;
            var (cls, pf, amb) = Formas.De(nome, _classesFonte);
            // Ambiguous prefixes and prefixes the destination already maps are never registered.
            if (pf is null || amb || Destino.Classes.ContainsKey(pf) || classes.ContainsKey(pf)) continue;
            if (!string.Equals(cls, p.ClasseOrigem, StringComparison.OrdinalIgnoreCase)) continue;
            // Also rejects a prefix the destination knows only in another letter case.
            if (Destino.Classes.Keys.Any(k => string.Equals(k, pf, StringComparison.OrdinalIgnoreCase))) continue;
            if (!PrefixoSeguro(pf, cls)) continue;
            classes[pf] = _classesFonte[pf];
            PrefixosNovos.Add(pf);
        }
        // Os nomes que as famílias CYRODOR atuais já usam (e de qual família vêm)
        var nomesCyrodor = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in Destino.MasterCyrodor.Keys)
            if (Destino.Secoes.TryGetValue(t, out var s)) foreach (var n in s) nomesCyrodor.TryAdd(n, Destino.Master.TryGetValue(t, out var m) ? m : t);

        var nomes = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in todos)
        {
            p.Sugestao = null;
            p.ClasseDestino = "";
            var nome = p.Nome.Trim();
            // Situacao, Detalhe, Sugestao and ClasseDestino are reset on every pass, so earlier
            // results never carry over.
            if (!p.Familia.Incluir || !p.Incluir) { p.Situacao = Situacao.Fora; p.Detalhe = ""; continue; }
            if (nome.Length == 0 || nome.Length > 255)
            { p.Situacao = Situacao.NomeInvalido; p.Detalhe = nome.Length == 0 ? "Nome vazio." : "Nome com mais de 255 letras."; continue; }
            var dest = p.DestinoEfetivo;
            var tExist = Destino.TabelaCyrodor(dest);
            if (!nomes.TryGetValue(dest, out var usados)) nomes[dest] = usados = new(StringComparer.OrdinalIgnoreCase);
            // Um perfil que já existe na família de destino fica como está — antes de pôr o nome no índice
            if (tExist != null && Destino.Secoes.TryGetValue(tExist, out var sec2) && sec2.Contains(nome))
            { p.Situacao = Situacao.JaExiste; p.Detalhe = $"Já existe em {dest}: fica como está."; continue; }
            // Dois perfis com o mesmo nome para a mesma família: saem dois ficheiros com o mesmo
            // nome e o Advance Steel fica só com um deles — o outro desaparece à vista
            if (!usados.Add(nome))
            { p.Situacao = Situacao.Repetido; p.Detalhe = $"Outro perfil com o nome \"{nome}\" vai para {dest}: renomeie um deles."; continue; }
            // Classified against the destination classes plus the new prefixes, so a name whose
            // prefix has just been registered gets its shape.
            var (cd, pfx, ambig) = Formas.De(nome, classes);
            p.ClasseDestino = cd;
            if (p.ClasseOrigem.Length > 0 && (ambig || !string.Equals(cd, p.ClasseOrigem, StringComparison.OrdinalIgnoreCase)))
            { p.Situacao = Situacao.FormaErrada; p.Sugestao = Formas.Sugerir(nome, p.ClasseOrigem, classes);
                p.Detalhe = (cd.Length == 0
                    ? "Com este nome o Advance Steel não acha a forma (vira o quadrado 20×20); na origem era forma " + p.ClasseOrigem + "."
                    : ambig ? $"O começo \"{pfx}\" do nome dá formas diferentes conforme maiúsculas/minúsculas; esperado {p.ClasseOrigem}."
                    : $"O começo \"{pfx}\" do nome dá a forma {cd} aqui; na origem era {p.ClasseOrigem}.")
                    + (p.Sugestao != null ? " Sugestão: \"" + p.Sugestao + "\"." : " Renomeie com um começo de nome desta forma."); continue; }
            // Uma cópia exata de um perfil de fábrica do AS não entra: o de fábrica fica como está
            HashSet<string>? fb = Destino.Secoes.TryGetValue(p.Familia.Tabela, out var sb) && !Destino.MasterCyrodor.ContainsKey(p.Familia.Tabela) ? sb : null;
            // Only an unrenamed copy is dropped (case-insensitive). After a rename the profile is
            // checked like any other.
            if (fb != null && fb.Contains(p.Origem) && string.Equals(nome, p.Origem, StringComparison.OrdinalIgnoreCase))
            { p.Situacao = Situacao.Duplicado; p.Detalhe = "Igual ao perfil de fábrica do AS (" + p.Familia.Tabela + "): já existe neste Advance Steel."; continue; }
            if (p.ClasseOrigem.Length == 0)
            { p.Situacao = Situacao.SemForma; p.Detalhe = "Na origem este perfil não tinha forma (quadrado 20×20)" + (cd.Length > 0 ? "; aqui o Advance Steel vai dar a forma " + cd + "." : "; aqui também fica assim."); continue; }
            // O mesmo nome pode já existir noutra família CYRODOR
            if (nomesCyrodor.TryGetValue(nome, out var outra) && !string.Equals(outra, dest, StringComparison.OrdinalIgnoreCase))
            { p.Situacao = Situacao.MesmoNomeCyrodor; p.Detalhe = "O mesmo nome existe em " + outra + " (outra família: pode entrar)."; continue; }
            p.Situacao = Situacao.Novo; p.Detalhe = "";
        }
        // Runs after all statuses are set: keeps only prefixes that begin at least one profile
        // that actually enters (Ordinal comparison).
        PrefixosNovos.RemoveAll(pf => !entram.Any(p => p.Entra && p.Nome.Trim().StartsWith(pf, StringComparison.Ordinal)));
    }

    public List<string> Erros()
    {
        var r = new List<string>();
        // Only included families count. Excluded ones may hold errors without blocking.
        var naoOk = Familias.Where(f => f.Incluir).SelectMany(f => f.Perfis).Count(p => p.Erro);
        if (naoOk > 0) r.Add($"{naoOk} perfil(is) com erro (forma errada, nome repetido ou vazio): renomeie ou desmarque.");
        // A target name of 8 characters or fewer is just "CYRODOR " with nothing after it.
        foreach (var a in Alvos())
            if (a.Nome.Length <= 8) r.Add("Família de destino sem nome.");
            else if (a.Nova)
            {
                // Uma família nova não pode chamar-se como outra que já exista no AS (de fábrica ou CYRODOR)
                var o = Destino.OutraComNome(a.Nome);
                if (o != null) r.Add($"\"{a.Nome}\" já é o nome de outra família do AS ({o}): escolha outro nome.");
            }
        if (!Familias.Any(f => f.Incluir && f.Perfis.Any(p => p.Entra))) r.Add("Nenhum perfil novo marcado.");
        return r;
    }

    // --- validação de tipos ---------------------------------------------------
    // O tipo de coluna a usar: o próprio, se for válido, um equivalente, ou null
    public static string? TipoSeguro(string tipo)
    {
        if (Biblioteca.TipoValido(tipo)) return tipo;
        // Strips the size suffix before mapping: "decimal(18,4)" gives "float" and "ntext" gives
        // "nvarchar(max)".
        var baseT = tipo.Split('(')[0].Trim();
        if (TiposTexto.Contains(baseT)) return "nvarchar(max)";
        if (TiposNumero.Contains(baseT)) return "float";
        if (baseT.Equals("decimal", StringComparison.OrdinalIgnoreCase) || baseT.Equals("numeric", StringComparison.OrdinalIgnoreCase)) return "float";
        if (baseT.Equals("datetimeoffset", StringComparison.OrdinalIgnoreCase) || baseT.Equals("smalldatetime", StringComparison.OrdinalIgnoreCase)) return "datetime";
        return null; // tipo irreconhecível: a coluna vai de fora (é avisado)
    }

    static readonly HashSet<string> TiposTexto = new(StringComparer.OrdinalIgnoreCase) { "ntext", "text", "xml", "sql_variant", "uniqueidentifier", "sysname" };
    static readonly HashSet<string> TiposNumero = new(StringComparer.OrdinalIgnoreCase) { "money", "smallmoney" };

    // --- construção da biblioteca a gravar ------------------------------------

    public static string NomeTabela(string descricao)
    {
        // Sem acentos, espaços nem caracteres estranhos (a TableName é parte do nome dos ficheiros)
        var s = descricao.Trim().Normalize(NormalizationForm.FormD);
        // After FormD decomposition the accents are separate marks and are dropped. Any other
        // non-ASCII or non-alphanumeric character becomes '_'.
        var sb = new StringBuilder();
        foreach (var ch in s)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.IsLetterOrDigit(ch) && ch < 128 ? ch : '_');
        // Collapses runs of '_' and trims them at the ends: "Perfis U (antigos)" gives
        // "Perfis_U_antigos", so the result is "EXT_CYRODOR_Perfis_U_antigos".
        var baseNome = string.Join("_", sb.ToString().Split('_', StringSplitOptions.RemoveEmptyEntries));
        // Caps the part after the prefix at 60 characters, so names are at most 72 long.
        if (baseNome.Length > 60) baseNome = baseNome[..60].TrimEnd('_');
        return "EXT_CYRODOR_" + (baseNome.Length > 0 ? baseNome : "Importada");
    }

    // Os códigos XMTA: os próximos disponíveis entre XMTA16 e XMTA99
    public static List<string> Codigos(IEnumerable<string> usados, int n)
    {
        var usadosNum = new HashSet<int>();
        // Only six-character codes of the form "XMTAnn" are counted as used.
        foreach (var c in usados)
            if (c.Length == 6 && c.StartsWith("XMTA", StringComparison.OrdinalIgnoreCase) && int.TryParse(c[4..], out var num)) usadosNum.Add(num);
        // Takes the lowest free numbers in order: with XMTA16 and XMTA18 used and n = 2, the
        // result is XMTA17 and XMTA19.
        var livres = new List<string>();
        for (int i = 16; i <= 99 && livres.Count < n; i++)
            if (!usadosNum.Contains(i)) livres.Add("XMTA" + i.ToString("00"));
        if (livres.Count < n) throw new InvalidOperationException("Acabaram os códigos de família XMTA16..XMTA99 neste banco.");
        return livres;
    }

    // Constrói a biblioteca final (classes/subtipos com as linhas que os nomes destino precisam).
    public Biblioteca Montar(string origem, out List<AlvoImp> alvos)
    {
        // Statuses are recomputed here so a stale analysis can never be written. Any error message
        // aborts the build.
        Analisar();
        var erros = Erros();
        if (erros.Count > 0) throw new InvalidOperationException(string.Join("\n", erros));
        alvos = Alvos().Where(a => a.Entram > 0).ToList();
        var b = new Biblioteca
        {
            Origem = origem,
            // O carimbo é a hora da execução
            Gerado = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
        };
        // As classes/subtipos: as da origem + os que faltam (classes de prefixos novos)
        b.Classes = new Tabela { Colunas = Fonte.Classes.Colunas.Count > 0 ? Fonte.Classes.Colunas : new() { new() { Nome = "TypeName" }, new() { Nome = "TypeClass" }, new() { Nome = "IsOwnerDSC" } } };
        b.Subtipos = new Tabela { Colunas = Fonte.Subtipos.Colunas };
        var novos = alvos.Where(a => a.Nova).ToList();
        // Requested before any target is touched, so running out of codes throws with nothing
        // assigned.
        var codigos = Codigos(Destino.Codigos, novos.Count);
        var usados = new HashSet<string>(Destino.Tabelas, StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < novos.Count; i++)
        {
            var a = novos[i];
            a.Codigo = codigos[i];
            var t = NomeTabela(Descricao(a.Nome));
            var baseT = t;
            // A table name already in the destination gets "_2", "_3" and so on until it is free.
            // Each name taken is added to the set, so two new families never share a table.
            int n = 2;
            while (usados.Contains(t)) t = (baseT.Length > 96 ? baseT[..96] : baseT) + "_" + n++;
            usados.Add(t); a.Tabela = t;
            a.RunName = CYRODOR.LibPerfis.Pastas.RunName(a.Pasta, Descricao(a.Nome));
        }
        var extra = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in alvos)
        {
            // Only profiles with Entra set are written. The others stay in the target but produce
            // no rows.
            var entram = a.Perfis.Where(p => p.Entra).ToList();
            Familia f;
            if (a.Nova)
            {
                // As colunas da família nova: as das famílias de origem, a mais usada primeiro
                var maisUsada = entram.Select(p => p.Familia).Distinct()
                    .OrderByDescending(fi => entram.Count(p => p.Familia == fi)).ToList();
                // The family with the most entering profiles comes first. It fixes the column
                // order, the master row and the default shape. Ties keep their first-seen order
                // because the sort is stable.
                var cols = new List<Coluna>();
                foreach (var fo in maisUsada)
                    foreach (var c in fo.Fonte.Perfis.Colunas)
                        if (!cols.Any(x => x.Nome.Equals(c.Nome, StringComparison.OrdinalIgnoreCase)))
                        {
                            var t = TipoSeguro(c.Tipo);
                            if (t == null) { a.Avisos.Add($"coluna \"{c.Nome}\" ({c.Tipo}) de {fo.Tabela} ficou de fora"); continue; }
                            // SectionName must stay text even if the source declared another type.
                            if (c.Nome.Equals("SectionName", StringComparison.OrdinalIgnoreCase) && !t.StartsWith("nvarchar", StringComparison.OrdinalIgnoreCase)) t = "nvarchar(255)";
                            // Every column is nullable because Linha leaves null where a profile's
                            // source family lacks the column.
                            cols.Add(new() { Nome = c.Nome, Tipo = t, Nulo = true });
                        }
                var mf = maisUsada[0];
                var master = mf.Fonte.Master;
                // Cloned so the source master row is not overwritten by the new code, name, table
                // and RunName.
                var row = (object[])master.Linhas[0].Clone();
                Definir(master, row, "TypeName", a.Codigo);
                Definir(master, row, "TypeNameText", a.Nome);
                Definir(master, row, "TableName", a.Tabela);
                Definir(master, row, "RunName", a.RunName);
                // The subtype named here is collected so that its row is copied into Subtipos
                // further down.
                var sub = master.Texto(row, "SubTypeName"); if (sub.Length > 0) extra.Add(sub);
                f = new Familia { Tabela = a.Tabela, Chave = "SectionName", Master = new Tabela { Colunas = master.Colunas, Linhas = { row } } };
                // A Info da origem; se não houver, a de uma família da fonte que tenha
                var info0 = maisUsada.Select(fi => fi.Fonte.Info).FirstOrDefault(t => t.Linhas.Count > 0)
                    ?? Fonte.Familias.Select(x => x.Info).FirstOrDefault(t => t.Linhas.Count > 0);
                if (info0 != null)
                {
                    // Cloned for the same reason. Short is set to the new table name.
                    var i0 = (object[])info0.Linhas[0].Clone();
                    Definir(info0, i0, "Short", a.Tabela);
                    f.Info = new Tabela { Colunas = info0.Colunas, Linhas = { i0 } };
                }
                f.Perfis = new Tabela { Colunas = cols };
                // A classe da forma: a do código da família de origem; senão, a mais comum entre os perfis
                var forma = mf.ClasseCodigo;
                if (forma.Length <= 0)
                    forma = entram.Where(p => p.ClasseOrigem.Length > 0).GroupBy(p => p.ClasseOrigem).Where(g => g.Key.Length > 0)
                        .OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? "";
                if (forma.Length > 0)
                {
                    // The class row is filled by column name, so it follows either the source
                    // column layout or the default three columns.
                    var rc = new object[b.Classes.Colunas.Count];
                    for (int i = 0; i < b.Classes.Colunas.Count; i++)
                        rc[i] = b.Classes.Colunas[i].Nome.ToLowerInvariant() switch { "typename" => a.Codigo, "typeclass" => forma, "isownerdsc" => 1L, _ => null };
                    b.Classes.Linhas.Add(rc);
                }
            }
            else
            {
                // Família CYRODOR que já existe: ficam as colunas do destino
                var t0 = a.TabelaExistente; a.Tabela = t0;
                f = new Familia { Tabela = t0, Chave = "SectionName", Master = Destino.MasterCyrodor[t0], Perfis = new Tabela { Colunas = Destino.ColunasCyrodor[t0] } };
                var origemCols = entram.SelectMany(p => p.Familia.Fonte.Perfis.Colunas.Select(c => c.Nome)).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // A required destination column that no source family supplies would have no
                // value, so the import stops instead of writing nulls.
                var semValor = f.Perfis.Colunas.Where(c => !c.Nulo && !origemCols.Contains(c.Nome)).Select(c => c.Nome).ToList();
                if (semValor.Count > 0) throw new InvalidOperationException($"A família {a.Nome} exige as colunas {string.Join(", ", semValor)}, que a origem não tem: escolha outra família de destino.");
                var naoEntram = origemCols.Where(n => !f.Perfis.Colunas.Any(c => c.Nome.Equals(n, StringComparison.OrdinalIgnoreCase))).ToList();
                // Lists at most 8 of the dropped columns, then "…".
                if (naoEntram.Count > 0) a.Avisos.Add($"colunas que {a.Nome} não tem ficam de fora ({string.Join(", ", naoEntram.Take(8))}{(naoEntram.Count > 8 ? "…" : "")})");
            }
            foreach (var p in entram) f.Perfis.Linhas.Add(Linha(p, f.Perfis.Colunas));
            b.Familias.Add(f);
        }
        // Classes dos prefixos novos; subtipos usados pelas tabelas novas
        foreach (var pf in PrefixosNovos)
        {
            var ja = Fonte.Classes.Linhas.FirstOrDefault(r => Fonte.Classes.Texto(r, "TypeName") == pf);
            // A new prefix is written only when the source has a class row for it.
            if (ja != null) b.Classes.Linhas.Add(Fonte.Classes.Colunas.Count > 0 ? ja : new object[] { pf, _classesFonte[pf], 1L });
        }
        foreach (var row in Fonte.Subtipos.Linhas)
            if (extra.Contains(Fonte.Subtipos.Texto(row, "SubtypeName"))) b.Subtipos.Linhas.Add(row);

        // The version is computed only after all classes, subtypes and rows are in place, then the
        // whole library is validated.
        b.Versao = b.CalcularVersao();
        var err = b.Validar();
        if (err != null) throw new InvalidOperationException("importação inválida: " + err);
        return b;
    }

    // Uma linha com as colunas do destino, tiradas da linha de origem (com o nome novo)
    static object[] Linha(PerfilImp p, List<Coluna> cols)
    {
        var src = p.Familia.Fonte.Perfis;
        var nome = p.Nome.Trim();
        var r = new object?[cols.Count];
        for (int i = 0; i < cols.Count; i++)
        {
            var si = src.Indice(cols[i].Nome);
            // Columns the source lacks, or rows shorter than the header, give null.
            object? v = si >= 0 && si < p.Linha.Length ? p.Linha[si] : null;
            // Any text cell equal to the original name is replaced with the new name, not just
            // SectionName.
            if (v is string so && string.Equals(so.Trim(), p.Origem, StringComparison.Ordinal)) v = nome; // o nome renomeado
            if (cols[i].Nome.Equals("SectionName", StringComparison.OrdinalIgnoreCase)) v = nome;
            r[i] = v;
        }
        return r!;
    }

    internal static Tabela NovaTabela(string[] cols, object[][] l) =>
        new()
        {
            Colunas = cols.Select(c => new Coluna { Nome = c, Tipo = c == "SectionName" ? "nvarchar(255)" : "float" }).ToList(),
            Linhas = l.ToList()
        };
    internal static void Definir(Tabela tb, object[] row, string col, object v) { var i = tb.Indice(col); if (i >= 0) row[i] = v; }
}
