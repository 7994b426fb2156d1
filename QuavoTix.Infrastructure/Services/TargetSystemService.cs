/*
 * Creates, reads, lists, updates and deletes target system records. Update and delete look the
 * record up by id and do nothing if it is missing.
 */
using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace QuavoTix.Infrastructure.Services;

public class TargetSystemService : ITargetSystemService
{
    private readonly QuavoTixDbContext _db;
    public TargetSystemService(QuavoTixDbContext db) => _db = db;

    public async Task<TargetSystem> CreateAsync(TargetSystem t, CancellationToken ct = default)
    {
        t.CreatedAt = DateTime.UtcNow;
        t.UpdatedAt = DateTime.UtcNow;
        _db.TargetSystems.Add(t);
        await _db.SaveChangesAsync(ct);
        return t;
    }

    public Task<TargetSystem?> GetAsync(Guid id, CancellationToken ct = default)
        => _db.TargetSystems.FindAsync([id], ct).AsTask();

    /// <summary>
    /// Targets are sorted alphabetically by name.
    /// </summary>
    public Task<List<TargetSystem>> ListAsync(CancellationToken ct = default)
        => _db.TargetSystems.OrderBy(t => t.Name).ToListAsync(ct);

    public async Task UpdateAsync(TargetSystem t, CancellationToken ct = default)
    {
        // Only the name, type, connection JSON and enabled flag are copied onto the stored record.
        // CreatedAt and any other fields of the incoming object are ignored.
        var existing = await _db.TargetSystems.FindAsync([t.Id], ct);
        if (existing is null) return;
        existing.Name = t.Name;
        existing.Type = t.Type;
        existing.ConnectionJson = t.ConnectionJson;
        existing.Enabled = t.Enabled;
        existing.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var t = await _db.TargetSystems.FindAsync([id], ct);
        if (t is not null)
        {
            _db.TargetSystems.Remove(t);
            await _db.SaveChangesAsync(ct);
        }
    }
}
