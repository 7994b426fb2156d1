using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Services;

namespace QuavoTix.Web.Services;

/// <summary>
/// Code signing and the SSH CA: their on/off settings (<c>CodeSigning:Enabled</c>, <c>SshCa:Enabled</c>,
/// both off by default), and the signatures the code-signing API makes with a code-signing
/// certificate's PFX. The key never leaves the server; every signature is audited.
/// </summary>
public static class CodeSigning
{
    public static bool Enabled(IConfiguration cfg) => bool.TryParse(cfg["CodeSigning:Enabled"], out var b) && b;

    public static bool SshCaEnabled(IConfiguration cfg) => bool.TryParse(cfg["SshCa:Enabled"], out var b) && b;

    /// <summary>
    /// Signs with the code-signing certificate <paramref name="id"/>: with <paramref name="cms"/> a
    /// detached CMS signature (SHA-256, chain included) over the content, otherwise a PKCS#1 signature
    /// over a SHA-256/384/512 digest. Throws <see cref="KeyNotFoundException"/> when the id is not a
    /// valid code-signing certificate and <see cref="ArgumentException"/> for a digest of another length.
    /// </summary>
    public static async Task<byte[]> SignAsync(ICertificateService certs, IAuditService audit, Guid id, byte[] input, bool cms, string? user)
    {
        var cert = await certs.GetAsync(id);
        if (cert is not { Source: InternalCaService.CodeSigningSource, PfxPath: { } pfx } || cert.Status == CertificateStatus.Revoked
            || cert.NotAfter < DateTime.UtcNow || !File.Exists(pfx))
            throw new KeyNotFoundException("Kod imzalama sertifikası yok / no valid code-signing certificate " + id);
        var all = X509CertificateLoader.LoadPkcs12CollectionFromFile(pfx, cert.PfxPassword, X509KeyStorageFlags.EphemeralKeySet);
        var key = all.First(c => c.HasPrivateKey);
        byte[] signature;
        if (cms)
        {
            var signed = new SignedCms(new ContentInfo(input), detached: true);
            var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, key)
            {
                DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"),
                IncludeOption = X509IncludeOption.EndCertOnly,
            };
            signer.Certificates.AddRange(new X509Certificate2Collection(all.Where(c => !c.HasPrivateKey).ToArray()));
            signer.SignedAttributes.Add(new Pkcs9SigningTime());
            signed.ComputeSignature(signer);
            signature = signed.Encode();
        }
        else
        {
            var hash = input.Length switch
            {
                32 => HashAlgorithmName.SHA256,
                48 => HashAlgorithmName.SHA384,
                64 => HashAlgorithmName.SHA512,
                _ => throw new ArgumentException("Özet SHA-256/384/512 olmalı / the digest must be SHA-256, SHA-384 or SHA-512."),
            };
            using var rsa = key.GetRSAPrivateKey()!;
            signature = rsa.SignHash(input, hash, RSASignaturePadding.Pkcs1);
        }
        await audit.LogAsync(cms ? "codesign.cms" : "codesign.digest", "Certificate",
            $"{cert.Name} {cert.Thumbprint} {Convert.ToHexString(cms ? SHA256.HashData(input) : input)}", user);
        return signature;
    }
}
