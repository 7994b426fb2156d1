/*
 * Stores and checks user accounts through the database context. Passwords are never stored as
 * given. Each register, change or reset draws a fresh 16-byte salt and stores base64 of the salt
 * and of a PBKDF2-SHA256 hash. AuthenticateAsync derives the hash again from the stored salt and
 * compares the results in fixed time. Accounts from an external source are created or refreshed by
 * UpsertExternalAsync and are refused by AuthenticateAsync. Role, team-independent flags and
 * two-factor fields are written as given, and each change is saved at once.
 */
using System.Security.Cryptography;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace QuavoTix.Infrastructure.Services;

public class UserService : IUserService
{
    private readonly QuavoTixDbContext _db;

    public UserService(QuavoTixDbContext db)
    {
        _db = db;
    }

    public async Task<bool> HasAnyUserAsync(CancellationToken ct = default)
        => await _db.AppUsers.AnyAsync(ct);

    public async Task<AppUser> RegisterAsync(string username, string password, AppRole role = AppRole.Viewer, CancellationToken ct = default, bool mustChangePassword = false)
    {
        // Refuses a username that already exists before spending time on the slow key derivation.
        if (await _db.AppUsers.AnyAsync(u => u.Username == username, ct))
            throw new InvalidOperationException("Username already exists");

        // Each user gets a random salt, so two users with the same password end up with different
        // stored hashes.
        byte[] saltBytes = RandomNumberGenerator.GetBytes(16);
        byte[] hashBytes = Hash(password, saltBytes);

        var user = new AppUser
        {
            Username = username,
            Salt = Convert.ToBase64String(saltBytes),
            PasswordHash = Convert.ToBase64String(hashBytes),
            Role = role,
            MustChangePassword = mustChangePassword
        };
        _db.AppUsers.Add(user);
        await _db.SaveChangesAsync(ct);
        return user;
    }

    public Task<List<AppUser>> ListAsync(CancellationToken ct = default)
        => _db.AppUsers.OrderBy(u => u.Username).ToListAsync(ct);

    public async Task<AppUser?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => await _db.AppUsers.FindAsync([id], ct);

    public async Task<AppUser?> GetByUsernameAsync(string username, CancellationToken ct = default)
        => await _db.AppUsers.FirstOrDefaultAsync(u => u.Username == username, ct);

    public async Task SetTwoFactorAsync(Guid id, string secret, bool enabled, CancellationToken ct = default)
    {
        var user = await _db.AppUsers.FindAsync([id], ct)
            ?? throw new InvalidOperationException("User not found");
        // The secret and the enabled flag are written together exactly as passed. This method does
        // not check them.
        user.TwoFactorSecret = secret;
        user.TwoFactorEnabled = enabled;
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var user = await _db.AppUsers.FindAsync([id], ct);
        // Deleting an id that does not exist does nothing and raises no error.
        if (user is null) return;
        _db.AppUsers.Remove(user);
        await _db.SaveChangesAsync(ct);
    }

