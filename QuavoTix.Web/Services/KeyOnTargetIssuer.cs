using System.Security.Cryptography.X509Certificates;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using QuavoTix.Core.Services;
using QuavoTix.Infrastructure.Services;

namespace QuavoTix.Web.Services;

/// <summary>
/// Issues a certificate whose private key is generated on the target and never leaves it: the
/// target's connector makes the key and CSR, the chosen signer (Internal CA, or AD CS when licensed)
/// signs it, and the connector installs the certificate and chain (test + reload, rolled back on failure).
/// </summary>
public sealed class KeyOnTargetIssuer(ITargetSystemService targets, IConnectorFactory connectors, IEnumerable<ICsrSigner> signers,
    ILicenseService license, ICertificateService certs, IAuditService audit)
{
    /// <summary>The SSH web-server types whose connector drives the CSR flow into its certificate and key paths.</summary>
    public static readonly TargetType[] SupportedTypes =
        [TargetType.LinuxNginx, TargetType.LinuxApache, TargetType.Tomcat, TargetType.Traefik, TargetType.Caddy];

    /// <summary>Runs the flow on <paramref name="targetId"/> and returns the new inventory row.</summary>
    public async Task<Certificate> IssueAsync(Guid targetId, string commonName, string[] sans, string issuer, int validityDays,
        string? user, CancellationToken ct = default)
    {
        var target = await targets.GetAsync(targetId, ct) ?? throw new InvalidOperationException("Hedef bulunamadı / target not found.");
        if (!SupportedTypes.Contains(target.Type) || connectors.Get(target.Type) is not ICsrCapableConnector connector)
            throw new InvalidOperationException("Bu hedef türü CSR akışını desteklemiyor / this target type has no CSR flow: " + target.Type);
        if (issuer == LicenseFeatures.Adcs && !license.Has(LicenseFeatures.Adcs))
            throw new InvalidOperationException("AD CS lisansı yok / AD CS is not licensed.");
        var signer = signers.FirstOrDefault(s => s.Source == issuer)
            ?? throw new InvalidOperationException("Bilinmeyen yayıncı / unknown issuer: " + issuer);

        var csr = await connector.CreateCsrAsync(target, commonName, sans, ct);
        var signed = await signer.SignCsrAsync(csr, validityDays, ct);
        await connector.InstallSignedAsync(target, signed.CertPem, signed.ChainPem, ct);

        using var x = X509Certificate2.CreateFromPem(signed.CertPem);
        var cert = await certs.CreateAsync(CertificateFacts.Fill(new Certificate
        {
            Name = commonName,
            Subject = x.Subject,
            Issuer = x.Issuer,
            SanDomains = string.Join(",", sans.Prepend(commonName).Distinct(StringComparer.OrdinalIgnoreCase)),
            Owner = user,
            Source = signer.Source,
            KeyOnTarget = true,
            CsrTargetId = target.Id,
            TeamId = target.TeamId,
        }, x), ct);
        await audit.LogAsync("kot.issue", "Certificate", $"{cert.Name} -> {target.Name} via {issuer}", user);
        return cert;
    }
}
