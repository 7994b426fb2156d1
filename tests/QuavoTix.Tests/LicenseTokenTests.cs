using System.Security.Cryptography;
using System.Text;
using QuavoTix.Core.Services;

namespace QuavoTix.Tests;

public class LicenseTokenTests
{
    // A key pair made for the test only; it signs nothing outside this class.
    private static readonly ECDsa Issuer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly byte[] IssuerPublic = Issuer.ExportSubjectPublicKeyInfo();

    private static readonly LicenseInfo Licence = new("L-1", "Acme", "ops@acme.test", "Standard",
        ["reports"], new DateOnly(2026, 1, 1), new DateOnly(2027, 1, 1));

    [Fact]
    public void Verify_ReturnsTheSignedFields()
    {
        var info = LicenseToken.Verify(LicenseToken.Create(Licence, Issuer), IssuerPublic);

        Assert.Equal(("L-1", "Standard", new DateOnly(2027, 1, 1)), (info.Id, info.Edition, info.Expires));
        Assert.Equal(["reports"], info.Features);
    }

    [Fact]
    public void Verify_RefusesTamperedPayload()
    {
        var token = LicenseToken.Create(Licence, Issuer);
        var signature = token[(token.LastIndexOf('.') + 1)..];
        var original = Encoding.UTF8.GetString(Base64Url.Decode(token[LicenseToken.Prefix.Length..token.LastIndexOf('.')]));
        var forged = original.Replace("\"Standard\"", "\"Enterprise\"").Replace("[\"reports\"]", "[\"*\"]");
        Assert.NotEqual(original, forged);

        var tampered = LicenseToken.Prefix + Base64Url.Encode(Encoding.UTF8.GetBytes(forged)) + "." + signature;

        var e = Assert.Throws<InvalidOperationException>(() => LicenseToken.Verify(tampered, IssuerPublic));
        Assert.Contains("signature", e.Message);
    }

    [Fact]
    public void Verify_RefusesTokenSignedByForeignKey()
    {
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var token = LicenseToken.Create(Licence with { Features = ["*"] }, foreign);

        var e = Assert.Throws<InvalidOperationException>(() => LicenseToken.Verify(token, IssuerPublic));
        Assert.Contains("signature", e.Message);
    }
}
