using Microsoft.EntityFrameworkCore;
using QuavoTix.Core.Entities;
using QuavoTix.Infrastructure.Data;

namespace QuavoTix.Web.Services;

/// <summary>
/// Database leases (<c>JobStates</c>) so that a scheduled job runs on one instance at a time when
/// several share a database; another instance takes over once the holder's lease runs out.
/// </summary>
public static class JobGate
{
    /// <summary>This instance's name in the lease table.</summary>
    public static string InstanceId { get; } = $"{Environment.MachineName}-{Environment.ProcessId}-{Guid.NewGuid().ToString("N")[..6]}";

    /// <summary>Takes or renews the lease on <paramref name="job"/> for <paramref name="lease"/>; false while another instance holds it.</summary>
    public static async Task<bool> TryAcquireAsync(QuavoTixDbContext db, string job, TimeSpan lease, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        var until = now + lease;
        if (!await db.JobStates.AnyAsync(j => j.Name == job, ct))
        {
            db.JobStates.Add(new JobState { Name = job, Holder = InstanceId, LeaseUntil = until });
            try { await db.SaveChangesAsync(ct); return true; }
            catch (DbUpdateException) { db.ChangeTracker.Clear(); } // another instance inserted first
        }
        // One conditional update, so two instances can't both take an expired lease.
        return await db.JobStates
            .Where(j => j.Name == job && (j.Holder == InstanceId || j.LeaseUntil < now))
            .ExecuteUpdateAsync(u => u.SetProperty(j => j.Holder, InstanceId).SetProperty(j => j.LeaseUntil, until), ct) == 1;
    }

    /// <summary>Records a finished run and releases the lease.</summary>
    public static async Task CompleteAsync(QuavoTixDbContext db, string job, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        await db.JobStates.Where(j => j.Name == job && j.Holder == InstanceId)
            .ExecuteUpdateAsync(u => u.SetProperty(j => j.LastRunAt, now).SetProperty(j => j.LeaseUntil, now), ct);
    }
}
