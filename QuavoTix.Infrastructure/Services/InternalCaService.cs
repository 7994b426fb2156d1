using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using QuavoTix.Core.Services;
using Microsoft.Extensions.Configuration;

namespace QuavoTix.Infrastructure.Services;

/// <summary>
/// Small lab CA. Runs either:
///   • PFX mode  — creates/uses ca\root.pfx (default)
///   • CNG mode  — "InternalCa:KeyStorage": "cng"; the root key lives in a CNG key
///     container and only the public ca\root.cer is on disk. No PFX password exists.
/// </summary>
public class InternalCaService : IInternalCaService, ICsrSigner
{
    internal const string LegacyCaPassword = "changeit";
    private readonly IConfiguration _cfg;
    private readonly ISecretProtector? _protector;

    public const string CodeSigningSource = "codesign";

    public InternalCaService(IConfiguration cfg, ISecretProtector? protector = null)
    {
        _cfg = cfg;
        _protector = protector;
    }

    // ---------- paths / mode ----------

    private string CaDir => _cfg["InternalCa:Path"] ?? "ca";

    /// <summary>
    /// Password configured deliberately (appsettings / env var). When set, it takes
    /// precedence and no on-disk password file is written. Null otherwise.
    /// </summary>
    private string? ConfiguredPassword =>
        !string.IsNullOrWhiteSpace(_cfg["InternalCa:Password"]) ? _cfg["InternalCa:Password"] : null;

    private string CaPfxPath  => Path.Combine(CaDir, "root.pfx");
    private string CaPassPath => Path.Combine(CaDir, "root.pass");
    private string CaCerPath  => Path.Combine(CaDir, "root.cer");

    private bool UseCng => string.Equals(_cfg["InternalCa:KeyStorage"], "cng", StringComparison.OrdinalIgnoreCase);

    private string CngProviderName => !string.IsNullOrWhiteSpace(_cfg["InternalCa:CngProvider"])
        ? _cfg["InternalCa:CngProvider"]! : "Microsoft Software Key Storage Provider";

    private string CngKeyName => !string.IsNullOrWhiteSpace(_cfg["InternalCa:CngKeyName"])
        ? _cfg["InternalCa:CngKeyName"]! : "QuavoTix-InternalCA";

    private bool CngMachineKey => !string.Equals(_cfg["InternalCa:CngScope"], "user", StringComparison.OrdinalIgnoreCase);

    public string KeyStorageDescription =>
        !File.Exists(CaCerPath)
            ? (!File.Exists(CaPfxPath) && UseCng ? "CNG · " + CngProviderName : "PFX")
            : "CNG · " + CngProviderName + " · " + CngKeyName;

    private ISecretProtector Protector => _protector
        ?? throw new InvalidOperationException("InternalCa:Password must be configured when no secret protector is available.");

    /// <summary>
    /// The password for a protected root.pfx, or null when none is available. A password
    /// configured deliberately (appsettings / env) wins and no on-disk password file is
    /// consulted. Otherwise the auto-generated password stored in root.pass is the fallback.
    /// </summary>
    private string? StoredPassword()
    {
        if (ConfiguredPassword is not null) return ConfiguredPassword;
        if (!File.Exists(CaPassPath)) return null;
        return Protector.Unprotect(File.ReadAllText(CaPassPath));
    }

    private string NewStoredPassword()
    {
        // A deliberately configured password is used as-is and never written to disk.
        if (ConfiguredPassword is not null) return ConfiguredPassword;

        var password = SecretGenerator.NewPassword(24);
        File.WriteAllText(CaPassPath, Protector.Protect(password));
        return password;
    }

    private string CaPassword => StoredPassword()
                                 ?? throw new InvalidOperationException("Internal CA password not found.");

    // ---------------- CA creation / loading ----------------

    public Task<bool> IsConfiguredAsync(CancellationToken ct = default) =>
        Task.FromResult(File.Exists(CaPfxPath) || File.Exists(CaCerPath));

    public Task EnsureCaAsync(CancellationToken ct = default)
    {
        if (File.Exists(CaPfxPath))
        {
            if (StoredPassword() is null) MigrateLegacyCa();
            return Task.CompletedTask;
        }
        if (File.Exists(CaCerPath)) return Task.CompletedTask;      // CNG mode: already bootstrapped

        Directory.CreateDirectory(CaDir);

        if (UseCng)
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("CNG anahtar deposu yalnız Windows'ta / CNG key storage is Windows-only.");

            using var rsa = OpenOrCreateCngKey();
            using var cert = SelfSign(rsa);
            File.WriteAllBytes(CaCerPath, cert.Export(X509ContentType.Cert));
            return Task.CompletedTask;
        }

