using QuavoTix.Core.Enums;

namespace QuavoTix.Core.Entities;

/// <summary>
/// Sertifika talebi: oluştur → [onay] → üret → (hedefe dağıt).
/// <para>Certificate request lifecycle: create, optional approval, generate, deploy.</para>
/// </summary>
public class CertRequest
{
    /// <summary>
    /// Request record.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>Talep eden kişi/token (denetim).</summary>
    public string RequestedBy { get; set; } = "";
    public DateTime RequestedAt { get; set; } = DateTime.UtcNow;

    public string CommonName { get; set; } = "";
    public string? Sans { get; set; }
    /// <summary>
    /// Issuer key; defaults to the internal CA.
    /// </summary>
    public string Issuer { get; set; } = "internalca";
    public Guid? AcmeAccountId { get; set; } // Issuer=acme ise
    /// <summary>
    /// Requested lifetime in days; defaults to 90.
    /// </summary>
    public int ValidityDays { get; set; } = 90; // gün

    /// <summary>Yenileme talebiyse yerini alacak sertifikanın Id'si.</summary>
    public Guid? ReplacesCertificateId { get; set; }
    public Guid? TeamId { get; set; }
    /// <summary>
    /// If set, the issued certificate is deployed to this target.
    /// </summary>
    public Guid? TargetId { get; set; } // doğrudan dağıt (opsiyonel)
    public string? Owner { get; set; }
    public string? Justification { get; set; }
    public string? PolicyNotes { get; set; }

    /// <summary>İş biletleme / değişim kaydı referansı (ör. ServiceNow CHG numarası).</summary>
    public string? TicketRef { get; set; }

    /// <summary>Talebin durumu.</summary>
    public CertRequestStatus Status { get; set; } = CertRequestStatus.Pending;
    /// <summary>
    /// Reviewer fields are filled on approval or rejection.
    /// </summary>
    public string? ReviewedBy { get; set; }
    public DateTime? ReviewedAt { get; set; }
    public string? ReviewComment { get; set; }
    /// <summary>
    /// Set once issued.
    /// </summary>
    public Guid? CertificateId { get; set; } // üretildikten sonra
    public string? Error { get; set; }
}
