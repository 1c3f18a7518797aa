/*
 * Reads the account's subscription, the plan offer and the referral data from the backend through
 * ApiClient.
 */
using CYRODOR.Launcher.Models;

namespace CYRODOR.Launcher.Services.Http;

public interface ILicenseService
{
    Task<PlanStatus> GetPlanStatusAsync(UserSession session, CancellationToken ct = default);
    Task<BillingPlans> GetBillingPlansAsync(CancellationToken ct = default);
    Task<ReferralInfo?> GetReferralAsync(CancellationToken ct = default);
}

/// <summary>Assinatura da conta e oferta de planos no BE.</summary>
public sealed class HttpLicenseService(ApiClient api) : ILicenseService
{
    /// <summary>
    /// A null body is turned into an HttpRequestException, so callers handle it like a network
    /// failure.
    /// </summary>
    public async Task<PlanStatus> GetPlanStatusAsync(UserSession session, CancellationToken ct = default)
        => await api.GetAsync<PlanStatus>("plan/status", session.AccessToken, ct)
           ?? throw new HttpRequestException("Resposta inválida do servidor CYRODOR.");

    /// <summary>
    /// A null body gives the fallback offer, with no cycles and the account link from config.
    /// </summary>
    public async Task<BillingPlans> GetBillingPlansAsync(CancellationToken ct = default)
        => await api.GetAsync<BillingPlans>("billing/plans", null, ct) ?? BillingPlans.Fallback(Hub.Config.Links.Account);

    /// <summary>
    /// With no one signed in, the call goes out without a token; a null result is passed through.
    /// </summary>
    public Task<ReferralInfo?> GetReferralAsync(CancellationToken ct = default)
        => api.GetAsync<ReferralInfo>("billing/referral", Hub.Auth.Current?.AccessToken, ct);
}
