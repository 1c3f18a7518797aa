// Stand-in for the vendor's back-end, which can't be had here: one small server on 127.0.0.1,
// one file per area, each mapped by one line below. Data files come from data/ beside the binary.
using System.Collections.Concurrent;

namespace CYRODOR.Stubs;

public static class StandIn
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Services.AddSingleton<Outbox>();
        builder.Services.AddSingleton<Accounts>();
        var app = builder.Build();
        app.MapAuth();
        app.MapLicense();
        app.MapCatalog();
        app.MapBilling();
        app.MapReleases();
        return app;
    }

    public static string DataFile(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);
}

/// <summary>The stand-in's "e-mail": lines printed on the console, kept for tests to read.</summary>
public sealed class Outbox
{
    public ConcurrentQueue<string> Lines { get; } = new();
    public void Print(string line) { Lines.Enqueue(line); Console.WriteLine(line); }
}
