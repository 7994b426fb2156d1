using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using QuavoTix.Web.Localization;
using QuavoTix.Web.Services;
using QuavoTix.Web.Components.Layout;
using QuavoTix.Core.Interfaces;
using Microsoft.Extensions.Configuration;

namespace QuavoTix.Web.Components.Pages;

/// <summary>
/// Reachable without sign-in so that unauthenticated users can post credentials; the form itself
/// posts to the auth endpoint and this component only renders it and reads the query string.
/// </summary>
[AllowAnonymous]
[Route("/login")]
[Layout(typeof(LoginLayout))]
public class Login : ComponentBase, IDisposable
{
    [Inject] private ILicenseService License { get; set; } = default!;
    [Inject] private IConfiguration Cfg { get; set; } = default!;
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.AddContent(2, QuavoTix.Web.Localization.Strings.T("rbac.login"));
            __builder2.AddMarkupContent(3, " · QuavoTix");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(4, "\n\n");
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "cp-auth-head");
        __builder.AddMarkupContent(7, "<span class=\"cp-auth-badge bi bi-person-lock\" aria-hidden=\"true\"></span>\n    ");
        __builder.OpenElement(8, "h1");
        __builder.AddAttribute(9, "id", "auth-title");
        __builder.AddContent(10, QuavoTix.Web.Localization.Strings.T("login.title"));
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\n    ");
        __builder.OpenElement(12, "p");
        __builder.AddContent(13, QuavoTix.Web.Localization.Strings.T("login.subtitle"));
        __builder.CloseElement();
        __builder.CloseElement();
        global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3 = __builder;
        if (!string.IsNullOrEmpty(_errorKey))
        {
            __builder3.OpenElement(14, "div");
            __builder3.AddAttribute(15, "class", "cp-auth-alert");
            __builder3.AddAttribute(16, "role", "alert");
            __builder3.AddMarkupContent(17, "<span class=\"bi bi-exclamation-triangle-fill\" aria-hidden=\"true\"></span>\n        ");
            __builder3.OpenElement(18, "span");
            __builder3.AddContent(19, QuavoTix.Web.Localization.Strings.T(_errorKey));
            __builder3.CloseElement();
            __builder3.CloseElement();
        }
        __builder3.OpenElement(20, "form");
        __builder3.AddAttribute(21, "method", "post");
        __builder3.AddAttribute(22, "action", "/api/auth/login");
        __builder3.AddAttribute(23, "class", "cp-auth-form");
        __builder3.AddAttribute(24, "autocomplete", "on");
        __builder3.OpenElement(25, "input");
        __builder3.AddAttribute(26, "type", "hidden");
        __builder3.AddAttribute(27, "name", "returnUrl");
        __builder3.AddAttribute(28, "value", _returnUrl);
        __builder3.CloseElement();
        __builder3.AddMarkupContent(29, "\n\n    ");
        __builder3.OpenElement(30, "div");
        __builder3.AddAttribute(31, "class", "cp-auth-field");
        __builder3.OpenElement(32, "label");
        __builder3.AddAttribute(33, "for", "username");
        __builder3.AddContent(34, QuavoTix.Web.Localization.Strings.T("rbac.user"));
        __builder3.CloseElement();
        __builder3.AddMarkupContent(35, "\n        ");
        __builder3.AddMarkupContent(36, "<div class=\"cp-auth-input\"><span class=\"bi bi-person\" aria-hidden=\"true\"></span>\n            <input id=\"username\" name=\"username\" type=\"text\" class=\"form-control\" autocomplete=\"username\" autocapitalize=\"none\" spellcheck=\"false\" maxlength=\"64\" required autofocus></div>");
        __builder3.CloseElement();
        __builder3.AddMarkupContent(37, "\n\n    ");
        __builder3.OpenElement(38, "div");
        __builder3.AddAttribute(39, "class", "cp-auth-field");
        __builder3.OpenElement(40, "label");
        __builder3.AddAttribute(41, "for", "password");
        __builder3.AddContent(42, QuavoTix.Web.Localization.Strings.T("login.password"));
        __builder3.CloseElement();
        __builder3.AddMarkupContent(43, "\n        ");
        __builder3.OpenElement(44, "div");
        __builder3.AddAttribute(45, "class", "cp-auth-input");
        __builder3.AddMarkupContent(46, "<span class=\"bi bi-key\" aria-hidden=\"true\"></span>\n            ");
        __builder3.OpenElement(47, "input");
        __builder3.AddAttribute(48, "id", "password");
        __builder3.AddAttribute(49, "name", "password");
        // Toggling switches the input type between text and password. The field keeps the same
        // sequence number, so the typed value survives the re-render.
        __builder3.AddAttribute(50, "type", _showPassword ? "text" : "password");
        __builder3.AddAttribute(51, "class", "form-control");
        __builder3.AddAttribute(52, "autocomplete", "current-password");
        __builder3.AddAttribute(53, "maxlength", "128");
        __builder3.AddAttribute(54, "required");
        __builder3.CloseElement();
        __builder3.AddMarkupContent(55, "\n            ");
        __builder3.OpenElement(56, "button");
        __builder3.AddAttribute(57, "type", "button");
        __builder3.AddAttribute(58, "class", "cp-auth-eye");
        __builder3.AddAttribute(59, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, TogglePassword));
        __builder3.AddAttribute(60, "title", QuavoTix.Web.Localization.Strings.T(_showPassword ? "profile.hidePwd" : "profile.showPwd"));
        __builder3.AddAttribute(61, "aria-label", QuavoTix.Web.Localization.Strings.T(_showPassword ? "profile.hidePwd" : "profile.showPwd"));
        __builder3.OpenElement(62, "span");
        __builder3.AddAttribute(63, "class", "bi " + (_showPassword ? "bi-eye-slash" : "bi-eye"));
        __builder3.AddAttribute(64, "aria-hidden", "true");
        __builder3.CloseElement();
        __builder3.CloseElement();
        __builder3.CloseElement();
        __builder3.CloseElement();
        __builder3.AddMarkupContent(65, "\n\n    ");
        __builder3.OpenElement(66, "button");
        __builder3.AddAttribute(67, "type", "submit");
        __builder3.AddAttribute(68, "class", "btn btn-primary cp-auth-submit");
        __builder3.AddContent(69, QuavoTix.Web.Localization.Strings.T("rbac.login"));
        __builder3.AddMarkupContent(70, "\n        <span class=\"bi bi-arrow-right\" aria-hidden=\"true\"></span>");
        __builder3.CloseElement();
        __builder3.CloseElement();
        // The single sign-on button needs both the configuration switch and the licensed "sso"
        // feature; if either is missing, only password login is offered.
        if (QuavoTix.Web.Services.OidcLogin.Enabled(Cfg) && License.Has("sso"))
        {
            __builder3.OpenElement(71, "div");
            __builder3.AddAttribute(72, "class", "cp-auth-or");
            __builder3.OpenElement(73, "span");
            __builder3.AddContent(74, QuavoTix.Web.Localization.Strings.T("login.or"));
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(75, "\n    ");
            __builder3.OpenElement(76, "a");
            __builder3.AddAttribute(77, "class", "btn btn-outline-primary cp-auth-submit");
            // returnUrl is escaped because it is placed inside a query string; "/a?b=c" becomes
            // "%2Fa%3Fb%3Dc" so its '?' and '&' do not split the outer query.
            __builder3.AddAttribute(78, "href", "/api/auth/oidc?returnUrl=" + Uri.EscapeDataString(_returnUrl));
            __builder3.AddMarkupContent(79, "<span class=\"bi bi-building-lock\" aria-hidden=\"true\"></span>\n        ");
            __builder3.AddContent(80, QuavoTix.Web.Localization.Strings.T("login.sso"));
            __builder3.AddContent(81, " ");
            __builder3.AddContent(82, QuavoTix.Web.Services.OidcLogin.ButtonText(Cfg));
            __builder3.CloseElement();
        }
        // The directory hint only shows when the setting parses as a boolean "true". A missing,
        // empty or malformed value counts as disabled.
        if (bool.TryParse(Cfg["Auth:Ldap:Enabled"], out var ldapEnabled) && ldapEnabled)
        {
            __builder3.OpenElement(83, "p");
            __builder3.AddAttribute(84, "class", "cp-auth-note");
            __builder3.AddMarkupContent(85, "<span class=\"bi bi-diagram-3\" aria-hidden=\"true\"></span>\n        ");
            __builder3.OpenElement(86, "span");
            __builder3.AddContent(87, QuavoTix.Web.Localization.Strings.T("login.ldapHint"));
            __builder3.CloseElement();
            __builder3.CloseElement();
        }
        __builder3.OpenElement(88, "p");
        __builder3.AddAttribute(89, "class", "cp-auth-note");
        __builder3.AddMarkupContent(90, "<span class=\"bi bi-info-circle\" aria-hidden=\"true\"></span>\n    ");
        __builder3.OpenElement(91, "span");
        __builder3.AddContent(92, QuavoTix.Web.Localization.Strings.T("login.noAccount"));
        __builder3.CloseElement();
        __builder3.CloseElement();
    }
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private LanguageService Lang { get; set; } = default!;

    private string _errorKey = "";
    private string _returnUrl = "/";
    private bool _showPassword;
    private bool _redirected;

    protected override void OnInitialized()
    {
        // The handler is removed in Dispose; without that, the language service would keep this
        // page alive and call StateHasChanged on a discarded component.
        Lang.Changed += OnChanged;
        var uri = new Uri(Navigation.Uri);
        var q = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(uri.Query);
        var err = q.TryGetValue("error", out var e) ? e.ToString() : "";
        // Only these known error codes map to message keys; any other value yields an empty key,
        // so no alert is shown and arbitrary query text is never used as a string key.
        _errorKey = err switch { "1" => "login.invalid", "busy" => "login.busy", "denied" => "login.denied", "sso" => "login.ssoFailed", "idle" => "login.idle", "ended" => "login.ended", _ => "" };
        // returnUrl is only kept when it passes the local-path check; otherwise it stays "/", so
        // both the hidden field and the single sign-on link only ever carry a same-site path.
        if (q.TryGetValue("returnUrl", out var r) && IsLocalUrl(r.ToString())) _returnUrl = r.ToString();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs once, after the first render. The flag stops a second navigation if another render
        // fires before the forced reload takes effect.
        if (!firstRender || _redirected) return;
        var st = await AuthState.GetAuthenticationStateAsync();
        if (st.User.Identity?.IsAuthenticated == true)
        {
            _redirected = true;
            // The second argument forces a full page load, so the browser makes a fresh request
            // carrying the existing sign-in cookie instead of routing inside the current circuit.
            Navigation.NavigateTo(_returnUrl, true);
        }
    }

    private void TogglePassword() => _showPassword = !_showPassword;

    /// <summary>
    /// A local URL must start with a single '/'. "//host" and "/\host" are rejected because
    /// browsers treat them as protocol-relative, so "/certs" passes while "//evil" and "" fall back
    /// to "/".
    /// </summary>
    private static bool IsLocalUrl(string url) =>
        !string.IsNullOrWhiteSpace(url) && url.StartsWith('/') && !url.StartsWith("//") && !url.StartsWith("/\\");

    /// <summary>
    /// InvokeAsync is used because the language event can fire outside this component's renderer
    /// context.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);
    public void Dispose() => Lang.Changed -= OnChanged;
}
