using Microsoft.EntityFrameworkCore;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Data;

namespace QuavoTix.Web.Services;

/// <summary>
/// The scheduled network scan (<c>Discovery:Schedule</c>, saved on the Discovery page): every
/// <c>IntervalHours</c> it sweeps the saved targets and ports in its own scope under a
/// <c>JobStates</c> lease, imports the certificates the inventory does not hold yet and audits the run.
/// </summary>
public sealed class NetworkScanHostedService(IServiceScopeFactory scopes, IConfiguration cfg, ILogger<NetworkScanHostedService> log) : BackgroundService
{
    private const string Job = "discovery.networkScan";

    /// <summary>How often the schedule is looked at; a change saved on the page applies at the next look.</summary>
    private static readonly TimeSpan Tick = TimeSpan.FromMinutes(1);

    /// <summary>Longer than the largest sweep (4096 addresses × 32 ports × 3 s, 64 at a time).</summary>
    private static readonly TimeSpan Lease = TimeSpan.FromHours(2);

    /// <summary>The saved sweep: targets, ports and the interval in hours (0 = off).</summary>
    public sealed record Schedule(string Targets, string Ports, int IntervalHours)
    {
        /// <summary>Runs only with an interval and something to scan.</summary>
        public bool Enabled => IntervalHours > 0 && Targets.Length > 0;
    }

    /// <summary>The schedule in <c>Discovery:Schedule</c>; ports default to 443, the interval to off.</summary>
    public static Schedule Read(IConfiguration cfg)
    {
        var s = cfg.GetSection("Discovery:Schedule");
        return new(s["Targets"]?.Trim() ?? "",
            s["Ports"] is { Length: > 0 } p ? p.Trim() : "443",
            int.TryParse(s["IntervalHours"], out var h) ? Math.Clamp(h, 0, 720) : 0);
    }

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        using var timer = new PeriodicTimer(Tick);
        do
        {
            try { await RunIfDueAsync(stop); }
            catch (Exception ex) when (!stop.IsCancellationRequested) { log.LogError(ex, "Scheduled network scan failed"); }
        } while (await timer.WaitForNextTickAsync(stop));
    }

    private async Task RunIfDueAsync(CancellationToken ct)
    {
        var s = Read(cfg);
        if (!s.Enabled) return;
        using var scope = scopes.CreateScope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<QuavoTixDbContext>();
        var last = await db.JobStates.Where(j => j.Name == Job).Select(j => j.LastRunAt).FirstOrDefaultAsync(ct);
        if (last is { } at && DateTime.UtcNow - at < TimeSpan.FromHours(s.IntervalHours)) return;
        if (!await JobGate.TryAcquireAsync(db, Job, Lease, ct)) return;
        try
        {
            var discovery = sp.GetRequiredService<IDiscoveryService>();
            var found = await discovery.ScanNetworkAsync(s.Targets, s.Ports, ct);
            var known = (await db.Certificates.Select(c => c.Thumbprint).ToListAsync(ct))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var fresh = found.Where(c => !known.Contains(c.Thumbprint)).DistinctBy(c => c.Thumbprint).ToList();
            var added = await discovery.ImportAsync(fresh, ct);
            await sp.GetRequiredService<IAuditService>().LogAsync("discovery.scheduledScan", "Discovery",
                $"{found.Count} found, {added} new: {string.Join(", ", fresh.Select(c => $"{c.Notes} {c.Name}"))}");
        }
        finally { await JobGate.CompleteAsync(db, Job, CancellationToken.None); }
    }
}
