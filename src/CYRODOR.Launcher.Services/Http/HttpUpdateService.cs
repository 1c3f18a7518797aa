/*
 * Finds the newest release of a product on a channel and downloads its package into the user's
 * package folder. The download streams into a ".part" file while computing SHA-256. The file only
 * gets its final name after the hash matches the release's, so a mismatched download never appears
 * under that name.
 */
using System.Net;
using System.Security.Cryptography;
using CYRODOR.Launcher.Models;

namespace CYRODOR.Launcher.Services.Http;

/// <summary>Releases do BE (releases/latest) e download dos pacotes para a pasta de pacotes, com o sha256 conferido.</summary>
public sealed class HttpUpdateService(ApiClient api) : IUpdateService
{
    /// <summary>O plugin (o release do plugin-as no catálogo).</summary>
    public Task<ReleaseInfo?> GetLatestAsync(string channel, CancellationToken ct = default)
        => GetLatestProductAsync(AppCatalog.Find(AppProducts.PluginAsCode)?.ReleaseProduct ?? "cyrodor-tools", channel, ct);

    public async Task<ReleaseInfo?> GetLatestProductAsync(string product, string channel, CancellationToken ct = default)
    {
        try
        {
            // Product and channel are URL-escaped. A 404 means nothing is published and gives
            // null; other HTTP errors propagate to the caller.
            return await api.GetAsync<ReleaseInfo>(
                $"releases/latest?product={Uri.EscapeDataString(product)}&channel={Uri.EscapeDataString(channel)}", null, ct);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound) { return null; }   // nada publicado
    }

    public async Task<string> DownloadPackageAsync(ReleaseInfo release, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var folder = Hub.Prefs.EffectivePackageFolder;
        Directory.CreateDirectory(folder);
        // GetFileName drops any directory part of the release's file name, so the file lands
        // directly in the folder.
        var file = Path.Combine(folder, Path.GetFileName(release.FileName));
        var part = file + ".part";
        // ResponseHeadersRead lets the copy start before the whole body is buffered in memory.
        using var resp = await api.SendAsync(HttpMethod.Get, release.Url, null, null, ct, HttpCompletionOption.ResponseHeadersRead);
        var total = resp.Content.Headers.ContentLength ?? 0;
        string hash;
        using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        await using (var src = await resp.Content.ReadAsStreamAsync(ct))
        await using (var dst = File.Create(part))
        {
            var buf = new byte[81920];
            long done = 0;
            for (int n; (n = await src.ReadAsync(buf, ct)) > 0;)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                sha.AppendData(buf, 0, n);
                done += n;
                // Progress is reported only when Content-Length is known; for example, 40960 of
                // 163840 bytes reports 0.25.
                if (total > 0) progress?.Report((double)done / total);
            }
            hash = Convert.ToHexString(sha.GetHashAndReset());
        }
        // ToHexString gives uppercase hex, so the case-insensitive comparison also accepts a
        // lowercase hash from the server.
        if (!hash.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(part);
            throw new InvalidDataException($"O pacote {release.FileName} chegou corrompido (sha256 não confere). Tente de novo.");
        }
        // Overwrite is on, so an earlier download with the same name is replaced.
        File.Move(part, file, true);
        AppLog.Info($"baixado {release.Product} {release.Version}: {file}");
        return file;
    }
}
