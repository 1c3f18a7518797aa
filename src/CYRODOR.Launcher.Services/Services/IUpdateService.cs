using CYRODOR.Launcher.Models;

namespace CYRODOR.Launcher.Services;

/// <summary>Atualizações do launcher e pacotes do BE.</summary>
public interface IUpdateService
{
    /// <summary>Launcher mais novo no canal (stable/beta) do BE; null se ninguém no canal é mais novo que este.</summary>
    Task<ReleaseInfo?> GetLatestAsync(string channel, CancellationToken ct = default);

    /// <summary>Baixa o pacote do BE para a pasta de pacotes local; devolve o caminho completo de destino.</summary>
    Task<string> DownloadPackageAsync(ReleaseInfo release, IProgress<double>? progress = null, CancellationToken ct = default);

    /// <summary>Produto por nome (addon/launcher) no canal.</summary>
    Task<ReleaseInfo?> GetLatestProductAsync(string product, string channel, CancellationToken ct = default) =>
        Task.FromResult<ReleaseInfo?>(null);
}
