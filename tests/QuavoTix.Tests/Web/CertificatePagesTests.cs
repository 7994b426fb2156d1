using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Data;
using QuavoTix.Infrastructure.Services;
using QuavoTix.Web.Components.Pages;
using QuavoTix.Web.Localization;

namespace QuavoTix.Tests.Web;

/// <summary>The certificate list, detail and renewals pages, rendered with bUnit on the hosted app's own services.</summary>
[Collection(CertAppCollection.Name)]
public class CertificatePagesTests(CertApp app)
{
    private static AngleSharp.Dom.IElement Button<T>(IRenderedComponent<T> page, string key) where T : IComponent =>
        page.FindAll("button").Single(b => b.TextContent.Trim() == Strings.T(key));

    private static AngleSharp.Dom.IElement Input<T>(IRenderedComponent<T> page, string key, int index = 0) where T : IComponent =>
        page.FindAll($"input[placeholder='{Strings.T(key)}']")[index];

    [Fact]
    public async Task Certificates_AddsManualWithPolicyWarning_Searches_AndIssuesOverAcmeHttpAndDns()
    {
        var account = await app.With<IAcmeService, AcmeAccount>(a => a.CreateAccountAsync("page@quavotix.test", CertApp.AcmeDirectory));
        using var host = new PageHost(app);
        var page = host.Render<Certificates>();
        page.WaitForAssertion(() => Assert.NotNull(page.Find("table.cp-table")));

        Input(page, "common.name").Change("manual-add.example");
        Input(page, "certs.cn").Change("CN=manual-add.example");
        page.Find("input[type=date]").Change(DateTime.UtcNow.AddDays(1000).ToString("yyyy-MM-dd"));
        await Button(page, "common.add").ClickAsync(new());
        page.WaitForAssertion(() => Assert.Contains(Strings.T("policy.maxValidity"), page.Find(".alert-warning").TextContent));
        Input(page, "common.search").Input("manual-add");
        Assert.Equal("manual-add.example", Assert.Single(page.FindAll("table.cp-table tbody tr")).QuerySelector("a")!.TextContent);

        page.FindAll("select")[0].Change(account.Id.ToString());
        Input(page, "certs.domain").Change("http.quavotix.test");
        await Button(page, "certs.issue").ClickAsync(new());
        page.WaitForAssertion(() => Assert.Contains($"{Strings.T("certs.issued")}: http.quavotix.test", page.Markup), TimeSpan.FromSeconds(30));

        page.FindAll("select")[1].Change(account.Id.ToString());
        Input(page, "certs.domain", 1).Change("dns.quavotix.test");
        await Button(page, "certs.prepareDns").ClickAsync(new());
        page.WaitForAssertion(() => Assert.Contains("_acme-challenge.dns.quavotix.test", page.Find(".alert-secondary").TextContent), TimeSpan.FromSeconds(30));
        Input(page, "certs.domain", 1).Change("edited.quavotix.test");
        Assert.Contains("_acme-challenge.dns.quavotix.test", page.Find(".alert-secondary").TextContent);
        await Button(page, "certs.completeDns").ClickAsync(new());
        page.WaitForAssertion(() => Assert.Contains($"{Strings.T("certs.issued")}: dns.quavotix.test", page.Markup), TimeSpan.FromSeconds(30));

        var names = await app.With<ICertificateService, List<Certificate>>(s => s.ListAsync());
        Assert.Contains(names, c => c.Name == "manual-add.example" && c.Issuer == "Manual");
        Assert.Contains(names, c => c.Name == "http.quavotix.test" && c.IsAcme);
        Assert.Contains(names, c => c.Name == "dns.quavotix.test" && c.IsAcme);

        // Issuance needs approval here: an Operator gets the way to the request page instead of the form.
        using var operatorHost = new PageHost(app, "Operator");
        var gated = operatorHost.Render<Certificates>();
        Assert.Contains(Strings.T("requests.requireApproval"), gated.Markup);
        Assert.DoesNotContain(gated.FindAll("button"), b => b.TextContent.Trim() == Strings.T("certs.issue"));
    }

