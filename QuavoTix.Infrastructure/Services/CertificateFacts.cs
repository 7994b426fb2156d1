using System.Security.Cryptography.X509Certificates;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;

namespace QuavoTix.Infrastructure.Services;

/// <summary>Fills what an X.509 certificate itself tells into its inventory record.</summary>
public static class CertificateFacts
{
    /// <summary>Key algorithm and size, signature algorithm, thumbprint, serial, validity and status,
    /// read off <paramref name="cert"/>; returns the same entity.</summary>
    public static Certificate Fill(Certificate entity, X509Certificate2 cert)
    {
        (entity.KeyAlgorithm, entity.KeySize) = KeyOf(cert);
        entity.SignatureAlgorithm = cert.SignatureAlgorithm.FriendlyName ?? cert.SignatureAlgorithm.Value;
        entity.Thumbprint = cert.Thumbprint;
        entity.SerialNumber = cert.SerialNumber;
        entity.NotBefore = cert.NotBefore.ToUniversalTime();
        entity.NotAfter = cert.NotAfter.ToUniversalTime();
        if (entity.Status != CertificateStatus.Revoked)
        {
            var days = (entity.NotAfter - DateTime.UtcNow).TotalDays;
            entity.Status = days < 0 ? CertificateStatus.Expired
                : days <= 30 ? CertificateStatus.Expiring
                : CertificateStatus.Active;
        }
        return entity;
    }

    /// <summary>The public key's algorithm as "RSA", "ECDSA" or "DSA" with its size in bits; (null, null) when unknown.</summary>
    public static (string?, int?) KeyOf(X509Certificate2 cert)
    {
        using (var rsa = cert.GetRSAPublicKey()) if (rsa != null) return ("RSA", rsa.KeySize);
        using (var ec = cert.GetECDsaPublicKey()) if (ec != null) return ("ECDSA", ec.KeySize);
        using (var dsa = cert.GetDSAPublicKey()) if (dsa != null) return ("DSA", dsa.KeySize);
        return (null, null);
    }
}
