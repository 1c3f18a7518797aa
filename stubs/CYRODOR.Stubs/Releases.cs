// Stand-in for the vendor's release server, which can't be had here. Packages are the files of the --releases folder,
// one sub-folder per channel, named <product>-<version>.<ext> (stable/cyrodor-tools-1.4.0.zip, beta/cyrodor-calc-2.1.0-beta.1.exe):
// releases/latest?product=&channel= answers the newest of them with its sha256, releases/download/<channel>/<file> serves its bytes.
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using NuGet.Versioning;

namespace CYRODOR.Stubs;

public static partial class Releases
{
    [GeneratedRegex(@"^(?<product>[a-z0-9-]+?)-(?<version>\d+(\.\d+){1,3}(-[0-9A-Za-z]+(\.[0-9A-Za-z]+)*)?)\.[a-z]+$")]
    private static partial Regex FileName();

    [GeneratedRegex("^[a-z0-9-]+$")]
    private static partial Regex Channel();

    public static void MapReleases(this WebApplication app)
    {
        var root = Path.GetFullPath(app.Configuration["releases"] ?? "releases");
        app.MapGet("releases/latest", (string product, string channel) =>
        {
            var newest = Channel().IsMatch(channel) && Directory.Exists(Path.Combine(root, channel))
                ? Directory.EnumerateFiles(Path.Combine(root, channel))
                    .Select(f => (File: f, Match: FileName().Match(Path.GetFileName(f))))
                    .Where(x => x.Match.Success && x.Match.Groups["product"].Value == product)
                    .OrderByDescending(x => NuGetVersion.Parse(x.Match.Groups["version"].Value)).FirstOrDefault()
                : default;
            if (newest.File is null)
                return Results.Problem(detail: $"Nenhuma versão de {product} publicada no canal {channel}.", statusCode: 404);
            using var bytes = File.OpenRead(newest.File);
            var name = Path.GetFileName(newest.File);
            return Results.Ok(new
            {
                product,
                version = newest.Match.Groups["version"].Value,
                fileName = name,
                url = $"releases/download/{channel}/{name}",
                sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            });
        });
        app.MapGet("releases/download/{channel}/{file}", (string channel, string file) =>
            Channel().IsMatch(channel) && FileName().IsMatch(file) && File.Exists(Path.Combine(root, channel, file))
                ? Results.File(Path.Combine(root, channel, file), "application/octet-stream")
                : Results.NotFound());
    }
}
