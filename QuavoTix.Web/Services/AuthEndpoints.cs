using System.Collections.Concurrent;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using QuavoTix.Core.Services;
using QuavoTix.Infrastructure.Services;

namespace QuavoTix.Web.Services;

/// <summary>
/// The sign-in form endpoints: password sign-in (local, else the directory), the TOTP second
/// step, sign-out and the session ping. The forms post without an antiforgery token; errors go
/// back to the pages as the codes they know (<c>?error=1</c>, <c>busy</c>, <c>idle</c>, <c>sso</c>).
/// </summary>
public static class AuthEndpoints
{
    /// <summary>Failed sign-ins allowed per user name within a minute before the form answers "busy".</summary>
    public const int MaxFailuresPerMinute = 5;
    private const string PendingCookie = "cp.2fa";
    private const string StartedItem = "cp.started";

    /// <summary>Users past the password step waiting for their TOTP code, by a random token held in a cookie.</summary>
    private static readonly ConcurrentDictionary<string, (Guid UserId, DateTime Expires)> Pending = new();

    /// <summary>Recent failed sign-ins by user name: how many, since when.</summary>
    private static readonly ConcurrentDictionary<string, (int Count, DateTime Since)> Failures = new(StringComparer.OrdinalIgnoreCase);

    public static void MapAuthEndpoints(this WebApplication app)
    {
        app.MapPost("/api/auth/login", Login).DisableAntiforgery();
        app.MapPost("/api/auth/2fa", SecondFactor).DisableAntiforgery();
        app.MapPost("/api/auth/logout", Logout).DisableAntiforgery();
        app.MapGet("/api/auth/ping", () => Results.Ok()).RequireAuthorization();
    }

