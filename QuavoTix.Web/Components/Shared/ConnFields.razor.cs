using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using QuavoTix.Web.Localization;

namespace QuavoTix.Web.Components.Shared;

/// <summary>Typed connection-settings form for a deployment target — its fields
/// come from the target type's schema, so a new target type needs no new form.</summary>
public class ConnFields : ComponentBase
{
    /// <summary>The target type's connection-settings schema.</summary>
    [Parameter] public ConnSchema.Field[] Schema { get; set; } = System.Array.Empty<ConnSchema.Field>();

    /// <summary>The live model, keyed by field key; every edit is written into it.</summary>
    [Parameter] public Dictionary<string, string> Model { get; set; } = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cp-connf");
        foreach (var f in Schema)
        {
            builder.OpenElement(2, "div");
            builder.OpenElement(3, "label");
            builder.AddAttribute(4, "class", "form-label " + (f.Required ? "req" : ""));
            builder.AddContent(5, Strings.T(f.LabelKey));
            builder.CloseElement();
            builder.OpenElement(7, "input");
            var mono = f.Kind == "text" && f.Key is "Port" or "ZoneId" or "HostKeyFingerprint" or "TlsThumbprint";
            builder.AddAttribute(8, "class", "form-control " + (mono ? "cp-mono" : ""));
            builder.AddAttribute(9, "type", f.Kind == "password" ? "password" : "text");
            builder.AddAttribute(10, "value", Model.GetValueOrDefault(f.Key, ""));
            builder.AddAttribute(11, "placeholder", Strings.T(f.LabelKey));
            builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Set(f.Key, e)));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(14, "p");
        builder.AddAttribute(15, "class", "cp-connf-hint");
        builder.AddContent(16, Strings.T("targets.reqHint"));
        builder.CloseElement();

        if (Schema.Any(f => f.Key == "UploadUrl"))
        {
            builder.OpenElement(17, "p");
            builder.AddAttribute(18, "class", "cp-connf-hint");
            builder.AddContent(19, Strings.T("targets.genericHint"));
            builder.CloseElement();
        }

        if (Schema.Any(f => f.Key == "TestCommand"))
        {
            builder.OpenElement(20, "p");
            builder.AddAttribute(21, "class", "cp-connf-hint");
            builder.AddContent(22, Strings.T("targets.sshHint"));
            builder.CloseElement();
        }
    }

    private void Set(string key, ChangeEventArgs e) => Model[key] = e.Value?.ToString() ?? "";
}
