using CYRODOR.LibDetalhamento;

namespace CYRODOR.Tests.LibDetalhamento;

public class PacoteTests
{
    const string Json = """
    {"formato": 1, "versao": "v0", "gerado": "hoje", "origem": "teste",
     "arquivos": [{"destino": "Padrao", "nome": "CYRODOR A3.dwg", "sha256": "0000000000000000000000000000000000000000000000000000000000000000"}],
     "tabelas": [
      {"banco": "ASTORDETAILS", "nome": "DetailStyle", "tipo": "linhas",
       "colunas": [{"nome": "Key", "tipo": "bigint"}, {"nome": "Name", "tipo": "nvarchar(100)"}, {"nome": "Scale", "tipo": "float"}],
       "identidade": ["Name"],
       "novas": [[100, "CYRODOR A", 1.5], [9007199254740993, "ção \"B\"", null]],
       "mudancas": [{"chave": 1, "colunas": {"Scale": [1, 2.25]}}],
       "fabrica": [[1, "F1", 1]]},
      {"banco": "ASTORDETAILS", "nome": "DetailStyleMapItems", "tipo": "itens",
       "colunas": [{"nome": "Key", "tipo": "bigint"}, {"nome": "Order", "tipo": "int"}, {"nome": "DetailStyle", "tipo": "bigint"}],
       "grupos": [{"grupo": 7, "antes": [[7, 1, 1]], "depois": [[7, 1, 1], [7, 2, 100]]}]}]}
    """;

    [Fact]
    public void Pacote_LidoValidadoGravadoEVersionado()
    {
        var p = Pacote.Ler(Json);
        Assert.Null(p.Validar());
        Assert.Equal((1L, 2.25), ((long)p.Tabelas[0].Mudancas[0].Colunas["Scale"].Antes!, (double)p.Tabelas[0].Mudancas[0].Colunas["Scale"].Depois!));

        var texto = p.Gravar();
        var de_novo = Pacote.Ler(texto);
        Assert.Equal(texto, de_novo.Gravar());
        Assert.Equal("ção \"B\"", de_novo.Tabelas[0].Novas[1][1]);
        Assert.Equal(9007199254740993L, de_novo.Tabelas[0].Chave(de_novo.Tabelas[0].Novas[1]));   // Key de 64 bits, sem passar por double
        Assert.Equal(p.CalcularVersao(), de_novo.CalcularVersao());

        // a versão é do conteúdo: versao/gerado/origem não contam, um valor conta
        de_novo.Versao = "outra"; de_novo.Origem = "outro";
        Assert.Equal(p.CalcularVersao(), de_novo.CalcularVersao());
        de_novo.Tabelas[0].Novas[0][2] = 1.75;
        Assert.NotEqual(p.CalcularVersao(), de_novo.CalcularVersao());
    }

    [Fact]
    public void Validar_DizAPrimeiraDuvida()
    {
        string? Erro(Action<Pacote> estraga) { var p = Pacote.Ler(Json); estraga(p); return p.Validar(); }

        Assert.Equal("banco inválido: ASTORPROFILES", Erro(p => p.Tabelas[0].Banco = "ASTORPROFILES"));
        Assert.Equal("tabela inválida: CYRODOR_bkp_X", Erro(p => p.Tabelas[0].Nome = "CYRODOR_bkp_X"));
        Assert.StartsWith("DetailStyle: coluna inválida", Erro(p => p.Tabelas[0].Colunas[2].Tipo = "float; DROP TABLE x"));
        Assert.Equal("DetailStyle: sem a coluna Key", Erro(p => p.Tabelas[0].Colunas[0].Nome = "Id"));
        Assert.Equal("DetailStyleMapItems: itens sem Order", Erro(p => p.Tabelas[1].Colunas[1].Nome = "Ordem"));
        Assert.Equal("DetailStyleMapItems: linha com número de colunas errado", Erro(p => p.Tabelas[1].Grupos[0].Depois[1] = new object[] { 7, 2 }));
        Assert.Equal("DetailStyle: mudança em coluna desconhecida Cor", Erro(p => p.Tabelas[0].Mudancas[0].Colunas["Cor"] = (1, 2)));
        Assert.Equal("DetailStyle: linha nova sem Key", Erro(p => p.Tabelas[0].Novas[0][0] = null!));
        Assert.Equal("tabela repetida", Erro(p => p.Tabelas[1].Nome = "DetailStyle"));
        Assert.Contains("símbolos são gerados pelo plugin", Erro(p => p.Arquivos[0].Destino = "Symbols"));
        Assert.Equal("arquivo inválido: ../x.dwg", Erro(p => p.Arquivos[0].Nome = "../x.dwg"));
        Assert.Equal("formato 2 desconhecido", Erro(p => p.Formato = 2));
    }

    [Fact]
    public void IgualEHash_NumeroENumeroTextoETexto()
    {
        Assert.True(Pacote.Igual(1L, 1.0));
        Assert.True(Pacote.Igual(true, 1L));
        Assert.True(Pacote.Igual(0.1 + 0.2, 0.3));
        Assert.False(Pacote.Igual(null, ""));
        Assert.False(Pacote.Igual("a", "A"));

        Assert.Equal(Pacote.Hash(new object?[] { 1L, "a" }), Pacote.Hash(new object?[] { 1.0, "a" }));
        Assert.NotEqual(Pacote.Hash(new object?[] { 1L, "a" }), Pacote.Hash(new object?[] { "a", 1L }));
        Assert.NotEqual(Pacote.Hash(new object?[] { null }), Pacote.Hash(new object?[] { "" }));
        Assert.Equal(16, Pacote.Hash(Array.Empty<object?>()).Length);
    }
}
