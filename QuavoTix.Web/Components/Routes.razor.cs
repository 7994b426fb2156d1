using QuavoTix.Web.Components.Authorization;       // RedirectToLogin
using QuavoTix.Web.Components.Layout;              // MainLayout
using QuavoTix.Web.Localization;                   // Strings.T
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization; // AuthorizeRouteView
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;       // Router / FocusOnNavigate
using System.Diagnostics.CodeAnalysis;

namespace QuavoTix.Web.Components;

[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Razor component partial - generated base type has protected members; no @code block here.")]
public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Cascades the authentication state, so AuthorizeRouteView and [Authorize] pages can read
        // it.
        builder.OpenComponent<CascadingAuthenticationState>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(router =>
        {
            router.OpenComponent<Router>(2);
            router.AddComponentParameter(3, "AppAssembly", typeof(Program).Assembly);
            router.AddAttribute(4, "Found", (RenderFragment<RouteData>)(routeData => found =>
            {
                found.OpenComponent<AuthorizeRouteView>(5);
                found.AddComponentParameter(6, "RouteData", routeData);
                found.AddComponentParameter(7, "DefaultLayout", typeof(MainLayout));
                // For a signed-out user on an [Authorize] page, no content renders;
                // RedirectToLogin takes over instead.
                found.AddAttribute(8, "NotAuthorized", (RenderFragment<AuthenticationState>)(_ => denied =>
                {
                    denied.OpenComponent<RedirectToLogin>(9);
                    denied.CloseComponent();
                }));
                // Shown while the authentication state is still resolving, so protected content
                // never flashes.
                found.AddAttribute(10, "Authorizing", (RenderFragment)(wait =>
                {
                    wait.OpenElement(11, "div");
                    wait.AddAttribute(12, "class", "cp-auth cp-auth-wait");
                    wait.AddMarkupContent(13, "<span class=\"bi bi-shield-lock\" aria-hidden=\"true\"></span>\n                        ");
                    wait.OpenElement(14, "span");
                    wait.AddContent(15, Strings.T("common.loading"));
                    wait.CloseElement();
                    wait.CloseElement();
                }));
                found.CloseComponent();
                found.AddMarkupContent(16, "\n            ");
                // After each navigation, focus moves to the page's first h1, which helps keyboard
                // and screen-reader users.
                found.OpenComponent<FocusOnNavigate>(17);
                found.AddComponentParameter(18, "RouteData", routeData);
                found.AddComponentParameter(19, "Selector", "h1");
                found.CloseComponent();
            }));
            router.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
