using System.Security.Claims;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Services;
using QuavoTix.Web.Components.Shared;
using QuavoTix.Web.Localization;
using QuavoTix.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace QuavoTix.Web.Components.Pages;

/// <summary>
/// The signed-in user's own account: password change (the current password is checked first;
/// directory and SSO accounts have no local password) and TOTP two-factor enrolment. A user who
/// must change the password is kept on this page until it is changed (see MainLayout).
/// </summary>
[Authorize]
[Route("/profile")]
public class Profile : ComponentBase, IDisposable
{
    [Inject] private LanguageService Lang { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = null!;
    [Inject] private IUserService UserSvc { get; set; } = null!;
    [Inject] private IAuditService AuditSvc { get; set; } = null!;

    private AppUser? user;
    private string current = "", newPwd = "", confirm = "";
    private string? secret, otpUrl;
    private string code = "";
    private string? msg;

    protected override async Task OnInitializedAsync()
    {
        Lang.Changed += OnChanged;
        var id = (await AuthState.GetAuthenticationStateAsync()).User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        if (Guid.TryParse(id, out var g)) user = await UserSvc.GetByIdAsync(g);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cp");
        builder.OpenElement(2, "h3");
        builder.AddContent(3, Strings.T("profile.title"));
        builder.CloseElement();

        if (user == null)
        {
            builder.OpenComponent<SkeletonRows>(4);
            builder.CloseComponent();
        }
        else
        {
            if (user.MustChangePassword)
            {
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "alert alert-warning");
                builder.AddContent(7, Strings.T("profile.mustChange"));
                builder.CloseElement();
            }

            // Account.
            OpenCard(builder, "bi-person", "profile.account");
            builder.OpenElement(10, "table");
            builder.AddAttribute(11, "class", "cp-table");
            builder.OpenElement(12, "tbody");
            Row(builder, Strings.T("rbac.user"), user.Username + (user.AuthSource != AppUser.LocalSource ? " (" + user.AuthSource.ToUpperInvariant() + ")" : ""));
            Row(builder, Strings.T("profile.role"), Strings.T("role." + user.Role));
            Row(builder, Strings.T("profile.memberSince"), user.CreatedAt.ToString("yyyy-MM-dd"));
            builder.CloseElement();
            builder.CloseElement();
            CloseCard(builder);

            // Password.
            OpenCard(builder, "bi-key", "profile.changePassword");
            if (user.AuthSource != AppUser.LocalSource)
            {
                builder.OpenElement(20, "p");
                builder.AddAttribute(21, "class", "cp-hint mb-0");
                builder.AddContent(22, Strings.T("profile.externalPassword"));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "cp-form-row");
                Input(builder, "current", "profile.currentPassword", "current-password", current, v => current = v);
                Input(builder, "new", "profile.newPassword", "new-password", newPwd, v => newPwd = v);
                Input(builder, "confirm", "profile.confirmPassword", "new-password", confirm, v => confirm = v);
                builder.OpenElement(25, "div");
                builder.OpenElement(26, "button");
                builder.AddAttribute(27, "class", "btn btn-primary");
                builder.AddAttribute(28, "id", "pwd-save");
                builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ChangePassword));
                builder.AddContent(30, Strings.T("common.save"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(31, "p");
                builder.AddAttribute(32, "class", "cp-hint mb-0");
                builder.AddContent(33, Strings.T("profile.passwordNote"));
                builder.CloseElement();
            }
            CloseCard(builder);

            // Two-factor authentication.
            OpenCard(builder, "bi-shield-lock", "twofa.title");
            if (user.TwoFactorEnabled)
            {
                builder.OpenElement(40, "p");
                builder.AddContent(41, Strings.T("twofa.enabled"));
                builder.CloseElement();
                Button(builder, "twofa-disable", "btn btn-outline-danger", "twofa.disable", DisableTwoFactor);
            }
            else if (secret == null)
            {
                builder.OpenElement(42, "p");
                builder.AddContent(43, Strings.T("twofa.disabled"));
                builder.CloseElement();
                Button(builder, "twofa-enable", "btn btn-primary", "twofa.enable", StartTwoFactor);
            }
            else
            {
                builder.OpenElement(44, "p");
                builder.AddAttribute(45, "class", "mb-1");
                builder.AddContent(46, Strings.T("profile.steps"));
                builder.CloseElement();
                builder.OpenElement(47, "ol");
                foreach (var step in new[] { "profile.step1", "profile.step2", "profile.step3" })
                {
                    builder.OpenElement(48, "li");
                    builder.AddContent(49, Strings.T(step));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.OpenElement(50, "p");
                builder.AddAttribute(51, "class", "cp-hint");
                builder.AddContent(52, Strings.T("twofa.scanHint"));
                builder.CloseElement();
                builder.OpenElement(53, "table");
                builder.AddAttribute(54, "class", "cp-table");
                builder.OpenElement(55, "tbody");
                Row(builder, Strings.T("twofa.secretLabel"), secret, "twofa-secret");
                builder.OpenElement(56, "tr");
                builder.OpenElement(57, "th");
                builder.AddContent(58, Strings.T("twofa.otpauthLabel"));
                builder.CloseElement();
                builder.OpenElement(59, "td");
                builder.OpenElement(60, "a");
                builder.AddAttribute(61, "class", "cp-mono");
                builder.AddAttribute(68, "style", "word-break: break-all;");
                builder.AddAttribute(62, "href", otpUrl);
                builder.AddContent(63, otpUrl);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "cp-form-row");
                Input(builder, "twofa-code", "twofa.enterCode", "one-time-code", code, v => code = v, "text");
                builder.OpenElement(66, "div");
                Button(builder, "twofa-verify", "btn btn-primary", "twofa.verify", VerifyTwoFactor);
                builder.CloseElement();
                builder.OpenElement(67, "div");
                Button(builder, "twofa-cancel", "btn btn-outline-secondary", "common.cancel", () => { secret = otpUrl = null; return Task.CompletedTask; });
                builder.CloseElement();
                builder.CloseElement();
            }
            CloseCard(builder);
        }

