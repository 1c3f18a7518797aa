using System.Text;
using CYRODOR.LibDetalhamento;

namespace CYRODOR.Tests.LibDetalhamento;

public class DwgInspecaoTests
{
    /// <summary>Um DWG mínimo: a versão nos 6 primeiros bytes e o texto dado no meio.</summary>
    internal static byte[] Dwg(string versao, string texto = "", bool utf16 = false)
    {
        var b = new byte[1024];
        Encoding.ASCII.GetBytes(versao).CopyTo(b, 0);
        (utf16 ? Encoding.Unicode : Encoding.ASCII).GetBytes(texto).CopyTo(b, 301);
        return b;
    }

    [Fact]
    public void Inspecionar_VersaoEClassesDoAdvance()
    {
        var r = DwgInspecao.Inspecionar(Dwg("AC1015", "AcDbLine AstBeam ASTERISK_1 AstPlateContour"));
        Assert.True(r.EhDwg && r.VersaoCompativel);
        Assert.Equal(new[] { "AstBeam", "AstPlateContour" }, r.ClassesAs);
        Assert.False(r.Confiavel);

        var u = DwgInspecao.Inspecionar(Dwg("AC1014", "AstConnection", utf16: true));
        Assert.Equal("AC1014", u.Versao);
        Assert.False(u.VersaoCompativel);
        Assert.Equal(new[] { "AstConnection" }, u.ClassesAs);

        var puro = DwgInspecao.Inspecionar(Dwg("AC1032", "AcDbLine AcDbCircle"));
        Assert.True(puro.EhDwg);
        Assert.False(puro.TemObjetosAs);
    }

    [Fact]
    public void Inspecionar_NaoDwgEPequenoDemais()
    {
        var texto = DwgInspecao.Inspecionar(Dwg("%PDF-1", "AstBeam"));
        Assert.Equal("não é DWG", texto.Erro);
        Assert.False(texto.EhDwg || texto.TemObjetosAs);
        Assert.Equal("arquivo pequeno demais para ser DWG", DwgInspecao.Inspecionar(new byte[100]).Erro);
        Assert.StartsWith("não consegui ler o arquivo", DwgInspecao.Inspecionar(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dwg")).Erro);
    }

    [Fact]
    public void DeOutroAs_PelaEntregaPeloCarimboOuPorSerSimbolo()
    {
        var comAs = DwgInspecao.Inspecionar(Dwg("AC1032", "AstBeam"));
        var pura = DwgInspecao.Inspecionar(Dwg("AC1032"));
        const string entregue = "2be33d4f8cd2d71728541c15008e650f4f49fe62cfc933e3a56725484cf21ae2";

        Assert.False(DwgInspecao.DeOutroAs(pura, entregue, 2020, 2025, true));
        Assert.True(DwgInspecao.DeOutroAs(comAs, entregue, null, 2025));
        Assert.False(DwgInspecao.DeOutroAs(comAs, entregue, null, 2026));
        Assert.True(DwgInspecao.DeOutroAs(comAs, null, 2026, 2025));
        Assert.False(DwgInspecao.DeOutroAs(comAs, null, 2025, 2025, true));
        Assert.True(DwgInspecao.DeOutroAs(comAs, null, null, 2025, simboloDoPacote: true));
        Assert.False(DwgInspecao.DeOutroAs(comAs, null, null, DwgInspecao.AnoDoDono, simboloDoPacote: true));
        Assert.False(DwgInspecao.DeOutroAs(comAs, null, null, 2025));
    }
}