    [Fact]
    public async Task Detail_AssignsTeam_Deploys_RenewsNow_Revokes_AndDeletes()
    {
        using var sink = new HttpSink();
        var target = await RenewalTests.UploadTargetAsync(app, sink);
        var cert = await RenewalTests.DueInternalCaCertAsync(app, "detail.example");
        var team = await app.With<TeamService, Team>(t => t.CreateAsync("blue"));

        var other = await app.With<ICertificateService, Certificate>(s => s.CreateAsync(new Certificate
        { Name = "other.example", Subject = "CN=other.example", Issuer = "Manual", SerialNumber = "o1", Thumbprint = "o1", NotBefore = DateTime.UtcNow, NotAfter = DateTime.UtcNow.AddDays(365) }));

        using var host = new PageHost(app);
        var page = host.Render<CertificateDetail>(p => p.Add(c => c.Id, other.Id));
        page.WaitForAssertion(() => Assert.Contains("other.example", page.Find("h3").TextContent));
        page.Render(p => p.Add(c => c.Id, cert.Id)); // a link to another certificate reuses the page
        page.WaitForAssertion(() => Assert.Contains("detail.example", page.Find("h3").TextContent));
        AngleSharp.Dom.IElement Select(string option) => page.FindAll("select").Single(s => s.QuerySelector($"option[value='{option}']") != null);

        await Select(team.Id.ToString()).ChangeAsync(new() { Value = team.Id.ToString() });
        await Select(target.Id.ToString()).ChangeAsync(new() { Value = target.Id.ToString() });
        await Button(page, "deployments.deploy").ClickAsync(new());
        page.WaitForAssertion(() => Assert.Equal("upload", page.FindAll("table.cp-table")[1].QuerySelector("tbody td")!.TextContent));

        await Button(page, "certs.renewNow").ClickAsync(new());
        page.WaitForAssertion(() => Assert.NotNull(page.FindAll("table.cp-table")[0].QuerySelector("tbody .cp-badge-ok")));

        await Select("keyCompromise").ChangeAsync(new() { Value = "keyCompromise" });
        await Button(page, "certs.revoke").ClickAsync(new());
        page.WaitForAssertion(() => Assert.Contains(Strings.T("certs.reason.keyCompromise"), page.Find(".alert-danger").TextContent));
        Assert.Equal((CertificateStatus.Revoked, "keyCompromise"),
            await app.With<QuavoTixDbContext, (CertificateStatus, string?)>(async db => await db.Certificates.Where(c => c.Id == cert.Id).Select(c => ValueTuple.Create(c.Status, c.RevokeReason)).SingleAsync()));

        await Button(page, "certs.delete").ClickAsync(new());
        await Button(page, "common.yes").ClickAsync(new());

        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<QuavoTixDbContext>();
        Assert.Null(await db.Certificates.FindAsync(cert.Id));
        var renewed = await db.Certificates.Include(c => c.Deployments).SingleAsync(c => c.Name == "detail.example");
        Assert.Equal(team.Id, renewed.TeamId);
        Assert.Equal(DeploymentStatus.Success, Assert.Single(renewed.Deployments).Status);
        Assert.Equal(2, sink.Received.Count);
        Assert.EndsWith("/certificates", host.Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public async Task Renewals_ListsJobs_AndRunNowRenewsWhatIsDue()
    {
        var cert = await RenewalTests.DueInternalCaCertAsync(app, "due.example");

        using var host = new PageHost(app, "Operator");
        var page = host.Render<Renewals>();
        page.WaitForAssertion(() => Assert.NotNull(page.Find("table.cp-table")));
        Assert.DoesNotContain("due.example", page.Markup);

        await Button(page, "renewals.runNow").ClickAsync(new());

        page.WaitForAssertion(() => Assert.Contains("due.example", page.Find("table.cp-table tbody").TextContent));
        Assert.Equal(CertificateStatus.Superseded, (await app.With<ICertificateService, Certificate?>(s => s.GetAsync(cert.Id)))!.Status);
    }
}
