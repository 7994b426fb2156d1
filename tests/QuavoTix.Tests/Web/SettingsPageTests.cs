using System.Net;
using Bunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Data;
using QuavoTix.Web.Components.Pages;
using QuavoTix.Web.Localization;
using QuavoTix.Web.Services;

namespace QuavoTix.Tests.Web;

/// <summary>The Settings page rendered with the app's own services, as an administrator uses it.</summary>
public sealed class SettingsPageTests : IDisposable
{
    private readonly AppFactory app = new();
    private readonly BunitContext ctx = new();
    private readonly IServiceScope scope;
    private readonly BrowserJs js = new();

    public SettingsPageTests()
    {
        scope = app.Services.CreateScope();
        ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        ctx.Services.AddSingleton<IJSRuntime>(js);
    }

    private IConfiguration Cfg => app.Services.GetRequiredService<IConfiguration>();

    private IRenderedComponent<Settings> Open(string tab)
    {
        var page = ctx.Render<Settings>();
        page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll("button.cp-tab")));
        page.FindAll("button.cp-tab").Single(b => b.TextContent.Trim() == Strings.T("settings.tab." + tab)).Click();
        return page;
    }

    private static void Click(IRenderedComponent<Settings> page, string textKey) =>
        page.FindAll("button").First(b => b.TextContent.Trim() == Strings.T(textKey)).Click();

    [Fact]
    public void General_SetsTheThemeInTheBrowser_AndPolicyIsSavedAndAppliedAtOnce()
    {
        var page = Open("general");
        Click(page, "settings.themeDark");
        Assert.Contains(js.Calls, c => c == ("cpSetTheme", "dark"));

        page = Open("policy");
        page.FindAll("input[type=number]")[1].Change("200");
        page.Find("label.cp-ca-item[title='DigiCert'] input").Change(true);
        page.FindAll("input[type=number]")[0].Change("300");
        Click(page, "common.save");
        page.WaitForAssertion(() => Assert.Contains(Strings.T("policy.err.range"), page.Markup));

        page.FindAll("input[type=number]")[0].Change("30");
        Click(page, "common.save");
        page.WaitForAssertion(() => Assert.Contains(Strings.T("policy.saved"), page.Markup));
        var p = PolicyConfig.FromConfig(Cfg);
        Assert.Equal((30, 200), (p.MinValidityDays, p.MaxValidityDays));
        Assert.Equal(["DigiCert"], p.AllowedIssuers);
    }

    [Fact]
    public void SessionLimits_AreRangeChecked_SavedAndReadLive()
    {
        var page = Open("security");
        page.FindAll("input[type=number]")[0].Change("3");
        Click(page, "common.save");
        page.WaitForAssertion(() => Assert.Contains(string.Format(Strings.T("session.err.range"), 5, 720), page.Markup));

        page.FindAll("input[type=number]")[0].Change("45");
        page.FindAll("input[type=number]")[1].Change("12");
        Click(page, "common.save");
        page.WaitForAssertion(() => Assert.Contains(Strings.T("session.saved"), page.Markup));
        Assert.Equal((45, 12), (SessionTimeout.Minutes(Cfg), SessionTimeout.LifetimeHours(Cfg)));
        Assert.Contains(KeyRing.ResolvePath(Cfg, null), page.Markup);
    }

    [Fact]
    public void Integrations_ShowOneCardPerSection_SealSecrets_AndKeepThemWhenLeftBlank()
    {
        var page = Open("integrations");
        page.WaitForAssertion(() => Assert.Equal(IntegrationCatalog.Sections.Count(), page.FindAll(".cp-integ-stack > .cp-card").Count));
        Assert.Empty(page.FindAll("#integ-Siem-Thumbprint"));
        page.Find("#integ-Siem-Protocol").Change("tls");
        Assert.Single(page.FindAll("#integ-Siem-Thumbprint"));

        var sectigo = page.FindAll(".cp-card").Single(c => c.QuerySelector("h6")!.TextContent.Contains(Strings.T("integ.cca.sectigo")));
        Assert.NotNull(sectigo.QuerySelector(".cp-license-lock"));
        page.Find("#integ-Sectigo-Password").Change("s3cret");
        page.Find("#integ-Sectigo-Login").Change("api-user");
        SaveCard(page, "integ.cca.sectigo");
        var protector = app.Services.GetRequiredService<ISecretProtector>();
        page.WaitForAssertion(() => Assert.StartsWith(SecretValue.Prefix, Cfg["Sectigo:Password"]));
        Assert.Equal("s3cret", SecretValue.Open(protector, Cfg["Sectigo:Password"]!));
        Assert.Equal("api-user", Cfg["Sectigo:Login"]);

        page.Find("#integ-Sectigo-Login").Change("other-user");
        SaveCard(page, "integ.cca.sectigo");
        page.WaitForAssertion(() => Assert.Equal("other-user", Cfg["Sectigo:Login"]));
        Assert.Equal("s3cret", SecretValue.Open(protector, Cfg["Sectigo:Password"]!));
        Assert.Equal(Strings.T("integ.secretStored"), page.Find("#integ-Sectigo-Password").GetAttribute("placeholder"));
    }

    private static void SaveCard(IRenderedComponent<Settings> page, string titleKey) =>
        page.FindAll(".cp-card").Single(c => c.QuerySelector("h6")!.TextContent.Contains(Strings.T(titleKey)))
            .QuerySelectorAll("button").Single(b => b.TextContent == Strings.T("common.save")).Click();

    [Fact]
    public async Task ApiKey_IsShownOnce_RotatedAndDisabled()
    {
        var page = Open("system");
        Assert.Contains(JobGate.InstanceId, page.Markup);
        Assert.NotNull(page.Find("a[href='/api/export/certificates.csv']"));
        Click(page, "api.enable");
        var first = page.WaitForElement(".cp-api-key code").TextContent;
        var c = app.Browser();
        c.DefaultRequestHeaders.Add(ApiKeys.Header, first);
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/api/v1/targets")).StatusCode);

        Click(page, "api.rotate");
        page.WaitForAssertion(() => Assert.NotEqual(first, page.Find(".cp-api-key code").TextContent));
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.GetAsync("/api/v1/targets")).StatusCode);

        Click(page, "api.disable");
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".cp-api-key")));
        Assert.False(ApiKeys.IsEnabled(Cfg));
    }

    [Fact]
    public void Database_TestsTheConnection_AndSavesTheProviderForTheNextStart()
    {
        var page = Open("system");
        Click(page, "settings.testConn");
        page.WaitForAssertion(() => Assert.Contains(Strings.T("settings.connOk") + " (Sqlite)", page.Markup));

        page.Find("select.form-select").Change("Postgres");
        page.Find("input.form-control.cp-mono").Change("Host=127.0.0.1;Port=1;Database=x;Username=x");
        Click(page, "settings.saveDb");
        page.WaitForAssertion(() => Assert.Contains(Strings.T("settings.savedRestart"), page.Markup));
        var json = File.ReadAllText(Path.Combine(app.Root, "appsettings.json"));
        Assert.Contains("\"Provider\": \"Postgres\"", json);
        Assert.Contains("Host=127.0.0.1;Port=1;Database=x;Username=x", json);
    }

    /// <summary>The page's browser functions: records each call; cpGetState answers the page's defaults.</summary>
    private sealed class BrowserJs : IJSRuntime
    {
        public List<(string, object?)> Calls { get; } = [];

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args)
        {
            Calls.Add((identifier, args?.FirstOrDefault()));
            return ValueTask.FromResult(typeof(TValue).IsInterface ? default! : (TValue)Activator.CreateInstance(typeof(TValue), true)!);
        }

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) => InvokeAsync<TValue>(identifier, args);
    }

    public void Dispose()
    {
        ctx.Dispose();
        scope.Dispose();
        app.Dispose();
    }
}

