using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using QuavoTix.Core.Interfaces;
using QuavoTix.Web.Localization;
using QuavoTix.Web.Services;

namespace QuavoTix.Web.Components.Shared;

/// <summary>Renders one <see cref="IntegrationSection"/> and writes its fields.
/// <para>Saved through the atomic <see cref="AppSettingsFile"/> read-modify-write.
/// Two rules apply:
/// <list type="bullet">
/// <item>a secret is sealed (<see cref="SecretConfig"/>), and an EMPTY secret
/// box means "keep the stored value" — secrets are never echoed;</item>
/// <item>the DNS provider's initial selection comes from
/// <see cref="DnsProviders"/>.</item>
/// </list></para></summary>
public class IntegrationCard : ComponentBase
{
    /// <summary>The settings section to render and save.</summary>
    [Parameter] [EditorRequired] public IntegrationSection Section { get; set; } = null!;

    [Inject] private ILicenseService License { get; set; } = null!;
    [Inject] private ISecretProtector Protector { get; set; } = null!;
    [Inject] private IAuditService AuditSvc { get; set; } = null!;
    [Inject] private IWebHostEnvironment Env { get; set; } = null!;
    [Inject] private IConfiguration Cfg { get; set; } = null!;

    private readonly Dictionary<string, string> values = new();
    private readonly HashSet<string> stored = new(); // secrets already on file
    private bool saving, err;
    private string? msg;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cp-card");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "cp-card-body");

        builder.OpenElement(4, "h6");
        builder.AddAttribute(5, "class", "cp-sect");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "bi bi-" + Section.Icon);
        builder.CloseElement();
        builder.AddContent(8, " ");
        builder.AddContent(9, Strings.T(Section.TitleKey));
        if (Section.Features != null)
            builder.AddMarkupContent(10, "<span class=\"cp-badge cp-badge-info ms-1\">Enterprise</span>");
        builder.CloseElement();

        builder.OpenElement(12, "p");
        builder.AddAttribute(13, "class", "cp-hint");
        builder.AddContent(14, Strings.T(Section.NoteKey));
        builder.CloseElement();

        if (Section.Features != null && !Section.Features.Any(License.Has))
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "style", "margin-bottom: 0.75rem;");
            builder.OpenComponent<LicenseLock>(17);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "cp-integ-grid");
        foreach (var f in Section.Fields.Where(f => IntegrationCatalog.Visible(f, values)))
        {
            var id = "integ-" + f.Key.Replace(':', '-');
            builder.OpenElement(20, "div");
            if (f.Kind == "bool")
            {
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "form-check cp-integ-check");
                builder.OpenElement(23, "input");
                builder.AddAttribute(24, "class", "form-check-input");
                builder.AddAttribute(25, "type", "checkbox");
                builder.AddAttribute(26, "id", id);
                builder.AddAttribute(27, "checked", values[f.Key] == "true");
                builder.AddAttribute(28, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetBool(f.Key, e)));
                builder.CloseElement();
                builder.OpenElement(30, "label");
                builder.AddAttribute(31, "class", "form-check-label");
                builder.AddAttribute(32, "for", id);
                builder.AddContent(33, Strings.T(f.LabelKey));
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(34, "label");
                builder.AddAttribute(35, "class", "form-label");
                builder.AddAttribute(36, "for", id);
                builder.AddContent(37, Strings.T(f.LabelKey));
                builder.CloseElement();
                if (f.Kind == "select")
                {
                    builder.OpenElement(38, "select");
                    builder.AddAttribute(39, "class", "form-select");
                    builder.AddAttribute(40, "id", id);
                    builder.AddAttribute(41, "value", values[f.Key]);
                    builder.AddAttribute(42, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => values[f.Key] = e.Value?.ToString() ?? string.Empty));
                    foreach (var option in f.Options ?? Array.Empty<string>())
                    {
                        builder.OpenElement(43, "option");
                        builder.AddAttribute(44, "value", option);
                        builder.AddContent(45, option);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                else if (f.Kind == "password")
                {
                    builder.OpenElement(46, "input");
                    builder.AddAttribute(47, "class", "form-control cp-mono");
                    builder.AddAttribute(48, "id", id);
                    builder.AddAttribute(49, "type", "password");
                    builder.AddAttribute(50, "autocomplete", "new-password");
                    builder.AddAttribute(51, "placeholder", stored.Contains(f.Key) ? Strings.T("integ.secretStored") : f.Placeholder);
                    builder.AddAttribute(52, "value", BindConverter.FormatValue(values[f.Key]));
                    builder.AddAttribute(53, "onchange", EventCallback.Factory.CreateBinder(this, value => values[f.Key] = value!, values[f.Key]));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(54, "input");
                    builder.AddAttribute(55, "class", "form-control cp-mono");
                    builder.AddAttribute(56, "id", id);
                    builder.AddAttribute(57, "type", f.Kind == "number" ? "number" : "text");
                    builder.AddAttribute(58, "placeholder", f.Placeholder);
                    builder.AddAttribute(59, "value", BindConverter.FormatValue(values[f.Key]));
                    builder.AddAttribute(60, "onchange", EventCallback.Factory.CreateBinder(this, value => values[f.Key] = value!, values[f.Key]));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "cp-actions");
        if (!string.IsNullOrEmpty(msg))
        {
            builder.OpenElement(64, "span");
            builder.AddAttribute(65, "class", "cp-hint mb-0 " + (err ? "text-danger" : ""));
            builder.AddContent(66, msg);
            builder.CloseElement();
        }
        builder.OpenElement(67, "button");
        builder.AddAttribute(68, "class", "btn btn-primary ms-auto");
        builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddAttribute(70, "disabled", saving);
        builder.AddContent(71, saving ? Strings.T("certs.processing") : Strings.T("common.save"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        foreach (var f in Section.Fields)
        {
            var v = Cfg[f.Key];
            if (f.Kind == "password")
            {
                if (!string.IsNullOrEmpty(v)) stored.Add(f.Key);
                values[f.Key] = ""; // never echoed
            }
            else if (f.Key == "Dns:Provider")
            {
                values[f.Key] = DnsProviders.Selected(Cfg);
            }
            else
            {
                values[f.Key] = !string.IsNullOrEmpty(v) ? v : (f.Default ?? (f.Kind == "bool" ? "false" : ""));
            }
        }
    }

    private void SetBool(string key, ChangeEventArgs e)
        => values[key] = e.Value is true ? "true" : "false";

    private async Task Save()
    {
        saving = true; msg = null; err = false;
        try
        {
            await AppSettingsFile.UpdateAsync(Env, Cfg, root =>
            {
                foreach (var f in Section.Fields)
                {
                    var v = (values[f.Key] ?? "").Trim();
                    if (f.Kind == "password" && v.Length == 0)
                        continue; // blank = unchanged — the stored secret stays
                    var path = f.Key.Split(':');
                    var obj = AppSettingsFile.Section(root, string.Join(':', path[..^1]));
                    obj[path[^1]] = f.Kind == "password" ? SecretConfig.Seal(Protector, v) : v;
                }
            });
            foreach (var f in Section.Fields.Where(f => f.Kind == "password" && values[f.Key].Trim().Length > 0))
            {
                stored.Add(f.Key); // a newly saved secret now counts as stored
                values[f.Key] = "";
            }
            await AuditSvc.LogAsync("settings.integration", "Settings", Section.Id);
            msg = Strings.T("integ.saved");
        }
        catch (Exception ex) { err = true; msg = Strings.T("common.error") + ": " + ex.Message; }
        finally { saving = false; }
    }
}
