namespace QuavoTix.Web.Components.Shared;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Localization;

/// <summary>Small pill naming a state (deployment, test status...) with a colour</summary>
public class StateBadge : ComponentBase
{
    /// <summary>Label text</summary>
    [Parameter]
    public string? Text { get; set; }

    /// <summary>ok | warn | err | info | muted</summary>
    [Parameter]
    public string? Tone { get; set; }

    /// <summary>
    /// A null, empty or whitespace Tone falls back to muted. Any other value is appended unchecked,
    /// so it must match an existing cp-badge-* class.
    /// </summary>
    private string ToneClass => "cp-badge-" + (string.IsNullOrWhiteSpace(this.Tone) ? "muted" : this.Tone);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "cp-badge " + this.ToneClass);
        builder.AddContent(2, this.Text);
        builder.CloseElement();
    }
}
