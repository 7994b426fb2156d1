using QuavoTix.Web.Localization;
using QuavoTix.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Configuration;

namespace QuavoTix.Web.Components.Shared;

/// <summary>The "request-first" gate shared by pages that can issue a
/// certificate directly. When issuance requires approval, a direct issue is an
/// Admin-only escape, so a non-admin sees guidance pointing at the request
/// page; everyone else — and an Admin always — gets the form.</summary>
public class DirectIssueGate : ComponentBase
{
    /// <summary>The gated, issue-capable UI — rendered as-is when direct issuance is permitted.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>Read to evaluate the issuance policy.</summary>
    [Inject] private IConfiguration Cfg { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthorizeView>(0);
        builder.AddAttribute(1, "Authorized", (RenderFragment<AuthenticationState>)(context => inner =>
        {
            if (CertRequestService.RequireApproval(Cfg) && !context.User.IsInRole("Admin"))
            {
                inner.OpenElement(2, "div");
                inner.AddAttribute(3, "class", "alert alert-info");
                inner.AddContent(4, Strings.T("requests.requireApproval"));
                inner.AddContent(5, " ");
                inner.OpenElement(6, "a");
                inner.AddAttribute(7, "class", "ms-1");
                inner.AddAttribute(8, "href", "requests");
                inner.AddContent(9, Strings.T("requests.new"));
                inner.AddMarkupContent(10, " →");
                inner.CloseElement();
                inner.CloseElement();
                return;
            }
            inner.AddContent(11, ChildContent);
        }));
        builder.CloseComponent();
    }
}
