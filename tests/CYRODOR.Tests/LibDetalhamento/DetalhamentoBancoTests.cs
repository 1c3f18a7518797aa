using CYRODOR.LibDetalhamento;

namespace CYRODOR.Tests.LibDetalhamento;

public class DetalhamentoBancoTests
{
    /// <summary>
    /// One package shared by the Planejar tests; its factory rows are what each client state is
    /// measured against.
    /// </summary>
    static readonly Pacote P = Pacote.Ler("""
    {"formato": 1, "tabelas": [
      {"banco": "ASTORDETAILS", "nome": "DetailStyle", "tipo": "linhas",
       "colunas": [{"nome": "Key", "tipo": "bigint"}, {"nome": "Name", "tipo": "nvarchar(100)"}, {"nome": "Scale", "tipo": "float"}],
       "identidade": ["Name"],
       "novas": [[100, "CYRODOR A", 1], [101, "CYRODOR B", 1], [102, "CYRODOR-vaga", 1]],
       "mudancas": [{"chave": 1, "colunas": {"Scale": [1, 2]}}, {"chave": 2, "colunas": {"Scale": [1, 2]}}],
       "fabrica": [[1, "F1", 1], [2, "F2", 1], [3, "F3", 1], [4, "F4", 1]]},
      {"banco": "ASTORDETAILS", "nome": "DetailStyleMapItems", "tipo": "itens",
       "colunas": [{"nome": "Key", "tipo": "bigint"}, {"nome": "Order", "tipo": "int"}, {"nome": "DetailStyle", "tipo": "bigint"}],
       "novas": [[500, 1, 100], [500, 2, 101], [501, 1, 1], [501, 2, 4]],
       "grupos": [{"grupo": 7, "antes": [[7, 1, 1]], "depois": [[7, 1, 1], [7, 2, 100]]}],
       "fabrica": [[7, 1, 1]]},
      {"banco": "ASTORDETAILS", "nome": "DetManualAnnotationType", "tipo": "linhas",
       "colunas": [{"nome": "Key", "tipo": "bigint"}, {"nome": "Selected", "tipo": "bit"}],
       "mudancas": [{"chave": 9, "colunas": {"Selected": [false, true]}}]},
      {"banco": "ASTORDETAILS", "nome": "GlobalSettings", "tipo": "config",
       "colunas": [{"nome": "Key", "tipo": "nvarchar(100)"}, {"nome": "Value", "tipo": "nvarchar(100)"}],
       "novas": [["DimStyle", "CY"], ["MaterialDefault", "S355"]]},
      {"banco": "ASTORSETTINGS", "nome": "Outra", "tipo": "linhas", "colunas": [{"nome": "Key", "tipo": "bigint"}], "novas": [[1]]}]}
    """);

    /// <summary>O cliente: DetailStyle 2 com outro Scale, 4 com outro nome (outra base ali), a chave 100 ocupada por uma linha dele.</summary>
    static Estado Cliente(long itemGrupo7 = 1)
    {
        var e = new Estado();
        void T(string nome, params object?[][] linhas) => Tabela(e, P, nome, linhas);
        T("DetailStyle", [1L, "F1", 1.0], [2L, "F2", 5.0], [3L, "F3", 1.0], [4L, "Outra", 1.0], [100L, "Do cliente", 1.0]);
        // The default 1 matches group 7's "antes"; any other value makes the client's group differ
        // from it.
        T("DetailStyleMapItems", [7L, 1L, itemGrupo7]);
        T("DetManualAnnotationType", [9L, false]);
        T("GlobalSettings", ["Units", "mm"]);
        return e;
    }

    static void Tabela(Estado e, Pacote p, string nome, params object?[][] linhas)
    {
        // Every table a test builds must be in package p under ASTORDETAILS, or t is null.
        var t = p.Tabela("ASTORDETAILS", nome)!;
        var et = e.Tabelas[nome] = new EstadoTabela { Colunas = t.Colunas.Select(c => c.Nome).ToList() };
        // Rows go through Acrescentar, the same call Gravar uses for new rows, so a built state
        // and a written one are filled alike.
        foreach (var l in linhas) DetalhamentoBanco.Acrescentar(t, et, l);
    }

    /// <summary>Faz no estado o que Aplicar grava.</summary>
    static void Gravar(Estado e, Plano p)
    {
        foreach (var g in p.Grupos)
        {
            var et = e.T(g.Tabela)!;
            // Drop the old rows while the group's entry still lists them; removing the entry first
            // would lose which rows to drop.
            et.Todas.RemoveAll(et.Grupos[g.Grupo].Contains);
            et.Grupos.Remove(g.Grupo);
            foreach (var l in g.Linhas) DetalhamentoBanco.Acrescentar(P.Tabela("ASTORDETAILS", g.Tabela)!, et, l);
        }
        foreach (var i in p.Insercoes) DetalhamentoBanco.Acrescentar(P.Tabela("ASTORDETAILS", i.Tabela)!, e.T(i.Tabela)!, i.Linha);
        foreach (var a in p.Atualizacoes)
            foreach (var (col, v) in a.Valores) e.T(a.Tabela)!.Linhas[(long)a.Chave][e.T(a.Tabela)!.Indice(col)] = v;
        // Keyed by table and hash, which is what lets the next Planejar find these rows again.
        foreach (var m in p.Mapa) e.Mapa[(m.Tabela, m.Hash)] = new EntradaMapa(m.ChaveCliente, m.Hash);
    }

