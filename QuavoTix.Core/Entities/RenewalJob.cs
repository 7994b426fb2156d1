/*
 * One renewal attempt for a certificate, listed in Certificate.RenewalJobs and created with Status
 * Scheduled.
 */
using QuavoTix.Core.Enums;

namespace QuavoTix.Core.Entities;

public class RenewalJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CertificateId { get; set; }
    public Certificate Certificate { get; set; } = null!;
    public RenewalStatus Status { get; set; } = RenewalStatus.Scheduled;
    /// <summary>
    /// ScheduledAt has no initializer, so it is DateTime.MinValue unless assigned; StartedAt stays
    /// null until set.
    /// </summary>
    public DateTime ScheduledAt { get; set; }
    public DateTime? StartedAt { get; set; }

    /// <summary>Bitiş zamanı (Success/Failed).</summary>
    public DateTime? CompletedAt { get; set; }

    /// <summary>Sonuç bilgisi.</summary>
    public string? Result { get; set; }
    public string? Error { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
