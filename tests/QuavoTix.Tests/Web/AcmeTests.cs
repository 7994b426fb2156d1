using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Data;

namespace QuavoTix.Tests.Web;

/// <summary>
/// Debian's pebble (ACME test CA, EAB required) with pebble-challtestsrv as its DNS on 127.0.0.1,
/// a TLS certificate for pebble from a CA made here, and the app on Kestrel where pebble fetches
/// HTTP-01 answers.
/// </summary>
public sealed class PebbleFixture : IAsyncLifetime
{
    public const int AcmePort = 14000, DnsPort = 14053, ChallMgmtPort = 14055, AppPort = 14080;
    public const string EabKid = "kid-1", EabKey = "zWNDZM6eQGHWpSRTPal5eIUYFTu7EajVIoguysqZ9wG44nMEtx3MUAsUDkMTQ12W";
    public static readonly string DirectoryUrl = $"https://127.0.0.1:{AcmePort}/dir";

    private readonly string dir = Directory.CreateTempSubdirectory("quavotix-pebble-").FullName;
    private readonly List<Process> procs = [];
    public AppFactory App { get; } = new();

    public async Task InitializeAsync()
    {
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caReq = new CertificateRequest("CN=QuavoTix test CA", caKey, HashAlgorithmName.SHA256);
        caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = caReq.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(2));
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(System.Net.IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());
        using var tls = req.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1), [1, 2, 3]);
        File.WriteAllText(Path.Combine(dir, "ca.pem"), ca.ExportCertificatePem());
        File.WriteAllText(Path.Combine(dir, "cert.pem"), tls.ExportCertificatePem());
        File.WriteAllText(Path.Combine(dir, "key.pem"), key.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(Path.Combine(dir, "pebble.json"), $$"""
            {"pebble": {"listenAddress": "127.0.0.1:{{AcmePort}}", "managementListenAddress": "127.0.0.1:{{AcmePort + 1}}",
              "certificate": "{{dir}}/cert.pem", "privateKey": "{{dir}}/key.pem", "httpPort": {{AppPort}}, "tlsPort": {{AppPort + 1}},
              "ocspResponderURL": "", "externalAccountBindingRequired": true, "externalAccountMACKeys": {"{{EabKid}}": "{{EabKey}}"} } }
            """);

        Start("pebble-challtestsrv", $"-dns01 127.0.0.1:{DnsPort} -http01 \"\" -https01 \"\" -tlsalpn01 \"\" -management 127.0.0.1:{ChallMgmtPort} -defaultIPv6 \"\"");
        Start("pebble", $"-config {dir}/pebble.json -dnsserver 127.0.0.1:{DnsPort}");
        await WaitForPortAsync(ChallMgmtPort);
        await WaitForPortAsync(AcmePort);

        App.Settings["Acme:TrustedCaFile"] = Path.Combine(dir, "ca.pem");
        App.UseKestrel(AppPort);
        App.StartServer();
    }

    private void Start(string exe, string args)
    {
        var psi = new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["PEBBLE_VA_NOSLEEP"] = "1";
        psi.Environment["PEBBLE_WFE_NONCEREJECT"] = "0";
        var p = Process.Start(psi)!;
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        procs.Add(p);
    }

    private static async Task WaitForPortAsync(int port)
    {
        for (var i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient(); await c.ConnectAsync("127.0.0.1", port); return; }
            catch (SocketException) { await Task.Delay(100); }
        }
        throw new TimeoutException($"nothing listens on {port}");
    }

    /// <summary>Publishes a TXT record through pebble-challtestsrv's management API.</summary>
    public async Task SetTxtAsync(string name, string value)
    {
        using var http = new HttpClient();
        (await http.PostAsJsonAsync($"http://127.0.0.1:{ChallMgmtPort}/set-txt", new { host = name + ".", value })).EnsureSuccessStatusCode();
    }

    public Task DisposeAsync()
    {
        App.Dispose();
        foreach (var p in procs) { p.Kill(true); p.WaitForExit(); p.Dispose(); }
        Directory.Delete(dir, true);
        return Task.CompletedTask;
    }
}

