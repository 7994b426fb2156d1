using QuavoTix.Core.Enums;
using QuavoTix.Web.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace QuavoTix.Web.Components.Shared;

/// <summary>Deployment status pill.</summary>
public class DeployBadge : ComponentBase
{
    /// <summary>The status to show.</summary>
    [Parameter] public DeploymentStatus Value { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var (text, tone) = Value switch
        {
            DeploymentStatus.Pending => (Strings.T("dep.pending"), "info"),
            DeploymentStatus.Success => (Strings.T("dep.success"), "ok"),
            DeploymentStatus.Failed => (Strings.T("dep.failed"), "err"),
            DeploymentStatus.RolledBack => (Strings.T("dep.rolledback"), "muted"),
            _ => (Value.ToString(), "muted"),
        };
        builder.OpenComponent<StateBadge>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.AddComponentParameter(2, "Tone", tone);
        builder.CloseComponent();
    }
}
