using CYRODOR.LibDetalhamento;
using static CYRODOR.LibDetalhamento.PadraoAs;

namespace CYRODOR.Tests.LibDetalhamento;

public class PadraoAsTests
{
    static readonly List<NomeFabrica> Nomes = LerNomes("""
        {"Tabelas": {"DetailStyle": [[1, "Beam", "Viga"], [2, "Column", "Pilar"], [3, "Plate", "Chapa"], [4, "Bolt", "Parafuso"]],
                     "DetailProcessDefinition": [[9000000000, "Single part", "Peça"]]}}
        """);

    static Dictionary<(string, long), string> Atuais(params string[] nomes) =>
        Nomes.Zip(nomes).ToDictionary(x => (x.First.Tabela, x.First.Chave), x => x.Second);

    [Fact]
    public void Decidir_TrocaOIntPeloBraEParaNaBaseDiferente()
    {
        var p = Decidir(Nomes, Atuais("Beam", "Pilar", "Plate", "Meu parafuso", "Single part"));
        Assert.Equal(new[] { (1L, "Viga"), (3L, "Chapa"), (9000000000L, "Peça") }, p.Trocas.Select(t => (t.Chave, t.Para)));
        Assert.Equal((1, 1), (p.JaBra, p.Mantidos));
        Assert.Null(p.Motivo);

        // 2 de 5 batem (menos de 80%): outra base de fábrica, nada trocado
        var outra = Decidir(Nomes, Atuais("Beam", "Pilar", "Trave", "Coluna", "Parte"));
        Assert.Empty(outra.Trocas);
        Assert.StartsWith("base de fábrica diferente", outra.Motivo);

        Assert.Equal("nomes de fábrica já no padrão CYRODOR", Decidir(Nomes, Atuais("Viga")).Motivo);
        Assert.Equal("sem nomes de fábrica INT", Decidir(Nomes, Atuais()).Motivo);
    }

    [Fact]
    public void Backups_NomeQuandoFazerEQuaisRestaurar()
    {
        Assert.Equal("AS2026_BRA_ASTORDETAILS.bak", NomeBak(@"C:\ProgramData\Autodesk\Advance Steel 2026\BRA\Steel\Data\AstorDetails.mdf", "AstorDetails"));
        Assert.Matches("^ASTORSETTINGS_[0-9A-F]{8}\\.bak$", NomeBak(@"D:\dados\AstorSettings.mdf", "ASTORSETTINGS"));

        var existe = new HashSet<string> { "a.bak", "b.bak" };
        var lista = new List<EntradaBackup>
        {
            new() { Mdf = @"C:\x\A.mdf", Bak = "a.bak" },
            new() { Mdf = @"c:\X\a.mdf", Bak = "b.bak" },
            new() { Mdf = @"C:\x\B.mdf", Bak = "sumiu.bak" },
        };
        Assert.False(PrecisaBackup(lista, @"C:\X\A.MDF", existe.Contains));
        Assert.True(PrecisaBackup(lista, @"C:\x\B.mdf", existe.Contains));
        Assert.Equal(new[] { "a.bak" }, QuaisRestaurar(lista, existe.Contains).Select(b => b.Bak));
    }

    [Fact]
    public void Restauracao_PendenteEAcao()
    {
        var agora = new DateTime(2026, 12, 10, 12, 0, 0);
        Assert.Equal(Pendente.Nenhum, DecidirPendente(null, agora));
        Assert.Equal(Pendente.Ativo, DecidirPendente(agora.AddDays(-DiasPendenteMax), agora));
        Assert.Equal(Pendente.Vencido, DecidirPendente(agora.AddDays(-DiasPendenteMax).AddMinutes(-1), agora));

        Assert.Equal(AcaoRestaurar.Nada, DecidirRestaurar(0, true));
        Assert.Equal(AcaoRestaurar.QuandoFecharAs, DecidirRestaurar(2, true));
        Assert.Equal(AcaoRestaurar.Agora, DecidirRestaurar(2, false));
    }

    [Fact]
    public void Permissoes_AutomaticoEGravar()
    {
        Assert.True(AutomaticoPermitido(false, false, false));
        Assert.False(AutomaticoPermitido(true, false, false));
        Assert.False(AutomaticoPermitido(false, true, false));
        Assert.False(AutomaticoPermitido(false, false, true));

        var preparados = new[] { "astordetails" };
        Assert.True(PodeGravar("ASTORDETAILS", false, preparados));
        Assert.False(PodeGravar("ASTORSETTINGS", false, preparados));
        Assert.True(PodeGravar("ASTORSETTINGS", true, preparados));
        Assert.True(PodeGravar("ASTORBASE", false, preparados));
    }
}