        using var key = RSA.Create(4096);
        using var caCert = SelfSign(key);
        var pfx = caCert.Export(X509ContentType.Pfx, NewStoredPassword());
        File.WriteAllBytes(CaPfxPath, pfx);
        return Task.CompletedTask;
    }

    private static X509Certificate2 SelfSign(RSA key)
    {
        var req = new CertificateRequest("CN=QuavoTix Internal CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        return req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private RSA OpenOrCreateCngKey()
    {
        var provider = new CngProvider(CngProviderName);
        var scope    = CngMachineKey ? CngKeyOpenOptions.MachineKey : CngKeyOpenOptions.None;

        if (CngKey.Exists(CngKeyName, provider, scope))
            return new RSACng(CngKey.Open(CngKeyName, provider, scope));

        var creation = new CngKeyCreationParameters
        {
            Provider = provider,
            ExportPolicy = CngExportPolicies.None,                 // private key can never leave the KSP
            // UI paths may keep this service on the HTTP request thread. A UI-protected
            // CNG key would wait for a prompt that nobody can see in a headless process.
            KeyCreationOptions = CngMachineKey ? CngKeyCreationOptions.MachineKey : CngKeyCreationOptions.None,
            KeyUsage     = CngKeyUsages.AllUsages,
        };
        creation.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(4096), CngPropertyOptions.None));

        return new RSACng(CngKey.Create(CngAlgorithm.Rsa, CngKeyName, creation));
    }

    // ---------------- signing identity ----------------

    public async Task<X509Certificate2> LoadCaAsync(CancellationToken ct = default)
    {
        await EnsureCaAsync(ct);

        if (File.Exists(CaPfxPath))
            return new X509Certificate2(await File.ReadAllBytesAsync(CaPfxPath, ct), CaPassword,
                X509KeyStorageFlags.EphemeralKeySet);

        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("CNG anahtar deposu yalnız Windows'ta / CNG key storage is Windows-only.");

        using var pub = new X509Certificate2(CaCerPath);
        using var key = OpenOrCreateCngKey();
        return pub.CopyWithPrivateKey(key);
    }

    /// <summary>
    /// Older builds wrote every CA key with the well-known password "changeit". Such
    /// a root.pfx is transparently re-wrapped under a secure password before first use,
    /// leaving the public certificate (and everything already issued) untouched.
    /// </summary>
    private void MigrateLegacyCa()
    {
        using var cert = new X509Certificate2(CaPfxPath, LegacyCaPassword,
            X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
        var migrated = cert.Export(X509ContentType.Pfx, NewStoredPassword());
        File.WriteAllBytes(CaPfxPath, migrated);
    }

    // ---------------- issuance — server-generated key ----------------

    public async Task<Certificate> IssueAsync(string subject, string[] sanDomains, int validityDays,
        string outputDir, string pfxPassword, CancellationToken ct = default)
    {
        using var caCert = await LoadCaAsync(ct);
        using var caKey = caCert.GetRSAPrivateKey();
        using var leafRsa = RSA.Create(2048);

        var req = new CertificateRequest(subject, leafRsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var d in sanDomains) san.AddDnsName(d);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false)); // server auth
        // So a leaf that is copied away on its own still knows where to check for revocation.
        foreach (var ext in CaPublication.DistributionExtensions(PublicUrl)) req.CertificateExtensions.Add(ext);

        var serial = new byte[20];
        RandomNumberGenerator.Fill(serial); serial[0] &= 0x7F;
        var generator = X509SignatureGenerator.CreateForRSA(caKey!, RSASignaturePadding.Pkcs1);
        using var leafCert = req.Create(caCert.SubjectName, generator,
            DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(validityDays), serial);

        using var leafWithKey = leafCert.CopyWithPrivateKey(leafRsa);
        var pfx = leafWithKey.Export(X509ContentType.Pfx, pfxPassword);

        Directory.CreateDirectory(outputDir);
        var pfxPath = Path.Combine(outputDir, $"{FileNamePart(sanDomains.FirstOrDefault() ?? subject)}_{DateTime.UtcNow:yyyyMMddHHmmss}.pfx");
        await File.WriteAllBytesAsync(pfxPath, pfx, ct);

        return CertificateFacts.Fill(new Certificate
        {
            Name = sanDomains.FirstOrDefault() ?? subject,
            Subject = leafCert.Subject,
            Issuer = caCert.Subject,
            SerialNumber = leafCert.SerialNumber,
            Thumbprint = leafCert.Thumbprint,
            NotBefore = leafCert.NotBefore.ToUniversalTime(),
            NotAfter = leafCert.NotAfter.ToUniversalTime(),
            IsAcme = false,
            PfxPath = pfxPath,
            PfxPassword = pfxPassword,
            SanDomains = string.Join(",", sanDomains),
            Source = Source,
        }, leafCert);
    }

    private static string FileNamePart(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    /// <summary>
    /// Catalog label for certificates issued by this CA. It says nothing about the
    /// storage backend: PFX-backed and CNG-backed roots produce the same kind of certificate.
    /// </summary>
    public string Source => "internalca";

    public async Task<Certificate> IssueCodeSigningAsync(string subject, int validityDays,
        string outputDir, string pfxPassword, CancellationToken ct = default)
    {
        using var caCert = await LoadCaAsync(ct);
        using var caKey = caCert.GetRSAPrivateKey();
        using var key = RSA.Create(3072);

        var req = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.3") }, true)); // codeSigning
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(caCert, true, false));
        foreach (var ext in CaPublication.DistributionExtensions(PublicUrl)) req.CertificateExtensions.Add(ext);

        var serial = new byte[20];
        RandomNumberGenerator.Fill(serial); serial[0] &= 0x7F;
        var generator = X509SignatureGenerator.CreateForRSA(caKey!, RSASignaturePadding.Pkcs1);
        var notAfter = DateTimeOffset.UtcNow.AddDays(validityDays);
        if (notAfter > caCert.NotAfter) notAfter = caCert.NotAfter;
        using var cert = req.Create(caCert.SubjectName, generator,
            DateTimeOffset.UtcNow.AddMinutes(-5), notAfter, serial);

        using var withKey = cert.CopyWithPrivateKey(key);
        // Package the CA certificate with the leaf so the PFX is self-contained.
        using var caCopy = new X509Certificate2(caCert.RawData);
        var chain = new X509Certificate2Collection { withKey, caCopy };
        var pfx = chain.Export(X509ContentType.Pfx, pfxPassword);

        Directory.CreateDirectory(outputDir);
        var simple = cert.GetNameInfo(X509NameType.SimpleName, false);
        var pfxPath = Path.Combine(outputDir,
            $"codesign_{new string(simple.Where(char.IsLetterOrDigit).ToArray())}_{DateTime.UtcNow:yyyyMMddHHmmss}.pfx");
        await File.WriteAllBytesAsync(pfxPath, pfx!, ct);

        return CertificateFacts.Fill(new Certificate
        {
            Name = simple,
            Subject = cert.Subject,
            Issuer = caCert.Subject,
            SerialNumber = cert.SerialNumber,
            Thumbprint = cert.Thumbprint,
            NotBefore = cert.NotBefore.ToUniversalTime(),
            NotAfter = cert.NotAfter.ToUniversalTime(),
            PfxPath = pfxPath,
            PfxPassword = pfxPassword,
            Source = CodeSigningSource,
            Tags = CodeSigningSource
        }, cert);
    }

    // ---------------- issuance — signing a client CSR ----------------

    private string? PublicUrl => _cfg["InternalCa:PublicUrl"];

    /// <summary>
    /// Signs a PKCS#10 CSR with the internal CA, keeping the subject, SAN and public key
    /// exactly as requested.
    /// </summary>
    public async Task<SignedCertificate> SignCsrAsync(string csrPem, int validityDays, CancellationToken ct = default)
    {
        using var caCert = await LoadCaAsync(ct);
        using var caKey = caCert.GetRSAPrivateKey();

        using var signed = SignRequest(csrPem, caCert, caKey!, validityDays, PublicUrl).Cert;
        return new SignedCertificate(signed.ExportCertificatePem() + "\n", caCert.ExportCertificatePem() + "\n");
    }

    /// <summary>
    /// Signs the CSR with the CA certificate's exact subject and builds fresh TLS leaf
    /// extensions. Public key, subject and SAN come from the CSR.
    /// </summary>
    public static (X509Certificate2 Cert, CertificateRequest Request) SignRequest(
        string csrPem, X509Certificate2 caCert, RSA caKey, int validityDays, string? publicUrl = null)
    {
        CertificateRequest req;
        try
        {
            req = CertificateRequest.LoadSigningRequestPem(csrPem, HashAlgorithmName.SHA256,
                CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions, RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException ex)
        {
            throw new InvalidOperationException("Geçersiz CSR / Invalid CSR: " + ex.Message, ex);
        }

        // Replace CSR-provided leaf extensions with the CA's own constraints. Keep the
        // requested names; everything else is recomputed so the CSR cannot leave a stale
        // extension behind or inject a caller-controlled BasicConstraints value.
        var sanExtensions = req.CertificateExtensions
            .Where(e => e.Oid?.Value == "2.5.29.17")
            .ToList();
        req.CertificateExtensions.Clear();
        foreach (var extension in sanExtensions)
            req.CertificateExtensions.Add(extension);

        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1"), new("1.3.6.1.5.5.7.3.2") }, false)); // server + client auth
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(caCert, true, false));
        foreach (var ext in CaPublication.DistributionExtensions(publicUrl)) req.CertificateExtensions.Add(ext);

        var serial = new byte[20];
        RandomNumberGenerator.Fill(serial); serial[0] &= 0x7F;
        var generator = X509SignatureGenerator.CreateForRSA(caKey, RSASignaturePadding.Pkcs1);
        var notAfter = DateTimeOffset.UtcNow.AddDays(validityDays);
        if (notAfter > caCert.NotAfter) notAfter = caCert.NotAfter;

        var cert = req.Create(caCert.SubjectName, generator,
            DateTimeOffset.UtcNow.AddMinutes(-5), notAfter, serial);
        return (cert, req);
    }
}
