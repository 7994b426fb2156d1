using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;

namespace QuavoTix.Web.Services;

/// <summary>
/// The signed-in caller's team scope: from the HTTP request's user, or in a Blazor circuit from
/// its authentication state. Admins, REST API key callers and callers with no user (background
/// jobs) see all.
/// </summary>
public sealed class TenantContext(IHttpContextAccessor http, IServiceProvider sp) : ITenantContext
{
    public const string TeamClaim = "team";

    private ClaimsPrincipal? User
    {
        get
        {
            if (http.HttpContext?.User is { Identity.IsAuthenticated: true } u) return u;
            try
            {
                var task = sp.GetService<AuthenticationStateProvider>()?.GetAuthenticationStateAsync();
                return task is { IsCompletedSuccessfully: true } ? task.Result.User : null;
            }
            catch (InvalidOperationException) { return null; } // no circuit in this scope
        }
    }

    public bool SeesAll => User is not { Identity.IsAuthenticated: true } u || u.IsInRole(nameof(AppRole.Admin))
        || u.Identity.AuthenticationType == ApiKeys.Scheme;

    public Guid? TeamId => Guid.TryParse(User?.FindFirst(TeamClaim)?.Value, out var id) ? id : null;
}
