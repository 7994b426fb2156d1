using Bunit;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using QuavoTix.Web.Components.Pages;

namespace QuavoTix.Tests.Web;

public class ReportsTests(AppFactory app) : IClassFixture<AppFactory>
{
    [Fact]
    public async Task Report_CountsCurrentCertificates_AndListsTheirFindings()
    {
        var now = DateTime.UtcNow;
        Certificate Cert(string name, CertificateStatus status, int keySize) => new()
        {
            Name = name, Subject = "CN=" + name, Issuer = "CN=Test CA, O=Test", Owner = "ops", SerialNumber = name, Thumbprint = name,
            NotBefore = now.AddDays(-10), NotAfter = now.AddDays(80), Status = status, KeyAlgorithm = "RSA", KeySize = keySize,
        };
        await app.With<ICertificateService, Certificate>(s => s.CreateAsync(Cert("weak.example", CertificateStatus.Active, 1024)));
        await app.With<ICertificateService, Certificate>(s => s.CreateAsync(Cert("good.example", CertificateStatus.Active, 2048)));
        await app.With<ICertificateService, Certificate>(s => s.CreateAsync(Cert("revoked.example", CertificateStatus.Revoked, 1024)));

        using var host = new PageHost(app, "Viewer");
        var page = host.Render<Reports>();

        page.WaitForAssertion(() => Assert.Contains("weak.example", page.Markup));
        var kpis = page.FindAll(".cp-kpi h2").Select(e => e.TextContent).ToList();
        Assert.Equal(["2", "1", "1", "2"], kpis); // total, with findings, weak, quantum-vulnerable: the revoked one is left out
        Assert.DoesNotContain("revoked.example", page.Markup);
        Assert.DoesNotContain("good.example", page.Find("table.cp-table:last-of-type").TextContent);
        Assert.NotNull(page.Find("button[onclick='window.print()']"));
    }
}
