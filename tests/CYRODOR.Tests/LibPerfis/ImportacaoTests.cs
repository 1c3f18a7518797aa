using CYRODOR.LibPerfis;

namespace CYRODOR.Tests.LibPerfis;

public class ImportacaoTests
{
    static PerfilImp Perfil(Importacao imp, string origem) => imp.Familias.SelectMany(f => f.Perfis).Single(p => p.Origem == origem);

    [Fact]
    public void ImportarOutraBiblioteca_AnalisaEMontaAsFamiliasNovas()
    {
        var imp = Importacao.Exemplo();

        Assert.Equal(Situacao.Novo, Perfil(imp, "CX 100x50x3").Situacao);
        Assert.Equal(Situacao.SemForma, Perfil(imp, "QQ 10").Situacao);
        Assert.Equal(Situacao.MesmoNomeCyrodor, Perfil(imp, "L 70x7 cliente").Situacao);
        var fabrica = Perfil(imp, "W 200x15");
        Assert.True(fabrica.DeFabrica);
        Assert.False(fabrica.Entra);
        Assert.Empty(imp.Erros());
        Assert.Equal(new[] { "CX", "TQ" }, imp.PrefixosNovos);
        Assert.Equal(5, imp.Familias[0].Novos);

        var b = imp.Montar("teste", out var alvos);

        Assert.Equal(new[] { "XMTA16", "XMTA17", "XMTA18" }, alvos.Select(a => a.Codigo));
        Assert.Equal("EXT_CYRODOR_Perfis_U_do_cliente_antigos", alvos[0].Tabela);
        Assert.Equal("CYRODOR Cliente - Tubos quadrados cliente", alvos[1].RunName);
        Assert.Equal(new[] { "W 999x1" }, b.Familias[2].Perfis.Chaves("SectionName"));
        Assert.Contains(b.Classes.Linhas, l => (string)l[0] == "CX");
        Assert.Null(b.Validar());
        Assert.Equal(b.CalcularVersao(), b.Versao);
    }

    [Fact]
    public void Analisar_MarcaOsErrosDeNome()
    {
        var imp = Importacao.Exemplo();
        Perfil(imp, "CX 150x60x3").Nome = " ";
        Perfil(imp, "CX 200x75x4.75").Nome = "CX 100x50x3";
        Perfil(imp, "TQ 50x50x2").Nome = "W 50x50x2";
        imp.Analisar();

        Assert.Equal(Situacao.NomeInvalido, Perfil(imp, "CX 150x60x3").Situacao);
        Assert.Equal(Situacao.Repetido, Perfil(imp, "CX 200x75x4.75").Situacao);
        var forma = Perfil(imp, "TQ 50x50x2");
        Assert.Equal(Situacao.FormaErrada, forma.Situacao);
        Assert.Equal("TQ 50x50x2", forma.Sugestao);
        Assert.All(new[] { "CX 150x60x3", "CX 200x75x4.75", "TQ 50x50x2" }, o => Assert.True(Perfil(imp, o).Erro));
        Assert.StartsWith("3 perfil(is) com erro", imp.Erros()[0]);
        Assert.Throws<InvalidOperationException>(() => imp.Montar("teste", out _));
    }

    [Fact]
    public void Analisar_PerfilQueJaEstaNoDestinoOuCopiaDeFabrica()
    {
        var imp = Importacao.Exemplo();
        Perfil(imp, "L 70x7 cliente").Destino = "CYRODOR Cantoneira";
        var copia = Perfil(imp, "W 200x15");
        copia.Incluir = true;
        imp.Analisar();

        Assert.Equal(Situacao.JaExiste, Perfil(imp, "L 70x7 cliente").Situacao);
        Assert.Equal(Situacao.Duplicado, copia.Situacao);
        Assert.False(copia.Erro);
        Assert.Equal(1, imp.Familias[2].Novos);
    }

    [Fact]
    public void Erros_FamiliaNovaComNomeDeOutraOuSemNada()
    {
        var imp = Importacao.Exemplo();
        imp.Destino.Master["FAB_TQ"] = "CYRODOR Tubos quadrados cliente";
        foreach (var f in imp.Familias.Where(f => f != imp.Familias[1])) f.Incluir = false;
        Assert.Contains(imp.Erros(), e => e.Contains("já é o nome de outra família do AS (FAB_TQ)"));

        imp.Familias[1].Incluir = false;
        Assert.Equal("Nenhum perfil novo marcado.", Assert.Single(imp.Erros()));
    }

    [Fact]
    public void NomesDaFamiliaNova_TabelaECodigos()
    {
        Assert.Equal("CYRODOR Tubos", Importacao.NomeFamilia(" Tubos "));
        Assert.Equal("CYRODOR Tubos", Importacao.NomeFamilia("cyrodor  Tubos"));
        Assert.Equal("Tubos", Importacao.Descricao("CYRODOR Tubos"));
        Assert.Equal("EXT_CYRODOR_Perfis_Cao_1_2", Importacao.NomeTabela("Perfis Cão 1/2"));
        Assert.Equal(new[] { "XMTA17", "XMTA19" }, Importacao.Codigos(new[] { "XMTA16", "XMTA18", "W" }, 2));
        Assert.Throws<InvalidOperationException>(() => Importacao.Codigos(Enumerable.Range(16, 84).Select(i => "XMTA" + i), 1));
    }
}
