using QuavoTix.Core.Enums;

namespace QuavoTix.Core.Entities;

/// <summary>Kurumsal CA siparişi (Sectigo veya DigiCert); CA sertifikayı verince arka planda alınır.</summary>
public class CaOrder
{
    /// <summary>
    /// Key for the background poll that collects the certificate once issued.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Provider { get; set; } = string.Empty; // Sectigo | DigiCert
    public string OrderRef { get; set; } = string.Empty; // sslId (Sectigo) | certificateId (DigiCert)
    public string CommonName { get; set; } = string.Empty;
    public string? Sans { get; set; }
    /// <summary>
    /// The private key is kept here because the CA returns only the certificate.
    /// </summary>
    public string KeyPem { get; set; } = string.Empty; // sipariş için üretilen özel anahtar (PEM)
    public string Status { get; set; } = "pending"; // pending | completed | failed
    public string? Error { get; set; }
    /// <summary>
    /// Request that created this order, if any.
    /// </summary>
    public Guid? RequestId { get; set; }

    /// <summary>Yenileme siparişiyse yerini alacak sertifika (talebin ReplacesCertificateId'siyle aynı).</summary>
    public Guid? ReplacesCertificateId { get; set; }

    /// <summary>Sahiplik (talepten miras alınır).</summary>
    public string? Owner { get; set; }
    public Guid? TeamId { get; set; }

    /// <summary>completed olunca yayımlanan sertifika.</summary>
    public Guid? CertificateId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Last status poll time; null until first checked.
    /// </summary>
    public DateTime? CheckedAt { get; set; }
}
