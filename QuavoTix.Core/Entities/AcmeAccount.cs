namespace QuavoTix.Core.Entities;

/// <summary>
/// Client-side ACME account used to request certificates from an external CA.
/// </summary>
public class AcmeAccount
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Email { get; set; } = string.Empty;

    /// <summary>Let's Encrypt (staging/production) or any ACME-compliant CA directory URL.</summary>
    public string ServerUrl { get; set; } = "https://acme-v02.api.letsencrypt.org/directory";

    /// <summary>Account key in PEM format, persisted.</summary>
    public string AccountKeyPem { get; set; } = string.Empty;

    /// <summary>Zero-Ssl gibi EAB isteyen CA'ler için External Account Binding (HMAC). Diğerlerinde boş.</summary>
    public string? EabKid { get; set; }
    /// <summary>
    /// HMAC key paired with EabKid; both are null for CAs that do not require EAB.
    /// </summary>
    public string? EabKey { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Certificates issued under this account.
    /// </summary>
    public ICollection<Certificate> Certificates { get; set; } = new List<Certificate>();
}
