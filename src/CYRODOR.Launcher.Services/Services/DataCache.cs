/*
 * Caches launcher data (plan status, latest release, changelog, billing plans, referral) as shared
 * tasks, so concurrent callers await a single load. Each accessor hands its Slot a loader that
 * returns a value plus a flag saying whether to keep it. Signed-out or failed loads return false,
 * so the next call loads again. Plan, release and changelog failures also leave their message in a
 * static error property, and Clear resets every slot and error.
 */
using CYRODOR.Launcher.Models;

namespace CYRODOR.Launcher.Services;

public static class DataCache
{
    private static readonly Slot<PlanStatus> PlanSlot = new();
    private static readonly Slot<ReleaseInfo> LatestSlot = new();
    private static readonly Slot<IReadOnlyList<ChangelogEntry>> ChangelogSlot = new();
    private static readonly Slot<BillingPlans> BillingSlot = new();
    private static readonly Slot<ReferralInfo> ReferralSlot = new();

    /// <summary>
    /// Holds at most one task, either in flight or finished, that every caller of Get shares until
    /// it is cleared or its loader declines caching.
    /// </summary>
    public sealed class Slot<T>
    {
        private readonly object _gate = new();
        private Task<T>? _task;

        public Task<T> Get(Func<Task<(T value, bool cache)>> load)
        {
            lock (_gate)
            {
                if (_task != null) return _task;
                // mine is declared before Task.Run so the lambda can compare against its own task;
                // the inner lock cannot be taken until the outer lock is released after _task =
                // mine, so that comparison sees the stored task.
                Task<T>? mine = null;
                mine = Task.Run(async () =>
                {
                    var (value, cache) = await load();
                    if (!cache)
                        lock (_gate)
                        {
                            // The reference check stops a stale load, finished after Clear or
                            // after a newer task replaced it, from discarding that newer task.
                            if (ReferenceEquals(_task, mine)) _task = null;
                        }
                    return value;
                });
                return _task = mine;
            }
        }

        public void Clear()
        {
            lock (_gate) _task = null;
        }
    }

    public static string? PlanError { get; private set; }
    public static string? LatestError { get; private set; }
    public static string? ChangelogError { get; private set; }

    public static void Preload()
    {
        // The tasks are discarded on purpose: starting them here lets later calls reuse the same
        // in-flight loads.
        _ = Plan();
        _ = Latest();
        _ = Changelog();
    }

    public static void Clear()
    {
        PlanSlot.Clear();
        LatestSlot.Clear();
        ChangelogSlot.Clear();
        BillingSlot.Clear();
        ReferralSlot.Clear();
        PlanError = null;
        LatestError = null;
        ChangelogError = null;
    }

    public static void InvalidateRelease()
    {
        LatestSlot.Clear();
    }

    public static Task<PlanStatus?> Plan()
    {
        return PlanSlot.Get(async () =>
        {
            var session = Hub.Auth.Current;
            // Returning false with no session keeps nothing cached, so a call after sign-in
            // fetches the plan.
            if (session is null) return (null!, false);
            try
            {
                // Clearing first means a retry that succeeds leaves no stale message behind.
                PlanError = null;
                return (await Hub.License.GetPlanStatusAsync(session), true);
            }
            catch (Exception e)
            {
                PlanError = e.Message;
                return (null!, false);
            }
        });
    }

    public static Task<BillingPlans> Billing()
    {
        return BillingSlot.Get(async () =>
        {
            try
            {
                return (await Hub.License.GetBillingPlansAsync(), true);
            }
            catch (Exception ex)
            {
                AppLog.Info("billing/plans: " + ex.Message);
                // The fallback is handed back uncached, so the next call retries the server.
                return (BillingPlans.Fallback(Hub.Config.Links.Account), false);
            }
        });
    }

    public static Task<ReferralInfo?> Referral()
    {
        return ReferralSlot.Get(async () =>
        {
            if (Hub.Auth.Current is null) return (null!, false);
            try
            {
                return (await Hub.License.GetReferralAsync(), true);
            }
            catch (Exception ex)
            {
                AppLog.Info("billing/referral: " + ex.Message);
                return (null!, false);
            }
        });
    }

    public static Task<ReleaseInfo?> Latest()
    {
        return LatestSlot.Get(async () =>
        {
            try
            {
                LatestError = null;
                return (await Hub.Updates.GetLatestAsync(Hub.Channel), true);
            }
            catch (Exception e)
            {
                LatestError = e.Message;
                return (null!, false);
            }
        });
    }

    public static Task<IReadOnlyList<ChangelogEntry>> Changelog()
    {
        return ChangelogSlot.Get(async () =>
        {
            try
            {
                ChangelogError = null;
                return (await Hub.Changelog.GetAsync(), true);
            }
            catch (Exception e)
            {
                ChangelogError = e.Message;
                // An empty list rather than null lets callers enumerate the result even after a
                // failure.
                return (Array.Empty<ChangelogEntry>(), false);
            }
        });
    }
}
