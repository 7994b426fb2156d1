using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using QuavoTix.Core.Services;
using QuavoTix.Infrastructure.Data;
using QuavoTix.Infrastructure.Services;

namespace QuavoTix.Web.Services;

/// <summary>
/// Directory sign-in (LDAP / Active Directory, <c>Auth:Ldap:*</c>) and OpenID Connect single
/// sign-on (<c>Auth:Oidc:*</c>): the licensed <c>sso</c> feature. The sign-in endpoints check the
/// licence; the members here do the work behind it. Either way the account is created or updated
/// with <see cref="IUserService.UpsertExternalAsync"/> and its role comes from its groups.
/// </summary>
public static class SingleSignOn
{
    /// <summary>The OpenID Connect authentication scheme.</summary>
    public const string OidcScheme = "oidc";

    /// <summary>
    /// The directory settings when <c>Auth:Ldap:Enabled</c> is true and a server is set, else null.
    /// <c>Server</c> is <c>host</c> or <c>host:port</c> (389, or 636 with <c>UseSsl</c>);
    /// <c>BindFormat</c> and <c>UserFilter</c> hold <c>{0}</c> for the user name.
    /// </summary>
    public static LdapSettings? Ldap(IConfiguration cfg)
    {
        var c = cfg.GetSection("Auth:Ldap");
        if (!bool.TryParse(c["Enabled"], out var on) || !on || string.IsNullOrWhiteSpace(c["Server"])) return null;
        var ssl = bool.TryParse(c["UseSsl"], out var s) && s;
        var server = c["Server"]!.Trim();
        var port = ssl ? 636 : 389;
        if (server.LastIndexOf(':') is var i and > 0 && int.TryParse(server[(i + 1)..], out var p)) (server, port) = (server[..i], p);
        return new LdapSettings(server, port, ssl, c["BindFormat"] ?? "{0}", c["SearchBase"] ?? "",
            c["UserFilter"] ?? "(sAMAccountName={0})", Roles(c));
    }

    /// <summary>
    /// Proves the password against the directory and creates or updates the <c>ldap</c> account
    /// with the role its groups give. Throws <see cref="LdapAuthenticator.LdapLoginException"/>
    /// when the directory refuses, and InvalidOperationException when a local account has the name.
    /// </summary>
    public static async Task<AppUser> DirectorySignInAsync(LdapSettings settings, IUserService users, string name, string password)
    {
        var d = await Task.Run(() => LdapAuthenticator.Authenticate(settings, name, password));
        return await users.UpsertExternalAsync(d.Username, "ldap", d.Role);
    }

    /// <summary>Adds the OpenID Connect handler when <see cref="OidcLogin.Enabled"/>; its settings apply at start.</summary>
    public static AuthenticationBuilder AddSingleSignOn(this AuthenticationBuilder auth, IConfiguration cfg)
    {
        if (!OidcLogin.Enabled(cfg)) return auth;
        var c = cfg.GetSection("Auth:Oidc");
        auth.AddOpenIdConnect(OidcScheme, o =>
        {
            o.SignInScheme = CookieAuthenticationDefaults.AuthenticationScheme;
            o.Authority = c["Authority"];
            o.ClientId = c["ClientId"];
            o.ClientSecret = c["ClientSecret"];
            o.ResponseType = OpenIdConnectResponseType.Code;
            // The provider sends the browser back with a plain GET, so the correlation cookies can stay SameSite=Lax.
            o.ResponseMode = OpenIdConnectResponseMode.Query;
            o.CorrelationCookie.SameSite = o.NonceCookie.SameSite = SameSiteMode.Lax;
            o.CorrelationCookie.SecurePolicy = o.NonceCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
            // Claim names stay as the provider sends them, as the username and group claim settings name them.
            o.MapInboundClaims = false;
            // A provider on this machine may answer over plain http.
            o.RequireHttpsMetadata = !(Uri.TryCreate(o.Authority, UriKind.Absolute, out var a) && a.IsLoopback);
            if (c["Scopes"] is { Length: > 0 } scopes)
            {
                o.Scope.Clear();
                foreach (var scope in scopes.Split([' ', ',', ';'], StringSplitOptions.RemoveEmptyEntries)) o.Scope.Add(scope);
            }
            o.Events.OnTokenValidated = OnTokenValidated;
            o.Events.OnRemoteFailure = async ctx =>
            {
                await ctx.HttpContext.RequestServices.GetRequiredService<IAuditService>().LogAsync("auth.sso.fail", "AppUser", ctx.Failure?.Message);
                ctx.Response.Redirect("/login?error=sso");
                ctx.HandleResponse();
            };
        });
        // The client secret saved on Settings → Integrations is sealed; the handler gets it opened.
        auth.Services.AddOptions<OpenIdConnectOptions>(OidcScheme)
            .PostConfigure<ISecretProtector>((o, p) => o.ClientSecret = SecretValue.Open(p, o.ClientSecret ?? ""));
        return auth;
    }

    /// <summary>Maps <c>GET /api/auth/oidc?returnUrl=</c>, which starts the single sign-on when it is set up and licensed.</summary>
    public static void MapSingleSignOnEndpoints(this WebApplication app) =>
        app.MapGet("/api/auth/oidc", (IConfiguration cfg, ILicenseService license, string? returnUrl) =>
            OidcLogin.Enabled(cfg) && license.Has(LicenseFeatures.Sso) ? Challenge(returnUrl) : Results.Redirect("/login?error=sso"));

    /// <summary>Sends the browser to the identity provider; it comes back to <c>/signin-oidc</c>, then to <paramref name="returnUrl"/>.</summary>
    public static IResult Challenge(string? returnUrl) =>
        Results.Challenge(new AuthenticationProperties { RedirectUri = AuthEndpoints.LocalUrl(returnUrl) }, [OidcScheme]);

    /// <summary>
    /// The provider's answer is valid: the user named by <c>UsernameClaim</c> (preferred_username)
    /// gets the role its <c>RoleClaim</c> (groups) values map to, and the app's own session.
    /// </summary>
    private static async Task OnTokenValidated(Microsoft.AspNetCore.Authentication.OpenIdConnect.TokenValidatedContext ctx)
    {
        var sp = ctx.HttpContext.RequestServices;
        var c = sp.GetRequiredService<IConfiguration>().GetSection("Auth:Oidc");
        var audit = sp.GetRequiredService<IAuditService>();
        var principal = ctx.Principal ?? new ClaimsPrincipal();
        var name = principal.FindFirst(c["UsernameClaim"] is { Length: > 0 } u ? u : "preferred_username")?.Value;
        var groups = principal.FindAll(c["RoleClaim"] is { Length: > 0 } r ? r : "groups").Select(g => g.Value).ToList();
        var role = Roles(c).Map(groups);
        AppUser? user = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(name) && role is { } granted)
                user = await sp.GetRequiredService<IUserService>().UpsertExternalAsync(name, "oidc", granted);
        }
        catch (InvalidOperationException) { }
        if (user is null)
        {
            await audit.LogAsync("auth.sso.fail", "AppUser", name);
            ctx.Response.Redirect("/login?error=sso");
        }
        else
        {
            await AuthEndpoints.SignInAsync(ctx.HttpContext, user, audit);
            ctx.Response.Redirect(AuthEndpoints.LocalUrl(ctx.Properties?.RedirectUri));
        }
        ctx.HandleResponse();
    }

    private static RoleMapping Roles(IConfigurationSection c) =>
        new(RoleMapping.List(c["AdminGroups"]), RoleMapping.List(c["OperatorGroups"]), RoleMapping.List(c["ViewerGroups"]));
}
