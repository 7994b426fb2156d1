using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using QuavoTix.Core.Services;
using QuavoTix.Web.Services;

namespace QuavoTix.Tests.Web;

public class UpdateTests
{
    private static readonly ECDsa Publisher = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    private static string Signed(string version, ECDsa? key = null) => UpdateManifestFile.Create(new UpdateManifest(version,
        $"https://downloads.test.example/QuavoTix-{version}-setup.exe", new string('a', 64), 1024, new DateOnly(2026, 6, 1), "notlar", "notes"), key ?? Publisher);

    private static AppFactory App(HttpSink server, bool enabled) => new()
    {
        Settings =
        {
            ["Updates:Enabled"] = enabled ? "true" : "false", ["Updates:ManifestUrl"] = server.Url + "update.json",
            ["Updates:PublicKey"] = Convert.ToBase64String(Publisher.ExportSubjectPublicKeyInfo()),
        },
    };

    [Fact]
    public async Task WhileEnabled_TheDailyCheckFindsTheSignedNewerVersion_WhichOnlyLinksOffWindows()
    {
        using var server = new HttpSink { Reply = Signed("9.9.0") };
        using var app = App(server, enabled: true);
        var updates = app.Services.GetRequiredService<UpdateService>();

        for (var i = 0; i < 100 && updates.Latest is null; i++) await Task.Delay(100);

        Assert.Equal("9.9.0", updates.Latest?.Version);
        Assert.True(updates.Available);
        Assert.Null(updates.LastError);
        Assert.Equal(["/update.json"], server.Received.Select(r => r.Path));
        Assert.Equal(OperatingSystem.IsWindows(), updates.CanInstall);
        if (!updates.CanInstall)
            await Assert.ThrowsAsync<InvalidOperationException>(() => updates.InstallAsync("admin", null));
    }

    [Fact]
    public async Task ForeignSignatureIsRefused_OnlineAndOffline_AndAnOlderManifestIsNoUpdate()
    {
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var server = new HttpSink { Reply = Signed("9.9.0", foreign) };
        using var app = App(server, enabled: false);
        var updates = app.Services.GetRequiredService<UpdateService>();

        Assert.False(await updates.CheckAsync());
        Assert.Contains("signature", updates.LastError);
        Assert.Null(updates.Latest);
        Assert.Throws<InvalidOperationException>(() => updates.Accept(Signed("9.9.0", foreign)));

        Assert.Equal("0.9.0", updates.Accept(Signed("0.9.0")).Version);
        Assert.False(updates.Available);
    }
}
