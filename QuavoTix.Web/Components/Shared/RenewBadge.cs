namespace QuavoTix.Web.Components.Shared;

using QuavoTix.Core.Enums;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Localization;

/// <summary>Auto-renewal status pill</summary>
public class RenewBadge : ComponentBase
{
    /// <summary>Status to render</summary>
    [Parameter]
    public RenewalStatus Value { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Unknown enum values still render, using their raw name and a muted tone, so new statuses
        // never throw here.
        var (text, tone) = this.Value switch
        {
            RenewalStatus.Scheduled => (Strings.T("renewal.scheduled"), "info"),
            RenewalStatus.Running => (Strings.T("renewal.running"), "warn"),
            RenewalStatus.Success => (Strings.T("renewal.success"), "ok"),
            RenewalStatus.Failed => (Strings.T("renewal.failed"), "err"),
            RenewalStatus.Cancelled => (Strings.T("renewal.cancelled"), "muted"),
            _ => (this.Value.ToString(), "muted"),
        };

        builder.OpenComponent<StateBadge>(0);
        builder.AddComponentParameter(1, nameof(StateBadge.Text), text);
        builder.AddComponentParameter(2, nameof(StateBadge.Tone), tone);
        builder.CloseComponent();
    }
}