public class AcmeTests(PebbleFixture pebble) : IClassFixture<PebbleFixture>
{
    private string Out => Path.Combine(pebble.App.Root, "certs");

    private Task<AcmeAccount> NewAccountAsync(IAcmeService acme) =>
        acme.CreateAccountAsync("ops@quavotix.test", PebbleFixture.DirectoryUrl, PebbleFixture.EabKid, PebbleFixture.EabKey);

    [Fact]
    public async Task CreateAccount_WithEab_IsListed_AndWrongEabKeyIsRefused()
    {
        var acc = await pebble.App.With<IAcmeService, AcmeAccount>(NewAccountAsync);
        var list = await pebble.App.With<IAcmeService, List<AcmeAccount>>(a => a.ListAccountsAsync());
        Assert.Contains(list, a => a.Id == acc.Id && a.EabKid == PebbleFixture.EabKid && a.AccountKeyPem.Contains("PRIVATE KEY"));

        var wrongKey = Convert.ToBase64String(new byte[48]).Replace('+', '-').Replace('/', '_');
        await Assert.ThrowsAsync<InvalidOperationException>(() => pebble.App.With<IAcmeService, AcmeAccount>(a =>
            a.CreateAccountAsync("bad@quavotix.test", PebbleFixture.DirectoryUrl, PebbleFixture.EabKid, wrongKey)));
        list = await pebble.App.With<IAcmeService, List<AcmeAccount>>(a => a.ListAccountsAsync());
        Assert.DoesNotContain(list, a => a.Email == "bad@quavotix.test");
    }

    [Fact]
    public async Task Http01_IssuesPfxAndRow_AndTheUsedAccountCanBeDeleted()
    {
        var cert = await pebble.App.With<IAcmeService, Certificate>(async acme =>
            await acme.IssueAsync(await NewAccountAsync(acme), ["web.quavotix.test", "www.quavotix.test"], Out, "pfx-pass"));

        using (var pfx = X509CertificateLoader.LoadPkcs12FromFile(cert.PfxPath!, "pfx-pass"))
        {
            Assert.True(pfx.HasPrivateKey);
            Assert.Equal(cert.Thumbprint, pfx.Thumbprint);
        }
        Assert.Equal("web.quavotix.test,www.quavotix.test", cert.SanDomains);

        await pebble.App.With<IAcmeService, bool>(async a => { await a.DeleteAccountAsync(cert.AcmeAccountId!.Value); return true; });
        var row = await pebble.App.With<QuavoTixDbContext, Certificate?>(db => db.Certificates.AsNoTracking().FirstOrDefaultAsync(c => c.Id == cert.Id));
        Assert.NotNull(row);
        Assert.True(row.IsAcme);
        Assert.Null(row.AcmeAccountId);
    }

    [Fact]
    public async Task Dns01_PrepareThenComplete_IssuesOnceTheTxtRecordIsLive()
    {
        var info = await pebble.App.With<IAcmeService, DnsChallengeInfo>(async acme =>
            await acme.PrepareDnsChallengeAsync(await NewAccountAsync(acme), "*.dns.quavotix.test"));
        Assert.Equal("_acme-challenge.dns.quavotix.test", info.RecordName);
        Assert.Null(info.AutoDnsError);

        await pebble.SetTxtAsync(info.RecordName, info.TxtValue);
        var cert = await pebble.App.With<IAcmeService, Certificate>(a => a.CompleteDnsChallengeAsync(info.Handle, Out, "pfx-pass"));

        Assert.Equal("*.dns.quavotix.test", cert.Name);
        Assert.True(File.Exists(cert.PfxPath));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            pebble.App.With<IAcmeService, Certificate>(a => a.CompleteDnsChallengeAsync(info.Handle, Out, "pfx-pass")));
    }
}
