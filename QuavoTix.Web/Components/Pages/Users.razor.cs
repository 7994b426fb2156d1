using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Infrastructure.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using QuavoTix.Web.Localization;
using QuavoTix.Web.Services;

namespace QuavoTix.Web.Components.Pages;

[Authorize(Roles = nameof(AppRole.Admin))]
[Route("/users")]
public partial class Users : ComponentBase, IDisposable
{
    [Inject] private LanguageService Lang { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = default!;
    [Inject] private QuavoTix.Core.Interfaces.ILicenseService License { get; set; } = default!;
    [Inject] private TeamService TeamSvc { get; set; } = default!;
    [Inject] private QuavoTix.Core.Interfaces.IAuditService AuditSvc { get; set; } = default!;
    [Inject] private QuavoTix.Core.Interfaces.IUserService UserSvc { get; set; } = default!;
    private List<Team> teams = new();
    private string newTeam = "";
    private List<AppUser>? users;
    private string newName = "", newPwd = "";
    private AppRole newRole = AppRole.Viewer;
    private string currentUser = "";

    private Guid? pwdId;
    private string pwdValue = "";
    private Guid? delId;
    private bool pwdDisable2Fa;

    private int adminCount => users?.Count(u => u.Role == AppRole.Admin) ?? 0;

    private string? msg;

    protected override async Task OnInitializedAsync()
    {
        Lang.Changed += OnChanged;
        currentUser = (await AuthState.GetAuthenticationStateAsync()).User?.Identity?.Name ?? "";
        users = await UserSvc.ListAsync();
        teams = await TeamSvc.ListAsync();
    }

    private void OnChanged() => InvokeAsync(StateHasChanged);

    private async Task AddTeam()
    {
        msg = null;
        try
        {
            var t = await TeamSvc.CreateAsync(newTeam);
            await AuditSvc.LogAsync("team.create", "Team", t.Name, currentUser);
            newTeam = "";
            teams = await TeamSvc.ListAsync();
        }
        catch (InvalidOperationException ex) { msg = ex.Message; }
    }

    private async Task DeleteTeam(Team t)
    {
        await TeamSvc.DeleteAsync(t.Id);
        await AuditSvc.LogAsync("team.delete", "Team", t.Name, currentUser);
        teams = await TeamSvc.ListAsync();
        users = await UserSvc.ListAsync();   // teams of users cleared
    }

    private async Task ChangeTeam(AppUser u, string? value)
    {
        Guid? team = Guid.TryParse(value, out var teamId) ? teamId : null;
        await TeamSvc.SetUserTeamAsync(u.Id, team);
        u.TeamId = team;
        await AuditSvc.LogAsync("team.member", "AppUser",
            u.Username + " -> " + (teams.FirstOrDefault(t => t.Id == team)?.Name ?? "-"), currentUser);
        msg = Strings.T("teams.relogin");
    }

    private void TogglePwd(Guid id)
    {
        pwdId = pwdId == id ? null : id;
        pwdValue = "";
        delId = null;
    }

    private void CancelPwd() { pwdId = null; pwdValue = ""; }

    private void AskDelete(AppUser u)
    {
        delId = delId == u.Id ? null : u.Id;
        pwdId = null;
    }

    private async Task SavePwd(AppUser u)
    {
        msg = null;
        if (pwdValue.Length < 6) { msg = Strings.T("users.pwdMin"); return; }
        try
        {
            if (u.Username == currentUser)
            {
                await UserSvc.ChangePasswordAsync(u.Id, pwdValue);
                await AuditSvc.LogAsync("user.password", "AppUser", u.Username, null);
                msg = Strings.T("users.passwordChanged");
            }
            else
            {
                await UserSvc.ResetPasswordAsync(u.Id, pwdValue, pwdDisable2Fa);
                await AuditSvc.LogAsync("user.reset", "AppUser",
                    u.Username + (pwdDisable2Fa ? " (2FA disabled)" : ""), null);
                msg = Strings.T("users.passwordReset");
                users = await UserSvc.ListAsync();
            }
            pwdId = null; pwdValue = ""; pwdDisable2Fa = false;
        }
        catch (Exception ex) { msg = Strings.T("common.error") + ": " + ex.Message; }
    }

    private async Task ChangeRole(AppUser u, string? roleStr)
    {
        msg = null;
        if (!Enum.TryParse<AppRole>(roleStr, out var role) || role == u.Role) return;
        if (u.Role == AppRole.Admin && role != AppRole.Admin && adminCount <= 1)
        {
            msg = Strings.T("users.lastAdmin");
            await InvokeAsync(StateHasChanged);    // restore the select
            return;
        }
        try
        {
            await UserSvc.UpdateRoleAsync(u.Id, role);
            await AuditSvc.LogAsync("user.role", "AppUser", $"{u.Username} -> {role}", null);
            msg = Strings.T("users.roleChanged");
            users = await UserSvc.ListAsync();
        }
        catch (Exception ex) { msg = Strings.T("common.error") + ": " + ex.Message; }
    }

    private async Task Add()
    {
        msg = null;
        if (string.IsNullOrWhiteSpace(newName)) { msg = Strings.T("users.usernameRequired"); return; }
        if (newPwd.Length < 6) { msg = Strings.T("users.pwdMin"); return; }
        try
        {
            await UserSvc.RegisterAsync(newName.Trim(), newPwd, newRole);
            await AuditSvc.LogAsync("user.add", "AppUser", $"{newName.Trim()} ({newRole})", null);
            newName = ""; newPwd = "";
            msg = Strings.T("users.added");
            users = await UserSvc.ListAsync();
        }
        catch (Exception ex) { msg = Strings.T("common.error") + ": " + ex.Message; }
    }

    private async Task Delete(AppUser u)
    {
        msg = null;
        if (u.Username == currentUser) { msg = Strings.T("users.cannotSelf"); return; }
        if (u.Role == AppRole.Admin && adminCount <= 1) { msg = Strings.T("users.lastAdmin"); delId = null; return; }
        try
        {
            await UserSvc.DeleteAsync(u.Id);
            await AuditSvc.LogAsync("user.delete", "AppUser", u.Username, null);
            msg = Strings.T("users.deleted");
            delId = null;
            users = await UserSvc.ListAsync();
        }
        catch (Exception ex) { msg = Strings.T("common.error") + ": " + ex.Message; }
    }

    public void Dispose() => Lang.Changed -= OnChanged;
}