    private static async Task<IResult> Login(HttpContext ctx, IUserService users, IAuditService audit, ILicenseService license, IConfiguration cfg)
    {
        var form = await ctx.Request.ReadFormAsync();
        var returnUrl = LocalUrl(form["returnUrl"]);
        var name = form["username"].ToString().Trim();
        if (Failures.TryGetValue(name, out var f) && f.Since > DateTime.UtcNow.AddMinutes(-1) && f.Count >= MaxFailuresPerMinute)
            return Results.Redirect("/login?error=busy&returnUrl=" + Uri.EscapeDataString(returnUrl));
        var user = await users.AuthenticateAsync(name, form["password"].ToString());
        // A name with no local account is tried against the directory (the licensed sso feature).
        if (user is null && license.Has(LicenseFeatures.Sso) && SingleSignOn.Ldap(cfg) is { } ldap
            && await users.GetByUsernameAsync(name) is not { AuthSource: AppUser.LocalSource })
        {
            try { user = await SingleSignOn.DirectorySignInAsync(ldap, users, name, form["password"].ToString()); }
            catch (Exception e) when (e is LdapAuthenticator.LdapLoginException { InvalidCredentials: false }
                                       or System.DirectoryServices.Protocols.DirectoryException or InvalidOperationException)
            {
                await audit.LogAsync("auth.ldap.fail", "AppUser", name + ": " + e.Message);
                return Results.Redirect("/login?error=sso&returnUrl=" + Uri.EscapeDataString(returnUrl));
            }
            catch (LdapAuthenticator.LdapLoginException) { }
        }
        if (user is null)
        {
            Failures.AddOrUpdate(name, _ => (1, DateTime.UtcNow),
                (_, old) => old.Since > DateTime.UtcNow.AddMinutes(-1) ? (old.Count + 1, old.Since) : (1, DateTime.UtcNow));
            await audit.LogAsync("auth.fail", "AppUser", name);
            return Results.Redirect("/login?error=1&returnUrl=" + Uri.EscapeDataString(returnUrl));
        }
        Failures.TryRemove(name, out _);
        if (user.TwoFactorEnabled && !string.IsNullOrEmpty(user.TwoFactorSecret))
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            foreach (var (k, v) in Pending) if (v.Expires < DateTime.UtcNow) Pending.TryRemove(k, out _);
            Pending[token] = (user.Id, DateTime.UtcNow.AddMinutes(5));
            ctx.Response.Cookies.Append(PendingCookie, token, new CookieOptions
            { HttpOnly = true, SameSite = SameSiteMode.Strict, Secure = ctx.Request.IsHttps, MaxAge = TimeSpan.FromMinutes(5) });
            return Results.Redirect("/login/2fa?returnUrl=" + Uri.EscapeDataString(returnUrl));
        }
        await SignInAsync(ctx, user, audit);
        return Results.Redirect(returnUrl);
    }

    private static async Task<IResult> SecondFactor(HttpContext ctx, IUserService users, IAuditService audit)
    {
        var form = await ctx.Request.ReadFormAsync();
        var returnUrl = LocalUrl(form["returnUrl"]);
        var token = ctx.Request.Cookies[PendingCookie];
        if (token is null || !Pending.TryGetValue(token, out var p) || p.Expires < DateTime.UtcNow)
            return Results.Redirect("/login?returnUrl=" + Uri.EscapeDataString(returnUrl));
        var user = await users.GetByIdAsync(p.UserId);
        if (user?.TwoFactorSecret is null || !TotpService.Verify(user.TwoFactorSecret, form["code"].ToString()))
        {
            if (user is not null) await audit.LogAsync("auth.2fa.fail", "AppUser", user.Username, user.Username);
            return Results.Redirect("/login/2fa?error=1&returnUrl=" + Uri.EscapeDataString(returnUrl));
        }
        Pending.TryRemove(token, out _);
        ctx.Response.Cookies.Delete(PendingCookie);
        await SignInAsync(ctx, user, audit);
        return Results.Redirect(returnUrl);
    }

    private static async Task<IResult> Logout(HttpContext ctx, IAuditService audit)
    {
        var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
        var idle = form?["reason"].ToString() == "idle";
        if (ctx.User.Identity?.IsAuthenticated == true)
            await audit.LogAsync(idle ? "auth.logout.idle" : "auth.logout", "AppUser", ctx.User.Identity.Name, ctx.User.Identity.Name);
        await ctx.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        return Results.Redirect(idle ? "/login?error=idle" : "/login");
    }

    /// <summary>Issues the session cookie: name, role and team claims.</summary>
    public static async Task SignInAsync(HttpContext ctx, AppUser user, IAuditService audit)
    {
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new(ClaimTypes.Name, user.Username),
            new(ClaimTypes.Role, user.Role.ToString()),
        };
        if (user.TeamId is { } team) claims.Add(new(TenantContext.TeamClaim, team.ToString()));
        var props = new AuthenticationProperties();
        props.Items[StartedItem] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        await ctx.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme,
            new ClaimsPrincipal(new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme)), props);
        await audit.LogAsync("auth.login", "AppUser", user.Username, user.Username);
    }

    /// <summary>
    /// Ends a session past the idle timeout or the maximum session length (both read live), and
    /// renews the cookie on activity so the idle window slides.
    /// </summary>
    public static Task ValidateSession(CookieValidatePrincipalContext ctx)
    {
        var cfg = ctx.HttpContext.RequestServices.GetRequiredService<IConfiguration>();
        var now = DateTimeOffset.UtcNow;
        var last = ctx.Properties.IssuedUtc ?? now;
        var started = long.TryParse(ctx.Properties.Items.TryGetValue(StartedItem, out var v) ? v : null, out var s)
            ? DateTimeOffset.FromUnixTimeSeconds(s) : last;
        if (now - last > TimeSpan.FromMinutes(SessionTimeout.Minutes(cfg))
            || now - started > TimeSpan.FromHours(SessionTimeout.LifetimeHours(cfg)))
        {
            ctx.RejectPrincipal();
            return ctx.HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        }
        if (now - last > TimeSpan.FromMinutes(1)) ctx.ShouldRenew = true;
        return Task.CompletedTask;
    }

    /// <summary>A same-site path, else "/".</summary>
    public static string LocalUrl(string? url) =>
        !string.IsNullOrWhiteSpace(url) && url.StartsWith('/') && !url.StartsWith("//") && !url.StartsWith("/\\") ? url : "/";
}
