using NuGet.Versioning;

namespace CYRODOR.Launcher.Services;

/// <summary>Versões dos releases ("1.4.0", "v1.5.0-beta.2"); o que não se lê vale como 0.0.0.</summary>
public static class SemVer
{
    public static NuGetVersion Parse(string? version)
        => NuGetVersion.TryParse(version?.Trim().TrimStart('v', 'V'), out var v) ? v : new NuGetVersion(0, 0, 0);
}
