using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using QuavoTix.Web.Localization;
using QuavoTix.Web.Services;
using QuavoTix.Web.Components.Layout;

namespace QuavoTix.Web.Components.Pages;

/// <summary>
/// The one-time-code step is anonymous because the user is not fully signed in yet; the code is
/// checked by the endpoint the form posts to.
/// </summary>
[AllowAnonymous]
[Route("/login/2fa")]
[Layout(typeof(LoginLayout))]
public class Login2Fa : ComponentBase, IDisposable
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.AddContent(2, QuavoTix.Web.Localization.Strings.T("twofa.title"));
            __builder2.AddMarkupContent(3, " · QuavoTix");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(4, "\n\n");
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "cp-auth-head");
        __builder.AddMarkupContent(7, "<span class=\"cp-auth-badge bi bi-shield-check\" aria-hidden=\"true\"></span>\n    ");
        __builder.OpenElement(8, "h1");
        __builder.AddAttribute(9, "id", "auth-title");
        __builder.AddContent(10, QuavoTix.Web.Localization.Strings.T("twofa.title"));
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\n    ");
        __builder.OpenElement(12, "p");
        __builder.AddContent(13, QuavoTix.Web.Localization.Strings.T("twofa.subtitle"));
        __builder.CloseElement();
        __builder.CloseElement();
        global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3 = __builder;
        if (_error)
        {
            __builder3.OpenElement(14, "div");
            __builder3.AddAttribute(15, "class", "cp-auth-alert");
            __builder3.AddAttribute(16, "role", "alert");
            __builder3.AddMarkupContent(17, "<span class=\"bi bi-exclamation-triangle-fill\" aria-hidden=\"true\"></span>\n        ");
            __builder3.OpenElement(18, "span");
            __builder3.AddContent(19, QuavoTix.Web.Localization.Strings.T("twofa.invalidCode"));
            __builder3.CloseElement();
            __builder3.CloseElement();
        }
        __builder3.OpenElement(20, "form");
        __builder3.AddAttribute(21, "method", "post");
        __builder3.AddAttribute(22, "action", "/api/auth/2fa");
        __builder3.AddAttribute(23, "class", "cp-auth-form");
        __builder3.OpenElement(24, "input");
        __builder3.AddAttribute(25, "type", "hidden");
        __builder3.AddAttribute(26, "name", "returnUrl");
        __builder3.AddAttribute(27, "value", _returnUrl);
        __builder3.CloseElement();
        __builder3.AddMarkupContent(28, "\n\n    ");
        __builder3.OpenElement(29, "div");
        __builder3.AddAttribute(30, "class", "cp-auth-field");
        __builder3.OpenElement(31, "label");
        __builder3.AddAttribute(32, "for", "code");
        __builder3.AddContent(33, QuavoTix.Web.Localization.Strings.T("twofa.enterCode"));
        __builder3.CloseElement();
        __builder3.AddMarkupContent(34, "\n        ");
        // The browser only accepts exactly six digits, and the one-time-code autocomplete lets
        // devices fill the code in. The server still has to validate what is posted.
        __builder3.AddMarkupContent(35, "<div class=\"cp-auth-input\"><span class=\"bi bi-123\" aria-hidden=\"true\"></span>\n            <input id=\"code\" name=\"code\" class=\"form-control cp-mono cp-auth-code\" inputmode=\"numeric\" autocomplete=\"one-time-code\" maxlength=\"6\" pattern=\"[0-9]{6}\" required autofocus></div>");
        __builder3.CloseElement();
        __builder3.AddMarkupContent(36, "\n\n    ");
        __builder3.OpenElement(37, "button");
        __builder3.AddAttribute(38, "type", "submit");
        __builder3.AddAttribute(39, "class", "btn btn-primary cp-auth-submit");
        __builder3.AddContent(40, QuavoTix.Web.Localization.Strings.T("twofa.verify"));
        __builder3.AddMarkupContent(41, "\n        <span class=\"bi bi-arrow-right\" aria-hidden=\"true\"></span>");
        __builder3.CloseElement();
        __builder3.CloseElement();
        __builder3.AddMarkupContent(42, "\n\n");
        __builder3.OpenElement(43, "a");
        __builder3.AddAttribute(44, "class", "cp-auth-back");
        __builder3.AddAttribute(45, "href", "/login");
        __builder3.AddContent(46, QuavoTix.Web.Localization.Strings.T("rbac.login"));
        __builder3.CloseElement();
    }
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private LanguageService Lang { get; set; } = default!;

    private bool _error;
    private string _returnUrl = "/";

    protected override void OnInitialized()
    {
        Lang.Changed += OnChanged;
        var uri = new Uri(Navigation.Uri);
        var q = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(uri.Query);
        // Only the value "1" shows the invalid-code alert; any other error value is ignored.
        _error = q.TryGetValue("error", out var e) && e == "1";
        // Same local-path check as the login page, so the returnUrl is only forwarded after it
        // passes; otherwise it stays "/".
        if (q.TryGetValue("returnUrl", out var r) && IsLocalUrl(r.ToString())) _returnUrl = r.ToString();
    }

    /// <summary>
    /// Keep this in step with the copy on the login page; the two must accept and reject exactly
    /// the same paths.
    /// </summary>
    private static bool IsLocalUrl(string url) =>
        !string.IsNullOrWhiteSpace(url) && url.StartsWith('/') && !url.StartsWith("//") && !url.StartsWith("/\\");

    /// <summary>
    /// Re-renders on a language change through the renderer's dispatcher; the subscription is
    /// removed again in Dispose.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);
    public void Dispose() => Lang.Changed -= OnChanged;
}
