using System.DirectoryServices.Protocols;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using QuavoTix.Core.Enums;
using QuavoTix.Infrastructure.Connectors;

namespace QuavoTix.Infrastructure.Services;

/// <summary>
/// One semicolon/newline separated group list per role. A role matches when ANY of the user's
/// directory groups equals (or CN-matches) one of the wanted entries. Precedence: Admin, Operator,
/// Viewer. <c>*</c> in the viewer list matches every authenticated user.
/// </summary>
public sealed record RoleMapping(string[] AdminGroups, string[] OperatorGroups, string[] ViewerGroups)
{
    public static string[] List(string? csv) => (csv ?? "")
        .Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public AppRole? Map(IReadOnlyCollection<string> userGroups)
    {
        bool Any(string[] wanted) =>
            wanted.Any(w => w == "*" || userGroups.Any(g => Matches(g, w)));

        if (AdminGroups.Length != 0 && Any(AdminGroups.Where(g => g != "*").ToArray())) return AppRole.Admin;
        if (OperatorGroups.Length != 0 && Any(OperatorGroups.Where(g => g != "*").ToArray())) return AppRole.Operator;
        if (ViewerGroups.Length != 0 && Any(ViewerGroups)) return AppRole.Viewer;
        return null;
    }

    /// <summary>Full DN match, or bare common-name match (operators usually paste the group CN).</summary>
    public static bool Matches(string userGroup, string wanted)
    {
        if (string.Equals(userGroup, wanted, StringComparison.OrdinalIgnoreCase)) return true;
        if (wanted.Contains('=')) return false; // looks like a DN and didn't match
        return userGroup.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)
            && string.Equals(CommonName(userGroup), wanted, StringComparison.OrdinalIgnoreCase);
    }

    public static string CommonName(string dn)
    {
        var first = dn.Split(',', 2)[0];
        return first.StartsWith("CN=", StringComparison.OrdinalIgnoreCase) ? first[3..] : first;
    }
}

public sealed record LdapSettings(
    string Server,
    int Port,
    bool UseSsl,
    string BindFormat,
    string SearchBase,
    string UserFilter,
    RoleMapping Roles,
    string? TlsThumbprint = null,
    bool TlsInsecure = false);

public sealed record DirectoryUser(string Username, string? DisplayName, AppRole Role, IReadOnlyList<string> Groups);

public static class LdapAuthenticator
{
    public sealed class LdapLoginException : Exception
    {
        public bool InvalidCredentials { get; }
        public LdapLoginException(string message, bool invalidCredentials, Exception? inner = null) : base(message, inner)
        {
            InvalidCredentials = invalidCredentials;
        }
    }

