using System.Text.Json.Serialization;

namespace CYRODOR.Launcher.Models;

/// <summary>Assinatura da conta (plan/status). Products é a matriz programa → módulos liberados;
/// servidor antigo manda só Features.</summary>
public sealed record PlanStatus(
    string? PlanName,
    [property: JsonPropertyName("status")] string? RawStatus,
    DateTimeOffset? PaidUntil,
    DateTimeOffset? GraceUntil,
    IReadOnlyList<string> Features,
    IReadOnlyDictionary<string, string[]>? Products,
    string? ManageUrl,
    string? PayUrl)
{
    [JsonIgnore] public SubscriptionStatus Status => SubscriptionStatuses.Parse(RawStatus);
}

public enum SubscriptionStatus { None, Active, Trialing, PastDue, Pending, Cancelled, Suspended, Expired }

public static class SubscriptionStatuses
{
    /// <summary>"past_due" → PastDue, "canceled" → Cancelled; desconhecido vale como sem assinatura.</summary>
    public static SubscriptionStatus Parse(string? raw)
        => raw is "canceled" ? SubscriptionStatus.Cancelled
        : Enum.TryParse<SubscriptionStatus>(raw?.Replace("_", ""), true, out var s) && Enum.IsDefined(s) ? s
        : SubscriptionStatus.None;

    /// <summary>Estados em que a tela do plano oferece assinar.</summary>
    public static bool CanSubscribe(SubscriptionStatus s)
        => s is SubscriptionStatus.None or SubscriptionStatus.Pending or SubscriptionStatus.Cancelled or SubscriptionStatus.Expired;
}
