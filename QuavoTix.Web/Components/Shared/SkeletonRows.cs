namespace QuavoTix.Web.Components.Shared;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

/// <summary>Neutral loading placeholder for table - CSS shimmer only, no per-row fetch.</summary>
public class SkeletonRows : ComponentBase
{
    [Parameter]
    public int Lines { get; set; } = 4;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cp-skel-rows");
        builder.AddAttribute(2, "aria-hidden", "true");
        // Zero or negative Lines renders an empty container. The same sequence number inside the
        // loop is fine for repeated siblings.
        for (var line = 0; line < this.Lines; line++)
        {
            builder.AddMarkupContent(3, "<div class=\"cp-skeleton\"></div>");
        }

        builder.CloseElement();
    }
}
