using System.Net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace QuavoTix.Tests.Web;

/// <summary>
/// Hosts the app as <c>Program</c> joins it, on a fresh SQLite database and key ring in a temporary
/// content root (a copy of the shipped appsettings.json), so tests never touch the real files.
/// </summary>
public class AppFactory : WebApplicationFactory<Program>
{
    public const string AdminPassword = "<admin-password>";

    public string Root { get; } = Directory.CreateTempSubdirectory("quavotix-test-").FullName;

    /// <summary>Settings added on top of appsettings.json for this host.</summary>
    public Dictionary<string, string?> Settings { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        var web = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        File.Copy(web, Path.Combine(Root, "appsettings.json"), overwrite: true);
        builder.UseContentRoot(Root);
        builder.UseSetting("ConnectionStrings:Sqlite", $"Data Source={Path.Combine(Root, "test.db")}");
        foreach (var (k, v) in Settings) builder.UseSetting(k, v);
    }

    public HttpClient Browser() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = true });

    /// <summary>Posts the sign-in form; returns the client (holding the session cookie) and where it was sent.</summary>
    public async Task<(HttpClient Client, string Location)> SignInAsync(string user, string password)
    {
        var c = Browser();
        var r = await c.PostAsync("/api/auth/login", new FormUrlEncodedContent(new Dictionary<string, string>
        { ["username"] = user, ["password"] = password, ["returnUrl"] = "/" }));
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        return (c, r.Headers.Location!.OriginalString);
    }

    /// <summary>Runs <paramref name="work"/> with a service from a fresh scope.</summary>
    public async Task<TResult> With<TService, TResult>(Func<TService, Task<TResult>> work) where TService : notnull
    {
        using var scope = Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<TService>());
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
