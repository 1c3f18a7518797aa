/*
 * Reads, checks, fingerprints and writes a detailing package: per-database tables (columns, new
 * rows, per-key changes, factory groups, factory rows) plus the DWG files that come with them,
 * each with a SHA-256. Ler parses the JSON into Pacote, TabelaPacote, Mudanca and GrupoFabrica
 * objects, turning JSON numbers into long or double. Validar then checks names, SQL types and row
 * widths. Gravar writes the model back with a fixed key order and invariant number text.
 * CalcularVersao hashes the Gravar(false) text, so versao, gerado and origem do not affect the
 * 12-hex version. Igual, Texto and Hash compare and fingerprint cell values so that long 1 and
 * double 1.0 count as the same number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CYRODOR.LibDetalhamento;

/// <summary>Pacote de detalhamento. Formato 1: um JSON com as tabelas de cada banco (colunas, linhas novas,
/// mudanças, grupos e linhas de fábrica) e os arquivos DWG que o acompanham.</summary>
internal sealed class Coluna
{
    public string Nome { get; set; } = "";
    public string Tipo { get; set; } = ""; // SQL: "varchar(100)", "nvarchar(4000)", "float", "bit", "datetime2", …
}

/// <summary>
/// A change to an existing row found by Chave. Each Colunas entry pairs a column name with its
/// before and after values.
/// </summary>
internal sealed class Mudanca
{
    public object? Chave { get; set; } // valor da chave na linha
    /// <summary>
    /// Keys are case-insensitive, so "Nome" and "nome" share one entry. Validar requires every key
    /// to name a column of the table. Gravar writes entries in dictionary enumeration order.
    /// </summary>
    public Dictionary<string, (object? Antes, object? Depois)> Colunas { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// A factory group keyed by Grupo. Every row in Antes and Depois must have exactly one value per
/// table column, which Validar enforces.
/// </summary>
internal sealed class GrupoFabrica
{
    public long Grupo { get; set; }
    public List<object[]> Antes { get; set; } = new();  // sequência antes, em ordem
    public List<object[]> Depois { get; set; } = new(); // a sequência que o pacote espera
}

/// <summary>
/// One table of one database. Every row is an object array whose positions follow the order of
/// Colunas, so Colunas[i] names value i of each row.
/// </summary>
internal sealed class TabelaPacote
{
    /// <summary>
    /// The only Tipo values Validar accepts. They are compared as exact strings, so "Linhas" fails.
    /// A missing "tipo" is read as "", which also fails.
    /// </summary>
    public const string Linhas = "linhas", Itens = "itens", Config = "config", Identidade = "identidade";

    public string Banco { get; set; } = ""; // "ASTORDETAILS" | "ASTORSETTINGS" | "ASTORBASE"
    public string Nome { get; set; } = "";
    public string Tipo { get; set; } = Linhas;
    public List<Coluna> Colunas { get; set; } = new();
    public List<string> ColunasIdentidade { get; set; } = new();
    public List<object[]> Novas { get; set; } = new();
    public List<Mudanca> Mudancas { get; set; } = new();
    public List<GrupoFabrica> Grupos { get; set; } = new();
    public List<object[]> Fabrica { get; set; } = new();

    /// <summary>
    /// Returns the case-insensitive position of the column, or -1 when it is absent. With columns
    /// Key and Order, Indice("order") is 1.
    /// </summary>
    public int Indice(string col) => Colunas.FindIndex(c => string.Equals(c.Nome, col, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Returns null both when the column is unknown and when the row is shorter than the column's
    /// index, instead of throwing.
    /// </summary>
    public object? Valor(object[] linha, string col) { var i = Indice(col); return i >= 0 && i < linha.Length ? linha[i] : null; }
    /// <summary>
    /// Goes through Pacote.Long, so a Key of 7L, 7.0 or "7" all give 7, while 7.5 or "abc" give
    /// null.
    /// </summary>
    public long? Chave(object[] linha) => Pacote.Long(Valor(linha, "Key"));
    /// <summary>
    /// A missing or non-integral Order counts as 0.
    /// </summary>
    public long Ordem(object[] linha) => Pacote.Long(Valor(linha, "Order")) ?? 0L;
    /// <summary>
    /// Counts new rows, changes and groups. Fabrica rows are not counted.
    /// </summary>
    public int Total => Novas.Count + Mudancas.Count + Grupos.Count;
}

/// <summary>
/// One DWG file listed in the package. Validar accepts only Destino "Padrao", a name matching
/// NomeArquivo, and a 64-character lowercase hex hash.
/// </summary>
internal sealed class ArquivoPacote
{
    public string Destino { get; set; } = ""; // "Padrao"
    public string Nome { get; set; } = "";    // "some.dwg"
    public string Sha256 { get; set; } = "";  // hex minúsculo do arquivo
}

internal sealed class Pacote
{
    public const string Recurso = "cyrodor/detalhamento/detalhamento_cyrodor.json";
    public const string ArquivoBundle = "CYRODOR.Detalhamento.json";
    public const string PastaArquivosBundle = "CYRODOR.Detalhamento";

    public int Formato { get; set; } = 1;
    public string Versao { get; set; } = "";  // sha256 do conteúdo (sem versao/gerado/origem)
    public string Gerado { get; set; } = "";
    public string Origem { get; set; } = "";
    public List<TabelaPacote> Tabelas { get; set; } = new();
    public List<ArquivoPacote> Arquivos { get; set; } = new();

    public IEnumerable<TabelaPacote> Do(string banco) => Tabelas.Where(t => string.Equals(t.Banco, banco, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Returns the first match. Validar rejects repeated Banco|Nome pairs, so a validated package
    /// has at most one match.
    /// </summary>
    public TabelaPacote? Tabela(string banco, string nome) => Do(banco).FirstOrDefault(t => string.Equals(t.Nome, nome, StringComparison.OrdinalIgnoreCase));

    // Letra/underscore seguida de letras, dígitos, espaços e underscores.
    private static readonly Regex Ident = new("^[A-Za-z_][A-Za-z0-9_ ]{0,127}$", RegexOptions.Compiled);
    // Tipos SQL aceitos nas colunas.
    private static readonly Regex TipoOk = new(@"^(n?varchar\((\d{1,4}|max)\)|n?char\(\d{1,4}\)|n?text|float|real|int|smallint|bigint|tinyint|bit|decimal\(\d{1,2},\d{1,2}\)|numeric\(\d{1,2},\d{1,2}\)|datetime2?|date|uniqueidentifier)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Accepts 1–100 letters, digits, underscores, hyphens, dots or spaces followed by ".dwg" in
    /// any case. Slashes never match, so a name cannot reach another folder. "a b.DWG" passes.
    /// </summary>
    private static readonly Regex NomeArquivo = new(@"^[A-Za-z0-9_\-. ]{1,100}\.dwg$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>Os três bancos que o pacote pode mexer.</summary>
    public static readonly string[] Bancos = { "ASTORDETAILS", "ASTORSETTINGS", "ASTORBASE" };

    /// <summary>
    /// Relaxed escaping leaves accented and other non-ASCII characters unescaped in J output. Those
    /// characters are part of the bytes CalcularVersao hashes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpt = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Sanidade do pacote: nomes aceitáveis, colunas/linhas coerentes.
    /// Devolve a primeira dúvida, nula se estiver tudo certo.</summary>
    public string? Validar()
    {
        // Checks stop at the first problem and return its message. Ler sets Formato to 0 when
        // "formato" is missing, so such a package fails here.
        if (Formato != 1) return $"formato {Formato} desconhecido";
        foreach (var t in Tabelas)
        {
            // Each table must name one of the three databases in Bancos, compared
            // case-insensitively.
            if (!Bancos.Contains(t.Banco, StringComparer.OrdinalIgnoreCase)) return "banco inválido: " + t.Banco;
            if (!NomeValido(t.Nome)) return "tabela inválida: " + t.Nome;
            if (t.Tipo is not (TabelaPacote.Linhas or TabelaPacote.Itens or TabelaPacote.Config or TabelaPacote.Identidade)) return t.Nome + ": tipo " + t.Tipo;
            foreach (var c in t.Colunas) if (!NomeValido(c.Nome) || !TipoOk.IsMatch(c.Tipo)) return $"{t.Nome}: coluna inválida \"{c.Nome}\" ({c.Tipo})";
            // Duplicate column names are found case-insensitively, so "Key" and "key" count as a
            // repeat.
            if (t.Colunas.Select(c => c.Nome).Distinct(StringComparer.OrdinalIgnoreCase).Count() != t.Colunas.Count) return t.Nome + ": coluna repetida";
            // Every table type needs a Key column, including config and identidade tables.
            if (t.Indice("Key") < 0) return t.Nome + ": sem a coluna Key";
            if (t.Tipo == TabelaPacote.Itens && t.Indice("Order") < 0) return t.Nome + ": itens sem Order";
            // Checks the width of new rows, factory rows and both sides of every group. Mudancas
            // are not rows; their column names are checked next.
            foreach (var l in t.Novas.Concat(t.Fabrica).Concat(t.Grupos.SelectMany(g => g.Antes.Concat(g.Depois))))
                if (l.Length != t.Colunas.Count) return t.Nome + ": linha com número de colunas errado";
            foreach (var m in t.Mudancas)
                foreach (var c in m.Colunas.Keys) if (t.Indice(c) < 0) return t.Nome + ": mudança em coluna desconhecida " + c;
            foreach (var c in t.ColunasIdentidade) if (t.Indice(c) < 0) return t.Nome + ": identidade em coluna desconhecida " + c;
            // Only linhas and itens tables need an integral Key on each new row. A Key of 2.5 or
            // "abc" gives null from Chave and fails.
            if (t.Tipo is TabelaPacote.Linhas or TabelaPacote.Itens) foreach (var l in t.Novas) if (t.Chave(l) is null) return t.Nome + ": linha nova sem Key";
        }
        // Runs after every table passes. Banco and Nome are joined with "|" and compared
        // case-insensitively to find a repeated table.
        if (Tabelas.Select(t => t.Banco + "|" + t.Nome).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Tabelas.Count) return "tabela repetida";
        foreach (var a in Arquivos)
        {
            // Só a pasta padrão é aceita; símbolos são gerados pelo plugin.
            if (a.Destino != "Padrao") return "destino de arquivo inválido: " + a.Destino + (a.Destino == "Symbols" ? " (símbolos são gerados pelo plugin no AS do cliente)" : "");
            // NomeArquivo allows dots, so ".." is rejected separately.
            if (!NomeArquivo.IsMatch(a.Nome) || a.Nome.Contains("..")) return "arquivo inválido: " + a.Nome;
            // Uppercase hex fails this pattern, matching the lowercase form that ArquivoPacote
            // stores.
            if (!Regex.IsMatch(a.Sha256, "^[0-9a-f]{64}$")) return a.Nome + ": sha256 inválido";
        }
        return null;
    }

    /// <summary>true se <paramref name="s"/> tem forma de identificador não-bkp.</summary>
    public static bool NomeValido(string s) => Ident.IsMatch(s) && !s.StartsWith("CYRODOR_bkp", StringComparison.OrdinalIgnoreCase);

    // ===== igualdade e hash (número é número, texto é texto) =====

    public static long? Long(object? v) => v switch
    {
        long l => l, int i => i, short i => i, byte i => i, bool b => b ? 1 : 0,
        double d when Math.Abs(d - Math.Round(d)) < 1e-9 => (long)Math.Round(d),
        string s when long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) => l,
        _ => null
    };

    /// <summary>
    /// Widens every numeric type and bool to double. Strings never count as numbers here, so "1"
    /// stays text. A decimal can lose digits in the conversion.
    /// </summary>
    private static bool Numero(object? v, out double d)
    {
        switch (v)
        {
            case long l: d = l; return true;
            case int i: d = i; return true;
            case short i: d = i; return true;
            case byte i: d = i; return true;
            case double x: d = x; return true;
            case float x: d = x; return true;
            case decimal x: d = (double)x; return true;
            case bool b: d = b ? 1 : 0; return true;
            default: d = 0; return false;
        }
    }

    /// <summary>Igualdade dos pares antes/depois do diff: número é número (sem que 1.0 passe por diferente),
    /// nulo só é igual a nulo, e o resto é comparado como texto.</summary>
    public static bool Igual(object? a, object? b)
    {
        if (a is null) return b is null;
        if (b is null) return false;
        // Long 1 equals double 1.0. The tolerance is relative to the larger magnitude: 1e12 and
        // 1e12+0.5 differ by 0.5, which is within 1e-12·1e12 = 1, so they are equal.
        if (Numero(a, out var x) && Numero(b, out var y))
            return x == y || Math.Abs(x - y) <= 1e-12 * Math.Max(Math.Abs(x), Math.Abs(y));
        // Two strings are compared ordinally, so "A" and "a" differ.
        if (a is string sa && b is string sb) return string.Equals(sa, sb, StringComparison.Ordinal);
        // Mixed types fall back to Texto. String "1" and long 1 both become "1" and so compare
        // equal.
        return string.Equals(Texto(a), Texto(b), StringComparison.Ordinal);
    }

    /// <summary>Texto invariante do valor: "R" nos reais, 1/0 nos booleanos, ∅ no nulo.</summary>
    public static string Texto(object? v) => v switch
    {
        null => "∅",
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        float f => ((double)f).ToString("R", CultureInfo.InvariantCulture),
        bool b => b ? "1" : "0",
        long or int or short or byte => Convert.ToString(v, CultureInfo.InvariantCulture)!,
        _ => Convert.ToString(v, CultureInfo.InvariantCulture) ?? ""
    };

    /// <summary>Impressão da sequência <paramref name="valores"/>: sha256 dos valores em ordem, separados por
    /// um caractere de controle, em hex minúsculo dos 8 primeiros bytes.</summary>
    public static string Hash(IEnumerable<object?> valores)
    {
        var sb = new StringBuilder();
        foreach (var v in valores)
        {
            // Numbers are written through their double "R" form, so long 1 and double 1.0 both add
            // "1" and hash alike.
            if (Numero(v, out var n)) sb.Append(n.ToString("R", CultureInfo.InvariantCulture));
            else sb.Append(Texto(v));
            // The 0x1F separator follows every value, so ["ab","c"] and ["a","bc"] give different
            // text and different hashes.
            sb.Append('\u001f');
        }
        // Keeps the first 8 of 32 digest bytes, giving 16 lowercase hex characters. An empty
        // sequence hashes the empty string.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())), 0, 8).ToLowerInvariant();
    }

    // ===== leitura =====

    public static Pacote Ler(Stream s) { using var r = new StreamReader(s, Encoding.UTF8); return Ler(r.ReadToEnd()); }

    public static Pacote Ler(string json)
    {
        // Nesting deeper than 16 levels makes Parse throw instead of building a deep tree.
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
        var raiz = doc.RootElement;
        var p = new Pacote
        {
            Formato = raiz.TryGetProperty("formato", out var f) ? f.GetInt32() : 0,
            Versao = Str(raiz, "versao"),
            Gerado = Str(raiz, "gerado"),
            Origem = Str(raiz, "origem")
        };
        // A missing "arquivos" leaves the list empty. A value that is not an array makes
        // EnumerateArray throw.
        if (raiz.TryGetProperty("arquivos", out var ars)) foreach (var a in ars.EnumerateArray())
            p.Arquivos.Add(new ArquivoPacote { Destino = Str(a, "destino"), Nome = Str(a, "nome"), Sha256 = Str(a, "sha256") });
        if (raiz.TryGetProperty("tabelas", out var tabs)) foreach (var tab in tabs.EnumerateArray())
        {
            var t = new TabelaPacote { Banco = Str(tab, "banco"), Nome = Str(tab, "nome"), Tipo = Str(tab, "tipo") };
            if (tab.TryGetProperty("colunas", out var cols))
                foreach (var c in cols.EnumerateArray()) t.Colunas.Add(new Coluna { Nome = Str(c, "nome"), Tipo = Str(c, "tipo") });
            // A JSON null entry becomes "", which fails the identity check in Validar. A number
            // makes GetString throw.
            if (tab.TryGetProperty("identidade", out var ids)) foreach (var c in ids.EnumerateArray()) t.ColunasIdentidade.Add(c.GetString() ?? "");
            t.Novas = Linhas(tab, "novas");
            t.Fabrica = Linhas(tab, "fabrica");
            if (tab.TryGetProperty("mudancas", out var muds)) foreach (var m in muds.EnumerateArray())
            {
                // A missing "chave" leaves the key null.
                var mu = new Mudanca { Chave = m.TryGetProperty("chave", out var ch) ? Valor(ch) : null };
                if (m.TryGetProperty("colunas", out var cm))
                    foreach (var c in cm.EnumerateObject()) { var par = c.Value.EnumerateArray().Select(Valor).ToArray(); mu.Colunas[c.Name] = (par.Length > 0 ? par[0] : null, par.Length > 1 ? par[1] : null); }
                t.Mudancas.Add(mu);
            }
            if (tab.TryGetProperty("grupos", out var gs)) foreach (var g in gs.EnumerateArray())
                t.Grupos.Add(new GrupoFabrica { Grupo = g.GetProperty("grupo").GetInt64(), Antes = Linhas(g, "antes"), Depois = Linhas(g, "depois") });
            p.Tabelas.Add(t);
        }
        return p;
    }

    /// <summary>
    /// Each row is an inner array converted value by value with Valor. A missing property gives an
    /// empty list.
    /// </summary>
    private static List<object[]> Linhas(JsonElement e, string nome)
    {
        var linhas = new List<object[]>();
        if (e.TryGetProperty(nome, out var ls)) foreach (var l in ls.EnumerateArray()) linhas.Add(l.EnumerateArray().Select(Valor).ToArray());
        return linhas;
    }

    /// <summary>
    /// Missing or non-string properties, such as a number, become "".
    /// </summary>
    private static string Str(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Integers that fit a long become long (3 → 3L). Other numbers become double (2.5 → 2.5).
    /// Nested objects and arrays are kept as their raw JSON text.
    /// </summary>
    private static object? Valor(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        JsonValueKind.String => v.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => v.TryGetInt64(out var l) ? (object)l : v.GetDouble(),
        _ => v.GetRawText()
    };

    // ===== gravação (ordem fixa das chaves; "R" nos reais, inteiros sem decimais, true/false e null) =====

    /// <summary>JSON do pacote, na ordem: formato, versao, gerado, origem, arquivos, tabelas.
    /// <paramref name="comVersao"/> false => o payload da versão (sem versao/gerado/origem).</summary>
    public string Gravar(bool comVersao = true)
    {
        var sb = new StringBuilder();
        // With comVersao false, the three fields are still written, as "". The layout therefore
        // stays the same and only content changes the version hash.
        sb.Append("{\n  \"formato\": ").Append(Formato).Append(",\n  \"versao\": ").Append(J(comVersao ? Versao : "")).Append(",\n  \"gerado\": ").Append(J(comVersao ? Gerado : "")).Append(",\n  \"origem\": ").Append(J(comVersao ? Origem : ""));
        sb.Append(",\n  \"arquivos\": [");
        for (var i = 0; i < Arquivos.Count; i++) sb.Append(i == 0 ? "\n" : ",\n").Append("    {\"destino\": ").Append(J(Arquivos[i].Destino)).Append(", \"nome\": ").Append(J(Arquivos[i].Nome)).Append(", \"sha256\": ").Append(J(Arquivos[i].Sha256)).Append('}');
        // An empty list is closed on the same line as "[]".
        sb.Append(Arquivos.Count > 0 ? "\n  ]" : "]").Append(",\n  \"tabelas\": [");
        for (var k = 0; k < Tabelas.Count; k++)
        {
            var t = Tabelas[k];
            sb.Append(k == 0 ? "\n" : ",\n").Append("    {\"banco\": ").Append(J(t.Banco)).Append(", \"nome\": ").Append(J(t.Nome)).Append(", \"tipo\": ").Append(J(t.Tipo));
            // Colunas are always written, even when empty. The optional sections below are left
            // out when empty, and Ler reads a missing section back as empty.
            sb.Append(",\n     \"colunas\": [").Append(string.Join(", ", t.Colunas.Select(c => "{\"nome\": " + J(c.Nome) + ", \"tipo\": " + J(c.Tipo) + "}"))).Append(']');
            if (t.ColunasIdentidade.Count > 0) sb.Append(",\n     \"identidade\": [").Append(string.Join(", ", t.ColunasIdentidade.Select(J))).Append(']');
            EscreverLinhas(sb, "novas", t.Novas, "     ");
            if (t.Mudancas.Count > 0)
            {
                sb.Append(",\n     \"mudancas\": [");
                for (var i = 0; i < t.Mudancas.Count; i++)
                {
                    var m = t.Mudancas[i];
                    // Each change is written as its key plus a name → [before, after] object.
                    // Values go through JV, so a null before value is written as null.
                    sb.Append(i == 0 ? "\n" : ",\n").Append("       {\"chave\": ").Append(JV(m.Chave)).Append(", \"colunas\": {").Append(string.Join(", ", m.Colunas.Select(c => J(c.Key) + ": [" + JV(c.Value.Antes) + ", " + JV(c.Value.Depois) + "]"))).Append("}}");
                }
                sb.Append("\n     ]");
            }
            if (t.Grupos.Count > 0)
            {
                sb.Append(",\n     \"grupos\": [");
                for (var i = 0; i < t.Grupos.Count; i++)
                {
                    var g = t.Grupos[i];
                    // Grupo is a long, so it is written as a plain integer.
                    sb.Append(i == 0 ? "\n" : ",\n").Append("       {\"grupo\": ").Append(g.Grupo);
                    EscreverLinhas(sb, "antes", g.Antes, "        ");
                    EscreverLinhas(sb, "depois", g.Depois, "        ");
                    sb.Append('}');
                }
                sb.Append("\n     ]");
            }
            EscreverLinhas(sb, "fabrica", t.Fabrica, "     ");
            sb.Append('}');
        }
        // Closes the tables array and the root object and ends with a newline, so output for the
        // same model ends identically.
        sb.Append(Tabelas.Count > 0 ? "\n  ]\n}\n" : "]\n}\n");
        return sb.ToString();
    }

    /// <summary>
    /// Writes nothing for an empty list. Otherwise it starts with ",\n", which relies on a
    /// preceding property already being written. Each row goes on its own line with values joined
    /// by commas and no spaces.
    /// </summary>
    private static void EscreverLinhas(StringBuilder sb, string nome, List<object[]> linhas, string ind)
    {
        if (linhas.Count == 0) return;
        sb.Append(",\n").Append(ind).Append(J(nome)).Append(": [");
        for (var i = 0; i < linhas.Count; i++) sb.Append(i == 0 ? "\n" : ",\n").Append(ind).Append("  [").Append(string.Join(",", linhas[i].Select(JV))).Append(']');
        sb.Append('\n').Append(ind).Append(']');
    }

    /// <summary>Versão (12 hex minúsculos) do conteúdo, sem versao/gerado/origem.</summary>
    public string CalcularVersao() => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Gravar(false))), 0, 6).ToLowerInvariant();

    /// <summary>
    /// Produces a quoted, escaped JSON string literal with the relaxed escaping from JsonOpt.
    /// </summary>
    private static string J(string s) => JsonSerializer.Serialize(s, JsonOpt);

    /// <summary>
    /// NaN and infinities become null because JSON has no literal for them, so they read back as
    /// null. DateTime is cut to whole seconds and Guid becomes text, and both read back as strings.
    /// </summary>
    private static string JV(object? v) => v switch
    {
        null => "null",
        string s => J(s),
        bool b => b ? "true" : "false",
        double d => double.IsNaN(d) || double.IsInfinity(d) ? "null" : d.ToString("R", CultureInfo.InvariantCulture),
        float f => ((double)f).ToString("R", CultureInfo.InvariantCulture),
        decimal d => d.ToString(CultureInfo.InvariantCulture),
        long or int or short or byte => Convert.ToString(v, CultureInfo.InvariantCulture)!,
        DateTime dt => J(dt.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
        Guid g => J(g.ToString()),
        _ => J(Convert.ToString(v, CultureInfo.InvariantCulture) ?? "")
    };
}
