/*
 * Holds a profile library: shape classes, subtypes and families, where each family has master,
 * info and profile tables. Ler parses JSON into these objects. Validar checks the result before it
 * is written. Gravar writes it back as line-per-row JSON, so diffs are stable. CalcularVersao
 * hashes Gravar(false), so the versao, gerado and origem fields never change the hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.IO;
using System.Security.Cryptography;

namespace CYRODOR.LibPerfis;

sealed class Biblioteca
{
    public const string Recurso = "cyrodor/biblioteca/perfis_cyrodor.json";
    /// Nome do pacote único (<appname>.BibliotecaPerfis.json).
    public const string ArquivoBundle = "CYRODOR.BibliotecaPerfis.json";

    /// <summary>
    /// Table names are EXT_ or INT_, then CYRODOR_, then 1 to 100 letters, digits or underscores.
    /// For example, "INT_CYRODOR_Chapas" matches but "INT_CYRODOR_" does not, and there is no
    /// IgnoreCase, so "int_CYRODOR_X" fails.
    /// </summary>
    static readonly Regex NomeTabela = new("^(EXT|INT)_CYRODOR_[A-Za-z0-9_]{1,100}$", RegexOptions.Compiled);
    /// <summary>
    /// Accepted SQL column types, matched case-insensitively: lengths of up to four digits or max,
    /// and decimal/numeric with one- or two-digit precision and scale. For example, "NVARCHAR(max)"
    /// passes but "varchar(10000)" fails.
    /// </summary>
    static readonly Regex TipoOk = new(
        @"^(n?varchar\((\d{1,4}|max)\)|n?char\(\d{1,4}\)|float|real|int|smallint|bigint|tinyint|bit|decimal\(\d{1,2},\d{1,2}\)|numeric\(\d{1,2},\d{1,2}\)|datetime2?|date)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Ler sets 0 when "formato" is absent, and Validar rejects anything but 1.
    /// </summary>
    public int Formato { get; set; } = 1;
    public string Versao { get; set; } = "";
    public string Gerado { get; set; } = "";
    public string Origem { get; set; } = "";
    public Tabela Classes { get; set; } = new();
    public Tabela Subtipos { get; set; } = new();
    public List<Familia> Familias { get; set; } = new();

    /// <summary>
    /// Sums the profile rows of every family.
    /// </summary>
    public int TotalPerfis => Familias.Sum(f => f.Perfis.Linhas.Count);

    public static bool TabelaValida(string t) => NomeTabela.IsMatch(t);
    public static bool TipoValido(string t) => TipoOk.IsMatch(t);

    /// Sanidade antes de gravar: primeiro problema encontrado ou null se o
    /// documento pode ser a "autoridade" da biblioteca.
    public string? Validar()
    {
        if (Formato != 1) return $"formato {Formato} desconhecido";
        foreach (var f in Familias)
        {
            if (!TabelaValida(f.Tabela)) return "tabela inválida: " + f.Tabela;
            // A negative index from Indice is taken to mean the key column is missing from the
            // profile columns.
            if (f.Perfis.Indice(f.Chave) < 0) return $"{f.Tabela} sem a coluna {f.Chave}";
            // Each column name must be 1 to 128 characters and its type must match TipoOk.
            foreach (var c in f.Perfis.Colunas)
                if (c.Nome.Length == 0 || c.Nome.Length > 128 || !TipoValido(c.Tipo))
                    return $"{f.Tabela}: coluna inválida \"{c.Nome}\" ({c.Tipo})";
            // Exactly one master row is required, and its TableName must equal the family's table,
            // ignoring case.
            if (f.Master.Linhas.Count != 1) return $"{f.Tabela}: sem a linha do ProfileMasterTable";
            if (!string.Equals(f.Master.Texto(f.Master.Linhas[0], "TableName"), f.Tabela,
                               StringComparison.OrdinalIgnoreCase))
                return $"{f.Tabela}: ProfileMasterTable de outra tabela";
            if (!f.TypeNameText.StartsWith("CYRODOR", StringComparison.OrdinalIgnoreCase))
                return f.Tabela + ": família não é CYRODOR";
            // Every row of the three tables must hold one value per column, because Gravar writes
            // rows as they stand.
            foreach (var t in new[] { f.Perfis, f.Master, f.Info })
                if (t.Linhas.Any(l => l.Length != t.Colunas.Count))
                    return f.Tabela + ": linha com número de colunas errado";
        }
        // Runs after all per-family checks, comparing names ignoring case, so "INT_CYRODOR_Ab" and
        // "INT_CYRODOR_AB" count as a repeat.
        if (Familias.Select(f => f.Tabela).Distinct(StringComparer.OrdinalIgnoreCase).Count()
            != Familias.Count) return "tabela repetida";
        return null;
    }

    // ---------- leitura ----------

    public static Biblioteca Ler(string json)
    {
        // Nesting deeper than 16 levels, or malformed JSON, throws instead of returning a partial
        // library.
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
        var e = doc.RootElement;
        // Ler does not validate: a missing section becomes an empty table, and a missing "formato"
        // becomes 0 for Validar to reject.
        var b = new Biblioteca
        {
            Formato = e.TryGetProperty("formato", out var f) ? f.GetInt32() : 0,
            Versao = Str(e, "versao"), Gerado = Str(e, "gerado"), Origem = Str(e, "origem"),
            Classes = e.TryGetProperty("classes", out var cl) ? LerTabela(cl) : new Tabela(),
            Subtipos = e.TryGetProperty("subtipos", out var s) ? LerTabela(s) : new Tabela()
        };
        // An absent or empty "chave" falls back to SectionName.
        if (e.TryGetProperty("familias", out var fams))
            foreach (var fe in fams.EnumerateArray())
                b.Familias.Add(new Familia
                {
                    Tabela = Str(fe, "tabela"), Chave = Str(fe, "chave") is { Length: > 0 } c ? c : "SectionName",
                    Master = fe.TryGetProperty("master", out var m) ? LerTabela(m) : new Tabela(),
                    Info = fe.TryGetProperty("info", out var i) ? LerTabela(i) : new Tabela(),
                    Perfis = fe.TryGetProperty("perfis", out var p) ? LerTabela(p) : new Tabela()
                });
        return b;
    }

    public static Biblioteca Ler(Stream s)
    {
        // Disposing the reader also disposes the caller's stream.
        using var r = new StreamReader(s, Encoding.UTF8);
        return Ler(r.ReadToEnd());
    }

    /// <summary>
    /// A missing property or a non-string value yields "", so a numeric "tabela" reads as empty and
    /// fails TabelaValida.
    /// </summary>
    static string Str(JsonElement e, string n)
        => e.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";

    static Tabela LerTabela(JsonElement e)
    {
        var t = new Tabela();
        // Nulo is true unless "nulo" is present, matching EscreverTabela, which writes only
        // "nulo": false. A non-boolean "nulo" throws.
        if (e.TryGetProperty("colunas", out var cs))
            foreach (var c in cs.EnumerateArray())
                t.Colunas.Add(new Coluna
                {
                    Nome = Str(c, "nome"), Tipo = Str(c, "tipo"),
                    Nulo = !c.TryGetProperty("nulo", out var n) || n.GetBoolean()
                });
        // Each row must be a JSON array; its items are converted one by one by Valor.
        if (e.TryGetProperty("linhas", out var ls))
            foreach (var l in ls.EnumerateArray())
                t.Linhas.Add(l.EnumerateArray().Select(Valor).ToArray());
        return t;
    }

    /// <summary>
    /// Integers that fit Int64 become long, and other numbers become double: 3 gives 3L, 2.5 gives
    /// 2.5. Objects and arrays keep their raw text, which JV later writes back as a quoted string.
    /// </summary>
    static object? Valor(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Undefined or JsonValueKind.Null => null,
        JsonValueKind.String => v.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => v.TryGetInt64(out long n) ? (object)n : v.GetDouble(),
        _ => v.GetRawText()
    };

    // ---------- escrita (JSON estável) ----------
    // Formato orientado a diff: cada perfil numa linha, floats em repr exato.

    public string Gravar(bool comVersao = true)
    {
        var sb = new StringBuilder();
        // With comVersao false, versao, gerado and origem are written as "", which keeps them out
        // of the hash.
        sb.Append("{\n  \"formato\": ").Append(Formato)
          .Append(",\n  \"versao\": ").Append(J(comVersao ? Versao : ""))
          .Append(",\n  \"gerado\": ").Append(J(comVersao ? Gerado : ""))
          .Append(",\n  \"origem\": ").Append(J(comVersao ? Origem : ""))
          .Append(",\n  \"classes\": "); EscreverTabela(sb, Classes, "  ");
        sb.Append(",\n  \"subtipos\": "); EscreverTabela(sb, Subtipos, "  ");
        sb.Append(",\n  \"familias\": [");
        for (int i = 0; i < Familias.Count; i++)
        {
            var f = Familias[i];
            // The first family gets no leading comma, and each later one starts with ",\n".
            sb.Append(i == 0 ? "\n" : ",\n")
              .Append("    {\"tabela\": ").Append(J(f.Tabela))
              .Append(", \"chave\": ").Append(J(f.Chave)).Append(",\n     \"master\": ");
            EscreverTabela(sb, f.Master, "     ");
            sb.Append(",\n     \"info\": "); EscreverTabela(sb, f.Info, "     ");
            sb.Append(",\n     \"perfis\": "); EscreverTabela(sb, f.Perfis, "     ");
            sb.Append('}');
        }
        sb.Append("\n  ]\n}\n");
        return sb.ToString();
    }

    /// Hash da biblioteca sem as linhas voláteis de versionamento.
    public string CalcularVersao() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Gravar(comVersao: false))), 0, 6)
               .ToLowerInvariant();

    /// <summary>
    /// ind is the indent of the property that holds this table, and "linhas" is aligned one space
    /// further in.
    /// </summary>
    static void EscreverTabela(StringBuilder sb, Tabela t, string ind)
    {
        sb.Append("{\"colunas\": [");
        for (int i = 0; i < t.Colunas.Count; i++)
        {
            var c = t.Colunas[i];
            sb.Append(i == 0 ? "" : ", ")
              .Append("{\"nome\": ").Append(J(c.Nome)).Append(", \"tipo\": ").Append(J(c.Tipo));
            // "nulo" is omitted when true, which is the default Ler restores.
            if (!c.Nulo) sb.Append(", \"nulo\": false");
            sb.Append('}');
        }
        sb.Append("],\n").Append(ind).Append(" \"linhas\": [");
        for (int i = 0; i < t.Linhas.Count; i++)
        {
            // Every row goes on its own line, so a changed profile shows up as a single-line diff.
            sb.Append(i == 0 ? "\n" : ",\n").Append(ind).Append("  [");
            var l = t.Linhas[i];
            for (int k = 0; k < l.Length; k++)
            {
                if (k > 0) sb.Append(',');
                sb.Append(JV(l[k]));
            }
            sb.Append(']');
        }
        // An empty row list stays on the same line as "[]}".
        sb.Append(t.Linhas.Count > 0 ? "\n" + ind + " ]}" : "]}");
    }

    static string J(string s) =>
        JsonSerializer.Serialize(s, new JsonSerializerOptions
        { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    /// <summary>
    /// Doubles use the round-trip "R" format, so 0.1 stays 0.1. NaN and Infinity become null, since
    /// JSON has no such numbers. A DateTime becomes a quoted string without fractional seconds or
    /// zone, and reads back as a string.
    /// </summary>
    static string JV(object? v) => v switch
    {
        null => "null",
        string s => J(s),
        bool b => b ? "true" : "false",
        double d => double.IsNaN(d) || double.IsInfinity(d) ? "null"
                    : d.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        float f => ((double)f).ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        decimal m => m.ToString(System.Globalization.CultureInfo.InvariantCulture),
        int or long or short or byte => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)!,
        DateTime d => J(d.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)),
        _ => J(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "")
    };
}
