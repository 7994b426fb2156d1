namespace QuavoTix.Web.Components.Shared;

using QuavoTix.Core.Enums;
using QuavoTix.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Localization;

/// <summary>
/// &lt;option&gt; markup for every connector type, grouped the same way everywhere.
/// Drop it inside any type <c>&lt;select&gt;</c>.
/// </summary>
public class TypeOptions : ComponentBase
{
    /// <summary>Restrict to these types (e.g. only push connectors on the
    /// schedule dialog); null = every type.</summary>
    [Parameter]
    public TargetType[]? Include { get; set; }

    /// <summary>Value prefix - install profiles carry "connector:CPanel".</summary>
    [Parameter]
    public string Prefix { get; set; } = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // GroupBy keeps the order in which each group first appears and the member order within
        // it, so the dropdown follows ConnSchema.TypeGroups. A group whose types are all excluded
        // produces no optgroup.
        var groups = ConnSchema.TypeGroups
            .Where(x => this.Include is null || this.Include.Contains(x.Item1))
            .GroupBy(x => x.Item2);

        foreach (var group in groups)
        {
            builder.OpenElement(0, "optgroup");
            builder.AddAttribute(1, "label", Strings.T(group.Key));
            foreach (var entry in group)
            {
                builder.OpenElement(2, "option");
                // The prefix is prepended to the enum name, e.g. "connector:" plus CPanel gives
                // "connector:CPanel".
                builder.AddAttribute(3, "value", this.Prefix + entry.Item1.ToString());
                builder.AddContent(4, ConnSchema.TypeLabel(entry.Item1));
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }
}
