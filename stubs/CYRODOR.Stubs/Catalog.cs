// Stand-in for the vendor's public catalog and news, which can't be had here:
// products/catalog and changelog serve data/catalog.json and data/changelog.json as they are.
namespace CYRODOR.Stubs;

public static class Catalog
{
    public static void MapCatalog(this WebApplication app)
    {
        app.MapGet("products/catalog", () => Results.File(StandIn.DataFile("catalog.json"), "application/json"));
        app.MapGet("changelog", () => Results.File(StandIn.DataFile("changelog.json"), "application/json"));
    }
}
