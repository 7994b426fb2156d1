using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.EntityFrameworkCore;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Data;
using QuavoTix.Infrastructure.Services;
using QuavoTix.Web.Services;

namespace QuavoTix.Tests.Web;

public class DiscoveryTests : IClassFixture<AppFactory>
{
    private const string CtUrl = "http://127.0.0.1:5190/";
    private readonly AppFactory app;

    public DiscoveryTests(AppFactory app)
    {
        this.app = app;
        app.Settings["Discovery:CtSearchUrl"] = CtUrl;
    }

    private static X509Certificate2 Cert(string dnsName)
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest($"CN={dnsName}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(dnsName);
        req.CertificateExtensions.Add(san.Build());
        return req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(90));
    }

    /// <summary>A TLS server on 127.0.0.1 that completes the handshake with <paramref name="cert"/>.</summary>
    private sealed class TlsEndpoint : IDisposable
    {
        private readonly TcpListener listener;

        public TlsEndpoint(int port, X509Certificate2 cert)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(); } catch (Exception) { return; }
                    _ = Task.Run(async () =>
                    {
                        using (client)
                        await using (var ssl = new SslStream(client.GetStream()))
                            try { await ssl.AuthenticateAsServerAsync(cert); await ssl.ReadExactlyAsync(new byte[1]); } catch (Exception) { }
                    });
                }
            });
        }

        public void Dispose() => listener.Stop();
    }

    private Task<T> Discovery<T>(Func<IDiscoveryService, Task<T>> work) => app.With(work);

    [Fact]
    public async Task TargetScan_ReadsAnUnsavedTargetThroughItsConnector()
    {
        using var cert = Cert("target.test");
        using var _ = new TlsEndpoint(5191, cert);

        var found = await Discovery(d => d.ScanAsync(new TargetSystem
        {
            Name = "direct-GenericHttps", Type = TargetType.GenericHttps,
            ConnectionJson = """{"BaseUrl":"https://127.0.0.1:5191"}""",
        }));

        Assert.Equal(cert.Thumbprint, Assert.Single(found).Thumbprint);
    }

    [Fact]
    public async Task EndpointProbe_GradesTheServedLeaf()
    {
        using var cert = Cert("probe.test");
        using var _ = new TlsEndpoint(5192, cert);

        var r = await Discovery(d => d.ProbeEndpointAsync("127.0.0.1", 5192));

        Assert.Equal(cert.Thumbprint, r.Certificate.Thumbprint);
        Assert.Equal("127.0.0.1:5192", r.Certificate.Notes);
        Assert.False(r.ChainValid);
        Assert.Equal(["posture.hostname", "posture.untrusted"], r.Issues);
        Assert.Equal("C", r.Grade);
    }

    [Fact]
    public async Task NetworkSweep_ReturnsTheTlsEndpoints_AsHostPort()
    {
        using var cert = Cert("sweep.test");
        using var _ = new TlsEndpoint(5193, cert);

        var found = await Discovery(d => d.ScanNetworkAsync("127.0.0.1", "5193,5199"));

        var hit = Assert.Single(found);
        Assert.Equal("127.0.0.1:5193", hit.Notes);
        Assert.Equal(cert.Thumbprint, hit.Thumbprint);
    }

    [Fact]
    public void ExpandTargets_ReadsBlocksRangesAndHosts() =>
        Assert.Equal(["127.0.0.1", "127.0.0.2", "127.0.1.1", "127.0.1.2", "127.0.1.3", "web-01.local"],
            NetworkScanner.ExpandTargets("127.0.0.0/30, 127.0.1.1-3\nweb-01.local"));

    [Theory]
    [InlineData("10.0.0.0/19", "443", "4096")]
    [InlineData("10.0.1.40-5", "443", "Invalid target: 10.0.1.40-5")]
    [InlineData("127.0.0.1", "1-40", "32 ports")]
    [InlineData("127.0.0.1", "443,70000", "Invalid port: 70000")]
    public async Task NetworkSweep_RefusesWhatItCannotScan_WithAReadableReason(string targets, string ports, string reason)
    {
        var ex = await Assert.ThrowsAsync<ArgumentException>(() => Discovery(d => d.ScanNetworkAsync(targets, ports)));
        Assert.Contains(reason, ex.Message);
    }

    [Fact]
    public async Task CtQuery_ListsTheDomainsLoggedCertificates_AndImportsThemOnce()
    {
        var log = Directory.CreateTempSubdirectory("ct-log-").FullName;
        using (var c = Cert("ct.example.test")) File.WriteAllText(Path.Combine(log, "1.pem"), c.ExportCertificatePem());
        using (var c = Cert("other.example.test")) File.WriteAllText(Path.Combine(log, "2.pem"), c.ExportCertificatePem());
        using var _ = CtSearch.CtSearchServer.Start(CtUrl, log);

        var found = await Discovery(d => d.QueryCtLogAsync("ct.example.test"));

        var row = Assert.Single(found);
        Assert.Equal("ct.example.test", row.Name);
        Assert.Equal(1, await Discovery(d => d.ImportAsync(found)));
        // The wildcard query finds both; only the other one is new.
        Assert.Equal(1, await Discovery(async d => await d.ImportAsync(await d.QueryCtLogAsync("%.example.test"))));
    }

    [Fact]
    public async Task Import_CountsNewFingerprintsOnly_AndKeysRowsWithoutOne()
    {
        using var cert = Cert("import.test");
        List<Certificate> Rows() =>
        [
            NetworkScanner.ToEntity(cert, "10.0.0.1:443"),
            NetworkScanner.ToEntity(cert, "10.0.0.2:443"),
            new() { Name = "/Common/app", Subject = "CN=app", Issuer = "CN=CA", Notes = "bigip:/Common/app", Source = "f5",
                NotAfter = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc) },
            // The same certificate as a CT search row: keyed by its serial.
            new() { Name = "import.test", Issuer = "CN=import.test", Source = "ct", SerialNumber = cert.SerialNumber, Thumbprint = "ct:" + cert.SerialNumber },
        ];

        Assert.Equal(2, await Discovery(d => d.ImportAsync(Rows())));
        Assert.Equal(0, await Discovery(d => d.ImportAsync(Rows())));
    }

    [Fact]
    public async Task ScheduledScan_ImportsNewEndpointsUnderALease_AndAuditsThem()
    {
        using var cert = Cert("scheduled.test");
        using var _ = new TlsEndpoint(5194, cert);
        using var host = new AppFactory();
        host.Settings["Discovery:Schedule:Targets"] = "127.0.0.1";
        host.Settings["Discovery:Schedule:Ports"] = "5194";
        host.Settings["Discovery:Schedule:IntervalHours"] = "24";

        AuditLog? entry = null;
        for (var i = 0; i < 60 && entry is null; i++, await Task.Delay(500))
            entry = (await host.With<IAuditService, List<AuditLog>>(a => a.ListAsync())).FirstOrDefault(a => a.Action == "discovery.scheduledScan");

        Assert.NotNull(entry);
        Assert.Contains("1 new", entry.Details);
        var certs = await host.With<ICertificateService, List<Certificate>>(c => c.ListAsync());
        Assert.Equal("127.0.0.1:5194", Assert.Single(certs, c => c.Thumbprint == cert.Thumbprint).Notes);
        var job = await host.With<QuavoTixDbContext, JobState>(db => db.JobStates.SingleAsync(j => j.Name == "discovery.networkScan"));
        Assert.NotNull(job.LastRunAt);
        Assert.Equal(JobGate.InstanceId, job.Holder);
    }
}
