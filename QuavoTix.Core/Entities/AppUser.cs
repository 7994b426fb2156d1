using QuavoTix.Core.Enums;

namespace QuavoTix.Core.Entities;

/// <summary>
/// Yerel kullanıcı. Parola kullanıcı başına tuz (salt) ile özetlenerek saklanır.
/// <para>Local user. Password is salt-hashed per user.</para>
/// </summary>
public class AppUser
{
    /// <summary>
    /// Value of AuthSource for locally created accounts.
    /// </summary>
    public const string LocalSource = "local";

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Username { get; set; } = "";
    /// <summary>
    /// Hash computed with Salt; both are needed to check a password.
    /// </summary>
    public string PasswordHash { get; set; } = "";
    public string Salt { get; set; } = "";
    /// <summary>
    /// New users default to the least privileged role.
    /// </summary>
    public AppRole Role { get; set; } = AppRole.Viewer;
    /// <summary>local | ldap (hesap dizinden aktarıldıysa)</summary>
    public string AuthSource { get; set; } = LocalSource;

    /// <summary>Kullanıcı TOTP 2FA'yı etkinleştirdi mi?</summary>
    public bool TwoFactorEnabled { get; set; }

    /// <summary>Base32-encoded TOTP secret key, e.g., from an authenticator app.</summary>
    public string? TwoFactorSecret { get; set; }

    /// <summary>Kullanıcı bir sonraki oturum açmasında parola değiştirmek zorunda mı?</summary>
    public bool MustChangePassword { get; set; }

    /// <summary>
    /// Null means the user belongs to no team, the shared pool.
    /// </summary>
    public Guid? TeamId { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
