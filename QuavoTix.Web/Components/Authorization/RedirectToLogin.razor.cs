using QuavoTix.Web.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;

namespace QuavoTix.Web.Components.Authorization;

public class RedirectToLogin : ComponentBase
{
    private bool _denied;

    [Inject] private AuthenticationStateProvider AuthState { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_denied) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cp-auth cp-auth-wait cp-auth-denied");
        builder.AddAttribute(2, "role", "alert");
        builder.AddMarkupContent(3, "<span class=\"cp-auth-badge bi bi-shield-exclamation\" aria-hidden=\"true\"></span>\n        ");
        builder.OpenElement(4, "h1");
        builder.AddContent(5, Strings.T("login.denied"));
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n        ");
        builder.OpenElement(7, "a");
        builder.AddAttribute(8, "class", "btn btn-primary");
        builder.AddAttribute(9, "href", "/");
        builder.AddContent(10, Strings.T("nav.dashboard"));
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        var state = await AuthState.GetAuthenticationStateAsync();
        if (state.User.Identity?.IsAuthenticated == true)
        {
            _denied = true;
            return;
        }

        var currentPath = Nav.ToBaseRelativePath(Nav.Uri);
        var loginUrl = "/login?returnUrl=" + Uri.EscapeDataString("/" + currentPath.TrimStart('/'));
        Nav.NavigateTo(loginUrl, forceLoad: true);
    }
}
