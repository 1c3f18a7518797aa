using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CYRODOR.Launcher.Models;

namespace CYRODOR.Launcher.Services;

/// <summary>Catálogo de programas. Ele é a fonte de verdade da loja: novos programas entram no servidor sem exigir uma nova
/// versão do launcher, desde que reutilizem um tipo de instalador conhecido. Toda falha cai no último catálogo bom.</summary>
public static class AppCatalog
{
    private const string Site = "https://produtos.example/";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    // Mesmas regras do servidor: o cliente nunca confia cegamente no JSON publicado.
    private static readonly Regex IdRx = new(@"^[a-z0-9][a-z0-9-]{1,38}[a-z0-9]$");
    private static readonly Regex AppIdRx = new(@"^\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}$");
    private static readonly Regex ExeRx = new(@"^[A-Za-z0-9._-]{1,80}\.exe$");
    private static readonly Regex SetupRx = new(@"^[A-Za-z0-9._{}-]{1,120}\.exe$");

    /// <summary>Valores de referência, úteis na primeira abertura (sem rede ou cache). Reproduzem o catálogo publicado.</summary>
    public static IReadOnlyList<CatalogProduct> Builtin { get; } =
    [
        new("cyrodor-calc", "CYRODOR Calc",
            "Cálculo estrutural: cargas, combinações NBR 8681, análise, vento e verificação NBR 8800/14762.",
            "program", "calc", "cyrodor-calc", "inno",
            "{9C1E52A4-7B3D-4F86-A0E2-5D41C8B9F317}", "CYRODOR.Calc.exe", null, "CYRODORCalc-{version}-setup.exe", "CYRODOR Calc",
            Site + "#contato", Site, "calc", 10,
            [new("base", "Base")]),
        new("cyrodor-struct", "CYRODOR Struct",
            "Modelagem e detalhamento de estruturas metálicas: galpões, estruturas, steel frame e pranchas.",
            "program", "struct", "cyrodor-struct", "inno",
            "{6E0B3B57-2F7A-4C5E-9A61-3D8C1F4B7A20}", "CYRODOR.Struct.App.exe", null, "CYRODORStruct-{version}-setup.exe", "CYRODOR Struct",
            Site + "#contato", Site, "struct", 20,
            [new("base", "Base"), new("galpoes-estruturas", "Galpões e estruturas"), new("steel-frame", "Steel frame")]),
        new("plugin-as", "CYRODOR Tools para Advance Steel",
            "Plugin do Advance Steel 2025 ou superior: modelagem, macros, ligações e detalhamento no padrão CYRODOR.",
            "plugin", "plugin-as", "cyrodor-tools", "bundle", null, null, null, null, null,
            Site + "#planos", Site, FeatureRaw: "plugin-as", Order: 30),
    ];

    /// <summary>Em cache na pasta do usuário: revisa a cada inicialização, fica válido offline e não perde as atualizações baixadas.
    /// Deve ficar fora da pasta do launcher — lá ele seria reinstalado e reverteria ao pacote embutido.</summary>
    public static string CacheFile => Path.Combine(UserPrefs.Folder, "catalog.json");

    public static IReadOnlyList<CatalogProduct> Current { get; private set; } = Builtin;
    public static CatalogSource CurrentSource { get; private set; } = CatalogSource.Builtin;

    private static Task<IReadOnlyList<CatalogProduct>>? _loading;

    /// <summary>Carrega uma única vez por execução. Nunca lança; <paramref name="force"/> revisa o servidor.</summary>
    public static Task<IReadOnlyList<CatalogProduct>> LoadAsync(bool force = false)
    {
        if (force || _loading is null || _loading.IsFaulted)
        {
            _loading = Task.Run<IReadOnlyList<CatalogProduct>>(async () =>
            {
                var (products, source) = await ResolveAsync(
                    Hub.IsMock || Hub.Api is null ? null : ct => Hub.Api.GetPublicTextAsync("products/catalog", ct),
                    CacheFile);
                Current = products;
                CurrentSource = source;
                AppLog.Info($"catálogo: {products.Count} programa(s) ({source})");
                return products;
            });
        }
        return _loading;
    }

