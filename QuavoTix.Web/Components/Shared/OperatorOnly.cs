namespace QuavoTix.Web.Components.Shared;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Localization;

/// <summary>Wraps action UI (issue, revoke, deploy, delete...). Only Admins and Operators
/// see it; everyone else optionally gets a read-only notice instead of a button that would 403.</summary>
public class OperatorOnly : ComponentBase
{
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public bool ShowNotice { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Roles are comma-separated, so a user in either role is authorised. This only hides UI;
        // the server must still enforce the role.
        builder.OpenComponent<AuthorizeView>(0);
        builder.AddComponentParameter(1, nameof(AuthorizeView.Roles), "Admin,Operator");
        builder.AddComponentParameter(
            2,
            nameof(AuthorizeView.Authorized),
            (RenderFragment<AuthenticationState>)(_ => inner => inner.AddContent(3, this.ChildContent)));
        builder.AddComponentParameter(
            4,
            nameof(AuthorizeView.NotAuthorized),
            (RenderFragment<AuthenticationState>)(_ => this.RenderNotice));
        builder.CloseComponent();
    }

    private void RenderNotice(RenderTreeBuilder builder)
    {
        if (!this.ShowNotice)
        {
            return;
        }

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "alert alert-secondary small");
        builder.AddContent(7, Strings.T("rbac.readOnly"));
        builder.CloseElement();
    }
}
