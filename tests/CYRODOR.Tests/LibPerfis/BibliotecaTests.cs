using CYRODOR.LibPerfis;

namespace CYRODOR.Tests.LibPerfis;

public class BibliotecaTests
{
    const string Json = """
    {"formato": 1, "versao": "v1", "gerado": "hoje", "origem": "teste",
     "classes": {"colunas": [{"nome": "TypeName", "tipo": "nvarchar(50)"}, {"nome": "TypeClass", "tipo": "nvarchar(50)"}],
                 "linhas": [["CX", "C"], ["W", "I"]]},
     "subtipos": {"colunas": [{"nome": "SubtypeName", "tipo": "nvarchar(50)"}], "linhas": [["Leves"]]},
     "familias": [
      {"tabela": "EXT_CYRODOR_U", "chave": "SectionName",
       "master": {"colunas": [{"nome": "TypeName", "tipo": "nvarchar(50)"}, {"nome": "TypeNameText", "tipo": "nvarchar(50)"}, {"nome": "TableName", "tipo": "nvarchar(50)"}],
                  "linhas": [["XMTA16", "CYRODOR U", "EXT_CYRODOR_U"]]},
       "info": {"colunas": [{"nome": "Short", "tipo": "nvarchar(50)"}], "linhas": [["EXT_CYRODOR_U"]]},
       "perfis": {"colunas": [{"nome": "SectionName", "tipo": "nvarchar(255)", "nulo": false}, {"nome": "h", "tipo": "float"}],
                  "linhas": [["CX 100", 100.5], ["CX 150", 150]]}}]}
    """;

    [Fact]
    public void Biblioteca_LidaValidadaGravadaEVersionada()
    {
        var b = Biblioteca.Ler(Json);
        Assert.Null(b.Validar());
        Assert.Equal(2, b.TotalPerfis);
        Assert.False(b.Familias[0].Perfis.Colunas[0].Nulo);

        b.Familias[0].Perfis.Linhas[1][1] = 9007199254740993L;
        var texto = b.Gravar();
        var de_novo = Biblioteca.Ler(texto);
        Assert.Equal(texto, de_novo.Gravar());
        Assert.Equal(9007199254740993L, de_novo.Familias[0].Perfis.Linhas[1][1]);
        Assert.Contains("[\"CX 100\",100.5]", texto);

        var versao = b.CalcularVersao();
        de_novo.Versao = "outra"; de_novo.Gerado = "ontem";
        Assert.Equal(versao, de_novo.CalcularVersao());
        de_novo.Familias[0].Perfis.Linhas[1][1] = 151L;
        Assert.NotEqual(versao, de_novo.CalcularVersao());
    }

    [Fact]
    public void Validar_RecusaBibliotecaQueNaoPodeSerAutoridade()
    {
        string? Erro(Action<Biblioteca> mexer) { var b = Biblioteca.Ler(Json); mexer(b); return b.Validar(); }

        Assert.Equal("formato 2 desconhecido", Erro(b => b.Formato = 2));
        Assert.Equal("tabela inválida: PERFIS", Erro(b => b.Familias[0].Tabela = "PERFIS"));
        Assert.Contains("coluna inválida", Erro(b => b.Familias[0].Perfis.Colunas[1].Tipo = "image"));
        Assert.Contains("ProfileMasterTable de outra tabela", Erro(b => b.Familias[0].Master.Linhas[0][2] = "EXT_CYRODOR_X"));
        Assert.Contains("não é CYRODOR", Erro(b => b.Familias[0].Master.Linhas[0][1] = "AISC U"));
        Assert.Contains("número de colunas errado", Erro(b => b.Familias[0].Perfis.Linhas.Add(new object[] { "CX 9" })));
        Assert.Equal("tabela repetida", Erro(b => b.Familias.Add(b.Familias[0])));
    }

    [Fact]
    public void Acrescentar_CalculaSoOQueFaltaNaBase()
    {
        var b = Biblioteca.Ler(Json);
        var vazia = Diferenca.Calcular(b, new Estado());
        Assert.Equal("1 família(s) nova(s), 2 perfil(is) em 1 família(s), 1 na lista de famílias, 2 classe(s) de forma, 1 categoria(s)", vazia.Resumo());

        var e = new Estado();
        e.Colunas["EXT_CYRODOR_U"] = new() { "SectionName" };
        e.Secoes["EXT_CYRODOR_U"] = new(StringComparer.OrdinalIgnoreCase) { "cx 100" };
        e.Master["EXT_CYRODOR_U"] = "CYRODOR U";
        e.Info.Add("EXT_CYRODOR_U");
        e.Classes["CX"] = "C"; e.Classes["W"] = "U";
        e.Subtipos.Add("Leves");
        var p = Diferenca.Calcular(b, e);
        Assert.Equal(new[] { ("CYRODOR U", "CX 150") }, p.PerfisAcrescentados());
        Assert.Equal(("W", "U", "I"), Assert.Single(p.ClassesAjuste));
        Assert.Contains("colunas que não existem aqui ficam de fora (h)", Assert.Single(p.Avisos));
        Assert.Empty(p.TabelasNovas);

        e.Colunas["EXT_CYRODOR_U"] = new() { "Nome" };
        Assert.Contains("sem a coluna SectionName", Assert.Single(Diferenca.Calcular(b, e).Avisos));

        var renomeada = new Estado();
        renomeada.Master["EXT_CYRODOR_U_Velha"] = "CYRODOR U";
        var r = Diferenca.Calcular(b, renomeada);
        Assert.Contains("já existe com outra tabela (EXT_CYRODOR_U_Velha)", Assert.Single(r.Avisos));
        Assert.Equal(0, r.PerfisNovos);

        var completa = new Estado();
        foreach (var (k, v) in e.Classes) completa.Classes[k] = v;
        completa.Classes["W"] = "I";
        completa.Colunas["EXT_CYRODOR_U"] = new() { "SectionName", "h" };
        completa.Secoes["EXT_CYRODOR_U"] = new(StringComparer.OrdinalIgnoreCase) { "CX 100", "CX 150" };
        completa.Master["EXT_CYRODOR_U"] = "CYRODOR U"; completa.Info.Add("EXT_CYRODOR_U"); completa.Subtipos.Add("Leves");
        Assert.True(Diferenca.Calcular(b, completa).Vazio);
    }

