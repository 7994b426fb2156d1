using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace QuavoTix.Tests.Web;

/// <summary>
/// Renders the app's pages with bUnit on a scope of the services <c>Program</c> registers, signed in
/// with the given role.
/// </summary>
public sealed class PageHost : BunitContext
{
    private readonly IServiceScope scope;

    public PageHost(AppFactory app, string role = "Admin")
    {
        scope = app.Services.CreateScope();
        Services.AddFallbackServiceProvider(scope.ServiceProvider);
        AddAuthorization().SetAuthorized("admin").SetRoles(role);
        JSInterop.Mode = JSRuntimeMode.Loose;
    }

    /// <summary>A service from the page's scope.</summary>
    public T Get<T>() where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        scope.Dispose();
    }
}
