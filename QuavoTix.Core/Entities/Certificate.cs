/*
 * Certificate inventory record holding identity, validity window, status and key metadata, with
 * links to its issuing ACME account, its deployments to target systems and its renewal jobs.
 * Deployment and RenewalJob each point back here through CertificateId.
 */
using QuavoTix.Core.Enums;

namespace QuavoTix.Core.Entities;

public class Certificate
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    public string? SanDomains { get; set; }
    public string? Owner { get; set; }
    public string? Tags { get; set; }
    /// <summary>
    /// SerialNumber and Thumbprint have no real default; null! only silences the nullable warning,
    /// so every creator must assign them.
    /// </summary>
    public string SerialNumber { get; set; } = null!;
    public string Thumbprint { get; set; } = null!;
    public DateTime NotBefore { get; set; }
    public DateTime NotAfter { get; set; }
    public CertificateStatus Status { get; set; }

    /// <summary>Sertifikanın kaynağı (varsayılan "manual").</summary>
    public string Source { get; set; } = "manual";

    public bool KeyOnTarget { get; set; }
    public bool IsAcme { get; set; }
    /// <summary>
    /// AcmeAccountId and AcmeAccount form one link, whose reverse side is AcmeAccount.Certificates.
    /// </summary>
    public Guid? AcmeAccountId { get; set; }
    public AcmeAccount? AcmeAccount { get; set; }
    public string? PfxPath { get; set; }
    public string? PfxPassword { get; set; }
    public string? Notes { get; set; }
    public DateTime? RevokedAt { get; set; }
    public string? RevokeReason { get; set; }

    public Guid? CsrTargetId { get; set; }

    /// <summary>Anahtar algoritması meta verisi. Null = bilinmiyor.</summary>
    public string? KeyAlgorithm { get; set; }

    /// <summary>Anahtar boyutu (bit). Null = bilinmiyor.</summary>
    public int? KeySize { get; set; }

    /// <summary>Sertifikayı imzalayan algoritma adı (ör. "sha256WithRSAEncryption"). Null = bilinmiyor.</summary>
    public string? SignatureAlgorithm { get; set; }
    public Guid? TeamId { get; set; }
    /// <summary>
    /// Whole days left, recomputed from UtcNow on each read and truncated toward zero: 36 hours
    /// ahead gives 1, and 12 hours past gives 0.
    /// </summary>
    public int DaysRemaining => (int)(NotAfter - DateTime.UtcNow).TotalDays;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public ICollection<Deployment> Deployments { get; set; } = new List<Deployment>();
    public ICollection<RenewalJob> RenewalJobs { get; set; } = new List<RenewalJob>();
}
