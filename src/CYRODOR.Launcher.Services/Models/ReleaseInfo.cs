namespace CYRODOR.Launcher.Models;

/// <summary>Versão publicada de um produto num canal: o arquivo, de onde baixar e o sha256 que ele tem de ter.</summary>
public sealed record ReleaseInfo(string Product, string Version, string FileName, string Url, string Sha256);

/// <summary>Resultado de instalar/atualizar/desfazer. Pending = fica para a próxima abertura (arquivos em uso);
/// NeedsReload = o Advance Steel aberto precisa ser reaberto para carregar.</summary>
public sealed record InstallResult(bool Ok, bool Changed, string Message, bool Pending, bool NeedsReload);

/// <summary>Novidades de uma versão (tela Novidades e o resumo da Home).</summary>
public sealed record ChangelogEntry(string Version, DateTimeOffset? Date, IReadOnlyList<string> Items);