    /// <summary>Núcleo do carregamento, sem estado nem Hub: servidor → último cache bom → valores embutidos.
    /// Um catálogo do servidor com itens mas nenhum <i>utilizável</i> equivale a catálogo ausente.</summary>
    public static async Task<(IReadOnlyList<CatalogProduct> Products, CatalogSource Source)> ResolveAsync(
        Func<CancellationToken, Task<string?>>? fetch, string cacheFile, CancellationToken ct = default)
    {
        if (fetch != null)
        {
            try
            {
                var json = await fetch(ct);
                var fromServer = Parse(json);
                if (fromServer is { Count: > 0 })
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(cacheFile)!);
                        var tmp = cacheFile + ".tmp";
                        File.WriteAllText(tmp, json);
                        File.Move(tmp, cacheFile, true);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    { AppLog.Info("catálogo: cache não gravado: " + ex.Message); }
                    return (fromServer, CatalogSource.Server);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { AppLog.Info("catálogo: servidor indisponível: " + ex.Message); }
        }

        try
        {
            if (File.Exists(cacheFile))
            {
                var fromCache = Parse(File.ReadAllText(cacheFile));
                if (fromCache is { Count: > 0 })
                    return (fromCache, CatalogSource.Cache);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        return (Builtin, CatalogSource.Builtin);
    }

    /// <summary>Lê o catálogo da API pública e ignora itens que o cliente não sabe aplicar.</summary>
    public static IReadOnlyList<CatalogProduct>? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var dto = JsonSerializer.Deserialize<CatalogDto>(json, Json);
            if (dto?.Products is null || (dto.Version is { } v && v > 1)) return null;
            return dto.Products.Where(Usable).Where(p => p.Active).OrderBy(p => p.Order)
                .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (JsonException) { return null; }
    }

    /// <summary>O que o cliente consegue de fato entregar. Um produto que não passa aqui nunca aparece.</summary>
    public static bool Usable(CatalogProduct p)
    {
        if (p is null || string.IsNullOrWhiteSpace(p.Name) || !IdRx.IsMatch(p.Id ?? "") || !IdRx.IsMatch(p.LicenseCode ?? "")) return false;
        if (p.SalesUrl != null && !IsSafeUrl(p.SalesUrl)) return false;
        if (p.InfoUrl != null && !IsSafeUrl(p.InfoUrl)) return false;
        if (p.ReleaseProduct != null && !IdRx.IsMatch(p.ReleaseProduct)) return false;
        return p.Install switch
        {
            "inno" => p.ReleaseProduct != null && AppIdRx.IsMatch(p.AppId ?? "")
                      && ExeRx.IsMatch(p.ExeName ?? "") && !p.ExeName.Contains("..")
                      && (p.SetupFile is null || (SetupRx.IsMatch(p.SetupFile) && !p.SetupFile.Contains("..")))
                      && (p.LaunchArgs ?? "").IndexOfAny(['\r', '\n', '"']) < 0,
            "bundle" => p.LicenseCode == AppProducts.PluginAsCode,
            "none" => true,
            _ => false,
        };
    }

    /// <summary>Links que o launcher aceita abrir ou mostrar: só https e mailto.</summary>
    public static bool IsSafeUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u)
        && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeMailto);

    /// <summary>Nome do instalador no release, pelo padrão recomendado <c>{Produto}-{versão}-setup.exe</c>
    /// ("CYRODORCalc-…", "CYRODORStruct-…").</summary>
    public static string SetupFileName(CatalogProduct p, string version)
    {
        var raw = (p.SetupFile ?? $"{p.ReleaseProduct ?? p.Id}-{{version}}-setup.exe").Replace("{version}", version);
        return Regex.IsMatch(raw, @"^[A-Za-z0-9._-]{1,140}\.exe$") && !raw.Contains("..") ? raw : p.Id + "-setup.exe";
    }

    public static CatalogProduct? Find(string licenseCode) => Current.FirstOrDefault(p => p.LicenseCode == licenseCode);

    private sealed record CatalogDto(int? Version, CatalogProduct[]? Products);
}
