/*
 * Fixed list of the plugin's three modules as shown on the Advance Steel tabs, each with a
 * description and its tool names, for the Home screen.
 */
namespace CYRODOR.Launcher.Models;

/// <summary>Os módulos do plugin como aparecem nas abas do Advance Steel, com as suas ferramentas (Home).</summary>
public static class ProductCatalog
{
    public static IReadOnlyList<PluginModule> Modules { get; } =
    [
        new("Modelagem", "Aba \"CYRODOR | Modelagem\": perfis e ligações no padrão CYRODOR.",
            ["Biblioteca de perfis CYRODOR", "Importar perfis", "Ligações"]),
        new("Detalhamento", "Aba \"CYRODOR | Detalhamento\": estilos, modelos de desenho e pranchas.",
            ["Padrão de detalhamento CYRODOR", "Reparar modelos de desenho", "Exportar entrega"]),
        new("Gerenciamento", "Aba \"CYRODOR | Gerenciamento\": listas e gestão do projeto.",
            ["Gestão do projeto", "Listas de material"]),
    ];
}

/// <summary>
/// Macros holds the tool names shown under each module.
/// </summary>
public sealed record PluginModule(string Name, string Description, IReadOnlyList<string> Macros);
