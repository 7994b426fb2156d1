/*
 * Deploys a certificate to a target system through the connector chosen by the target's type. Each
 * attempt is recorded as a Deployment row plus an audit entry. The row is saved before the
 * connector runs and saved again with the outcome, so a failed attempt still leaves a record
 * holding its error.
 */
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace QuavoTix.Infrastructure.Services;

public class DeploymentService : IDeploymentService
{
    private readonly QuavoTixDbContext _db;
    private readonly IConnectorFactory _factory;
    private readonly IAuditService _audit;

    public DeploymentService(QuavoTixDbContext db, IConnectorFactory factory, IAuditService audit)
    {
        _db = db;
        _factory = factory;
        _audit = audit;
    }

    public async Task<Deployment> DeployAsync(Guid certificateId, Guid targetSystemId, CancellationToken ct = default)
    {
        // Unknown certificate or target ids throw here, before any Deployment row is created.
        var cert = await _db.Certificates.FindAsync([certificateId], ct)
                   ?? throw new KeyNotFoundException("Certificate not found");
        var target = await _db.TargetSystems.FindAsync([targetSystemId], ct)
                     ?? throw new KeyNotFoundException("Target not found");

        var dep = new Deployment { CertificateId = certificateId, TargetSystemId = targetSystemId };
        _db.Deployments.Add(dep);
        await _db.SaveChangesAsync(ct);

        // Any exception in this block is turned into a Failed status holding its message rather
        // than propagated. That includes a missing connector and a failure while writing the
        // success audit entry.
        try
        {
            var connector = _factory.Get(target.Type) ?? throw new NotSupportedException($"No connector for {target.Type}");
            await connector.DeployAsync(cert, target, ct);
            dep.Status = DeploymentStatus.Success;
            dep.DeployedAt = DateTime.UtcNow;
            await _audit.LogAsync("Deploy", "Deployment", $"{cert.Name} -> {target.Name}");
        }
        catch (Exception ex)
        {
            dep.Status = DeploymentStatus.Failed;
            dep.Error = ex.Message;
            await _audit.LogAsync("DeployFailed", "Deployment", $"{cert.Name} -> {target.Name}: {ex.Message}");
        }

        await _db.SaveChangesAsync(ct);
        return dep;
    }

    public Task<List<Deployment>> ListAsync(CancellationToken ct = default)
        => _db.Deployments.Include(d => d.Certificate).Include(d => d.TargetSystem)
            .OrderByDescending(d => d.CreatedAt).ToListAsync(ct);
}
