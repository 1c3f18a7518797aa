/*
 * Declares a fixed graph of references, where each entry says that a column of one table holds the
 * id of a row in a target table, and exposes a lookup from table and column to that target table.
 * Montar builds the list once during static initialisation. PorTabela then indexes the list by
 * table and column. Alvo reads from that index. Alongside the graph sit exclusion rules:
 * configuration keys matched by substring, per-table ignored columns, and excluded owner names.
 */
namespace CYRODOR.LibDetalhamento;

/// <summary>
/// Grafo de referencia do projeto: quem referencia o id de outro registro.
/// </summary>
static class Esquema
{
    /// <summary>
    /// One edge of the graph: column Coluna of table Tabela points at table Alvo, which may be the
    /// same table, as with the Key columns.
    /// </summary>
    internal sealed record Ref(string Tabela, string Coluna, string Alvo);

    static List<Ref> Montar()
    {
        var l = new List<Ref>();
        // Appends a single edge to the shared list l, so every R and N call below adds to the same
        // result in call order.
        void R(string t, string e, string a) => l.Add(new Ref(t, e, a));
        // Expands a numbered column family into n edges with suffixes 1 through n, all pointing at
        // the same target.
        void N(string t, string prefixo, int n, string a)
        {
            for (int h = 1; h <= n; h++) R(t, prefixo + h, a);
        }

        // DetailProcessDefinition
        R("DetailProcessDefinition", "Category", "DetailProcessCategories");
        // Adds columns Step1 through Step7, each pointing at DetailProcessStep.
        N("DetailProcessDefinition", "Step", 7, "DetailProcessStep");

        // DetailProcessStep
        R("DetailProcessStep", "Category", "DetailProcessCategories");
        R("DetailProcessStep", "FilenameSelector", "DetailFilenameSelector");
        R("DetailProcessStep", "AlternativeScales", "DetailProcessScales");
        R("DetailProcessStep", "StyleMap", "DetailStyleMapNew");

        // DetailProcessScalesItem / DetailStyleMapItems
        R("DetailProcessScalesItem", "DetProcScaleId", "DetailProcessScales");
        R("DetailStyleMapNew", "Items", "DetailStyleMapItems");
        R("DetailStyleMapItems", "Key", "DetailStyleMapItems");
        R("DetailStyleMapItems", "DetailStyle", "DetailStyle");
        R("DetailStyleMapItems", "ObjQualifierSet", "DetObjQualifierSet");

        // DetailStyle
        R("DetailStyle", "ViewArrangeStrategy", "DetViewArrangeStrategy");
        N("DetailStyle", "Request", 10, "DetViewRequest");

        // DetailMasterTable
        R("DetailMasterTable", "StyleKey", "DetailStyle");
        R("DetailMasterTable", "BaseCategory", "DetBaseCategories");

        // DetViewRequest
        R("DetViewRequest", "SystemAndBox", "DetViewSystemAndBox");
        R("DetViewRequest", "ObjReprMap", "DetObjReprMapsNew");
        R("DetViewRequest", "DefaultObjAppearance", "DetObjAppearance");
        R("DetViewRequest", "DimStrategy", "DetViewDimStrategyNew");
        R("DetViewRequest", "LengthclipXY", "DetViewLengthClip");

        // DetViewRequestCategories
        R("DetViewRequestCategories", "DetViewRequest", "DetViewRequest");
        R("DetViewRequestCategories", "Category", "DetBaseCategories");

        // DetObjReprMap / DetObjReprMapItems
        R("DetObjReprMapsNew", "Items", "DetObjReprMapItems");
        R("DetObjReprMapItems", "Key", "DetObjReprMapItems");
        R("DetObjReprMapItems", "Appearance", "DetObjAppearance");
        R("DetObjReprMapItems", "AnnotationStrategy", "DetObjAnnotationStrategy");

        // DetObjAnnotationStrategy
        R("DetObjAnnotationStrategy", "AnnotationType", "DetAnnotationType");
        R("DetObjAnnotationStrategy", "ArrangerControl", "DetArrangerControl");
        R("DetObjAnnotationStrategy", "ArrangerStrategy", "DetArrangerStrategy");

        // DetObjAppearance
        foreach (var c in new[] { "CutFacesFront", "CutFacesRear", "HatchHidden", "HatchVisible" })
            R("DetObjAppearance", c, "DetHatchSettings");
        R("DetObjAppearance", "GridReference", "DetGridReferenceSettings");

        // DetViewDimStrategyNew
        R("DetViewDimStrategyNew", "Items", "DetViewDimStrategyItems");
        R("DetViewDimStrategyItems", "Key", "DetViewDimStrategyItems");
        R("DetViewDimStrategyItems", "RequestLinear", "DetViewDimRequestLinear");
        // Adds fifteen edges, Point1 through Point15, so Alvo("DetViewDimRequestLinear",
        // "point12") resolves to DetViewDimPointSelection.
        N("DetViewDimRequestLinear", "Point", 15, "DetViewDimPointSelection");
        R("DetViewDimPointSelection", "Objects", "DetObjQualifierSet");

        // DetProcessesSuiteDefinition
        R("DetProcessesSuiteDefinition", "SuiteItems", "DetProcessesSuiteItems");
        R("DetProcessesSuiteItems", "Key", "DetProcessesSuiteItems");
        R("DetProcessesSuiteItems", "Process", "DetailProcessDefinition");

        // NecessaryViewsConfiguration
        R("NecessaryViewsConfiguration", "DetObjQualifierSet", "DetObjQualifierSet");

        return l;
    }

    /// <summary>
    /// Must stay declared above PorTabela, because static field initialisers run in textual order
    /// and PorTabela reads this list.
    /// </summary>
    public static readonly IReadOnlyList<Ref> Referencias = Montar();

    /// <summary>
    /// Groups by table and then builds one column-to-target map per table, both ignoring case. A
    /// repeated table and column pair, even differing only in case, makes ToDictionary throw during
    /// type initialisation.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, string>> PorTabela =
        Referencias
            .GroupBy(r => r.Tabela, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key,
                g => g.ToDictionary(r => r.Coluna, r => r.Alvo, StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null when either the table or the column is not in the graph, for example
    /// Alvo("DetailStyle", "Name"). Otherwise it returns the target, so Alvo("detailstyle",
    /// "REQUEST3") gives DetViewRequest.
    /// </summary>
    public static string? Alvo(string tabela, string coluna) =>
        PorTabela.TryGetValue(tabela, out var e) && e.TryGetValue(coluna, out var a) ? a : null;

    /// Chaves de configuracao que contem "Material" ficam de fora.
    public static bool ConfigFora(string chave) =>
        chave.IndexOf("Material", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Column lists keyed by table name with case ignored; only DetManualAnnotationType is listed
    /// here, with its Selected column.
    /// </summary>
    public static readonly Dictionary<string, string[]> ColunasIgnoradas =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["DetManualAnnotationType"] = new[] { "Selected" },
        };

    // Donos sem resolucao, deixados de fora.
    public static readonly string[] DonosFora = { "CYRODOR-vaga", "CYRODOR-modelo" };
}
