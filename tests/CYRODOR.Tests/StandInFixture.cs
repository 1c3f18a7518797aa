using CYRODOR.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace CYRODOR.Tests;

/// <summary>The back-end stand-in running in this process on a free loopback port, with an empty releases folder.</summary>
public sealed class StandInFixture : IAsyncLifetime
{
    private WebApplication _app = null!;

    public string Releases { get; } = Directory.CreateTempSubdirectory("cyrodor-releases-").FullName;
    public string BaseUrl { get; private set; } = "";
    /// <summary>What the stand-in printed on its console ("CODE &lt;kind&gt; &lt;email&gt; &lt;code&gt;" lines).</summary>
    public IReadOnlyCollection<string> Lines => _app.Services.GetRequiredService<Outbox>().Lines;

    /// <summary>The last code of that kind (first-access, invite, reset) printed for that e-mail.</summary>
    public string? Code(string kind, string email)
        => Lines.LastOrDefault(l => l.StartsWith($"CODE {kind} {email} ", StringComparison.OrdinalIgnoreCase))?.Split(' ')[^1];

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port, and the real address is read back from _app.Urls
        // after start.
        _app = StandIn.Build(["--urls", "http://127.0.0.1:0", "--releases", Releases]);
        await _app.StartAsync();
        // BaseUrl always ends with exactly one slash, so relative API paths append cleanly.
        BaseUrl = _app.Urls.First().TrimEnd('/') + "/";
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        // Errors are swallowed so that a file still in use does not fail disposal.
        try { Directory.Delete(Releases, true); } catch { }
    }
}
