using QuavoTix.Core.Enums;
using QuavoTix.Web.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace QuavoTix.Web.Components.Shared;

/// <summary>Certificate status pill.</summary>
public class CertBadge : ComponentBase
{
    /// <summary>The status to show.</summary>
    [Parameter] public CertificateStatus Value { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var tone = Value switch
        {
            CertificateStatus.Active => "ok",
            CertificateStatus.Expiring or CertificateStatus.Renewing => "warn",
            CertificateStatus.Expired or CertificateStatus.Failed or CertificateStatus.Revoked => "err",
            CertificateStatus.Scheduled => "info",
            _ => "muted",
        };
        var key = "status." + Value.ToString().ToLowerInvariant();
        var text = Strings.T(key);
        builder.OpenComponent<StateBadge>(0);
        builder.AddComponentParameter(1, "Text", text == key ? Value.ToString() : text);
        builder.AddComponentParameter(2, "Tone", tone);
        builder.CloseComponent();
    }
}