    /// <summary>LDAP filter-value escaping: *, (, ), \ and NUL as \XX.</summary>
    public static string EscapeFilter(string value)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var ch in value)
        {
            sb.Append(ch switch
            {
                '*' => "\\2a",
                '(' => "\\28",
                ')' => "\\29",
                '\\' => "\\5c",
                '\0' => "\\00",
                _ => ch.ToString(),
            });
        }
        return sb.ToString();
    }

    /// <summary>
    /// Applies <paramref name="format"/> to a username for bind. If the format names an attribute
    /// (contains '=') the username part is DN-escaped first so a comma can't inject RDN components
    /// (CWE-90); a UPN/DOMAIN\name format is passed through untouched.
    /// </summary>
    public static string BindName(string format, string username)
    {
        var safe = format.Contains('=') ? EscapeDn(username) : username;
        return format.Replace("{0}", safe);
    }

    /// <summary>RFC 4514 DN escaping: comma, plus, quote, backslash, angle brackets, semicolon, '=',
    /// a leading space or '#' and a trailing space.</summary>
    public static string EscapeDn(string value)
    {
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            var special = ch is ',' or '+' or '"' or '\\' or '<' or '>' or ';' or '=';
            var edge = i == 0 && (ch == ' ' || ch == '#') || i == value.Length - 1 && ch == ' ';
            if (special || edge) sb.Append('\\');
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Binds as the user (proves the password), searches for the user object, resolves groups
    /// (attribute + matching-rule transitive lookup for DNs mentioned in the role mapping) and
    /// returns the resulting QuavoTix identity.
    /// </summary>
    public static DirectoryUser Authenticate(LdapSettings s, string username, string password)
    {
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            throw new LdapLoginException("Kullanıcı adı ve şifre gerekli / Username and password required.", invalidCredentials: true);

        using var conn = new LdapConnection(new LdapDirectoryIdentifier(s.Server, s.Port));
        conn.SessionOptions.ProtocolVersion = 3;
        conn.SessionOptions.ReferralChasing = ReferralChasingOptions.None; // anonymous referral chasing is an SSRF-ish foot-gun
        conn.AuthType = AuthType.Basic; // simple bind with the name produced by BindFormat
        conn.Timeout = TimeSpan.FromSeconds(15);
        if (s.UseSsl)
        {
            conn.SessionOptions.SecureSocketLayer = true;
            if (s.TlsInsecure || !string.IsNullOrWhiteSpace(s.TlsThumbprint))
            {
                conn.SessionOptions.VerifyServerCertificate = (_, cert) =>
                {
                    using var x = new X509Certificate2(cert);
                    using var chain = new X509Chain();
                    var built = chain.Build(x);
                    return TrustPolicy.AcceptTls(x, built ? SslPolicyErrors.None : SslPolicyErrors.RemoteCertificateChainErrors, s.TlsThumbprint, s.TlsInsecure);
                };
            }
        }

        try
        {
            conn.Bind(new NetworkCredential(BindName(s.BindFormat, username), password));
        }
        catch (LdapException ex) when (ex.ErrorCode == 49)
        {
            throw new LdapLoginException("Geçersiz dizin kimlik bilgileri / Invalid directory credentials.", invalidCredentials: true, ex);
        }
        catch (LdapException ex)
        {
            throw new LdapLoginException($"LDAP sunucusuna bağlanılamadı / LDAP server unavailable: {ex.Message}", invalidCredentials: false, ex);
        }

        var filter = string.Format(s.UserFilter, EscapeFilter(username));
        var search = new SearchRequest(s.SearchBase, filter, SearchScope.Subtree, "memberOf", "displayName", "cn");
        var response = (SearchResponse)conn.SendRequest(search);
        if (response.Entries.Count == 0)
            throw new LdapLoginException("Kullanıcı dizinde bulunamadı / User not found in the directory.", invalidCredentials: true);

        var entry = response.Entries[0];
        var groups = new List<string>();
        var memberOf = entry.Attributes["memberOf"];
        if (memberOf != null)
            foreach (string dn in memberOf.GetValues(typeof(string)))
                groups.Add(dn);

        // Nested-group support: check transitive membership only for groups the role mapping references.
        foreach (var wanted in s.Roles.AdminGroups.Concat(s.Roles.OperatorGroups).Concat(s.Roles.ViewerGroups)
                                               .Where(g => g.Contains('=') && !groups.Contains(g, StringComparer.OrdinalIgnoreCase)))
        {
            var transitive = new SearchRequest(s.SearchBase,
                $"(&{filter}(memberOf:1.2.840.113556.1.4.1941:={EscapeFilter(wanted)}))",
                SearchScope.Subtree, "cn");
            try
            {
                if (((SearchResponse)conn.SendRequest(transitive)).Entries.Count > 0)
                    groups.Add(wanted);
            }
            catch (DirectoryOperationException)
            {
                break; // matching-rule OID unsupported by the server; direct membership only
            }
        }

        var role = s.Roles.Map(groups)
            ?? throw new LdapLoginException("Dizin hesabı QuavoTix gruplarından birinde değil / Directory account is not in a QuavoTix group.", invalidCredentials: false);

        var display = entry.Attributes["displayName"]?.GetValues(typeof(string)).Cast<string>().FirstOrDefault();
        return new DirectoryUser(username, display, role, groups);
    }
}
