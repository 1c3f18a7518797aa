namespace CYRODOR.LibPerfis;

/// Situação de um perfil na análise da importação. A ordem conta: até NovoGemeo o perfil
/// entra; os nomes da janela (Indefinido, SecaoFora, ClasseErrada, NovoGemeo) são os
/// mesmos estados que a análise marca com os seus.
enum Situacao
{
    Novo,
    SemForma,
    MesmoNomeCyrodor,
    NovoGemeo = MesmoNomeCyrodor,
    Fora,
    JaExiste,
    Duplicado,
    NomeInvalido,
    Indefinido = NomeInvalido,
    Repetido,
    SecaoFora = Repetido,
    FormaErrada,
    ClasseErrada = FormaErrada,
}
