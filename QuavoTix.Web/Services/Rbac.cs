using Microsoft.AspNetCore.Components.Authorization;
using QuavoTix.Core.Enums;

namespace QuavoTix.Web.Services;

/// <summary>Role checks for page actions.</summary>
public static class Rbac
{
    /// <summary>True for a signed-in Admin or Operator; Viewers and anonymous callers may only read.</summary>
    public static async Task<bool> CanOperateAsync(Task<AuthenticationState>? state)
    {
        if (state is null) return false;
        var user = (await state).User;
        return user.IsInRole(nameof(AppRole.Admin)) || user.IsInRole(nameof(AppRole.Operator));
    }
}
