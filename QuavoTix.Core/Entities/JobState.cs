namespace QuavoTix.Core.Entities;

/// <summary>
/// Zamanlanmış işler için kiralama (lease) kaydı.
/// <para>Lease record for scheduled jobs.</para>
/// </summary>
public class JobState
{
    /// <summary>
    /// Job name key; one lease row per job.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>Kiralamanın bitiş zamanı; geçince alınabilir.</summary>
    public DateTime LeaseUntil { get; set; }
    /// <summary>
    /// Holder of the current lease.
    /// </summary>
    public string? Holder { get; set; }
    /// <summary>
    /// Last run time; null if never run.
    /// </summary>
    public DateTime? LastRunAt { get; set; }
}
