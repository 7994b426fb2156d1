using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Data;
using QuavoTix.Web.Services;

using static QuavoTix.Tests.Web.Servers;

namespace QuavoTix.Tests.Web;

/// <summary>
/// Certificate requests through <see cref="CertRequestService"/> and the issuers as Program registers them. The
/// Enterprise parts (adcs, commercial-ca, itsm) are first refused at their gate, then tested behind it against the
/// stand-ins in stubs/ (certreq.exe, commercial-ca, itsm).
/// </summary>
public class CertRequestTests(CertRequestTests.App app) : IClassFixture<CertRequestTests.App>
{
    public sealed class App : AppFactory
    {
        public App()
        {
            Settings["InternalCa:Path"] = Path.Combine(Root, "ca");
            Settings["Certificates:OutputPath"] = Path.Combine(Root, "certs");
            Settings["AdCs:PendingPath"] = Root;
        }

        public IConfiguration Config => Services.GetRequiredService<IConfiguration>();
        public Task<T> Requests<T>(Func<CertRequestService, Task<T>> work) => With(work);
        public Task<CertRequest> SubmitAsync(string cn, string issuer = "internalca", string user = "alice") =>
            Requests(s => s.SubmitAsync(new CertRequest { CommonName = cn, Issuer = issuer, ValidityDays = 30, Owner = "ops" }, user));
        public Task<T> Db<T>(Func<QuavoTixDbContext, Task<T>> work) => With(work);
    }

    [Fact]
    public async Task Submit_NormalisesNames_NotesPolicyFindings_AndListsThePendingRequestForItsRequester()
    {
        var r = await app.Requests(s => s.SubmitAsync(new CertRequest
            { CommonName = " Shop.Example.COM ", Sans = "api.example.com; WWW.example.com", ValidityDays = 900, Justification = "new shop" }, "alice"));

        Assert.Equal((CertRequestStatus.Pending, "shop.example.com", "api.example.com,www.example.com"), (r.Status, r.CommonName, r.Sans));
        Assert.Contains("policy.maxValidity", r.PolicyNotes);
        Assert.Contains(await app.Requests(s => s.ListAsync("alice")), x => x.Id == r.Id);
        Assert.DoesNotContain(await app.Requests(s => s.ListAsync("bob")), x => x.Id == r.Id);
        await Assert.ThrowsAsync<ArgumentException>(() => app.SubmitAsync("not a name"));
        await Assert.ThrowsAsync<ArgumentException>(() => app.SubmitAsync("a.example.com", "acme")); // no ACME account chosen
    }

