using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using QuavoTix.Core.Services;

namespace QuavoTix.Tests;

public class TlsPostureTests
{
    private static X509Certificate2 SelfSigned(string dnsName, int rsaBits, bool sha1, int notBeforeDays, int notAfterDays)
    {
        using var rsa = RSA.Create(rsaBits);
        var req = new CertificateRequest("CN=posture test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var name in dnsName.Split('|')) san.AddDnsName(name);
        req.CertificateExtensions.Add(san.Build());
        var now = DateTimeOffset.UtcNow;
        // CertificateRequest no longer signs with SHA-1, so a legacy certificate needs its own generator.
        return sha1
            ? req.Create(req.SubjectName, new Sha1RsaGenerator(rsa), now.AddDays(notBeforeDays), now.AddDays(notAfterDays), [1])
            : req.CreateSelfSigned(now.AddDays(notBeforeDays), now.AddDays(notAfterDays));
    }

    // Every certificate here is self-signed, so each one also carries posture.untrusted (-15).
    [Theory]
    [InlineData("a.example.com", "a.example.com", 2048, false, -1, 90, "posture.untrusted", "B")]
    [InlineData("a.example.com|b.example.com", "b.example.com", 2048, false, -1, 90, "posture.untrusted", "B")]
    [InlineData("*.example.com", "x.y.example.com", 2048, false, -1, 90, "posture.hostname,posture.untrusted", "C")]
    [InlineData("a.example.com", "a.example.com", 2048, false, 5, 90, "posture.notYetValid,posture.untrusted", "D")]
    [InlineData("a.example.com", "a.example.com", 1024, true, -1, 10, "posture.expiring,posture.sha1,posture.weakKey,posture.untrusted", "F")]
    [InlineData("a.example.com", "b.example.com", 2048, false, -100, -1, "posture.expired,posture.hostname,posture.untrusted", "F")]
    public void Evaluate_GradesByIssues(string dnsName, string host, int rsaBits, bool sha1, int notBeforeDays, int notAfterDays,
        string issues, string grade)
    {
        using var cert = SelfSigned(dnsName, rsaBits, sha1, notBeforeDays, notAfterDays);

        var r = TlsPosture.Evaluate(cert, host);

        Assert.Equal(issues.Split(','), r.Issues);
        Assert.Equal(grade, r.Grade);
    }

    [Fact]
    public void Evaluate_FlagsMissingIssuerAsPartialChain()
    {
        var now = DateTimeOffset.UtcNow;
        using var caKey = RSA.Create(2048);
        var caReq = new CertificateRequest("CN=Posture Test Root", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = caReq.CreateSelfSigned(now.AddDays(-10), now.AddDays(365));
        using var leafKey = RSA.Create(2048);
        var leafReq = new CertificateRequest("CN=leaf", leafKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("leaf.example.com");
        leafReq.CertificateExtensions.Add(san.Build());
        using var leaf = leafReq.Create(ca, now.AddDays(-1), now.AddDays(90), [7]);

        var r = TlsPosture.Evaluate(leaf, "leaf.example.com");

        Assert.Equal(["posture.partialChain"], r.Issues);
        Assert.Equal("B", r.Grade);
    }

    private sealed class Sha1RsaGenerator(RSA key) : X509SignatureGenerator
    {
        private static readonly byte[] Sha1WithRsa = Convert.FromHexString("300D06092A864886F70D0101050500");

        public override byte[] GetSignatureAlgorithmIdentifier(HashAlgorithmName hashAlgorithm) => Sha1WithRsa;
        public override byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm)
            => key.SignData(data, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
        protected override PublicKey BuildPublicKey() => CreateForRSA(key, RSASignaturePadding.Pkcs1).PublicKey;
    }
}
