using System.Text.Json.Nodes;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QuavoTix.Web.Components.Pages;
using QuavoTix.Web.Services;

namespace QuavoTix.Tests.Web;

public class LicenseAboutHelpTests(AppFactory app) : IClassFixture<AppFactory>
{
    [Fact]
    public async Task LicenseCard_RefusesAKeyThatDoesNotVerify_AndRemovingWritesAnEmptyKey()
    {
        var license = app.Services.GetRequiredService<LicenseService>();
        var cfg = app.Services.GetRequiredService<IConfiguration>();

        var (info, why) = license.Check("CPL1.not-a-key");
        Assert.Null(info);
        Assert.False(string.IsNullOrEmpty(why));
        Assert.Equal(LicenseService.State.Free, license.Current().State);
        Assert.Null(cfg["License:Key"]);

        // What the card's Remove writes; the configuration is reloaded before UpdateAsync returns.
        await AppSettingsFile.UpdateAsync(app.Services.GetRequiredService<IWebHostEnvironment>(), cfg,
            root => AppSettingsFile.Section(root, "License")["Key"] = "");

        Assert.Equal("", cfg["License:Key"]);
        Assert.Equal("", JsonNode.Parse(File.ReadAllText(Path.Combine(app.Root, "appsettings.json")))!["License"]!["Key"]!.GetValue<string>());
        Assert.NotNull(cfg["ConnectionStrings:Sqlite"]);
        Assert.Equal(LicenseService.State.Free, license.Current().State);
    }

    [Fact]
    public async Task AboutShowsVersionRuntimeAndLicence_HelpAndEulaShowTheirOwnDocuments()
    {
        await app.With<QuavoTix.Core.Interfaces.IUserService, object>(async u => await u.RegisterAsync("reader", "reader-pass"));
        var (c, _) = await app.SignInAsync("reader", "reader-pass");

        var about = await c.GetStringAsync("/about");
        Assert.Contains("v1.0.0", about);
        Assert.Contains(System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription, about);
        Assert.Contains(System.Text.Encodings.Web.HtmlEncoder.Default.Encode(QuavoTix.Web.Localization.Strings.T("lic.state.Free")), about);

        static string Title(string doc) => File.ReadLines(Path.Combine(AppContext.BaseDirectory, "docs",
            $"{doc}.{(LanguageService.Current == "en" ? "en" : "tr")}.md")).First().TrimStart('#', ' ');
        foreach (var (route, doc) in new[] { ("/help", "USER-GUIDE"), ("/eula", "EULA") })
            Assert.Contains($">{Title(doc)}</h1>", await c.GetStringAsync(route));

        // Going from /help to /eula inside the app keeps the page instance, which then shows the EULA.
        using var host = new PageHost(app);
        var nav = host.Services.GetRequiredService<NavigationManager>();
        nav.NavigateTo("/help");
        var page = host.Render<Help>();
        Assert.Contains($">{Title("USER-GUIDE")}</h1>", page.Markup);
        nav.NavigateTo("/eula");
        page.WaitForAssertion(() => Assert.Contains($">{Title("EULA")}</h1>", page.Markup));
    }
}
