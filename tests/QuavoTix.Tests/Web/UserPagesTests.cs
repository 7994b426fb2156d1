using System.Net;
using System.Security.Claims;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Data;
using QuavoTix.Infrastructure.Services;
using QuavoTix.Web.Components.Pages;
using QuavoTix.Web.Components.Shared;
using QuavoTix.Web.Localization;

namespace QuavoTix.Tests.Web;

/// <summary>The users, profile and audit pages, rendered with bUnit on the hosted app's own services.</summary>
public class UserPagesTests(AppFactory app) : IClassFixture<AppFactory>
{
    /// <summary>A page host signed in as <paramref name="name"/> with <paramref name="role"/>, on a scope of the app.</summary>
    private BunitContext Host(string name, AppRole role, Guid? id = null)
    {
        var ctx = new BunitContext();
        ctx.Services.AddFallbackServiceProvider(app.Services.CreateScope().ServiceProvider);
        ctx.AddAuthorization().SetAuthorized(name).SetRoles(role.ToString())
            .SetClaims(new Claim(ClaimTypes.NameIdentifier, (id ?? Guid.NewGuid()).ToString()));
        return ctx;
    }

    private Task<AppUser?> Find(string name) => app.With<IUserService, AppUser?>(u => u.GetByUsernameAsync(name));

    private static AngleSharp.Dom.IElement Row(IRenderedComponent<Users> page, string user) =>
        page.FindAll("tbody tr").First(r => r.QuerySelector("td")?.TextContent.Contains(user) == true);

    private static AngleSharp.Dom.IElement Button(IRenderedComponent<Users> page, string key, AngleSharp.Dom.IElement? within = null) =>
        (within?.QuerySelectorAll("button") ?? page.FindAll("button")).Last(b => b.TextContent.Trim() == Strings.T(key));

    [Fact]
    public async Task UsersPage_AddsChangesRoleGuardsLastAdminResetsMovesToTeamAndDeletes()
    {
        var team = await app.With<TeamService, Team>(t => t.CreateAsync("Web"));
        using var ctx = Host("auditor", AppRole.Admin);
        var page = ctx.Render<Users>();
        page.WaitForState(() => page.FindAll("tbody tr").Count > 0);

        page.Find($"input[placeholder='{Strings.T("common.name")}']").Change("dave");
        page.Find($"input[placeholder='{Strings.T("users.password")}']").Change("dave-pass");
        page.Find("div.cp-form-row select").Change(nameof(AppRole.Operator));
        Button(page, "common.add").Click();
        page.WaitForAssertion(() => Assert.Contains(Strings.T("users.added"), page.Markup));
        Assert.Equal(AppRole.Operator, (await Find("dave"))!.Role);

        Row(page, "admin").QuerySelectorAll("select")[1].Change(nameof(AppRole.Viewer));
        page.WaitForAssertion(() => Assert.Contains(Strings.T("users.lastAdmin"), page.Markup));
        Assert.Equal(AppRole.Admin, (await Find("admin"))!.Role);

        Row(page, "dave").QuerySelectorAll("select")[0].Change(team.Id.ToString());
        page.WaitForAssertion(() => Assert.Contains(Strings.T("teams.relogin"), page.Markup));
        Assert.Equal(team.Id, (await Find("dave"))!.TeamId);

        Button(page, "users.changePassword", Row(page, "dave")).Click();
        page.Find("input[type=password]").Change("temp-pass");
        Button(page, "common.save").Click();
        page.WaitForAssertion(() => Assert.Contains(Strings.T("users.passwordReset"), page.Markup));
        Assert.True((await Find("dave"))!.MustChangePassword);
        Assert.NotNull(await app.With<IUserService, AppUser?>(u => u.AuthenticateAsync("dave", "temp-pass")));

        Button(page, "common.delete", Row(page, "dave")).Click();
        Button(page, "common.yes").Click();
        page.WaitForAssertion(() => Assert.Contains(Strings.T("users.deleted"), page.Markup));
        Assert.Null(await Find("dave"));
    }

