using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace QuavoTix.Infrastructure.Services;

/// <summary>
/// Sertifikaya gömülen dağıtım uzantıları (CDP + AIA) ve CA'nın CRL'i için saf yardımcılar /
/// Pure helpers for distribution extensions and building the CA CRL.
/// </summary>
public static class CaPublication
{
    public const string CrlPath = "/pki/crl";
    public const string OcspPath = "/pki/ocsp";
    public const string CaCertPath = "/pki/ca.cer";

    /// <summary>
    /// Dağıtım URL'i boşsa uzantı eklenmez. /
    /// Emits nothing when there is no public base URL.
    /// </summary>
    public static IEnumerable<X509Extension> DistributionExtensions(string? publicUrl)
    {
        if (string.IsNullOrWhiteSpace(publicUrl)) yield break;
        var b = publicUrl.TrimEnd('/');
        yield return CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(new[] { b + CrlPath });
        yield return new X509AuthorityInformationAccessExtension(
            ocspUris: new[] { b + OcspPath }, caIssuersUris: new[] { b + CaCertPath });
    }

    /// <summary>Seri hex'ini gereksiz baştaki sıfır baytlarından arındırır (tam eşleşme için) /
    /// Strip redundant leading zero bytes for exact matching; a 00 sign byte before a byte of 80 or more stays.</summary>
    public static string NormalizeSerial(string hex)
    {
        var s = hex.Trim().ToUpperInvariant();
        while (s.Length > 2 && s.StartsWith("00", StringComparison.Ordinal) && s[2] < '8') s = s[2..];
        return s;
    }

    public static X509RevocationReason? ParseReason(string? key) =>
        Enum.TryParse<X509RevocationReason>(key, ignoreCase: true, out var r) ? r : null;

    /// <summary>Verilen iptaller + CA anahtarından CA-imzalı bir CRL üretir /
    /// Build a CA-signed CRL from revocation entries.</summary>
    public static byte[] BuildCrl(X509Certificate2 caWithKey, IEnumerable<Revoked> revoked,
        DateTimeOffset now, int validityDays)
    {
        var builder = new CertificateRevocationListBuilder();
        foreach (var r in revoked)
            builder.AddEntry(Convert.FromHexString(NormalizeSerial(r.SerialHex)),
                             r.RevokedAt, r.Reason);
        return builder.Build(
            caWithKey,
            crlNumber: new BigInteger(now.ToUnixTimeSeconds()),
            nextUpdate: now.AddDays(validityDays),
            hashAlgorithm: HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1,
            thisUpdate: now);
    }

    /// <summary>Bir iptal girdisi / A revocation entry.</summary>
    public sealed record Revoked(string SerialHex, DateTimeOffset RevokedAt,
                                 X509RevocationReason? Reason);
}
