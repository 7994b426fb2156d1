using QuavoTix.Core.Entities; using QuavoTix.Core.Enums; using QuavoTix.Core.Interfaces; using QuavoTix.Core.Services; using QuavoTix.Infrastructure.Data; using Microsoft.EntityFrameworkCore;
namespace QuavoTix.Web.Services;

/// <summary>Certificate request lifecycle: submit → (policy) → pending → approve → issue + deploy.</summary>
public partial class CertRequestService(QuavoTixDbContext db, IServiceProvider sp, IAuditService audit, INotificationService notify, IConfiguration cfg)
{
    public static readonly string[] Issuers = ["internalca", "adcs", "acme", "digicert", "sectigo", "globalsign"];

    public static bool CanApprove(IConfiguration cfg, AppRole role, string requester, string approver)
    {
        if (!Flag(cfg, "Workflow:AllowSelfApproval", false) && string.Equals(requester, approver, StringComparison.OrdinalIgnoreCase)) return false;
        return role == AppRole.Admin || (role == AppRole.Operator && Flag(cfg, "Workflow:OperatorsCanApprove", true));
    }

    public async Task<CertRequest> SubmitAsync(CertRequest r, string user, CancellationToken ct = default)
    {
        r.CommonName = r.CommonName.Trim().ToLowerInvariant();
        var sans = Split(r.Sans);
        if (!QuavoTix.Infrastructure.Connectors.LinuxSshConnector.IsValidDnsName(r.CommonName) || sans.Any(s => !QuavoTix.Infrastructure.Connectors.LinuxSshConnector.IsValidDnsName(s)))
            throw new ArgumentException("Geçersiz alan adı / Invalid domain name.");
        if (!Issuers.Contains(r.Issuer)) throw new ArgumentException("Geçersiz yayıncı / Invalid issuer.");
        if (r.Issuer == "acme" && r.AcmeAccountId is null) throw new ArgumentException("ACME hesabı seçin / Choose an ACME account.");
        var p = PolicyConfig.FromConfig(cfg);
        if (r.ValidityDays is < 1 or > PolicyConfig.MaxDays) throw new ArgumentException("Geçersiz geçerlilik süresi / Invalid validity.");
        // policy pre-check against a synthetic shape
        var probe = new Certificate { Name = r.CommonName, Subject = "CN=" + r.CommonName, Owner = r.Owner,
            Issuer = r.Issuer == "internalca" ? "CN=QuavoTix Internal CA" : "", NotBefore = DateTime.UtcNow, NotAfter = DateTime.UtcNow.AddDays(r.Issuer == "acme" ? 90 : r.ValidityDays) };
        var findings = PolicyEngine.Evaluate(probe, p).Where(k => k != "policy.issuerNotAllowed" || r.Issuer == "internalca").ToList();

        r.Id = Guid.NewGuid(); r.Sans = sans.Length == 0 ? null : string.Join(",", sans);
        r.RequestedBy = user; r.RequestedAt = DateTime.UtcNow; r.Status = CertRequestStatus.Pending;
        r.PolicyNotes = findings.Count == 0 ? null : string.Join(",", findings);
        db.CertRequests.Add(r);
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("request.submit", "CertRequest", $"{r.CommonName} via {r.Issuer}", user);
        await notify.NotifyTextAsync("QuavoTix: yeni sertifika talebi / new certificate request", $"{user}: {r.CommonName} ({r.Issuer}, {r.ValidityDays} gün/days)", ct);
        await ItsmProviders.TrackAsync(sp, r, string.Join("\n", new[]{ "Talep eden / Requested by: "+user,"Ad / Name: "+r.CommonName + (r.Sans is null? "" : " (+ "+r.Sans+")"),
            $"Yayıncı / Issuer: {r.Issuer}, {r.ValidityDays} gün/days", "Gerekçe / Justification: "+r.Justification, r.PolicyNotes is null? "" : "Politika bulguları / Policy findings: "+r.PolicyNotes, $"QuavoTix request id: {r.Id}" }.Where(l => l.Length > 0)), ct);
        if (r.TicketRef is not null) await db.SaveChangesAsync(ct);
        return r;
    }

    public async Task<CertRequest> ApproveAsync(Guid id, string approver, AppRole role, string? comment, CancellationToken ct = default)
    {
        var r = await PendingAsync(id, ct);
        if (!CanApprove(cfg, role, r.RequestedBy, approver)) throw new UnauthorizedAccessException("Bu talebi onaylama yetkiniz yok (kendi talebinizi onaylayamazsınız) / You may not approve this request (not your own).");
        r.ReviewedBy = approver; r.ReviewedAt = DateTime.UtcNow; r.ReviewComment = comment;
        try
        {
            var cert = await IssueAsync(r, ct);
            r.CertificateId = cert.Id;
            r.Status = CertRequestStatus.Issued;
            if (r.TargetId is Guid target)
            {
                var dep = await sp.GetRequiredService<IDeploymentService>().DeployAsync(cert.Id, target, ct);
                if (dep.Status != DeploymentStatus.Success) r.Error = "Dağıtım başarısız / Deployment failed: " + dep.Error;
            }
            await audit.LogAsync("request.approve", "CertRequest", $"{r.CommonName} -> {cert.Thumbprint}", approver);
        }
        catch (CaOrderPendingException pe)
        {
            r.Status = CertRequestStatus.AwaitingCa; r.Error = pe.Message;
            await audit.LogAsync("request.approve", "CertRequest", $"{r.CommonName} -> {pe.Provider} {pe.OrderRef} (pending)", approver);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            r.Status = CertRequestStatus.Failed; r.Error = ex.Message;
            await audit.LogAsync("request.failed", "CertRequest", $"{r.CommonName}: {ex.Message}", approver);
        }
        await ItsmProviders.TrackAsync(sp, r, $"{approver}: {r.Status}" + (r.Error is null? "" : " — "+r.Error) + (comment is null? "" : " ("+comment+")"), ct);
        await db.SaveChangesAsync(ct);
        return r;
    }

