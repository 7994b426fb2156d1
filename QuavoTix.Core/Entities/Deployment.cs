/*
 * Records one push of a certificate to one target system and its outcome, listed in both
 * Certificate.Deployments and TargetSystem.Deployments.
 */
using QuavoTix.Core.Enums;

namespace QuavoTix.Core.Entities;

public class Deployment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CertificateId { get; set; }
    public Certificate Certificate { get; set; } = null!;
    public Guid TargetSystemId { get; set; }
    public TargetSystem TargetSystem { get; set; } = null!;
    public DeploymentStatus Status { get; set; } = DeploymentStatus.Pending;
    public string? Error { get; set; }
    /// <summary>
    /// Null until set; only CreatedAt and Status get defaults.
    /// </summary>
    public DateTime? DeployedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