    [Fact]
    public async Task Approve_KeepsFourEyes_IssuesFromTheInternalCa_AndDeploysToTheNamedTarget()
    {
        var target = await app.With<ITargetSystemService, TargetSystem>(s => s.CreateAsync(new TargetSystem
        {
            Name = "web", Type = TargetType.LinuxNginx,
            ConnectionJson = JsonSerializer.Serialize(new { Host = "127.0.0.1", Port = Loopback.FreePort().ToString(), Password = "x" }),
        }));
        var r = await app.Requests(s => s.SubmitAsync(new CertRequest { CommonName = "app.example.com", ValidityDays = 30, Owner = "ops", TargetId = target.Id }, "alice"));

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => app.Requests(s => s.ApproveAsync(r.Id, "alice", AppRole.Admin, null)));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => app.Requests(s => s.ApproveAsync(r.Id, "bob", AppRole.Viewer, null)));
        var done = await app.Requests(s => s.ApproveAsync(r.Id, "bob", AppRole.Operator, "ok"));

        Assert.Equal(CertRequestStatus.Issued, done.Status);
        var cert = await app.Db(db => db.Certificates.SingleAsync(c => c.Id == done.CertificateId));
        Assert.Equal(("internalca", "ops", "app.example.com"), (cert.Source, cert.Owner, cert.Name));
        // Nothing listens at the target: the certificate stands, the request says why the deployment failed.
        Assert.StartsWith("Dağıtım başarısız / Deployment failed", done.Error);
        Assert.True(await app.Db(db => db.Deployments.AnyAsync(d => d.CertificateId == cert.Id && d.TargetSystemId == target.Id)));
    }

    [Fact]
    public async Task RejectAndCancel_EndAPendingRequest_OnlyTheRequesterCancels()
    {
        var a = await app.SubmitAsync("reject.example.com");
        var b = await app.SubmitAsync("cancel.example.com");

        await app.Requests(async s => { await s.RejectAsync(a.Id, "bob", AppRole.Admin, "not needed"); return true; });
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => app.Requests(async s => { await s.CancelAsync(b.Id, "bob"); return true; }));
        await app.Requests(async s => { await s.CancelAsync(b.Id, "ALICE"); return true; });

        var rows = await app.Requests(s => s.ListAsync("alice"));
        Assert.Equal((CertRequestStatus.Rejected, "not needed"), (rows.Single(x => x.Id == a.Id).Status, rows.Single(x => x.Id == a.Id).ReviewComment));
        Assert.Equal(CertRequestStatus.Cancelled, rows.Single(x => x.Id == b.Id).Status);
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.Requests(s => s.ApproveAsync(b.Id, "bob", AppRole.Admin, null)));
    }

    [Fact]
    public async Task AdCs_IsGated_BehindTheGateCertreqIssues_AndAHeldRequestIsRetrievedOnceReleased()
    {
        var caDir = Directory.CreateTempSubdirectory("quavotix-certreq-").FullName;
        Environment.SetEnvironmentVariable("CERTREQ_STUB_DIR", caDir);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs", "certreq") + ":" + Environment.GetEnvironmentVariable("PATH"));
        app.Config["AdCs:Enabled"] = "true";
        app.Config["AdCs:CaConfig"] = @"127.0.0.1\QuavoTix Test CA";

        var r = await app.SubmitAsync("adcs.example.com", "adcs");
        var refused = await app.Requests(s => s.ApproveAsync(r.Id, "bob", AppRole.Admin, null));
        Assert.Equal(CertRequestStatus.Failed, refused.Status);
        Assert.Contains("license", refused.Error);

        var outDir = Path.Combine(app.Root, "adcs");
        var issued = await app.With<IAdcsService, Certificate>(a => a.IssueAsync("CN=adcs.example.com", ["adcs.example.com"], outDir, "pw"));
        Assert.Equal(("CN=QuavoTix Test CA", "adcs"), (issued.Issuer, issued.Source));

        File.WriteAllText(Path.Combine(caDir, "QuavoTix_Test_CA", "hold"), ""); // the CA wants a manager's approval
        var held = await Assert.ThrowsAsync<CertificatePendingException>(() =>
            app.With<IAdcsService, Certificate>(a => a.IssueAsync("CN=held.example.com", ["held.example.com", "www.held.example.com"], outDir, "pw")));
        await Assert.ThrowsAsync<CertificatePendingException>(() => app.With<IAdcsService, Certificate>(a => a.RetrieveAsync(held.RequestId, outDir, "pw")));
        File.Delete(Path.Combine(caDir, "QuavoTix_Test_CA", "hold"));
        var retrieved = await app.With<IAdcsService, Certificate>(a => a.RetrieveAsync(held.RequestId, outDir, "pw"));

        using var pfx = X509CertificateLoader.LoadPkcs12FromFile(retrieved.PfxPath!, "pw");
        Assert.Equal(("CN=held.example.com", true), (pfx.Subject, pfx.HasPrivateKey));
        Assert.Equal("held.example.com,www.held.example.com", retrieved.SanDomains);
    }

    [Fact]
    public async Task CommercialCas_AreGated_BehindTheGateOrdersPendingAtEachCaAreCollectedByThePoller()
    {
        using var ca = new CommercialCaStandIn();
        foreach (var (k, v) in ca.Settings) app.Config[k] = v;

        Assert.Empty(await app.With<CommercialCaIssuer, List<ICommercialCa>>(c => Task.FromResult(c.Enabled.ToList())));
        var gated = await app.SubmitAsync("gated.example.com", "digicert");
        var refused = await app.Requests(s => s.ApproveAsync(gated.Id, "bob", AppRole.Admin, null));
        Assert.Equal(CertRequestStatus.Failed, refused.Status);
        Assert.Contains("license", refused.Error);

        var requests = new Dictionary<string, CertRequest>();
        foreach (var issuer in new[] { "digicert", "sectigo", "globalsign" })
        {
            var r = requests[issuer] = await app.SubmitAsync($"{issuer}.example.com", issuer);
            string[] names = [r.CommonName, "www." + r.CommonName];
            await Assert.ThrowsAsync<CaOrderPendingException>(() => app.With<CommercialCaOrders, Certificate>(o =>
                o.OrderAsync(issuer, r.CommonName, names, 30, r.Id, r.Owner, null)));
        }
        Assert.True(await app.Services.GetRequiredService<CaOrderPoller>().RunOnceAsync());

        foreach (var (issuer, r) in requests)
        {
            var done = await app.Db(db => db.CertRequests.SingleAsync(x => x.Id == r.Id));
            Assert.Equal(CertRequestStatus.Issued, done.Status);
            var cert = await app.Db(db => db.Certificates.SingleAsync(c => c.Id == done.CertificateId));
            Assert.Equal((issuer, "ops", "CN=Commercial CA stand-in", $"{r.CommonName},www.{r.CommonName}"), (cert.Source, cert.Owner, cert.Issuer, cert.SanDomains));
            using var pfx = X509CertificateLoader.LoadPkcs12FromFile(cert.PfxPath!, cert.PfxPassword);
            Assert.True(pfx.HasPrivateKey);
        }
        Assert.All(await app.Db(db => db.CaOrders.ToListAsync()), o => Assert.Equal(CommercialCaOrders.Completed, o.Status));
    }

    [Fact]
    public async Task Itsm_IsGated_BehindTheGateATicketPerRequestCarriesTheNotes_AndAFailureIsOnlyAudited()
    {
        var data = Directory.CreateTempSubdirectory("quavotix-itsm-").FullName;
        var port = Loopback.FreePort();
        using var standIn = new Running(Start("node", Path.Combine(Repo, "stubs/itsm/server.js"), port,
            new() { ["PORT"] = port.ToString(), ["USER"] = "qt", ["TOKEN"] = "tok", ["DATA_DIR"] = data }));
        app.Config["Itsm:Provider"] = "ServiceNow";
        app.Config["Itsm:InstanceUrl"] = $"http://127.0.0.1:{port}";
        app.Config["Itsm:User"] = "qt";
        app.Config["Itsm:Token"] = "tok";
        var r = await app.SubmitAsync("ticket.example.com");
        Assert.Null(r.TicketRef);

        // Behind the gate, as SubmitAsync, ApproveAsync, RejectAsync, CancelAsync and the CA poller call it.
        using var scope = app.Services.CreateScope();
        await ItsmProviders.RecordAsync(scope.ServiceProvider, r, "Requested by: alice", default);
        await ItsmProviders.RecordAsync(scope.ServiceProvider, r, "bob: Rejected", default);
        app.Config["Itsm:Provider"] = "Jira";
        app.Config["Itsm:User"] = "";   // a personal access token
        app.Config["Itsm:Project"] = "OPS";
        var j = await app.SubmitAsync("jira.example.com");
        await ItsmProviders.RecordAsync(scope.ServiceProvider, j, "Requested by: alice", default);
        await ItsmProviders.RecordAsync(scope.ServiceProvider, j, "DigiCert: Issued", default);

        var tickets = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "tickets.json")))!;
        Assert.Equal(("ServiceNow:INC0010001", "INC0010001 (ServiceNow)"), (r.TicketRef, ItsmProviders.Display(r.TicketRef)));
        Assert.Equal(("Requested by: alice", "bob: Rejected"), ((string?)tickets["INC0010001"]!["description"], (string?)tickets["INC0010001"]!["notes"]![0]));
        Assert.Equal("Jira:OPS-1", j.TicketRef);
        Assert.Equal("DigiCert: Issued", (string?)tickets["OPS-1"]!["notes"]![0]);

        app.Config["Itsm:Token"] = "wrong";
        var k = await app.SubmitAsync("down.example.com");
        await ItsmProviders.RecordAsync(scope.ServiceProvider, k, "Requested by: alice", default);
        Assert.Null(k.TicketRef);
        Assert.True(await app.Db(db => db.AuditLogs.AnyAsync(a => a.Action == "itsm.failed" && a.Details!.Contains("down.example.com"))));
    }

    /// <summary>
    /// stubs/commercial-ca answering "pending" first, with GlobalSign's mTLS client certificate in the certificate
    /// store (CurrentUser\My) and the stand-in's CA trusted there (CurrentUser\Root), both removed afterwards.
    /// </summary>
    private sealed class CommercialCaStandIn : IDisposable
    {
        private readonly Process process;
        private readonly X509Certificate2 client, root;
        public Dictionary<string, string> Settings { get; }

        public CommercialCaStandIn()
        {
            var data = Directory.CreateTempSubdirectory("quavotix-cca-").FullName;
            using var key = RSA.Create(2048);
            var req = new CertificateRequest("CN=QuavoTix Atlas client", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.2")], false));
            using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(7));
            client = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
            File.WriteAllText(data + "/client-ca.pem", client.ExportCertificatePem());
            int http = Loopback.FreePort(), tls = Loopback.FreePort();
            process = Start("node", Path.Combine(Repo, "stubs/commercial-ca/server.js"), tls, new()
            {
                ["PORT"] = http.ToString(), ["TLS_PORT"] = tls.ToString(), ["KEY"] = "cca-key", ["DATA_DIR"] = data,
                ["CLIENT_CA"] = data + "/client-ca.pem", ["PENDING_CHECKS"] = "1",
            });
            root = X509Certificate2.CreateFromPem(File.ReadAllText(data + "/ca.pem"));
            using (var my = new X509Store(StoreName.My, StoreLocation.CurrentUser)) { my.Open(OpenFlags.ReadWrite); my.Add(client); }
            using (var trust = new X509Store(StoreName.Root, StoreLocation.CurrentUser)) { trust.Open(OpenFlags.ReadWrite); trust.Add(root); }
            Settings = new()
            {
                ["DigiCert:BaseUrl"] = $"http://127.0.0.1:{http}/services/v2", ["DigiCert:ApiKey"] = "cca-key", ["DigiCert:OrganizationId"] = "7",
                ["Sectigo:BaseUrl"] = $"http://127.0.0.1:{http}/api", ["Sectigo:CustomerUri"] = "quavotix", ["Sectigo:Login"] = "qt",
                ["Sectigo:Password"] = "cca-key", ["Sectigo:OrgId"] = "7", ["Sectigo:CertType"] = "1",
                ["GlobalSign:BaseUrl"] = $"https://127.0.0.1:{tls}/v2", ["GlobalSign:ApiKey"] = "atlas", ["GlobalSign:ApiSecret"] = "cca-key",
                ["GlobalSign:ClientCertThumbprint"] = client.Thumbprint,
            };
        }

        public void Dispose()
        {
            using (var my = new X509Store(StoreName.My, StoreLocation.CurrentUser)) { my.Open(OpenFlags.ReadWrite); my.Remove(client); }
            using (var trust = new X509Store(StoreName.Root, StoreLocation.CurrentUser)) { trust.Open(OpenFlags.ReadWrite); trust.Remove(root); }
            process.Kill();
            process.WaitForExit();
        }
    }

    private sealed class Running(Process p) : IDisposable
    {
        public void Dispose() { p.Kill(); p.WaitForExit(); }
    }

}
