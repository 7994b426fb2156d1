namespace QuavoTix.Web.Components.Shared;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Localization;

/// <summary>Shown in place of an Enterprise feature on Community. Keeps the feature
/// discoverable (it is the upgrade path) without granting anything.</summary>
public class LicenseLock : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Purely informational: it links to the licence tab and renders nothing that calls the
        // gated feature.
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "cp-hint mb-0 cp-license-lock");
        builder.AddMarkupContent(2, "<span class=\"cp-badge cp-badge-info\">Enterprise</span>\n    ");
        builder.AddContent(3, Strings.T("lic.locked"));
        builder.AddContent(4, " ");
        builder.OpenElement(5, "a");
        builder.AddAttribute(6, "href", "settings?tab=license");
        builder.AddContent(7, Strings.T("lic.manage"));
        builder.CloseElement();
        builder.CloseElement();
    }
}
