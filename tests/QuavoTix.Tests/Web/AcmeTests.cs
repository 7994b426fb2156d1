using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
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

    public Task InitializeAsync()
    {
        Servers.WritePebbleTls(dir);
        File.WriteAllText(Path.Combine(dir, "pebble.json"), $$"""
            {"pebble": {"listenAddress": "127.0.0.1:{{AcmePort}}", "managementListenAddress": "127.0.0.1:{{AcmePort + 1}}",
              "certificate": "{{dir}}/cert.pem", "privateKey": "{{dir}}/key.pem", "httpPort": {{AppPort}}, "tlsPort": {{AppPort + 1}},
              "ocspResponderURL": "", "externalAccountBindingRequired": true, "externalAccountMACKeys": {"{{EabKid}}": "{{EabKey}}"} } }
            """);

        // No authorization is reused, so every order is validated again.
        var env = new Dictionary<string, string> { ["PEBBLE_VA_NOSLEEP"] = "1", ["PEBBLE_WFE_NONCEREJECT"] = "0", ["PEBBLE_AUTHZREUSE"] = "0" };
        procs.Add(Servers.Start("pebble-challtestsrv", $"-dns01 127.0.0.1:{DnsPort} -http01 \"\" -https01 \"\" -tlsalpn01 \"\" -management 127.0.0.1:{ChallMgmtPort} -defaultIPv6 \"\"", ChallMgmtPort, env));
        procs.Add(Servers.Start("pebble", $"-config {dir}/pebble.json -dnsserver 127.0.0.1:{DnsPort}", AcmePort, env));

        App.Settings["Acme:TrustedCaFile"] = Path.Combine(dir, "ca.pem");
        App.UseKestrel(AppPort);
        App.StartServer();
        return Task.CompletedTask;
    }

    /// <summary>Publishes a TXT record through pebble-challtestsrv's management API.</summary>
    public Task SetTxtAsync(string name, string value) => Servers.SetTxtAsync(ChallMgmtPort, name, value);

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

    [Fact]
    public async Task WildcardRenewal_GoesThroughDns01WithTheDnsProvider_AndNeedsOne()
    {
        var info = await pebble.App.With<IAcmeService, DnsChallengeInfo>(async acme =>
            await acme.PrepareDnsChallengeAsync(await NewAccountAsync(acme), "*.renew.quavotix.test"));
        await pebble.SetTxtAsync(info.RecordName, info.TxtValue);
        var old = await pebble.App.With<IAcmeService, Certificate>(a => a.CompleteDnsChallengeAsync(info.Handle, Out, "pfx-pass"));
        // Renewed under an account that holds no valid authorization for the name, which pebble could reuse.
        var fresh = await pebble.App.With<IAcmeService, AcmeAccount>(NewAccountAsync);
        await pebble.App.With<QuavoTixDbContext, int>(db => db.Certificates.Where(c => c.Id == old.Id).ExecuteUpdateAsync(u => u.SetProperty(c => c.AcmeAccountId, fresh.Id)));

        // Dns:Provider is None here.
        var none = await Assert.ThrowsAsync<InvalidOperationException>(() => pebble.App.With<IRenewalService, string>(r => r.ForceRenewAsync(old.Id)));
        Assert.Contains("needs a DNS provider", none.Message);

        using var withDns = pebble.App.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddSingleton<Func<IDnsProvider?>>(() => new ChallTestSrvDns())));
        using (var scope = withDns.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IRenewalService>().ForceRenewAsync(old.Id);

        var rows = await pebble.App.With<QuavoTixDbContext, List<Certificate>>(db => db.Certificates.AsNoTracking().Where(c => c.Name == old.Name).ToListAsync());
        Assert.Equal(CertificateStatus.Superseded, rows.Single(c => c.Id == old.Id).Status);
        var renewed = rows.Single(c => c.Id != old.Id);
        Assert.Equal(("*.renew.quavotix.test", true), (renewed.SanDomains, renewed.IsAcme));
        Assert.NotEqual(old.Thumbprint, renewed.Thumbprint);
    }

    /// <summary>A DNS provider that publishes the TXT record in pebble-challtestsrv, the DNS server pebble asks.</summary>
    private sealed class ChallTestSrvDns : IDnsProvider
    {
        public string Name => "pebble-challtestsrv";

        public Task CreateTxtRecordAsync(string recordName, string value, CancellationToken ct = default) =>
            Servers.SetTxtAsync(PebbleFixture.ChallMgmtPort, recordName, value);

        public async Task DeleteTxtRecordAsync(string recordName, string value, CancellationToken ct = default)
        {
            using var http = new HttpClient();
            (await http.PostAsJsonAsync($"http://127.0.0.1:{PebbleFixture.ChallMgmtPort}/clear-txt", new { host = recordName + "." }, ct)).EnsureSuccessStatusCode();
        }
    }
}
