namespace QuavoTix.Core.Entities;

/// <summary>Sipariş: pending → ready (CSR ile) → valid (sertifika) / invalid.</summary>
public class AcmeServerOrder
{
    /// <summary>
    /// Order states move as in the type summary; processing sits between ready and valid.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Siparişi veren hesabın Id'si.</summary>
    public Guid AccountId { get; set; }

    /// <summary>JSON dizisi: ["example.com","www.example.com"].</summary>
    public string Identifiers { get; set; } = string.Empty;

    /// <summary>pending | ready | processing | valid | invalid.</summary>
    public string Status { get; set; } = "pending";
    /// <summary>
    /// Order lifetime end, in UTC like the other times.
    /// </summary>
    public DateTime Expires { get; set; }

    /// <summary>Yayımlanan sertifika (PEM).</summary>
    public string? CertPem { get; set; }

    /// <summary>valid olduğunda yayımlanan sertifika kaydının Id'si.</summary>
    public Guid? CertificateId { get; set; }

    /// <summary>invalid nedeni.</summary>
    public string? Error { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>Alan adı yetkilendirmesi (RFC 8555): token'lı http-01/dns-01 sınaması.</summary>
public class AcmeServerAuthz
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Owning order; one authorization per identifier.
    /// </summary>
    public Guid OrderId { get; set; }

    /// <summary>Tanımlayıcı (ör. example.com).</summary>
    public string Domain { get; set; } = string.Empty;

    /// <summary>Wildcard (*.example.com) yetki.</summary>
    public bool Wildcard { get; set; }

    /// <summary>pending | valid | invalid.</summary>
    public string Status { get; set; } = "pending";

    /// <summary>Sınama token'ı (base64url).</summary>
    public string Token { get; set; } = string.Empty;
    /// <summary>
    /// Authorization lifetime end.
    /// </summary>
    public DateTime Expires { get; set; }

    /// <summary>valid olduğunda sınamanın doğrulandığı kanal (http-01|dns-01).</summary>
    public string? ValidatedBy { get; set; }

    /// <summary>valid olduğunda doğrulama zamanı.</summary>
    public DateTime? Validated { get; set; }

    /// <summary>invalid nedeni.</summary>
    public string? Error { get; set; }
}
