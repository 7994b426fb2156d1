using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Data;
using QuavoTix.Web.Services;

namespace QuavoTix.Tests.Web;

[Collection(CertAppCollection.Name)]
public class RenewalTests(CertApp app)
{
    /// <summary>An internal-CA certificate made due by moving its start back, so a third of its lifetime is left.</summary>
    internal static Task<Certificate> DueInternalCaCertAsync(CertApp app, string name) => app.With<IServiceProvider, Certificate>(async sp =>
    {
        var cert = await sp.GetRequiredService<IInternalCaService>().IssueAsync("CN=" + name, [name], 30, Path.Combine(app.Root, "certs"), "pfx-pass");
        cert.NotBefore = cert.NotAfter.AddDays(-90);
        cert.Owner = "ops";
        return await sp.GetRequiredService<ICertificateService>().CreateAsync(cert);
    });

    internal static Task<TargetSystem> UploadTargetAsync(CertApp app, HttpSink sink) => app.With<ITargetSystemService, TargetSystem>(t =>
        t.CreateAsync(new TargetSystem { Name = "upload", Type = TargetType.GenericHttps, ConnectionJson = $$"""{"UploadUrl":"{{sink.Url}}upload"}""" }));

    private Task RunOnceAsync() => app.With<IRenewalService, bool>(async r => { await r.RunOnceAsync(); return true; });

    private async Task<(RenewalJob Job, Certificate Old, Certificate New)> RenewedAsync(Guid oldId)
    {
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<QuavoTixDbContext>();
        var old = await db.Certificates.SingleAsync(c => c.Id == oldId);
        var job = await db.RenewalJobs.SingleAsync(j => j.CertificateId == oldId);
        var renewed = await db.Certificates.Include(c => c.Deployments).SingleAsync(c => c.Name == old.Name && c.Status != CertificateStatus.Superseded);
        return (job, old, renewed);
    }

    [Fact]
    public async Task RunOnce_RenewsDueInternalCaCertificate_RedeploysIt_AndWarnsOfWhatItCannotRenew()
    {
        using var sink = new HttpSink();
        var old = await DueInternalCaCertAsync(app, "renew.example");
        var target = await UploadTargetAsync(app, sink);
        Assert.Equal(DeploymentStatus.Success, (await app.With<IDeploymentService, Deployment>(d => d.DeployAsync(old.Id, target.Id))).Status);
        await app.With<ICertificateService, Certificate>(s => s.CreateAsync(new Certificate
        { Name = "manual.example", Subject = "CN=manual.example", Issuer = "Manual", SerialNumber = "m1", Thumbprint = "m1", NotBefore = DateTime.UtcNow.AddDays(-80), NotAfter = DateTime.UtcNow.AddDays(10) }));

        var warned = app.Chat.Received.Count;
        await RunOnceAsync();

        var (job, was, renewed) = await RenewedAsync(old.Id);
        Assert.Equal(RenewalStatus.Success, job.Status);
        Assert.True(job.StartedAt <= job.CompletedAt);
        Assert.Equal(CertificateStatus.Superseded, was.Status);
        Assert.Equal(("ops", "internalca"), (renewed.Owner, renewed.Source));
        Assert.Contains(renewed.Thumbprint, job.Result);
        Assert.InRange((renewed.NotAfter - DateTime.UtcNow).TotalDays, 88, 90); // the old 90-day lifetime, less the CA's day back
        Assert.Equal(DeploymentStatus.Success, Assert.Single(renewed.Deployments).Status);
        Assert.Equal(2, sink.Received.Count);
        var warning = Assert.Single(app.Chat.Received.Skip(warned)).Body;
        Assert.Contains("manual.example", warning);
        Assert.DoesNotContain("renew.example", warning);
    }

