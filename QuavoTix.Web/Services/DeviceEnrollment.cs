using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Data;
using QuavoTix.Infrastructure.Services;

namespace QuavoTix.Web.Services;

/// <summary>
/// Device enrollment with the Internal CA: SCEP (<c>Scep:Enabled</c>, challenge password
/// <c>Scep:ChallengePassword</c>) and EST (<c>Est:Enabled</c>, Basic auth <c>Est:Username</c> /
/// <c>Est:Password</c>). The key stays on the device; every issued certificate goes into the
/// inventory and the audit log.
/// </summary>
public sealed class DeviceEnrollment(IInternalCaService ca, ICertificateService certs, IAuditService audit,
    IConfiguration cfg, ISecretProtector protector)
{
    /// <summary>Validity of enrolled device certificates.</summary>
    public const int ValidityDays = 365;

    public static bool ScepEnabled(IConfiguration cfg) => bool.TryParse(cfg["Scep:Enabled"], out var b) && b;

    public static bool EstEnabled(IConfiguration cfg) => bool.TryParse(cfg["Est:Enabled"], out var b) && b;

    /// <summary>The CA certificate as a certs-only PKCS#7 (EST cacerts); the DER certificate is its only element.</summary>
    public async Task<byte[]> CaCertsAsync()
    {
        using var caCert = await ca.LoadCaAsync();
        return new X509Certificate2Collection(X509CertificateLoader.LoadCertificate(caCert.RawData)).Export(X509ContentType.Pkcs7)!;
    }

    /// <summary>The CA certificate, DER (SCEP GetCACert).</summary>
    public async Task<byte[]> CaCertAsync()
    {
        using var caCert = await ca.LoadCaAsync();
        return caCert.RawData;
    }

    /// <summary>One SCEP PKIOperation: returns the CA-signed CertRep (success or failure).</summary>
    public async Task<byte[]> ScepAsync(byte[] message)
    {
        using var caCert = await ca.LoadCaAsync();
        var outcome = await ScepServer.HandleAsync(message, caCert, p => Matches(cfg["Scep:ChallengePassword"], p),
            csr => IssueAsync(csr, "scep", null));
        if (outcome.Error != null) await audit.LogAsync("enroll.scep.fail", "Certificate", outcome.Error);
        return outcome.Response;
    }

    /// <summary>The EST user name when the Basic <paramref name="authorization"/> header matches the settings, else null.</summary>
    public string? EstUser(string? authorization)
    {
        if (authorization is null || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
        string pair;
        try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..].Trim())); }
        catch (FormatException) { return null; }
        var i = pair.IndexOf(':');
        return i > 0 && pair[..i] == cfg["Est:Username"] && Matches(cfg["Est:Password"], pair[(i + 1)..]) ? pair[..i] : null;
    }

    /// <summary>
    /// EST simpleenroll / simplereenroll: <paramref name="base64Csr"/> is the base64 PKCS#10; returns the
    /// issued certificate as a certs-only PKCS#7. A re-enrollment needs a certificate of this CA with the
    /// same subject that is not revoked (RFC 7030 §4.2.2).
    /// </summary>
    public async Task<byte[]> EstEnrollAsync(string base64Csr, bool reenroll, string user)
    {
        var der = Convert.FromBase64String(base64Csr);
        if (reenroll)
        {
            var csr = CertificateRequest.LoadSigningRequest(der, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.SkipSignatureValidation);
            using var caCert = await ca.LoadCaAsync();
            if (!(await certs.ListAsync()).Any(c => c.Issuer == caCert.Subject && c.Subject == csr.SubjectName.Name && c.RevokedAt == null))
                throw new InvalidOperationException("Yenilenecek sertifika yok / no certificate of this CA to re-enroll for " + csr.SubjectName.Name);
        }
        using var issued = await IssueAsync(new string(PemEncoding.Write("CERTIFICATE REQUEST", der)), reenroll ? "est.reenroll" : "est", user);
        return new X509Certificate2Collection(issued).Export(X509ContentType.Pkcs7)!;
    }

    private async Task<X509Certificate2> IssueAsync(string csrPem, string via, string? user)
    {
        var signed = await ca.SignCsrAsync(csrPem, ValidityDays);
        var x = X509Certificate2.CreateFromPem(signed.CertPem);
        var cert = await certs.CreateAsync(CertificateFacts.Fill(new Certificate
        {
            Name = x.GetNameInfo(X509NameType.SimpleName, false),
            Subject = x.Subject,
            Issuer = x.Issuer,
            SanDomains = string.Join(",", x.Extensions.OfType<X509SubjectAlternativeNameExtension>().SelectMany(e => e.EnumerateDnsNames())),
            Owner = user,
            Source = ca.Source,
            Tags = via,
        }, x));
        await audit.LogAsync("enroll." + via, "Certificate", $"{cert.Subject} {cert.Thumbprint}", user);
        return x;
    }

    private bool Matches(string? stored, string given) => !string.IsNullOrEmpty(stored)
        && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(SecretValue.Open(protector, stored)), Encoding.UTF8.GetBytes(given));
}