    public async Task ChangePasswordAsync(Guid id, string newPassword, CancellationToken ct = default)
    {
        var user = await _db.AppUsers.FindAsync([id], ct)
            ?? throw new InvalidOperationException("User not found");
        byte[] saltBytes = RandomNumberGenerator.GetBytes(16);
        user.Salt = Convert.ToBase64String(saltBytes);
        user.PasswordHash = Convert.ToBase64String(Hash(newPassword, saltBytes));
        // Clearing this flag ends the forced change that RegisterAsync(mustChangePassword: true)
        // or ResetPasswordAsync set.
        user.MustChangePassword = false;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Admin-initiated reset: sets a temporary password and forces the user to
    /// change it on next login. Optionally disables 2FA so they can still get in.
    /// </summary>
    public async Task ResetPasswordAsync(Guid id, string temporaryPassword, bool disableTwoFactor, CancellationToken ct = default)
    {
        var user = await _db.AppUsers.FindAsync([id], ct) ?? throw new InvalidOperationException("User not found");
        byte[] saltBytes = RandomNumberGenerator.GetBytes(16);
        user.Salt = Convert.ToBase64String(saltBytes);
        user.PasswordHash = Convert.ToBase64String(Hash(temporaryPassword, saltBytes));
        user.MustChangePassword = true;
        if (disableTwoFactor)
        {
            user.TwoFactorEnabled = false;
            // The secret is cleared along with the flag. Turning two-factor back on then needs a
            // new secret to be stored, and the old one cannot be reused.
            user.TwoFactorSecret = null;
        }
        await _db.SaveChangesAsync(ct);
    }

    public async Task UpdateRoleAsync(Guid id, AppRole role, CancellationToken ct = default)
    {
        var user = await _db.AppUsers.FindAsync([id], ct) ?? throw new InvalidOperationException("User not found");
        user.Role = role;
        await _db.SaveChangesAsync(ct);
    }

    public async Task<AppUser> UpsertExternalAsync(string username, string source, AppRole role, CancellationToken ct = default)
    {
        var user = await _db.AppUsers.FirstOrDefaultAsync(u => u.Username == username, ct);
        // A name that already belongs to an account of a different source is refused. An external
        // login therefore never attaches to, or changes the role of, a local account with the same
        // name.
        if (user is not null && user.AuthSource != source)
            throw new InvalidOperationException($"'{username}' adında {user.AuthSource} bir hesap zaten var / A {user.AuthSource} account named '{username}' already exists.");
        if (user is null)
        {
            // JIT-provisioned account — no usable local password (random placeholder hash).
            byte[] saltBytes = RandomNumberGenerator.GetBytes(16);
            user = new AppUser
            {
                Username = username,
                Salt = Convert.ToBase64String(saltBytes),
                PasswordHash = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                AuthSource = source
            };
            _db.AppUsers.Add(user);
        }
        // This runs for both new and existing accounts, so the role always matches the value
        // passed on this call.
        user.Role = role; // re-apply on every login so group membership changes take effect
        await _db.SaveChangesAsync(ct);
        return user;
    }

    public async Task<AppUser?> AuthenticateAsync(string username, string password, CancellationToken ct = default)
    {
        var user = await _db.AppUsers.FirstOrDefaultAsync(u => u.Username == username, ct);
        // Local accounts only — externally sourced users must authenticate
        // through their own backend, not this path.
        if (user is null || user.AuthSource != AppUser.LocalSource)
        {
            // Runs the full PBKDF2 derivation and throws the result away. Unknown and external
            // users then take about as long to answer as a wrong password.
            Hash(password, DummySalt); // constant-time-ish no-op to deter username enumeration
            return null;
        }
        // Salt and hash are decoded from the base64 that RegisterAsync, ChangePasswordAsync or
        // ResetPasswordAsync stored.
        byte[] saltBytes = Convert.FromBase64String(user.Salt);
        byte[] hashBytes = Hash(password, saltBytes);
        byte[] storedBytes = Convert.FromBase64String(user.PasswordHash);
        // The comparison takes the same time wherever the bytes differ, and returns false on a
        // length mismatch.
        if (!CryptographicOperations.FixedTimeEquals(hashBytes, storedBytes)) return null;
        return user;
    }

    /// <summary>
    /// A random salt made once per process and used only for the decoy hash in AuthenticateAsync.
    /// </summary>
    private static readonly byte[] DummySalt = RandomNumberGenerator.GetBytes(16);

    private static byte[] Hash(string password, byte[] salt)
    {
        // Stored records keep only the salt and hash. Changing the iteration count, hash algorithm
        // or output length would make every existing password fail to verify.
        using var rfc = new Rfc2898DeriveBytes(password, salt, 100000, HashAlgorithmName.SHA256);
        return rfc.GetBytes(32);
    }
}
