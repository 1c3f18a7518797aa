using System.Text.Json;
using CYRODOR.LibDetalhamento;

namespace CYRODOR.Tests.LibDetalhamento;

public class ReparoModelosTests
{
    [Fact]
    public void Reparar_GuardaOsModelosDeOutroAsEPedeParaRefazer()
    {
        var raiz = Directory.CreateTempSubdirectory("cyrodor-modelos-").FullName;
        try
        {
            string Dwg(string ano, string nome, string texto)
            {
                var pasta = Path.Combine(raiz, "Autodesk", "Advance Steel " + ano, "BRA", "Shared", "Modelos");
                Directory.CreateDirectory(pasta);
                var arq = Path.Combine(pasta, nome);
                File.WriteAllBytes(arq, DwgInspecaoTests.Dwg("AC1032", texto));
                return arq;
            }
            var simbolo = Dwg("2025", "CYRODOR A3.dwg", "AstBeam");          // do pacote, sem carimbo, num AS que não é o da licença
            var gerado26 = Dwg("2025", "Prancha.dwg", "AstPlate");          // gerado pelo AS 2026, achado no 2025
            var gerado25 = Dwg("2025", "Prancha 25.dwg", "AstPlate");       // gerado pelo próprio 2025
            var puro = Dwg("2025", "CYRODOR Limpo.dwg", "AcDbLine");        // AutoCAD padrão
            var fabrica = Dwg("2025", "Fabrica.dwg", "AstBeam");            // não é do CYRODOR
            var doAno = Dwg("2026", "CYRODOR A3.dwg", "AstBeam");           // símbolo no AS da licença
            var guardados = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(simbolo)!, ReparoModelos.PastaBackup)).FullName;
            File.WriteAllBytes(Path.Combine(guardados, "CYRODOR velho.dwg"), DwgInspecaoTests.Dwg("AC1032", "AstBeam"));   // já guardado antes

            var registro = Path.Combine(raiz, "cfg", "dwg_gerados.json");
            var regerar = Path.Combine(raiz, "cfg", "regerar_gabaritos.json");
            Directory.CreateDirectory(Path.GetDirectoryName(registro)!);
            // registro ilegível: nada é movido e o arquivo fica como estava
            File.WriteAllText(registro, "{ quebrado");
            Assert.ThrowsAny<Exception>(() => ReparoModelos.Reparar(raiz, registro, regerar, null));
            Assert.Equal("{ quebrado", File.ReadAllText(registro));
            Assert.True(File.Exists(simbolo));
            File.WriteAllText(registro, JsonSerializer.Serialize(new Dictionary<string, int?> { [gerado26] = 2026, [gerado25] = 2025 }));
            File.WriteAllText(regerar, JsonSerializer.Serialize(new[] { "antigo.dwg" }));

            var log = new List<string>();
            var r = ReparoModelos.Reparar(raiz, registro, regerar, log.Add);

            Assert.Empty(r.Erros);
            Assert.True(r.Mudou);
            Assert.Equal(new[] { simbolo, gerado26 }.Order(), r.Feitos.Order());
            Assert.Equal(2, log.Count);
            foreach (var f in r.Feitos)
            {
                Assert.False(File.Exists(f));
                Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(f)!, ReparoModelos.PastaBackup, Path.GetFileName(f))));
            }
            Assert.True(File.Exists(gerado25) && File.Exists(puro) && File.Exists(fabrica) && File.Exists(doAno));
            Assert.Equal(new[] { gerado25 }, JsonSerializer.Deserialize<Dictionary<string, int?>>(File.ReadAllText(registro))!.Keys);
            Assert.Equal(new[] { "antigo.dwg", simbolo, gerado26 }.Order(), JsonSerializer.Deserialize<List<string>>(File.ReadAllText(regerar))!.Order());

            // na segunda vez não há o que reparar
            var de_novo = ReparoModelos.Reparar(raiz, registro, regerar, null);
            Assert.False(de_novo.Mudou);
            Assert.Equal("modelos em dia", de_novo.Resumo);
        }
        finally { Directory.Delete(raiz, true); }
    }
}