    [Fact]
    public void DesfazerImportacao_ApagaSoOInseridoERenomeiaTabelasNovas()
    {
        var b = Biblioteca.Ler(Json);
        var e = new Estado();
        e.Colunas["EXT_CYRODOR_U"] = new() { "SectionName", "h" };
        e.Secoes["EXT_CYRODOR_U"] = new(StringComparer.OrdinalIgnoreCase) { "CX 100" };
        var nova = new Familia { Tabela = "EXT_CYRODOR_N", Master = b.Familias[0].Master, Perfis = b.Familias[0].Perfis };
        b.Familias.Add(nova);
        var plano = Diferenca.Calcular(b, e);
        var reg = RegistroImportacao.De(new Resultado(plano, true, new[] { "bkp1" }), b);

        Assert.Equal(new[] { "CX 150" }, reg.Perfis["EXT_CYRODOR_U"]);
        Assert.False(reg.Perfis.ContainsKey("EXT_CYRODOR_N"));
        Assert.Equal(new[] { "CX", "W" }, reg.Classes);
        reg = RegistroImportacao.Ler(reg.Json());
        Assert.Equal(3, reg.TotalPerfis(new Dictionary<string, int> { ["EXT_CYRODOR_N"] = 2 }));

        var sql = reg.SqlDesfazer("20260101");
        Assert.Contains(sql, s => s.EndsWith("DELETE FROM [EXT_CYRODOR_U] WHERE SectionName IN (N'CX 150')"));
        Assert.Contains(sql, s => s.Contains("SELECT * INTO [CYRODOR_bkp_EXT_CYRODOR_U_20260101_desfazer]"));
        Assert.Contains(sql, s => s.Contains("EXEC sp_rename N'EXT_CYRODOR_N', N'CYRODOR_bkp_EXT_CYRODOR_N_20260101_desfeita'"));
        Assert.DoesNotContain(sql, s => s.Contains("DROP"));
    }

    [Fact]
    public void RegistroDoBanco_AjustaColunasCurtasEExplicaFalhas()
    {
        var atuais = new Dictionary<string, int?> { ["Versao"] = 20, ["Origem"] = 400, ["Usuario"] = -1, ["Maquina"] = null };
        var sql = BibliotecaBanco.AjustesRegistro(atuais);
        Assert.Equal(new[]
        {
            "ALTER TABLE CYRODOR_Biblioteca_Sync ALTER COLUMN Versao nvarchar(64) NULL",
            "ALTER TABLE CYRODOR_Biblioteca_Sync ADD Maquina nvarchar(128) NULL",
            "ALTER TABLE CYRODOR_Biblioteca_Sync ADD Resumo nvarchar(max) NULL",
        }, sql);
        Assert.Contains("Resumo nvarchar(max) NULL)", BibliotecaBanco.SqlCriarRegistro());

        Assert.Contains("campo curto", BibliotecaBanco.TextoFalha("String or binary data would be truncated", "CYRODORBIB", "log.txt"));
        Assert.Contains("ainda não estava disponível", BibliotecaBanco.TextoFalha("A network-related error", "X", "l"));
        Assert.Contains("(permissão)", BibliotecaBanco.TextoFalha("Access denied", "X", "l"));
        var generico = BibliotecaBanco.TextoFalha(new string('e', 400), "CYRODORBIB", "log.txt");
        Assert.Contains("Erro ao gravar no banco de perfis", generico);
        Assert.Contains("rode o comando CYRODORBIB", generico);
        Assert.EndsWith(new string('e', 300) + "…", generico);
    }

    [Fact]
    public void AsVersoes_AchaOsBancosDePerfisDeCadaAdvanceSteel()
    {
        var pd = Directory.CreateTempSubdirectory().FullName;
        try
        {
            void Banco(string ano, string pasta, bool comLog)
            {
                var d = Directory.CreateDirectory(Path.Combine(pd, "Autodesk", "Advance Steel " + ano, pasta, "Steel", "Data")).FullName;
                File.WriteAllText(Path.Combine(d, "AstorProfiles.mdf"), "");
                if (comLog) File.WriteAllText(Path.Combine(d, "AstorProfiles_log.ldf"), "");
            }
            Banco("2025", "BRA", true); Banco("2026", "USA", true); Banco("2026", "BRA", true); Banco("2026", "FRA", false);
            Directory.CreateDirectory(Path.Combine(pd, "Autodesk", "Advance Steel Extra"));

            Assert.Equal(new[] { 2026, 2025 }, AsVersoes.AnosInstalados(pd));
            Assert.Equal(new[] { "Advance Steel 2026 BRA", "Advance Steel 2026 USA", "Advance Steel 2025 BRA" },
                AsVersoes.PastasConteudo(pd).Select(p => p.Nome));
            Assert.Empty(AsVersoes.AnosInstalados(Path.Combine(pd, "nada")));
            Assert.Equal("16.0", AsVersoes.LocalDbParaArquivo(957));
            Assert.Null(AsVersoes.LocalDbParaArquivo(869));
        }
        finally { Directory.Delete(pd, true); }
    }
}
