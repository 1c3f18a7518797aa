/*
 * Runs the launcher's back-end services end to end against the in-process server of
 * StandInFixture: sign-in and resume, first-access and reset codes taken from the server's printed
 * lines, session expiry, plan and referral caching, billing cycles, catalog fallbacks, release
 * lookup and download, changelog and licence sync. The constructor points CYRODOR_LICENSE_DIR at a
 * fresh temp folder, writes appsettings.json beside the test binaries with the fixture's base URL,
 * calls Hub.Init and clears DataCache, so each test starts from a new Hub. Dispose removes the
 * variable, the settings file and the folder.
 */
using System.Net;
using System.Security.Cryptography;
using CYRODOR.Launcher.Http;
using CYRODOR.Launcher.Models;
using CYRODOR.Launcher.Services;
using CYRODOR.Launcher.Services.Http;
using CYRODOR.Licensing;

namespace CYRODOR.Tests.Services;

/// <summary>The launcher's back-end jobs, wired by Hub.Init from an appsettings.json that points at the stand-in.
/// Hub is static and sign-in writes the licence folder, hence the shared collection.</summary>
[Collection("CYRODOR_LICENSE_DIR")]
public sealed class HubTests : IClassFixture<StandInFixture>, IDisposable
{
    private const string Email = "cliente@cyrodor.test", Password = "senha-de-teste";
    /// <summary>
    /// Hub.Init reads this file, so any test that rewrites it must call Hub.Init again for the
    /// change to take effect.
    /// </summary>
    private static readonly string Settings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
    private readonly StandInFixture _stand;
    private readonly string _dir = Directory.CreateTempSubdirectory("cyrodor-hub-").FullName;

