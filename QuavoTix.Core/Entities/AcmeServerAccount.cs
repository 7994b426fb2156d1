namespace QuavoTix.Core.Entities;

/// <summary>
/// ACME hesabı: istemcinin hesap anahtarının açık (public) JWK'siyle oluşur.
/// <para>ACME account created from the client's public account JWK.</para>
/// </summary>
public class AcmeServerAccount
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Thumbprint of the client key, used to find the account from a signed request.
    /// </summary>
    public string KeyThumbprint { get; set; } = string.Empty;   // JWK RFC 7638 thumbprint
    /// <summary>
    /// The client's public JWK as JSON; only the public key is stored.
    /// </summary>
    public string JwkJson { get; set; } = string.Empty;

    /// <summary>İstemcinin gösterdiği iletişim adresi (zorunlu değil).</summary>
    public string? Contact { get; set; }

    /// <summary>EAB anahtar kimliği (varsa).</summary>
    public string? EabKid { get; set; }

    /// <summary>valid | revoked.</summary>
    public string Status { get; set; } = "valid";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
