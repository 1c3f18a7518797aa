/*
 * Writes the outcome of the latest license refresh to a JSON file in the license folder and reads
 * it back; Save silently ignores write failures, and Load returns null when the file is missing,
 * unreadable or malformed.
 */
using System.Text.Json;

namespace CYRODOR.Licensing;

/// <summary>Resultado do último refresh, gravado ao lado da licença para o host ler.</summary>
internal sealed class HelperResult
{
    public string Outcome { get; set; } = "";
    public string Message { get; set; } = "";
    public string? Detail { get; set; }
    public DateTimeOffset At { get; set; }

    public static string FilePath => Path.Combine(LicenseStore.Folder, "license.result.json");

    public static void Save(RefreshResult r)
    {
        // Outcome is stored as the enum's name, and At is the UTC time of saving rather than a
        // value carried by the result.
        try { Directory.CreateDirectory(LicenseStore.Folder); File.WriteAllText(FilePath, JsonSerializer.Serialize(new HelperResult { Outcome = r.Outcome.ToString(), Message = r.Message, Detail = r.Detail, At = DateTimeOffset.UtcNow })); } catch { }
    }

    public static HelperResult? Load()
    {
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<HelperResult>(File.ReadAllText(FilePath)) : null; } catch { return null; }
    }
}
