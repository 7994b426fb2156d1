/*
 * Stores certificates and keeps their lifecycle status. Creation stamps both timestamps, and a
 * lookup by id also loads deployments with their targets and renewal jobs. Status is either
 * recomputed from the expiry date or set to revoked, and revocation is final because recalculation
 * skips revoked certificates. Update, revoke and delete do nothing when the id is not found.
 */
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace QuavoTix.Infrastructure.Services;

public class CertificateService : ICertificateService
{
    private readonly QuavoTixDbContext _db;
    public CertificateService(QuavoTixDbContext db) => _db = db;

    public async Task<Certificate> CreateAsync(Certificate cert, CancellationToken ct = default)
    {
        cert.CreatedAt = DateTime.UtcNow;
        cert.UpdatedAt = DateTime.UtcNow;
        _db.Certificates.Add(cert);
        await _db.SaveChangesAsync(ct);
        return cert;
    }

    public Task<Certificate?> GetAsync(Guid id, CancellationToken ct = default)
        => _db.Certificates.Include(c => c.Deployments).ThenInclude(d => d.TargetSystem).Include(c => c.RenewalJobs).FirstOrDefaultAsync(c => c.Id == id, ct);

    /// <summary>
    /// Newest first by creation time, and related deployments and jobs are not loaded here.
    /// </summary>
    public Task<List<Certificate>> ListAsync(CancellationToken ct = default)
        => _db.Certificates.OrderByDescending(c => c.CreatedAt).ToListAsync(ct);

    public async Task UpdateStatusAsync(Guid id, CancellationToken ct = default)
    {
        var cert = await _db.Certificates.FindAsync([id], ct);
        if (cert is null || cert.Status == CertificateStatus.Revoked) return;
        // This is the fractional number of days until NotAfter. For example, 10.5 days ahead gives
        // Expiring, 31 gives Active, and -0.2 gives Expired, while exactly 30 still counts as
        // Expiring.
        var days = (cert.NotAfter - DateTime.UtcNow).TotalDays;
        cert.Status = days < 0 ? CertificateStatus.Expired
            : days <= 30 ? CertificateStatus.Expiring
            : CertificateStatus.Active;
        cert.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
    }

    public async Task RevokeAsync(Guid id, string? reason, CancellationToken ct = default)
    {
        var cert = await _db.Certificates.FindAsync([id], ct);
        if (cert is null) return;
        cert.Status = CertificateStatus.Revoked;
        cert.RevokedAt = DateTime.UtcNow;
        cert.RevokeReason = reason;
        cert.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var cert = await _db.Certificates.FindAsync([id], ct);
        if (cert is not null)
        {
            _db.Certificates.Remove(cert);
            await _db.SaveChangesAsync(ct);
        }
    }
}
