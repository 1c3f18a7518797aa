using CYRODOR.Launcher.Models;

namespace CYRODOR.Launcher.Services.Http;

public interface IChangelogService
{
    Task<IReadOnlyList<ChangelogEntry>> GetAsync(CancellationToken ct = default);
}

/// <summary>Novidades de cada versão (changelog), da mais nova para a mais antiga.</summary>
public sealed class HttpChangelogService(ApiClient api) : IChangelogService
{
    public async Task<IReadOnlyList<ChangelogEntry>> GetAsync(CancellationToken ct = default)
        => await api.GetAsync<List<ChangelogEntry>>("changelog", null, ct) ?? [];
}
