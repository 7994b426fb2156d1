/*
 * Splits a PEM bundle from a commercial CA into one leaf certificate and the remaining chain, both
 * returned as PEM text in a SignedCertificate; the DigiCert and Sectigo clients pass their
 * downloaded bundles through it.
 */
namespace QuavoTix.Infrastructure.Services;

/// <summary>Ayrıştırılmış ticari CA yanıtı: yaprak + zincir / decomposed CA bundle: leaf + chain.</summary>
public static class CaBundle
{
    public static Core.Interfaces.SignedCertificate FromPem(string bundle)
    {
        var all = new System.Security.Cryptography.X509Certificates.X509Certificate2Collection();
        // Adding a newline after each END marker pulls apart certificates that arrive glued
        // together on one line, so that each block can be imported.
        all.ImportFromPem(bundle.Replace("-----END CERTIFICATE-----", "-----END CERTIFICATE-----\n"));
        if (all.Count == 0) throw new InvalidOperationException("CA yanıtında sertifika yok / no certificate in the CA response");
        try
        {
            // The leaf is the first certificate whose basic constraints don't mark it as a CA,
            // including one with no such extension; if every certificate is a CA, the first one is
            // used.
            var leaf = all.Cast<System.Security.Cryptography.X509Certificates.X509Certificate2>()
                .FirstOrDefault(c => c.Extensions.OfType<System.Security.Cryptography.X509Certificates.X509BasicConstraintsExtension>().FirstOrDefault()?.CertificateAuthority != true)
                ?? all[0];
            // Every certificate with the leaf's thumbprint is left out, so a repeated leaf never
            // shows up in the chain.
            var chain = string.Concat(all.Cast<System.Security.Cryptography.X509Certificates.X509Certificate2>()
                .Where(c => c.Thumbprint != leaf.Thumbprint)
                .Select(c => c.ExportCertificatePem() + "\n"));
            return new(leaf.ExportCertificatePem() + "\n", chain);
        }
        finally { foreach (var c in all) c.Dispose(); }
    }
}
