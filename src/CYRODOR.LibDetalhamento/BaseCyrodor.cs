using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using CYRODOR.LibDetalhamento;

namespace CYRODOR.LibBase;

/// <summary>
/// Correção de base do CYRODOR no ASTORBASE: o script da versão (recurso cyrodor/base/base{Versao}.sql)
/// roda numa transação, em lotes separados por GO, e a versão fica registrada em CYRODOR_Base.
/// </summary>
internal static class BaseCyrodor
{
    public const int Versao = 1;
    public static string Script => $"base{Versao}.sql";
    public const string Registro = "CYRODOR_Base";

    internal sealed record Resultado(bool Aplicado, string Mensagem);

    /// <summary>Aplica a correção, se ainda não está registrada (ou se <paramref name="forcar"/>).
    /// <paramref name="script"/> dá o texto do script pelo nome, ou null sem ele.</summary>
    public static Resultado Aplicar(DbConnection c, Func<string, string?> script, string origem, Action<string>? log, bool forcar)
    {
        var sql = script(Script);
        if (sql is null) return new Resultado(false, "sem o script " + Script + " — nada feito");
        if (!forcar && PadraoAs.Existe(c, null, Registro))
            using (var q = PadraoAs.Cmd(c, null, $"SELECT COUNT(*) FROM {Registro} WHERE Versao >= @v", ("@v", Versao)))
                if (Convert.ToInt32(q.ExecuteScalar(), CultureInfo.InvariantCulture) > 0)
                    return new Resultado(false, $"correção {Versao} já aplicada");

        var lotes = Regex.Split(sql, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)
            .Where(l => l.Trim().Length > 0).ToList();
        using var tx = c.BeginTransaction();
        try
        {
            foreach (var l in lotes)
                using (var cmd = PadraoAs.Cmd(c, tx, l))
                    cmd.ExecuteNonQuery();
            using (var cmd = PadraoAs.Cmd(c, tx, $"INSERT INTO {Registro} (Versao, Quando, Origem) VALUES (@v, GETDATE(), @o)",
                ("@v", Versao), ("@o", origem)))
                cmd.ExecuteNonQuery();
            tx.Commit();
        }
        catch
        {
            try { tx.Rollback(); } catch { /* já revertida */ }
            throw;
        }
        log?.Invoke($"correção {Versao}: {lotes.Count} lote(s) de {Script}");
        return new Resultado(true, $"correção {Versao} aplicada");
    }
}
