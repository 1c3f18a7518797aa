namespace CYRODOR.Launcher.Models;

/// <summary>Oferta de assinatura (billing/plans): ciclos com rótulo, preço e economia vindos do servidor.</summary>
public sealed record BillingPlans(string Name, bool Enabled, string AccountUrl, IReadOnlyList<BillingCycle> Cycles)
{
    /// <summary>Sem catálogo: nenhum ciclo, assinatura "em breve", só o link da conta.</summary>
    public static BillingPlans Fallback(string? accountUrl) => new("CYRODOR Tools", false, accountUrl ?? "", []);

    public string SubscribeUrl(BillingCycle c) => $"{AccountUrl.TrimEnd('/')}/assinar?ciclo={Uri.EscapeDataString(c.Id)}";
}

public sealed record BillingCycle(string Id, string Label, int Months, decimal Price, decimal Savings)
{
    public decimal MonthlyEquivalent => Months > 1 ? Math.Round(Price / Months, 2) : Price;
    public string PeriodText => Months <= 1 ? "por mês" : Months == 12 ? "por ano" : $"a cada {Months} meses";
}

/// <summary>Indicações (billing/referral) — só do plano Equipe em dia.</summary>
public sealed record ReferralInfo(string Title, string RuleText, int ActiveReferrals, string Link, string RulesUrl)
{
    public string StatusText => ActiveReferrals switch
    {
        0 => "Nenhuma indicação ativa",
        1 => "1 indicação ativa",
        var n => $"{n} indicações ativas",
    };

    public string WhatsAppUrl => "https://wa.me/?text=" + Uri.EscapeDataString(Title + ": " + Link);

    public static bool ShowFor(PlanStatus? plan)
        => plan is { Status: SubscriptionStatus.Active or SubscriptionStatus.Trialing }
           && plan.PlanName?.Contains("Equipe", StringComparison.OrdinalIgnoreCase) == true;
}
