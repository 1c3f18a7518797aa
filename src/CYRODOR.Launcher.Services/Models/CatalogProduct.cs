namespace CYRODOR.Launcher.Models;

/// <summary>Programa do catálogo (products/catalog ou <see cref="Services.AppCatalog.Builtin"/>).
/// Install diz qual instalador o launcher usa: "inno", "bundle" (o plugin) ou "none".</summary>
public sealed record CatalogProduct(
    string Id, string Name, string? Description, string Kind, string LicenseCode, string? ReleaseProduct, string Install,
    string? AppId, string? ExeName, string? LaunchArgs, string? SetupFile, string? DisplayName,
    string? SalesUrl, string? InfoUrl, string? FeatureRaw, int Order, IReadOnlyList<CatalogModule>? Modules = null)
{
    /// <summary>Ícone da barra lateral ("calc", "struct", "plugin-as"); sem ele, vale o LicenseCode.</summary>
    public string? Icon { get; init; }
    /// <summary>Falso esconde o programa sem tirá-lo do catálogo publicado.</summary>
    public bool Active { get; init; } = true;
    public bool IsInno => Install == "inno";
    public bool IsPluginAs => LicenseCode == Services.AppProducts.PluginAsCode;
}

/// <summary>Módulo vendido de um programa (id da matriz do plano e nome de exibição).</summary>
public sealed record CatalogModule(string Id, string Name);

/// <summary>De onde veio a lista de programas em uso.</summary>
public enum CatalogSource { Server, Cache, Builtin }

/// <summary>Botões do cartão de um programa, na ordem de <see cref="Services.AppProducts.Actions"/>.</summary>
public enum ProductAction { Open, Install, Update, ManagePlugin, Buy, LearnMore }