    [Fact]
    public async Task TeamPicker_AssignsATargetToATeam()
    {
        var team = await app.With<TeamService, Team>(t => t.CreateAsync("Ops"));
        var target = await app.With<QuavoTixDbContext, TargetSystem>(async db =>
        {
            var t = db.TargetSystems.Add(new TargetSystem { Name = "web1" }).Entity;
            await db.SaveChangesAsync();
            return t;
        });
        using var ctx = Host("admin", AppRole.Admin);
        Guid? bound = null;
        var picker = ctx.Render<TeamPicker>(p => p.Add(x => x.Id, target.Id).Add(x => x.Kind, "target")
            .Add(x => x.TeamIdChanged, EventCallback.Factory.Create<Guid?>(this, v => bound = v)));

        picker.WaitForElement("select").Change(team.Id.ToString());

        picker.WaitForAssertion(() => Assert.Equal(team.Id, bound));
        Assert.Equal(team.Id, (await app.With<QuavoTixDbContext, TargetSystem?>(db => db.TargetSystems.FindAsync(target.Id).AsTask()))!.TeamId);
    }

    [Fact]
    public async Task ProfilePage_ForcedPasswordChangeChecksCurrentPassword_ThenEnrolsTotp()
    {
        var erin = await app.With<IUserService, AppUser>(u => u.RegisterAsync("erin", "first-pass", mustChangePassword: true));
        var (browser, _) = await app.SignInAsync("erin", "first-pass");
        Assert.Equal("/profile", (await browser.GetAsync("/")).Headers.Location?.AbsolutePath);

        using var ctx = Host("erin", AppRole.Viewer, erin.Id);
        var page = ctx.Render<Profile>();
        page.WaitForElement("#current").Change("wrong-pass");
        page.Find("#new").Change("second-pass");
        page.Find("#confirm").Change("second-pass");
        page.Find("#pwd-save").Click();
        page.WaitForAssertion(() => Assert.Contains(Strings.T("profile.wrongCurrent"), page.Markup));

        page.Find("#current").Change("first-pass");
        page.Find("#pwd-save").Click();
        page.WaitForAssertion(() => Assert.Contains(Strings.T("profile.passwordChanged"), page.Markup));
        Assert.False((await Find("erin"))!.MustChangePassword);
        Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync("/")).StatusCode);

        page.Find("#twofa-enable").Click();
        var secret = page.Find("#twofa-secret").TextContent;
        page.Find("#twofa-code").Change("000000x");
        page.Find("#twofa-verify").Click();
        page.WaitForAssertion(() => Assert.Contains(Strings.T("twofa.invalidCode"), page.Markup));
        page.Find("#twofa-code").Change(TotpService.ComputeCode(secret));
        page.Find("#twofa-verify").Click();
        page.WaitForElement("#twofa-disable");
        Assert.Equal(secret, (await Find("erin"))!.TwoFactorSecret);
        Assert.StartsWith("/login/2fa", (await app.SignInAsync("erin", "second-pass")).Location);
    }

    [Fact]
    public async Task ProfilePage_DirectoryUserHasNoPasswordForm()
    {
        var ext = await app.With<IUserService, AppUser>(u => u.UpsertExternalAsync("frank", "ldap", AppRole.Viewer));
        using var ctx = Host("frank", AppRole.Viewer, ext.Id);
        var page = ctx.Render<Profile>();
        page.WaitForAssertion(() => Assert.Contains(Strings.T("profile.externalPassword"), page.Markup));
        Assert.Empty(page.FindAll("#current"));
    }

    [Fact]
    public async Task AuditPage_ListsTheLatestEntries()
    {
        await app.With<IAuditService, int>(async a => { await a.LogAsync("test.audit", "Certificate", "www.example.test", "grace"); return 0; });
        using var ctx = Host("admin", AppRole.Admin);
        var page = ctx.Render<Audit>();
        page.WaitForAssertion(() => Assert.Contains("test.audit", page.Find("tbody tr").TextContent));
        Assert.Contains("Certificate: www.example.test", page.Markup);
    }
}