    [Fact]
    public void Planejar_NovasChavesNovasAjustesGruposEMapa()
    {
        var e = Cliente();
        var p = DetalhamentoBanco.Planejar(P, "ASTORDETAILS", e);

        // Row 4 alone differing from the factory rows is not enough to call the base different.
        Assert.False(p.BaseDiferente);
        // a 100 estava ocupada por outra linha: vai para a 103 e as referências a seguem; a do dono sem resolução e a Material ficam de fora
        Assert.Equal(103L, p.Remapeadas["DetailStyle"][100]);
        Assert.Equal(new[] { "DetailStyle 103 CYRODOR A 1", "DetailStyle 101 CYRODOR B 1", "DetailStyleMapItems 500 1 103",
                             "DetailStyleMapItems 500 2 101", "GlobalSettings DimStyle CY" },
            p.Insercoes.Select(i => i.Tabela + " " + string.Join(" ", i.Linha.Select(Pacote.Texto))));
        // um item do grupo 501 aponta para DetailStyle 4, que neste AS é outra: o grupo inteiro fica de fora
        Assert.Equal("DetailStyleMapItems 501: DetailStyle aponta para DetailStyle 4, que neste AS é outra", Assert.Single(p.Pulados));
        // Scale da 1 ainda no "antes": ajustado; o da 2 o cliente mudou: mantido; Selected é ignorada
        var a = Assert.Single(p.Atualizacoes);
        Assert.Equal(("DetailStyle", 1L, 2L), (a.Tabela, (long)a.Chave, (long)a.Valores["Scale"]!));
        Assert.Equal(new[] { "DetailStyle 2.Scale" }, p.Conflitos);
        var g = Assert.Single(p.Grupos);
        Assert.Equal(7L, g.Grupo);
        // Group 7's new rows are the package's "depois", with 100 replaced by its new key 103.
        Assert.Equal(new[] { 1L, 103L }, g.Linhas.Select(l => (long)l[2]!));
        // Only inserted keys enter the map; the skipped group 501 has none.
        Assert.Equal(new[] { "100→103", "101→101", "500→500" }, p.Mapa.Select(m => m.ChavePacote + "→" + m.ChaveCliente));
        // The counts match the asserts above: 5 inserts, 1 update, 1 group, 1 new key (100), 1
        // conflict and 1 skipped group.
        Assert.Equal("5 linha(s) nova(s), 1 ajuste(s), 1 grupo(s) de itens refeitos, 1 com chave nova (as do pacote estavam ocupadas), " +
                     "1 mantido(s) como o cliente deixou, 1 fora (base do AS diferente)", p.Resumo());

        // a segunda passada acha pelo mapa o que a primeira gravou e não acrescenta nada
        Gravar(e, p);
        var de_novo = DetalhamentoBanco.Planejar(P, "ASTORDETAILS", e);
        Assert.True(de_novo.Vazio);
        Assert.False(de_novo.MapaMudou);
        // Row 2 still holds the client's 5.0, not the "antes" 1, so its conflict comes back on
        // every pass.
        Assert.Equal(p.Conflitos, de_novo.Conflitos);
    }

    [Fact]
    public void Planejar_GrupoMudadoPeloClienteEBaseDiferente()
    {
        var p = DetalhamentoBanco.Planejar(P, "ASTORDETAILS", Cliente(itemGrupo7: 3));
        // The client's item points to 3 instead of the "antes" 1, so group 7 is left as the client
        // has it.
        Assert.Empty(p.Grupos);
        Assert.Contains("DetailStyleMapItems grupo 7", p.Conflitos);

        // mais de 20% das linhas de fábrica são outras aqui: base diferente, nada a gravar
        var e = Cliente();
        // Row 3 now has a name unlike the factory's F3, on top of row 4's, which pushes the share
        // of differing factory rows past 20%.
        e.T("DetailStyle")!.Linhas[3][1] = "Other";
        var outra = DetalhamentoBanco.Planejar(P, "ASTORDETAILS", e);
        Assert.True(outra.BaseDiferente && outra.Vazio);
        Assert.Equal("base do AS diferente da do CYRODOR (ex.: pasta USA) — não instalado", outra.Resumo());
    }

