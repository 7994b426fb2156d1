using Microsoft.EntityFrameworkCore;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using QuavoTix.Core.Services;
using QuavoTix.Infrastructure.Data;
using QuavoTix.Infrastructure.Services;
using QuavoTix.Web.Localization;

namespace QuavoTix.Web.Services;

/// <summary>
/// Renews certificates through the issuer they came from (ACME account, internal CA, AD CS), records
/// each attempt as a <see cref="RenewalJob"/>, supersedes the old certificate and redeploys the new
/// one to the targets the old one was deployed to. Renewals never stop for want of a licence.
/// </summary>
public class RenewalService(QuavoTixDbContext db, IServiceProvider sp, IDeploymentService deploy, INotificationService notify,
    IAuditService audit, IConfiguration cfg) : IRenewalService
{
    /// <summary>Whether the issuer the certificate came from can issue it again here.</summary>
    public static bool CanRenew(Certificate c) =>
        c.KeyOnTarget ? c.CsrTargetId is not null && c.Source is "internalca" or "adcs"
        : c.IsAcme ? c.AcmeAccountId is not null
        : c.Source is "internalca" or "adcs" or InternalCaService.CodeSigningSource or "digicert" or "sectigo" or "globalsign";

    public async Task RunOnceAsync(CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        var current = await db.Certificates.Where(c => c.Status != CertificateStatus.Superseded
            && c.Status != CertificateStatus.Revoked && c.Status != CertificateStatus.Removed).ToListAsync(ct);
        foreach (var c in current.Where(c => CanRenew(c) && RenewalPolicy.ShouldRenew(c.NotBefore, c.NotAfter, now)).ToList())
            await RenewAsync(c, ct);

        // The warning covers what is still current and close to expiry: what could not be renewed.
        var expiring = current.Where(c => c.Status != CertificateStatus.Superseded && c.NotAfter >= now
            && (c.NotAfter - now).TotalDays <= RenewalPolicy.NotifyThresholdDays(c.NotBefore, c.NotAfter)).ToList();
        if (expiring.Count > 0) await notify.NotifyExpiringAsync(expiring, ct);
    }

    public async Task<string> ForceRenewAsync(Guid certificateId, CancellationToken ct = default)
    {
        var cert = await db.Certificates.FirstOrDefaultAsync(c => c.Id == certificateId, ct)
                   ?? throw new KeyNotFoundException("Certificate not found");
        if (!CanRenew(cert)) throw new InvalidOperationException($"{cert.Source}: no issuer here can renew this certificate.");
        var job = await RenewAsync(cert, ct);
        return job.Status == RenewalStatus.Success
            ? $"{Strings.T("common.success")}: {job.Result}"
            : throw new InvalidOperationException(job.Error);
    }

    private async Task<RenewalJob> RenewAsync(Certificate old, CancellationToken ct)
    {
        var job = new RenewalJob { CertificateId = old.Id, ScheduledAt = DateTime.UtcNow };
        db.RenewalJobs.Add(job);
        await db.SaveChangesAsync(ct);
        job.Status = RenewalStatus.Running;
        job.StartedAt = DateTime.UtcNow;
        old.Status = CertificateStatus.Renewing;
        await db.SaveChangesAsync(ct);
        try
        {
            var cert = await IssueAsync(old, ct);
            cert.Name = old.Name; cert.Owner = old.Owner; cert.Tags = old.Tags; cert.TeamId = old.TeamId;
            if (db.Entry(cert).State == EntityState.Detached) db.Certificates.Add(cert); // ACME saves its own
            old.Status = CertificateStatus.Superseded;
            old.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync(ct);

            var result = $"{cert.Thumbprint} · {cert.NotAfter:yyyy-MM-dd}";
            var targets = await db.Deployments.Where(d => d.CertificateId == old.Id && d.Status == DeploymentStatus.Success)
                .Select(d => d.TargetSystemId).Distinct().ToListAsync(ct);
            foreach (var t in targets)
            {
                try
                {
                    var d = await deploy.DeployAsync(cert.Id, t, ct);
                    result += $"; {d.TargetSystem?.Name ?? t.ToString()}: {d.Status}" + (d.Error is null ? "" : " - " + d.Error);
                }
                catch (KeyNotFoundException ex) { result += $"; {t}: {ex.Message}"; }
            }
            job.Status = RenewalStatus.Success;
            job.Result = result;
            await audit.LogAsync("renew", "Certificate", $"{old.Name} ({old.Id}) -> {result}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            old.Status = CertificateStatus.Failed;
            job.Status = RenewalStatus.Failed;
            job.Error = ex.Message;
            await audit.LogAsync("renew.failed", "Certificate", $"{old.Name} ({old.Id}): {ex.Message}");
        }
        job.CompletedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        return job;
    }

    /// <summary>A new certificate for the same names from the issuer of <paramref name="old"/>, with the same lifetime where the issuer takes one.</summary>
    private async Task<Certificate> IssueAsync(Certificate old, CancellationToken ct)
    {
        var domains = (old.SanDomains ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (domains.Length == 0) domains = [old.Name];
        var days = Math.Max(1, (int)Math.Round((old.NotAfter - old.NotBefore).TotalDays));
        var pwd = SecretGenerator.NewPassword(24);
        // A key made on the target is made there again, and the new certificate installed in its place.
        if (old.KeyOnTarget)
            return await sp.GetRequiredService<KeyOnTargetIssuer>()
                .IssueAsync(old.CsrTargetId!.Value, domains[0], domains[1..], old.Source, days, old.Owner, ct);
        if (old.IsAcme)
        {
            var account = await db.AcmeAccounts.FindAsync([old.AcmeAccountId], ct) ?? throw new InvalidOperationException("ACME account not found");
            return await sp.GetRequiredService<IAcmeService>().IssueAsync(account, domains, OutputDir, pwd, ct);
        }
        return old.Source switch
        {
            // The internal CA starts its certificates a day back, so that day is part of the old lifetime.
            "internalca" => await sp.GetRequiredService<IInternalCaService>().IssueAsync(old.Subject, domains, Math.Max(1, days - 1), OutputDir, pwd, ct),
            InternalCaService.CodeSigningSource => await sp.GetRequiredService<IInternalCaService>().IssueCodeSigningAsync(old.Subject, days, OutputDir, pwd, ct),
            "adcs" => await sp.GetRequiredService<IAdcsService>().IssueAsync(old.Subject, domains, OutputDir, pwd, ct),
            "digicert" or "sectigo" or "globalsign" => await sp.GetRequiredService<CommercialCaIssuer>()
                .IssueAsync(old.Source, domains[0], domains, days, owner: old.Owner, teamId: old.TeamId, ct: ct),
            _ => throw new InvalidOperationException($"{old.Source}: no issuer here can renew this certificate."),
        };
    }

    private string OutputDir => CertRequestService.OutputDirOf(cfg);
}