        if (!string.IsNullOrEmpty(msg))
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "alert alert-info");
            builder.AddContent(72, msg);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private static void OpenCard(RenderTreeBuilder b, string icon, string titleKey)
    {
        b.OpenElement(80, "div");
        b.AddAttribute(81, "class", "cp-card");
        b.AddAttribute(82, "style", "margin-bottom: var(--cp-space);");
        b.OpenElement(83, "div");
        b.AddAttribute(84, "class", "cp-card-body");
        b.OpenElement(85, "h6");
        b.AddAttribute(86, "class", "cp-sect");
        b.OpenElement(87, "span");
        b.AddAttribute(88, "class", "bi " + icon);
        b.CloseElement();
        b.AddContent(89, " " + Strings.T(titleKey));
        b.CloseElement();
    }

    private static void CloseCard(RenderTreeBuilder b)
    {
        b.CloseElement();
        b.CloseElement();
    }

    private static void Row(RenderTreeBuilder b, string label, string? value, string? id = null)
    {
        b.OpenElement(90, "tr");
        b.OpenElement(91, "th");
        b.AddAttribute(92, "style", "width: 14rem;");
        b.AddContent(93, label);
        b.CloseElement();
        b.OpenElement(94, "td");
        b.AddAttribute(95, "id", id);
        b.AddContent(96, value);
        b.CloseElement();
        b.CloseElement();
    }

    private void Input(RenderTreeBuilder b, string id, string placeholderKey, string autocomplete, string value, Action<string> set, string type = "password")
    {
        b.OpenElement(100, "div");
        b.OpenElement(101, "input");
        b.AddAttribute(102, "id", id);
        b.AddAttribute(103, "class", "form-control");
        b.AddAttribute(104, "type", type);
        b.AddAttribute(105, "autocomplete", autocomplete);
        b.AddAttribute(106, "placeholder", Strings.T(placeholderKey));
        b.AddAttribute(107, "value", BindConverter.FormatValue(value));
        b.AddAttribute(108, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
    }

    private void Button(RenderTreeBuilder b, string id, string cls, string textKey, Func<Task> onClick)
    {
        b.OpenElement(110, "button");
        b.AddAttribute(111, "id", id);
        b.AddAttribute(112, "class", cls);
        b.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        b.AddContent(114, Strings.T(textKey));
        b.CloseElement();
    }

    private async Task ChangePassword()
    {
        msg = null;
        if (user == null || user.AuthSource != AppUser.LocalSource) return;
        if (newPwd != confirm) { msg = Strings.T("profile.mismatch"); return; }
        if (newPwd.Length < 6) { msg = Strings.T("users.pwdMin"); return; }
        if (await UserSvc.AuthenticateAsync(user.Username, current) == null) { msg = Strings.T("profile.wrongCurrent"); return; }
        await UserSvc.ChangePasswordAsync(user.Id, newPwd);
        await AuditSvc.LogAsync("user.password", "AppUser", user.Username, user.Username);
        user = await UserSvc.GetByIdAsync(user.Id);
        current = newPwd = confirm = "";
        msg = Strings.T("profile.passwordChanged");
    }

    private Task StartTwoFactor()
    {
        msg = null;
        secret = TotpService.GenerateSecret();
        otpUrl = TotpService.BuildOtpAuthUrl(secret, user!.Username, "QuavoTix");
        code = "";
        return Task.CompletedTask;
    }

    private async Task VerifyTwoFactor()
    {
        if (user == null || secret == null) return;
        if (!TotpService.Verify(secret, code)) { msg = Strings.T("twofa.invalidCode"); return; }
        await UserSvc.SetTwoFactorAsync(user.Id, secret, true);
        await AuditSvc.LogAsync("user.2fa.enable", "AppUser", user.Username, user.Username);
        user = await UserSvc.GetByIdAsync(user.Id);
        secret = otpUrl = null;
        code = "";
        msg = Strings.T("twofa.enabled");
    }

    private async Task DisableTwoFactor()
    {
        if (user == null) return;
        await UserSvc.SetTwoFactorAsync(user.Id, null, false);
        await AuditSvc.LogAsync("user.2fa.disable", "AppUser", user.Username, user.Username);
        user = await UserSvc.GetByIdAsync(user.Id);
        msg = Strings.T("twofa.disabled");
    }

    private void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => Lang.Changed -= OnChanged;
}
