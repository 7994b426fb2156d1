using System.Security.Cryptography;
using QuavoTix.Core.Services;

namespace QuavoTix.Tests;

public class UpdateManifestFileTests
{
    private static readonly ECDsa Publisher = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly byte[] PublisherPublic = Publisher.ExportSubjectPublicKeyInfo();

    private static UpdateManifest Manifest(string url) => new("2.4.1", url, new string('a', 64), 1024,
        new DateOnly(2026, 6, 1), "notlar", "notes");

    [Fact]
    public void Verify_AcceptsManifestSignedByPublisher()
    {
        var m = UpdateManifestFile.Verify(UpdateManifestFile.Create(Manifest("https://dl.example.com/qt.zip"), Publisher), PublisherPublic);

        Assert.Equal(("2.4.1", "https://dl.example.com/qt.zip"), (m.Version, m.Url));
    }

    [Fact]
    public void Verify_RefusesBadSignature()
    {
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var json = UpdateManifestFile.Create(Manifest("https://evil.example.com/qt.zip"), foreign);

        var e = Assert.Throws<InvalidOperationException>(() => UpdateManifestFile.Verify(json, PublisherPublic));
        Assert.Contains("signature", e.Message);
    }

    [Theory]
    [InlineData("http://dl.example.com/qt.zip")]
    [InlineData("qt.zip")]
    public void Verify_RefusesUrlThatIsNotAbsoluteHttps(string url)
    {
        var json = UpdateManifestFile.Create(Manifest(url), Publisher);

        var e = Assert.Throws<InvalidOperationException>(() => UpdateManifestFile.Verify(json, PublisherPublic));
        Assert.Contains("content is invalid", e.Message);
    }
}
