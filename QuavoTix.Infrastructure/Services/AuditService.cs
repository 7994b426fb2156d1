/*
 * Records audit entries by saving each one to the database first and only then handing it to every
 * registered sink. Recent entries can be read back newest first, 100 by default.
 */
using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace QuavoTix.Infrastructure.Services;

public class AuditService : IAuditService
{
    private readonly QuavoTixDbContext _db;
    private readonly IEnumerable<IAuditSink> _sinks;
    public AuditService(QuavoTixDbContext db, IEnumerable<IAuditSink>? sinks = null)
    {
        _db = db;
        // A missing sink collection becomes empty, so LogAsync can loop over it without a null
        // check.
        _sinks = sinks ?? [];
    }

    public async Task LogAsync(string action, string entity, string? details = null, string? user = null)
    {
        var entry = new AuditLog { Action = action, Entity = entity, Details = details, User = user };
        _db.AuditLogs.Add(entry);
        await _db.SaveChangesAsync();
        // Sinks run only after the save succeeds, so a failed save reaches no sink.
        foreach (var s in _sinks) s.Publish(entry);
    }

    public Task<List<AuditLog>> ListAsync(int take = 100, CancellationToken ct = default)
        => _db.AuditLogs.OrderByDescending(a => a.Timestamp).Take(take).ToListAsync(ct);
}