    public async Task RejectAsync(Guid id, string approver, AppRole role, string? comment, CancellationToken ct = default)
    {
        var r = await PendingAsync(id, ct);
        if (!CanApprove(cfg, role, r.RequestedBy, approver)) throw new UnauthorizedAccessException("Bu talebi reddetme yetkiniz yok / You may not reject this request.");
        r.Status = CertRequestStatus.Rejected;
        r.ReviewedBy = approver; r.ReviewedAt = DateTime.UtcNow; r.ReviewComment = comment;
        await ItsmProviders.TrackAsync(sp, r, approver + ": Rejected" + (comment is null ? "" : " ("+comment+")"), ct);
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("request.reject", "CertRequest", r.CommonName, approver);
    }

    public async Task CancelAsync(Guid id, string user, CancellationToken ct = default)
    {
        var r = await PendingAsync(id, ct);
        if (!string.Equals(r.RequestedBy, user, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("Yalnız talep sahibi iptal edebilir / Only the requester can cancel.");
        r.Status = CertRequestStatus.Cancelled;
        await ItsmProviders.TrackAsync(sp, r, user + ": Cancelled", ct);
        await db.SaveChangesAsync(ct);
        await audit.LogAsync("request.cancel", "CertRequest", r.CommonName, user);
    }

    public Task<List<CertRequest>> ListAsync(string? onlyFor, CancellationToken ct = default) =>
        db.CertRequests.Where(r => onlyFor == null || r.RequestedBy == onlyFor).OrderByDescending(r => r.RequestedAt).Take(500).ToListAsync(ct);

    private async Task<CertRequest> PendingAsync(Guid id, CancellationToken ct)
    {
        var r = await db.CertRequests.FindAsync([id], ct) ?? throw new InvalidOperationException("Talep bulunamadı / Request not found.");
        if (r.Status != CertRequestStatus.Pending) throw new InvalidOperationException("Talep artık beklemede değil / Request is no longer pending.");
        return r;
    }

    /// <summary>Issue per the chosen issuer, stamp owner/team, persist.</summary>
    private async Task<Certificate> IssueAsync(CertRequest r, CancellationToken ct)
    {
        var domains = new[] { r.CommonName }.Concat(Split(r.Sans)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var pwd = SecretGenerator.NewPassword(24);
        var cert = r.Issuer switch
        {
            "acme" => await sp.GetRequiredService<IAcmeService>().IssueAsync(await db.AcmeAccounts.FindAsync([r.AcmeAccountId], ct) ?? throw new InvalidOperationException("ACME account not found"), domains, OutputDir, pwd, ct),
            "digicert" or "sectigo" or "globalsign" => await sp.GetRequiredService<CommercialCaIssuer>().IssueAsync(r.Issuer, r.CommonName, domains, r.ValidityDays, requestId: r.Id, owner: r.Owner, teamId: r.TeamId, ct: ct),
            "adcs" when sp.GetService<ILicenseService>() is { } lic && !lic.Has("adcs") => throw new InvalidOperationException("AD CS için lisans gerekli / a license is required for AD CS."),
            "adcs" => await sp.GetRequiredService<IAdcsService>().IssueAsync("CN=" + r.CommonName, domains, OutputDir, pwd, ct),
            _ => await sp.GetRequiredService<IInternalCaService>().IssueAsync("CN=" + r.CommonName, domains, r.ValidityDays, OutputDir, pwd, ct),
        };
        cert.Owner = r.Owner; cert.TeamId = r.TeamId;
        if (r.Issuer == "acme") { await db.SaveChangesAsync(ct); return cert; } // saved by service
        return await sp.GetRequiredService<ICertificateService>().CreateAsync(cert, ct);
    }

    private string OutputDir => OutputDirOf(cfg);

    /// <summary>Where issued PFX files go: <c>Certificates:OutputPath</c>, else <c>certs</c>.</summary>
    public static string OutputDirOf(IConfiguration cfg) => !string.IsNullOrWhiteSpace(cfg["Certificates:OutputPath"]) ? cfg["Certificates:OutputPath"]! : "certs";

    private static string[] Split(string? csv) => (csv ?? "").Split([',', ';', ' ', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(s => s.ToLowerInvariant()).ToArray();
}
