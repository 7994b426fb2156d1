/*
 * Submits certificate signing requests to a Windows AD CS certificate authority by running
 * certreq.exe through an injected process runner, then packages the results as PFX files.
 * IssueAsync creates a 2048-bit RSA key and CSR and calls SignCsrAsync. SignCsrAsync writes the
 * CSR to a temporary directory, runs certreq -submit and hands the output files to Collect. When
 * Collect reports a pending request, IssueAsync stores the private key in the pending directory,
 * named by request ID and protected if a protector was given, then rethrows. RetrieveAsync later
 * runs certreq -retrieve, reloads that key and deletes its file. Both paths end in SaveAsync,
 * which pairs the leaf with the key, appends the chain and writes a timestamped PFX.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using Microsoft.Extensions.Configuration;

namespace QuavoTix.Infrastructure.Services;

/// <summary>
/// İç CA: certreq.exe ile imzalama (Windows ADCS). Bekleyen talep (pending) ⇒
/// anahtar olduğu YERDE (anahtar kopyalanmaz) kalır, requestId'ye bağlanır;
/// yönetici tarafından onaylanınca RetrieveAsync ile alınır. /
/// In-house CA over certreq.exe; pending requests keep the key in place until approved.
/// </summary>
public class AdcsService : IAdcsService, ICsrSigner
{
    private readonly IConfiguration _cfg;
    private readonly IProcessRunner _runner;
    private readonly ISecretProtector? _protector;

    public AdcsService(IConfiguration cfg, IProcessRunner runner, ISecretProtector? protector = null)
    {
        _cfg = cfg;
        _runner = runner;
        _protector = protector;
    }

    public string Source => "adcs";
    /// <summary>
    /// Both conditions must hold: "true" or "True" parses, but a value like "yes" fails TryParse
    /// and disables the service, as does a blank CaConfig.
    /// </summary>
    public bool Enabled => bool.TryParse(_cfg["AdCs:Enabled"], out var b) && b
        && !string.IsNullOrWhiteSpace(_cfg["AdCs:CaConfig"]);

    /// <summary>
    /// Throws only when the key is absent; a present value is trimmed before use.
    /// </summary>
    private string CaConfig => _cfg["AdCs:CaConfig"]?.Trim()
        ?? throw new InvalidOperationException("AdCs:CaConfig ayarlı değil / is not configured.");
    /// <summary>
    /// A missing or whitespace-only setting falls back to the "WebServer" template.
    /// </summary>
    private string Template => string.IsNullOrWhiteSpace(_cfg["AdCs:Template"]) ? "WebServer" : _cfg["AdCs:Template"]!.Trim();
    /// <summary>
    /// Without AdCs:PendingPath this resolves to certs/adcs-pending relative to the working
    /// directory.
    /// </summary>
    private string PendingDir => Path.Combine(_cfg["AdCs:PendingPath"] ?? "certs", "adcs-pending");

    public async Task<SignedCertificate> SignCsrAsync(string csrPem, int validityDays, CancellationToken ct = default)
    {
        if (!Enabled) throw new InvalidOperationException("AD CS etkin değil / AD CS is not enabled.");
        // A unique temp directory per call keeps the fixed file names req.csr, out.cer and out.p7b
        // from colliding between concurrent requests. The finally block removes it only after
        // Collect has read the files into memory.
        var work = Directory.CreateTempSubdirectory("quavotix-adcs-");
        try
        {
            var csr = Path.Combine(work.FullName, "req.csr");
            await File.WriteAllTextAsync(csr, csrPem, ct);
            var cer = Path.Combine(work.FullName, "out.cer");
            var p7b = Path.Combine(work.FullName, "out.p7b");

            // Arguments go in as a list, so the CA config and template are never shell-parsed; the
            // three trailing paths are the input CSR and the two output files Collect inspects.
            var (code, output) = await _runner.RunAsync("certreq.exe",
                new[] { "-submit", "-q", "-config", CaConfig,
                        "-attrib", "CertificateTemplate:" + Template, csr, cer, p7b }, ct);

            return Collect(code, output, cer, p7b);
        }
        finally { work.Delete(recursive: true); }
    }

    public async Task<Certificate> IssueAsync(string subject, string[] sanDomains,
        string outputDir, string pfxPassword, CancellationToken ct = default)
    {
        // Yerel anahtar + CSR oluştur (anahtarı talebe bağlayabilmek için önce yereldir).
        using var key = RSA.Create(2048);
        var req = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The SAN extension is added only when domains are given; an empty array leaves the
        // subject as the sole identity.
        if (sanDomains.Length > 0)
        {
            var san = new SubjectAlternativeNameBuilder();
            foreach (var d in sanDomains) san.AddDnsName(d);
            req.CertificateExtensions.Add(san.Build());
        }

        SignedCertificate signed;
        try
        {
            signed = await SignCsrAsync(req.CreateSigningRequestPem(), validityDays: 0, ct);
        }
        catch (CertificatePendingException ex)
        {
            // Talep beklemede: anahtarı RequestId'ye bağla, çağırana bildir.
            Directory.CreateDirectory(PendingDir);
            // The key must be exported here, inside the using scope, because RetrieveAsync has no
            // other way to pair a later-issued certificate with it.
            var keyPem = new string(PemEncoding.Write("PRIVATE KEY", key.ExportPkcs8PrivateKey()));
            // The file name is the CA request ID, which is what RetrieveAsync looks up; without a
            // protector the PEM is stored as plain text.
            await File.WriteAllTextAsync(Path.Combine(PendingDir, $"{ex.RequestId}.key"),
                _protector?.Protect(keyPem) ?? keyPem, ct);
            // Rethrowing lets the caller read RequestId from the exception and call RetrieveAsync
            // after approval.
            throw;
        }

        return await SaveAsync(signed, key, sanDomains, outputDir, pfxPassword, ct);
    }

    /// <summary>Onaylanmış bekleyen talebin imzalı sertifikasını alır /
    /// Retrieves the signed cert of an approved pending request.</summary>
    public async Task<Certificate> RetrieveAsync(int requestId, string outputDir,
        string pfxPassword, CancellationToken ct = default)
    {
        // Only requests that IssueAsync left pending can be retrieved, since the key file is the
        // precondition.
        var keyFile = Path.Combine(PendingDir, $"{requestId}.key");
        if (!File.Exists(keyFile))
            throw new InvalidOperationException($"Bekleyen talep bulunamadı / No pending request {requestId}.");

        var work = Directory.CreateTempSubdirectory("quavotix-adcs-");
        try
        {
            var cer = Path.Combine(work.FullName, "out.cer");
            var p7b = Path.Combine(work.FullName, "out.p7b");
            var (code, output) = await _runner.RunAsync("certreq.exe",
                new[] { "-retrieve", "-q", "-config", CaConfig, requestId.ToString(), cer, p7b }, ct);

            // If the request is still not approved, Collect throws again before the key file is
            // touched, so a retry remains possible.
            var signed = Collect(code, output, cer, p7b);
            var keyPem = await File.ReadAllTextAsync(keyFile, ct);
            using var key = RSA.Create();
            // Plain PEM begins with "-----", so a file written without a protector loads directly;
            // anything else is passed through Unprotect first.
            key.ImportFromPem((_protector != null && !keyPem.StartsWith("-----", StringComparison.Ordinal))
                ? _protector.Unprotect(keyPem) : keyPem);
            using var leaf = X509Certificate2.CreateFromPem(signed.CertPem);
            // The original SAN list is not stored, so it is rebuilt from the issued certificate;
            // with no SAN extension, a subject CN such as app.example.com yields
            // ["app.example.com"].
            var sans = leaf.Extensions.OfType<X509SubjectAlternativeNameExtension>().SelectMany(e => e.EnumerateDnsNames()).ToArray();
            if (sans.Length == 0 && leaf.GetNameInfo(X509NameType.DnsName, false) is { Length: > 0 } d) sans = [d];

            var cert = await SaveAsync(signed, key, sans, outputDir, pfxPassword, ct);
            // Deleting the key only after the PFX is written means any earlier failure leaves the
            // key available for another attempt.
            File.Delete(keyFile);
            return cert;
        }
        finally { work.Delete(recursive: true); }
    }

    /// <summary>certreq çıktısını imzalı sertifikaya çevirir ya da bekleyen talebi raporlar.
    /// Maps certreq output to a signed cert, or reports a pending request.</summary>
    public static SignedCertificate Collect(int exitCode, string output, string cerPath, string p7bPath)
    {
        // A non-empty .cer file means the certificate was issued, and the exit code is not
        // consulted in that case.
        if (File.Exists(cerPath) && new FileInfo(cerPath).Length > 0)
        {
            using var leaf = LoadCert(File.ReadAllBytes(cerPath));
            var chain = "";
            if (File.Exists(p7bPath))
            {
                var col = new X509Certificate2Collection();
                col.Import(File.ReadAllBytes(p7bPath));
                // The leaf is filtered out by thumbprint so the chain holds only issuer
                // certificates, each followed by a newline.
                chain = string.Concat(col.Cast<X509Certificate2>()
                    .Where(c => c.Thumbprint != leaf.Thumbprint)
                    .Select(c => c.ExportCertificatePem() + "\n"));
                foreach (var c in col) c.Dispose();
            }
            return new SignedCertificate(leaf.ExportCertificatePem() + "\n", chain);
        }

        // Pending needs both a numeric RequestId and a pending phrase. For example, output
        // containing RequestId: "42" and "pending" throws CertificatePendingException(42), while a
        // RequestId without such a phrase falls through to the failure below.
        var m = Regex.Match(output, @"RequestId:\s*""?(\d+)", RegexOptions.IgnoreCase);
        if (m.Success && Regex.IsMatch(output, @"pending|taken under submission|beklemede", RegexOptions.IgnoreCase))
            throw new CertificatePendingException(int.Parse(m.Groups[1].Value));

        // Every remaining case fails, including exit code 0 with no certificate file, and the raw
        // certreq output is kept for diagnosis.
        throw new InvalidOperationException(
            $"AD CS talebi başarısız / request failed (certreq exit {exitCode}): {output.Trim()}");
    }

    private static X509Certificate2 LoadCert(byte[] data)
    {
        // The file is sniffed as text: a PEM header selects the PEM parser, otherwise the bytes
        // are treated as DER.
        var ascii = System.Text.Encoding.ASCII.GetString(data);
        return ascii.Contains("BEGIN CERTIFICATE", StringComparison.Ordinal)
            ? X509Certificate2.CreateFromPem(ascii)
            : new X509Certificate2(data); // binary DER
    }

    private async Task<Certificate> SaveAsync(SignedCertificate signed, RSA key, string[] sans,
        string outputDir, string pfxPassword, CancellationToken ct)
    {
        using var leaf = X509Certificate2.CreateFromPem(signed.CertPem);
        using var withKey = leaf.CopyWithPrivateKey(key);
        var coll = new X509Certificate2Collection { withKey };
        // Chain certificates are imported only when Collect found a .p7b file that contained
        // issuers.
        if (signed.ChainPem.Length > 0) coll.ImportFromPem(signed.ChainPem);
        Directory.CreateDirectory(outputDir);
        // The first SAN names the file, falling back to the subject's simple name. For example,
        // "*.example.com" becomes "_.example.com_" plus a UTC yyyyMMddHHmmss stamp, because '*' is
        // replaced in the file name.
        var name = sans.FirstOrDefault() ?? leaf.GetNameInfo(X509NameType.SimpleName, false);
        var pfxPath = Path.Combine(outputDir, $"{name.Replace('*', '_')}_{DateTime.UtcNow:yyyyMMddHHmmss}.pfx");
        // The PFX holds the leaf with its private key plus any chain certificates, all encrypted
        // with pfxPassword.
        await File.WriteAllBytesAsync(pfxPath,
            coll.Export(X509ContentType.Pfx, pfxPassword), ct);
        return CertificateFacts.Fill(new Certificate
        {
            Name = name,
            Subject = leaf.Subject,
            Issuer = leaf.Issuer,
            SerialNumber = leaf.SerialNumber,
            Thumbprint = leaf.Thumbprint,
            NotBefore = leaf.NotBefore.ToUniversalTime(),
            NotAfter = leaf.NotAfter.ToUniversalTime(),
            PfxPath = pfxPath,
            PfxPassword = pfxPassword,
            SanDomains = string.Join(",", sans),
            Source = Source,
        }, leaf);
    }
}
