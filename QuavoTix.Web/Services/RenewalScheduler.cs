using Microsoft.EntityFrameworkCore;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Data;

namespace QuavoTix.Web.Services;

/// <summary>
/// Runs <see cref="IRenewalService.RunOnceAsync"/> once a day, checked every hour, under the
/// <c>JobStates</c> lease <see cref="Job"/> so that only one instance of several runs it.
/// </summary>
public sealed class RenewalScheduler(IServiceScopeFactory scopes, ILogger<RenewalScheduler> log) : BackgroundService
{
    public const string Job = "renewals";
    private static readonly TimeSpan Interval = TimeSpan.FromDays(1);

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromHours(1));
        while (await timer.WaitForNextTickAsync(stop))
        {
            try { await RunIfDueAsync(stop); }
            catch (Exception ex) when (!stop.IsCancellationRequested) { log.LogError(ex, "Renewal run failed"); }
        }
    }

    /// <summary>One pass when the last run is a day old and no other instance holds the lease; true when it ran.</summary>
    public async Task<bool> RunIfDueAsync(CancellationToken ct = default)
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<QuavoTixDbContext>();
        var last = await db.JobStates.Where(j => j.Name == Job).Select(j => j.LastRunAt).FirstOrDefaultAsync(ct);
        if (DateTime.UtcNow - last < Interval || !await JobGate.TryAcquireAsync(db, Job, TimeSpan.FromHours(1), ct)) return false;
        await scope.ServiceProvider.GetRequiredService<IRenewalService>().RunOnceAsync(ct);
        await JobGate.CompleteAsync(db, Job, ct);
        return true;
    }
}
