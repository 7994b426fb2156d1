using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;

namespace QuavoTix.Core.Interfaces;

public interface IUserService
{
    /// <summary>Validates credentials; returns the user or null.</summary>
    Task<AppUser?> AuthenticateAsync(string username, string password, CancellationToken ct = default);

    /// <summary>Creates a user. Throws InvalidOperationException if the username is taken.</summary>
    Task<AppUser> RegisterAsync(string username, string password, AppRole role = AppRole.Viewer, CancellationToken ct = default, bool mustChangePassword = false);

    /// <summary>
    /// Lets the host tell a fresh install with no accounts yet from one that already has users.
    /// </summary>
    Task<bool> HasAnyUserAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns all users; callers handle their own filtering.
    /// </summary>
    Task<List<AppUser>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// Both lookups return null instead of throwing when no user matches.
    /// </summary>
    Task<AppUser?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<AppUser?> GetByUsernameAsync(string username, CancellationToken ct = default);
    /// <summary>
    /// Changes the password of the user with this id; the caller does not supply the current one.
    /// </summary>
    Task ChangePasswordAsync(Guid id, string newPassword, CancellationToken ct = default);

    /// <summary>Admin-driven recovery: sets a temporary password and forces the
    /// user to change it at next login. Optionally clears their second factor.</summary>
    Task ResetPasswordAsync(Guid id, string temporaryPassword, bool disableTwoFactor, CancellationToken ct = default);
    /// <summary>
    /// Changes only the role and leaves credentials and second factor as they are.
    /// </summary>
    Task UpdateRoleAsync(Guid id, AppRole role, CancellationToken ct = default);

    /// <summary>Sets (or clears) the user's TOTP secret and enabled flag.</summary>
    Task SetTwoFactorAsync(Guid id, string? secret, bool enabled, CancellationToken ct = default);
    /// <summary>
    /// Removes the user by id; external (SSO) users are deleted the same way.
    /// </summary>
    Task DeleteAsync(Guid id, CancellationToken ct = default);

    /// <summary>Creates the user on first SSO sign-in, or updates username
    /// and role on later logins — external identities carry no local password.
    /// Throws InvalidOperationException if the username belongs to a local user.</summary>
    Task<AppUser> UpsertExternalAsync(string username, string source, AppRole role, CancellationToken ct = default);
}
