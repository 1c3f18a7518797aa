// Stand-in for the vendor's billing service, which can't be had here. Every account is unpaid (no subscription)
// unless a test's own in-process call to Billing.SetPlan gives it another plan; no endpoint changes a plan.
//   GET plan/status (Bearer)      → the account's plan | 401
//   GET billing/plans             → data/billing-plans.json
//   GET billing/referral (Bearer) → data/referral.json, the link ending in the account's code | 401
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CYRODOR.Stubs;

public static class Billing
{
    private static readonly ConcurrentDictionary<string, object> Plans = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Unpaid = new { planName = (string?)null, status = "none", features = Array.Empty<string>(), products = new { } };

    /// <summary>For tests only: the plan/status this account answers from now on (null: unpaid again).</summary>
    public static void SetPlan(string email, object? plan)
    {
        if (plan is null) Plans.TryRemove(email, out _);
        else Plans[email] = plan;
    }

    public static void MapBilling(this WebApplication app)
    {
        var ended = Results.Problem(detail: "Sessão encerrada. Entre de novo.", statusCode: 401);
        app.MapGet("plan/status", (HttpContext ctx) =>
            Accounts.User(ctx) is { } u ? Results.Json(Plans.GetValueOrDefault(u.Email, Unpaid)) : ended);
        app.MapGet("billing/plans", () => Results.File(StandIn.DataFile("billing-plans.json"), "application/json"));
        app.MapGet("billing/referral", (HttpContext ctx) =>
        {
            if (Accounts.User(ctx) is not { } u) return ended;
            var referral = JsonNode.Parse(File.ReadAllText(StandIn.DataFile("referral.json")))!;
            referral["link"] = (string)referral["link"]! + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(u.Email.ToLowerInvariant())))[..8].ToLowerInvariant();
            referral["activeReferrals"] = 0;
            return Results.Json(referral);
        });
    }
}
