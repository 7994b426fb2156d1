/*
 * Manages teams in the database context. It lists teams by name, creates a team after trimming the
 * name, checking its length and making sure no other team has the same name in any letter case,
 * and deletes a team only when nothing refers to it. A team holds no member list: users,
 * certificates and target systems each carry a nullable TeamId. The three Set…TeamAsync methods
 * write that field, checking first that a non-null team id exists. Every method that changes data
 * saves at once through the shared context, so each call commits on its own.
 */
using QuavoTix.Core.Entities;
using QuavoTix.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace QuavoTix.Infrastructure.Services;

/// <summary>
/// CRUD for teams. Team membership and ownership is modelled FK-side (users,
/// certificates, and targets each carry a nullable TeamId).
/// </summary>
public class TeamService
{
    private readonly QuavoTixDbContext _db;

    public TeamService(QuavoTixDbContext db)
    {
        _db = db;
    }

    public Task<List<Team>> ListAsync(CancellationToken ct = default)
        => _db.Teams.OrderBy(t => t.Name).ToListAsync(ct);

    public async Task<Team> CreateAsync(string name, CancellationToken ct = default)
    {
        name = name.Trim();
        // The length check runs after trimming, so a name of only spaces becomes empty and is
        // rejected. A 100-character name passes and a 101-character name fails.
        if (name.Length == 0 || name.Length > 100)
            throw new InvalidOperationException("Geçersiz ekip adı / Invalid team name.");
        var lower = name.ToLowerInvariant();
        // Both sides are lowercased, so "Ops" is refused when "ops" already exists. The new team
        // still keeps the caller's casing.
        if (await _db.Teams.AnyAsync(t => t.Name.ToLower() == lower, ct))
            throw new InvalidOperationException("Bu ekip zaten var / Team already exists.");
        var team = new Team { Name = name };
        _db.Teams.Add(team);
        await _db.SaveChangesAsync(ct);
        return team;
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var team = await _db.Teams.FindAsync([id], ct);
        // Deleting an id that does not exist does nothing and raises no error.
        if (team is null) return;

        // Refuse to delete while users, certificates or targets still belong to the team.
        var refs = await _db.AppUsers.CountAsync(u => u.TeamId == id, ct)
            + await _db.Certificates.CountAsync(c => c.TeamId == id, ct)
            + await _db.TargetSystems.CountAsync(t => t.TeamId == id, ct);
        // refs is the sum of the three counts. For example, 2 users, 0 certificates and 1 target
        // give 3, which the message reports.
        if (refs > 0)
            throw new InvalidOperationException(
                $"Ekipte {refs} nesne (kullanıcı/sertifika/hedef) var — önce bunları başka bir ekibe taşıyın / {refs} object(s) belong to this team — reassign them first");

        _db.Teams.Remove(team);
        await _db.SaveChangesAsync(ct);
    }

    public async Task SetUserTeamAsync(Guid userId, Guid? teamId, CancellationToken ct = default)
    {
        // A null teamId skips the existence check and clears the assignment. Only a non-null id
        // must match an existing team.
        if (teamId.HasValue && !await _db.Teams.AnyAsync(t => t.Id == teamId, ct))
            throw new InvalidOperationException("Ekip bulunamadı / Team not found.");
        var u = await _db.AppUsers.FindAsync([userId], ct)
            ?? throw new InvalidOperationException("Kullanıcı bulunamadı / User not found.");
        u.TeamId = teamId;
        await _db.SaveChangesAsync(ct);
    }

    public async Task SetCertificateTeamAsync(Guid certId, Guid? teamId, CancellationToken ct = default)
    {
        if (teamId.HasValue && !await _db.Teams.AnyAsync(t => t.Id == teamId, ct))
            throw new InvalidOperationException("Ekip bulunamadı / Team not found.");
        var c = await _db.Certificates.FindAsync([certId], ct)
            ?? throw new InvalidOperationException("Sertifika bulunamadı / Certificate not found.");
        c.TeamId = teamId;
        await _db.SaveChangesAsync(ct);
    }

    public async Task SetTargetTeamAsync(Guid targetId, Guid? teamId, CancellationToken ct = default)
    {
        if (teamId.HasValue && !await _db.Teams.AnyAsync(t => t.Id == teamId, ct))
            throw new InvalidOperationException("Ekip bulunamadı / Team not found.");
        var t = await _db.TargetSystems.FindAsync([targetId], ct)
            ?? throw new InvalidOperationException("Hedef bulunamadı / Target not found.");
        t.TeamId = teamId;
        await _db.SaveChangesAsync(ct);
    }
}