    public HubTests(StandInFixture stand)
    {
        _stand = stand;
        // Set before any sign-in so session files land in this test's own folder.
        Environment.SetEnvironmentVariable("CYRODOR_LICENSE_DIR", _dir);
        File.WriteAllText(Settings, $$"""{ "api": { "baseUrl": "{{stand.BaseUrl}}", "timeoutSeconds": 5 } }""");
        Hub.Init();
        // Downloaded packages go here, so the release test can check the saved file and its
        // cleanup.
        Hub.Prefs.LocalPackageFolder = Path.Combine(_dir, "pacotes");
        // DataCache is static, so it is cleared to keep one test's plan, billing or changelog out
        // of the next.
        DataCache.Clear();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("CYRODOR_LICENSE_DIR", null);
        File.Delete(Settings);
        // A folder that cannot be deleted yet is left behind instead of failing the test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private static async Task SignInAsync() => Assert.True((await Hub.Auth.LoginAsync(Email, Password)).Ok);

    [Fact]
    public async Task SignIn_SavesTheSessionThatResumesUntilLogout()
    {
        // A wrong password returns the server's message as a plain failure and leaves no current
        // user.
        Assert.Equal(new LoginResult(false, "E-mail ou senha incorretos."), await Hub.Auth.LoginAsync(Email, "errada"));
        Assert.Null(Hub.Auth.Current);

        await SignInAsync();
        Assert.Equal(("Cliente de Teste", Email), (Hub.Auth.Current!.Name, Hub.Auth.Current.Email));
        // The saved session records which server it belongs to.
        Assert.Equal(_stand.BaseUrl, LicenseStore.LoadSession()!.ApiBaseUrl);

        Hub.Init();   // nova abertura do launcher
        // Resume rebuilds the current user from the saved session without the password.
        Assert.True(await Hub.Auth.ResumeAsync());
        Assert.Equal(Email, Hub.Auth.Current!.Email);

        Hub.Auth.Logout();
        Assert.Null(Hub.Auth.Current);
        // After Logout there is no session left to resume.
        Assert.False(await Hub.Auth.ResumeAsync());
    }

    [Fact]
    public async Task FirstAccess_WithThePrintedCode_SignsIn()
    {
        const string novo = "novo@cyrodor.test";
        Assert.True((await Hub.Auth.RequestFirstAccessCodeAsync(novo)).Ok);
        // A made-up code is refused before the real one is read from the server's printed lines.
        Assert.False((await Hub.Auth.CompleteFirstAccessAsync(novo, "AAAA-BBBB", "senha-nova-1")).Ok);
        Assert.True((await Hub.Auth.CompleteFirstAccessAsync(novo, _stand.Code("first-access", novo)!, "senha-nova-1")).Ok);
        Assert.Equal(("Cliente Novo", "beta"), (Hub.Auth.Current!.Name, Hub.ServerChannel));   // o canal que a conta segue
    }

    [Fact]
    public async Task PasswordReset_WithThePrintedCode_ChangesThePassword()
    {
        Assert.True((await Hub.Auth.RequestPasswordResetAsync(Email)).Ok);
        var wrong = await Hub.Auth.CompletePasswordResetAsync(Email, "AAAA-BBBB", Password);
        Assert.Equal(new AuthResult(false, "Código inválido ou já usado."), wrong);
        Assert.True((await Hub.Auth.CompletePasswordResetAsync(Email, _stand.Code("reset", Email)!, Password)).Ok);
        // Signing in with the password set through the reset confirms it took effect.
        await SignInAsync();
    }

    [Fact]
    public async Task EndedToken_RaisesSessionExpired_ButAWrongPasswordDoesNot()
    {
        var raised = 0;
        // A named local function, so the same delegate can be removed in finally; the static event
        // would otherwise keep counting in later tests.
        void OnExpired() => raised++;
        Hub.SessionExpired += OnExpired;
        try
        {
            await Hub.Auth.LoginAsync(Email, "errada");
            Assert.Equal(0, raised);
            // A token the server treats as ended yields 401 with a user-facing message and raises
            // the event once, while the failed login before it raised nothing.
            var ex = await Assert.ThrowsAsync<HttpRequestException>(() =>
                Hub.License.GetPlanStatusAsync(new UserSession("x", "x@y.z", "token-encerrado")));
            Assert.Equal((HttpStatusCode.Unauthorized, "Sessão encerrada. Entre de novo."), (ex.StatusCode, ex.Message));
            Assert.Equal(1, raised);
        }
        finally { Hub.SessionExpired -= OnExpired; }
    }

    [Fact]
    public async Task Plan_IsUnpaid_AndDataCacheKeepsItUntilClear()
    {
        await SignInAsync();
        var plan = await DataCache.Plan();
        // A new account has no subscription, so nothing is included and the referral offer is
        // hidden.
        Assert.Equal(SubscriptionStatus.None, plan!.Status);
        Assert.False(AppProducts.Included(plan, "calc"));
        Assert.False(ReferralInfo.ShowFor(plan));

        // Changes the plan on the server only; until Clear the cache must keep handing back the
        // old object.
        CYRODOR.Stubs.Billing.SetPlan(Email, new
        {
            planName = "Equipe", status = "active", features = new[] { "macros" },
            products = new Dictionary<string, string[]> { ["calc"] = ["base"] },
        });
        try
        {
            Assert.Same(plan, await DataCache.Plan());
            DataCache.Clear();
            plan = await DataCache.Plan();
            Assert.True(AppProducts.Included(plan, "calc"));
            Assert.False(AppProducts.Included(plan, "struct"));
            Assert.True(ReferralInfo.ShowFor(plan));
            Assert.StartsWith("https://conta.vendor.example/i/", (await DataCache.Referral())!.Link);
        }
        finally { CYRODOR.Stubs.Billing.SetPlan(Email, null); }
    }

    [Fact]
    public async Task Billing_OffersTheServersCycles_ElseTheFallback()
    {
        var billing = await DataCache.Billing();
        Assert.True(billing.Enabled);
        // Cycles[1] is the annual cycle, and its subscribe link carries it as a query parameter.
        Assert.Equal("https://conta.vendor.example/assinar?ciclo=anual", billing.SubscribeUrl(billing.Cycles[1]));

        // Nothing is expected to answer on loopback port 9, so billing cannot be fetched and the
        // fallback is disabled.
        File.WriteAllText(Settings, """{ "api": { "baseUrl": "http://127.0.0.1:9/" } }""");
        Hub.Init();
        DataCache.Clear();
        Assert.False((await DataCache.Billing()).Enabled);
    }

    [Fact]
    public async Task Catalog_FromServer_ThenCache_ThenBuiltin()
    {
        var cache = Path.Combine(_dir, "catalog.json");
        // ResolveAsync takes a fetch delegate and a cache path: the server answer is used and
        // written to the cache, then the cache file when the server fails, then the built-in list
        // when both fail.
        var (products, source) = await AppCatalog.ResolveAsync(ct => Hub.Api!.GetPublicTextAsync("products/catalog", ct), cache);
        Assert.Equal((CatalogSource.Server, 3), (source, products.Count));
        // Module ids map to display names from the product's own catalog entry.
        Assert.Equal("Galpões e estruturas", AppProducts.ModuleName("galpoes-estruturas", products[1]));

        var gone = new ApiClient("http://127.0.0.1:9/", TimeSpan.FromSeconds(5));
        Assert.Equal(CatalogSource.Cache, (await AppCatalog.ResolveAsync(ct => gone.GetPublicTextAsync("products/catalog", ct), cache)).Source);
        File.Delete(cache);
        Assert.Equal(CatalogSource.Builtin, (await AppCatalog.ResolveAsync(ct => gone.GetPublicTextAsync("products/catalog", ct), cache)).Source);
    }

    [Fact]
    public async Task Release_NewestOfTheChannel_DownloadsWithHashAndProgress()
    {
        // Each channel is a folder of product-version.exe files; the 300 000-byte file is large
        // enough that the download reports several progress steps.
        void Publish(string channel, string file, int size)
        {
            Directory.CreateDirectory(Path.Combine(_stand.Releases, channel));
            File.WriteAllBytes(Path.Combine(_stand.Releases, channel, file), RandomNumberGenerator.GetBytes(size));
        }
        Publish("stable", "cyrodor-calc-1.9.0.exe", 10);
        Publish("stable", "cyrodor-calc-1.10.0.exe", 300_000);
        Publish("beta", "cyrodor-calc-1.11.0-beta.1.exe", 10);

        // No struct file exists in stable, so the lookup returns null instead of throwing.
        Assert.Null(await Hub.Updates.GetLatestProductAsync("cyrodor-struct", "stable"));
        Assert.Equal("1.11.0-beta.1", (await Hub.Updates.GetLatestProductAsync("cyrodor-calc", "beta"))!.Version);
        var release = (await Hub.Updates.GetLatestProductAsync("cyrodor-calc", "stable"))!;
        // 1.10.0 must beat 1.9.0 by version order, and the beta release is seen only in the beta
        // channel.
        Assert.Equal("1.10.0", release.Version);

        var steps = new Steps();
        // The saved file takes the release's FileName, not the name the file has on the server.
        var file = await Hub.Updates.DownloadPackageAsync(release with { FileName = "CYRODORCalc-1.10.0-setup.exe" }, steps);
        Assert.Equal(Path.Combine(Hub.Prefs.LocalPackageFolder!, "CYRODORCalc-1.10.0-setup.exe"), file);
        Assert.Equal(File.ReadAllBytes(Path.Combine(_stand.Releases, "stable", "cyrodor-calc-1.10.0.exe")), File.ReadAllBytes(file));
        // Progress ends at exactly 1.0 after at least one earlier step.
        Assert.True(steps.Count > 1 && steps[^1] == 1.0);

        File.Delete(file);
        // A wrong Sha256 makes the download throw InvalidDataException and leave no file in the
        // package folder.
        await Assert.ThrowsAsync<InvalidDataException>(() => Hub.Updates.DownloadPackageAsync(release with { Sha256 = "00" }));
        Assert.Empty(Directory.GetFiles(Hub.Prefs.LocalPackageFolder!));
    }

    private sealed class Steps : List<double>, IProgress<double>
    {
        /// <summary>
        /// Collects every reported value in order so the test can inspect the sequence.
        /// </summary>
        public void Report(double value) => Add(value);
    }

    [Fact]
    public async Task Changelog_ComesFromTheServer()
    {
        var entries = await DataCache.Changelog();
        // A null ChangelogError means the entries came from the server rather than a failure path.
        Assert.Null(DataCache.ChangelogError);
        Assert.Equal("1.4.0", entries[0].Version);
        Assert.NotEmpty(entries[0].Items);
    }

    [Fact]
    public async Task LicenseSync_AfterSignIn_IsDeniedByTheServer()
    {
        await SignInAsync();
        // Last holds the licence sync that sign-in started; awaiting it gives that sync's result.
        var r = await LicenseSync.Last!;
        // This test server denies licences, so the outcome is Denied with its message.
        Assert.Equal((RefreshOutcome.Denied, "Licença não disponível neste servidor de testes."), (r.Outcome, r.Message));
    }
}
