using System.Net;
using Microsoft.Extensions.DependencyInjection;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Services;

namespace QuavoTix.Tests.Web;

public class SignInTests(AppFactory app) : IClassFixture<AppFactory>
{
    [Fact]
    public async Task FirstStart_CreatesAdminThatMustChangePassword()
    {
        var admin = await app.With<IUserService, QuavoTix.Core.Entities.AppUser?>(u => u.GetByUsernameAsync("admin"));

        Assert.NotNull(admin);
        Assert.Equal(QuavoTix.Core.Enums.AppRole.Admin, admin.Role);
        Assert.True(admin.MustChangePassword);
    }

    [Fact]
    public async Task GoodPassword_SignsIn_AndPingAnswersUntilLogout()
    {
        var (c, to) = await app.SignInAsync("admin", AppFactory.AdminPassword);
        Assert.Equal("/", to);
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/api/auth/ping")).StatusCode);

        var logout = await c.PostAsync("/api/auth/logout", new FormUrlEncodedContent(new Dictionary<string, string> { ["reason"] = "idle" }));
        Assert.Equal("/login?error=idle", logout.Headers.Location!.OriginalString);
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.GetAsync("/api/auth/ping")).StatusCode);
    }

    [Fact]
    public async Task WrongPassword_ReturnsToLoginWithError_ThenBusyAfterRepeatedFailures()
    {
        await app.With<IUserService, object>(async u => await u.RegisterAsync("mallory", "right-password"));
        var (_, to) = await app.SignInAsync("mallory", "wrong");
        Assert.StartsWith("/login?error=1", to);

        for (var i = 1; i < QuavoTix.Web.Services.AuthEndpoints.MaxFailuresPerMinute; i++) await app.SignInAsync("mallory", "wrong");
        Assert.StartsWith("/login?error=busy", (await app.SignInAsync("mallory", "right-password")).Location);
    }

    [Fact]
    public async Task TwoFactorUser_NeedsTheCode()
    {
        var secret = TotpService.GenerateSecret();
        await app.With<IUserService, object>(async u =>
        {
            var user = await u.RegisterAsync("totp", "pass-1234");
            await u.SetTwoFactorAsync(user.Id, secret, true);
            return user;
        });

        var (c, to) = await app.SignInAsync("totp", "pass-1234");
        Assert.StartsWith("/login/2fa", to);
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.GetAsync("/api/auth/ping")).StatusCode);

        var bad = await c.PostAsync("/api/auth/2fa", new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = "000000x", ["returnUrl"] = "/" }));
        Assert.StartsWith("/login/2fa?error=1", bad.Headers.Location!.OriginalString);

        var good = await c.PostAsync("/api/auth/2fa", new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = TotpService.ComputeCode(secret), ["returnUrl"] = "/certificates" }));
        Assert.Equal("/certificates", good.Headers.Location!.OriginalString);
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/api/auth/ping")).StatusCode);
    }

    [Fact]
    public async Task LoginPage_IsServedToAnonymousUsers_AndDashboardRedirects()
    {
        var c = app.Browser();
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/login")).StatusCode);
        var home = await c.GetAsync("/");
        Assert.Contains("/login", home.Headers.Location?.OriginalString ?? await home.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Viewer_IsSentToTheDenialMessage_ForAdminPages_AndApiCallersGetForbidden()
    {
        await app.With<IUserService, object>(async u => await u.RegisterAsync("vera", "pass-1234"));
        var (c, _) = await app.SignInAsync("vera", "pass-1234");

        Assert.Equal("/login?error=denied", (await c.GetAsync("/users")).Headers.Location!.OriginalString);
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/login?error=denied")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await c.PostAsync("/api/admin/db/backup", null)).StatusCode);
    }
}
