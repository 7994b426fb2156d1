using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using QuavoTix.Infrastructure.Services;

namespace QuavoTix.Tests;

public class CaPublicationTests
{
    [Theory]
    [InlineData("0080000000000001", "0080000000000001")]   // 00 is the sign byte before 0x80: kept
    [InlineData("007f01", "7F01")]                         // redundant 00: dropped
    public void BuildCrl_ListsSerialAsDerInteger(string serial, string expected)
    {
        var now = DateTimeOffset.UtcNow;
        using var key = RSA.Create(2048);
        var req = new CertificateRequest("CN=Test CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        using var ca = req.CreateSelfSigned(now.AddDays(-1), now.AddYears(1));

        var crl = CaPublication.BuildCrl(ca, [new(serial, now.AddHours(-1), X509RevocationReason.KeyCompromise)], now, 7);

        Assert.Equal([expected], RevokedSerials(crl));
    }

    // CertificateList ::= SEQUENCE { tbsCertList, signatureAlgorithm, signature }; the revoked list follows
    // version, signature, issuer, thisUpdate and nextUpdate in tbsCertList.
    private static List<string> RevokedSerials(byte[] crl)
    {
        var tbs = new AsnReader(crl, AsnEncodingRules.DER).ReadSequence().ReadSequence();
        tbs.ReadInteger();                                  // version v2
        tbs.ReadSequence();                                 // signature algorithm
        tbs.ReadSequence();                                 // issuer
        tbs.ReadEncodedValue();                             // thisUpdate
        tbs.ReadEncodedValue();                             // nextUpdate
        var entries = tbs.ReadSequence();
        var serials = new List<string>();
        while (entries.HasData)
            serials.Add(Convert.ToHexString(entries.ReadSequence().ReadIntegerBytes().Span));
        return serials;
    }
}