    [Fact]
    public async Task AcmeRequest_ApprovedWhereTheAccountsAreListed_IsIssuedToItsOwner_AndRenewNowSupersedesIt()
    {
        var account = await app.With<IAcmeService, AcmeAccount>(a => a.CreateAccountAsync("ops@quavotix.test", CertApp.AcmeDirectory));
        var request = await app.With<CertRequestService, CertRequest>(s => s.SubmitAsync(new CertRequest
            { CommonName = "acme.quavotix.test", Issuer = "acme", AcmeAccountId = account.Id, ValidityDays = 90, Owner = "ops" }, "alice"));

        // In one scope each, as /requests and a certificate's page reached from /certificates: both list the accounts first.
        async Task<T> Page<T>(Func<IServiceProvider, Task<T>> work)
        {
            using var scope = app.Services.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IAcmeService>().ListAccountsAsync();
            return await work(scope.ServiceProvider);
        }
        await Page(sp => sp.GetRequiredService<CertRequestService>().ApproveAsync(request.Id, "bob", AppRole.Admin, null));
        var stored = (await app.With<CertRequestService, List<CertRequest>>(s => s.ListAsync("alice"))).Single(r => r.Id == request.Id);
        Assert.Equal(CertRequestStatus.Issued, stored.Status);
        var old = (await app.With<ICertificateService, Certificate?>(s => s.GetAsync(stored.CertificateId!.Value)))!;
        Assert.Equal(("ops", account.Id), (old.Owner, old.AcmeAccountId));

        var shown = await Page(async sp =>
        {
            var certs = sp.GetRequiredService<ICertificateService>();
            await certs.GetAsync(old.Id);
            await sp.GetRequiredService<IRenewalService>().ForceRenewAsync(old.Id);
            return (await certs.GetAsync(old.Id))!.Status;
        });

        Assert.Equal(CertificateStatus.Superseded, shown);
        var (job, was, renewed) = await RenewedAsync(old.Id);
        Assert.Equal((RenewalStatus.Success, CertificateStatus.Superseded), (job.Status, was.Status));
        Assert.Equal((true, account.Id, "ops"), (renewed.IsAcme, renewed.AcmeAccountId, renewed.Owner));
        Assert.NotEqual(old.Thumbprint, renewed.Thumbprint);
        Assert.True(File.Exists(renewed.PfxPath));
    }

    [Fact]
    public async Task ForceRenew_RecordsFailedJob_WhenTheIssuerRefuses_AndRefusesUnknownIssuers()
    {
        Certificate Row(string name, string source) => new()
        { Name = name, Subject = "CN=" + name, Source = source, SerialNumber = name, Thumbprint = name, NotBefore = DateTime.UtcNow, NotAfter = DateTime.UtcNow.AddDays(90) };
        var adcs = await app.With<ICertificateService, Certificate>(s => s.CreateAsync(Row("adcs.example", "adcs")));
        var scanned = await app.With<ICertificateService, Certificate>(s => s.CreateAsync(Row("scan.example", "scan")));

        var err = await Assert.ThrowsAsync<InvalidOperationException>(() => app.With<IRenewalService, string>(r => r.ForceRenewAsync(adcs.Id)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.With<IRenewalService, string>(r => r.ForceRenewAsync(scanned.Id)));

        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<QuavoTixDbContext>();
        var job = await db.RenewalJobs.SingleAsync(j => j.CertificateId == adcs.Id);
        Assert.Equal((RenewalStatus.Failed, err.Message), (job.Status, job.Error));
        Assert.Equal(CertificateStatus.Failed, (await db.Certificates.FindAsync(adcs.Id))!.Status);
        Assert.False(await db.RenewalJobs.AnyAsync(j => j.CertificateId == scanned.Id));
    }

    [Fact]
    public async Task Scheduler_WaitsForAnotherInstancesLease_ThenRunsOncePerDay()
    {
        var scheduler = app.Services.GetRequiredService<RenewalScheduler>();
        await app.With<QuavoTixDbContext, int>(db =>
        {
            db.JobStates.Add(new JobState { Name = RenewalScheduler.Job, Holder = "other-instance", LeaseUntil = DateTime.UtcNow.AddMinutes(5) });
            return db.SaveChangesAsync();
        });
        var old = await DueInternalCaCertAsync(app, "lease.example");

        Assert.False(await scheduler.RunIfDueAsync());
        Assert.False(await app.With<QuavoTixDbContext, bool>(db => db.RenewalJobs.AnyAsync(j => j.CertificateId == old.Id)));

        await app.With<QuavoTixDbContext, int>(db => db.JobStates.ExecuteUpdateAsync(u => u.SetProperty(j => j.LeaseUntil, DateTime.UtcNow.AddMinutes(-1))));
        Assert.True(await scheduler.RunIfDueAsync());
        Assert.True(await app.With<QuavoTixDbContext, bool>(db => db.RenewalJobs.AnyAsync(j => j.CertificateId == old.Id && j.Status == RenewalStatus.Success)));
        Assert.False(await scheduler.RunIfDueAsync());
    }
}