    [Fact]
    public void Planejar_IdentidadeJaPresenteComOutraChaveLevaAsReferencias()
    {
        var p = Pacote.Ler("""
        {"formato": 1, "tabelas": [
          {"banco": "ASTORDETAILS", "nome": "DetObjQualifierSet", "tipo": "identidade", "identidade": ["Name"],
           "colunas": [{"nome": "Key", "tipo": "bigint"}, {"nome": "Name", "tipo": "nvarchar(100)"}], "novas": [[60, "CYRODOR Q"]]},
          {"banco": "ASTORDETAILS", "nome": "NecessaryViewsConfiguration", "tipo": "linhas",
           "colunas": [{"nome": "Key", "tipo": "bigint"}, {"nome": "DetObjQualifierSet", "tipo": "bigint"}], "novas": [[10, 60]]}]}
        """);
        var e = new Estado();
        Tabela(e, p, "DetObjQualifierSet", [80L, "CYRODOR Q"]);
        Tabela(e, p, "NecessaryViewsConfiguration");
        // CYRODOR Q already sits at key 80, so it is not inserted again and row 10's reference 60
        // becomes 80.
        Assert.Equal(new object?[] { 10L, 80L }, Assert.Single(DetalhamentoBanco.Planejar(p, "ASTORDETAILS", e).Insercoes).Linha);
    }

    [Fact]
    public void Planejar_GrupoELinhaComOutrasReferenciasNaChaveOcupadaGanhamChaveNova()
    {
        // quem referencia vem antes, no pacote, do que é referenciado
        var p = Pacote.Ler("""
        {"formato": 1, "tabelas": [
          {"banco": "ASTORDETAILS", "nome": "DetailStyleMapNew", "tipo": "linhas",
           "colunas": [{"nome": "Key", "tipo": "bigint"}, {"nome": "Items", "tipo": "bigint"}], "novas": [[30, 500]]},
          {"banco": "ASTORDETAILS", "nome": "DetailStyleMapItems", "tipo": "itens",
           "colunas": [{"nome": "Key", "tipo": "bigint"}, {"nome": "Order", "tipo": "int"}, {"nome": "DetailStyle", "tipo": "bigint"}],
           "novas": [[500, 1, 200], [500, 2, 201]]},
          {"banco": "ASTORDETAILS", "nome": "DetailStyle", "tipo": "linhas", "identidade": ["Name"],
           "colunas": [{"nome": "Key", "tipo": "bigint"}, {"nome": "Name", "tipo": "nvarchar(100)"}], "novas": [[200, "CYRODOR C"], [201, "CYRODOR D"]]},
          {"banco": "ASTORDETAILS", "nome": "NecessaryViewsConfiguration", "tipo": "linhas",
           "colunas": [{"nome": "Key", "tipo": "bigint"}, {"nome": "DetObjQualifierSet", "tipo": "bigint"}], "novas": [[5, 61], [7, 60]]},
          {"banco": "ASTORDETAILS", "nome": "DetObjQualifierSet", "tipo": "identidade", "identidade": ["Name"],
           "colunas": [{"nome": "Key", "tipo": "bigint"}, {"nome": "Name", "tipo": "nvarchar(100)"}], "novas": [[61, "CYRODOR Q"]]}]}
        """);
        var e = new Estado();
        Tabela(e, p, "DetailStyleMapNew");
        Tabela(e, p, "DetailStyleMapItems", [500L, 1L, 3L], [500L, 2L, 4L]);
        Tabela(e, p, "DetailStyle", [3L, "F3"], [4L, "F4"]);
        // Row 7 is identical to the package's, so it is not inserted; row 5 points to 60 where the
        // package says 61.
        Tabela(e, p, "NecessaryViewsConfiguration", [5L, 60L], [7L, 60L]);
        Tabela(e, p, "DetObjQualifierSet", [60L, "Do cliente"]);

        var plano = DetalhamentoBanco.Planejar(p, "ASTORDETAILS", e);
        // o grupo 500 e a linha 5 do cliente são outros: chaves novas, e a referência ao grupo as segue; a linha 7 é a mesma
        Assert.Equal(501L, plano.Remapeadas["DetailStyleMapItems"][500]);
        // 501 and 8 are the first keys above the client's 500 and 7.
        Assert.Equal(8L, plano.Remapeadas["NecessaryViewsConfiguration"][5]);
        // Each referenced row is inserted before the rows that point at it, whatever the package
        // order: 61 before row 8, 200 and 201 before group 501, group 501 before row 30.
        Assert.Equal(new[] { "DetObjQualifierSet 61 CYRODOR Q", "NecessaryViewsConfiguration 8 61", "DetailStyle 200 CYRODOR C", "DetailStyle 201 CYRODOR D",
                             "DetailStyleMapItems 501 1 200", "DetailStyleMapItems 501 2 201", "DetailStyleMapNew 30 501" },
            plano.Insercoes.Select(i => i.Tabela + " " + string.Join(" ", i.Linha.Select(Pacote.Texto))));
    }

    [Fact]
    public void Planejar_TabelaQueNaoExisteFicaDeFora()
    {
        // An empty Estado has no Outra table, so its row becomes a warning rather than an insert,
        // and the plan still reads as complete.
        var p = DetalhamentoBanco.Planejar(P, "ASTORSETTINGS", new Estado());
        Assert.Equal(new[] { "Outra: tabela que não existe aqui ficou de fora" }, p.Avisos);
        Assert.Equal("completo (nada a gravar)", p.Resumo());
    }
}
