/*
 * Checks the decision helpers behind product tiles: which actions and button labels a catalog
 * product gets from plan inclusion and install state, when a plan includes a product, how versions
 * compare, which catalog entries the client accepts, and how a machine-limit refusal is
 * recognised. Calc and Plugin are picked by position from the built-in catalog, so reordering
 * AppCatalog.Builtin changes which product each test exercises.
 */
using CYRODOR.Launcher.Models;
using CYRODOR.Launcher.Services;

namespace CYRODOR.Tests.Services;

public sealed class AppProductsTests
{
    /// <summary>
    /// Index 2 must be a plugin product, since ManagePlugin is expected only for it below.
    /// </summary>
    private static readonly CatalogProduct Calc = AppCatalog.Builtin[0], Plugin = AppCatalog.Builtin[2];

    /// <summary>
    /// Only status, features and the product matrix vary; every other plan field is left null.
    /// </summary>
    private static PlanStatus Plan(string status, Dictionary<string, string[]>? products, params string[] features)
        => new("Plano", status, null, null, features, products, null, null);

    [Fact]
    public void Actions_AndLabels_FollowPlanAndInstall()
    {
        // Read as (installed, installed version, available version): none has nothing, old is
        // installed one release behind, fresh is not installed but has a release.
        ProductState none = new(false, null, null), old = new(true, "1.9.0", "1.10.0"), fresh = new(false, null, "1.10.0");
        // 1.10.0 must rank above 1.9.0 numerically, not as text, for Update to appear.
        Assert.Equal(new[] { ProductAction.Open, ProductAction.Update }, AppProducts.Actions(Calc, true, old));
        Assert.Equal("Atualizar para 1.10.0", AppProducts.Label(ProductAction.Update, Calc, old));
        Assert.Equal(new[] { ProductAction.Install }, AppProducts.Actions(Calc, true, fresh));
        // Included but with neither an installed copy nor a release, only LearnMore remains.
        Assert.Equal(new[] { ProductAction.LearnMore }, AppProducts.Actions(Calc, true, none));
        Assert.Equal(new[] { ProductAction.Buy, ProductAction.LearnMore }, AppProducts.Actions(Calc, false, fresh));
        Assert.Equal(new[] { ProductAction.ManagePlugin }, AppProducts.Actions(Plugin, true, none));
        Assert.Equal("Instalar plugin", AppProducts.Label(ProductAction.ManagePlugin, Plugin, none));
        // For a plugin outside the plan, the purchase actions come first and ManagePlugin stays
        // last.
        Assert.Equal(new[] { ProductAction.Buy, ProductAction.LearnMore, ProductAction.ManagePlugin }, AppProducts.Actions(Plugin, false, old));
    }

    [Fact]
    public void Included_NeedsALiveSubscriptionAndTheProgram()
    {
        // The "*" entry means every module, as the ModulesText check at the end shows.
        var matrix = new Dictionary<string, string[]> { ["calc"] = ["calculo", "base"], ["plugin-as"] = ["*"] };
        // past_due still counts as a live subscription, while canceled and an unknown status do
        // not.
        Assert.True(AppProducts.Included(Plan("past_due", matrix), "calc"));
        Assert.False(AppProducts.Included(Plan("canceled", matrix), "calc"));
        Assert.False(AppProducts.Included(Plan("active", matrix), "struct"));
        // Without a matrix, inclusion falls back to the feature list: macros brings in the plugin
        // but not calc.
        Assert.True(AppProducts.Included(Plan("active", null, "macros"), "plugin-as"));   // servidor sem matriz
        Assert.False(AppProducts.Included(Plan("active", null, "macros"), "calc"));
        Assert.False(AppProducts.Included(Plan("mystery", matrix), "calc"));
        Assert.Equal("Base", AppProducts.ModulesText(Plan("active", matrix), "calc"));
        Assert.Equal("Todos os módulos", AppProducts.ModulesText(Plan("active", matrix), "plugin-as"));
    }

    [Fact]
    public void SemVer_OrdersReleases()
    {
        Assert.True(SemVer.Parse("1.10.0").CompareTo(SemVer.Parse("1.9.0")) > 0);
        // A prerelease sorts below its release, and a leading v is accepted.
        Assert.True(SemVer.Parse("1.5.0").CompareTo(SemVer.Parse("v1.5.0-beta.2")) > 0);
        // A missing installed version counts as older than any release.
        Assert.True(AppProducts.HasUpdate(new ProductState(true, null, "0.0.1")));
        Assert.False(AppProducts.HasUpdate(new ProductState(true, "2.0.0", "2.0.0")));
        // Unparseable text becomes 0.0.0 instead of throwing.
        Assert.Equal(SemVer.Parse("0.0.0"), SemVer.Parse("lixo"));
    }

    [Fact]
    public void Usable_RefusesWhatTheClientCannotDeliver()
    {
        // Every built-in entry must pass; each with-copy below then breaks one field: the id, a
        // non-https sales link, no AppId, a setup path that climbs out of its folder, or an
        // install kind the client does not run.
        Assert.All(AppCatalog.Builtin, p => Assert.True(AppCatalog.Usable(p)));
        Assert.False(AppCatalog.Usable(Calc with { Id = "X" }));
        Assert.False(AppCatalog.Usable(Calc with { SalesUrl = "http://produtos.example/" }));
        Assert.False(AppCatalog.Usable(Calc with { AppId = null }));
        Assert.False(AppCatalog.Usable(Calc with { SetupFile = "..\\x.exe" }));
        Assert.False(AppCatalog.Usable(Calc with { Install = "msi" }));
        Assert.False(AppCatalog.Usable(Calc with { Install = "bundle" }));
        // A catalog declaring version 2 is rejected outright, even with no products.
        Assert.Null(AppCatalog.Parse("""{ "version": 2, "products": [] }"""));
    }

    [Fact]
    public void MachineLimit_SeesTheLimitByStatusOrWords()
    {
        // A 409 alone is enough; a 403 counts only when its message speaks of the computer limit.
        Assert.True(MachineLimit.IsHit("license/refresh 409", ""));
        Assert.True(MachineLimit.IsHit("license/refresh 403", "Limite de computadores da conta atingido."));
        Assert.False(MachineLimit.IsHit("license/refresh 403", "Assinatura cancelada."));
    }
}
