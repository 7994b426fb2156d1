namespace QuavoTix.Web.Components.Shared;

using System.Text.Json;
using QuavoTix.Core.Interfaces;
using QuavoTix.Core.Services;
using QuavoTix.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Localization;

/// <summary>Licensing panel for the Settings page: the active edition + what
/// this licence grants, and the key field. Applying is back-compatible and
/// non-destructive — it only writes <c>QuavoTix:License:Key</c> into the portable
/// <c>appsettings</c> file, so removing the key returns the instance to Community
/// (every entity, job and audit row is untouched either way).</summary>
public class LicenseCard : ComponentBase
{
    [Inject]
    private IAuditService AuditSvc { get; set; } = default!;

    [Inject]
    private IWebHostEnvironment Env { get; set; } = default!;

    [Inject]
    private IConfiguration Cfg { get; set; } = default!;

    [Inject]
    private LicenseService License { get; set; } = default!;

    /// <summary>
    /// Placeholder until OnInitialized reads the real status, so the first render never sees a null
    /// status and shows the Free badge.
    /// </summary>
    private LicenseService.Status status = new(LicenseService.State.Free, null, null, null);
    private string key = string.Empty;
    private bool busy;
    private bool err;
    private string? msg;

    protected override void OnInitialized() => status = License.Current();

    /// <summary>
    /// Sequence numbers are fixed per source position, not per render, so the diff can match
    /// frames. Helpers take a base and use base+0..base+4, which is why call sites step by 5 (20,
    /// 25, 30...) and headings reserve four slots.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cp-settings-grid");

        // Current licence state
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "cp-card");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "cp-card-body");
        Heading(builder, 6, "bi-award", "lic.title");
        builder.OpenElement(10, "dl");
        builder.AddAttribute(11, "class", "cp-kv");
        builder.OpenElement(12, "dt");
        builder.AddContent(13, Strings.T("lic.state"));
        builder.CloseElement();
        builder.OpenElement(14, "dd");
        builder.OpenElement(15, "span");
        // Tone and the localisation key both come from the enum name. Adding a State member needs
        // a matching "lic.state.X" string, and it falls back to the "err" tone.
        builder.AddAttribute(16, "class", "cp-badge cp-badge-" + Tone(this.status.State));
        builder.AddContent(17, Strings.T("lic.state." + this.status.State));
        builder.CloseElement();
        builder.CloseElement();

        var info = this.status.License;
        if (info is not null)
        {
            Entry(builder, 20, "lic.licensee", info.Licensee);
            Entry(builder, 25, "lic.email", info.Email);
            Entry(builder, 30, "lic.edition", info.Edition);
            Entry(builder, 35, "lic.id", info.Id, "cp-mono");
            Entry(
                builder,
                40,
                "lic.expires",
                info.Expires?.ToString("yyyy-MM-dd") ?? Strings.T("lic.perpetual"),
                "cp-mono");
            if (this.status.GraceEnds is { } graceEnds)
            {
                Entry(builder, 45, "lic.graceEnds", graceEnds.ToString("yyyy-MM-dd"), "cp-mono");
            }
        }

        if (this.status.Error is not null)
        {
            Entry(builder, 50, "common.error", this.status.Error, "text-danger");
        }

        builder.CloseElement();
        builder.OpenElement(55, "p");
        builder.AddAttribute(56, "class", "cp-hint mb-0");
        builder.AddContent(57, Strings.T("lic.note"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // What the licence unlocks
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "cp-card");
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "cp-card-body");
        Heading(builder, 64, "bi-list-check", "lic.features");
        builder.OpenElement(68, "ul");
        builder.AddAttribute(69, "class", "cp-license-features");
        foreach (var feature in LicenseFeatures.All)
        {
            // Computed per feature on every render, so the ticks follow whatever LicenseService
            // currently reports.
            var granted = this.License.Has(feature);
            builder.OpenElement(70, "li");
            builder.OpenElement(71, "span");
            builder.AddAttribute(72, "class", "bi " + (granted ? "bi-check-circle-fill text-success" : "bi-lock"));
            builder.CloseElement();
            builder.AddContent(73, " ");
            builder.AddContent(74, Strings.T("lic.f." + feature));
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Closes the settings grid. The key-entry card below sits outside it and spans the full
        // width.
        builder.CloseElement();

        // Key entry
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "cp-card");
        builder.AddAttribute(82, "style", "margin-top: var(--cp-space);");
        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "cp-card-body");
        Heading(builder, 85, "bi-key", "lic.enter");
        builder.OpenElement(90, "textarea");
        builder.AddAttribute(91, "class", "form-control cp-mono");
        builder.AddAttribute(92, "rows", "3");
        builder.AddAttribute(93, "placeholder", "CPL1.…");
        // Manual two-way binding: value plus an onchange binder, with SetUpdatesAttributeName so
        // Blazor treats the browser's edits to "value" as already applied.
        builder.AddAttribute(94, "value", BindConverter.FormatValue(this.key));
        builder.AddAttribute(
            95,
            "onchange",
            EventCallback.Factory.CreateBinder(this, value => this.key = value, this.key));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "cp-actions");
        if (!string.IsNullOrEmpty(this.msg))
        {
            builder.OpenElement(98, "span");
            builder.AddAttribute(99, "class", "cp-hint mb-0 " + (this.err ? "text-danger" : string.Empty));
            builder.AddContent(100, this.msg);
            builder.CloseElement();
        }

        // Remove is offered only when some key is in effect. On Free the Apply button takes the
        // ms-auto push to the right instead.
        var isFree = this.status.State == LicenseService.State.Free;
        if (!isFree)
        {
            builder.OpenElement(101, "button");
            builder.AddAttribute(102, "class", "btn btn-outline-danger ms-auto");
            builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.Remove));
            builder.AddAttribute(104, "disabled", this.busy);
            builder.AddContent(105, Strings.T("lic.remove"));
            builder.CloseElement();
        }

        builder.OpenElement(106, "button");
        builder.AddAttribute(107, "class", "btn btn-primary " + (isFree ? "ms-auto" : string.Empty));
        builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.Save));
        builder.AddAttribute(109, "disabled", this.busy);
        builder.AddContent(110, Strings.T("lic.apply"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Uses seq..seq+3, so the next sequence at a call site must be at least seq+4.
    /// </summary>
    private static void Heading(RenderTreeBuilder builder, int seq, string icon, string textKey)
    {
        builder.OpenElement(seq, "h6");
        builder.AddAttribute(seq + 1, "class", "cp-sect");
        builder.AddMarkupContent(seq + 2, "<span class=\"bi " + icon + "\"></span> ");
        builder.AddContent(seq + 3, Strings.T(textKey));
        builder.CloseElement();
    }

    /// <summary>
    /// Uses seq..seq+4. Seq+3 is skipped when css is null, which is fine because sequences only
    /// need to be increasing.
    /// </summary>
    private static void Entry(RenderTreeBuilder builder, int seq, string labelKey, object? value, string? css = null)
    {
        builder.OpenElement(seq, "dt");
        builder.AddContent(seq + 1, Strings.T(labelKey));
        builder.CloseElement();
        builder.OpenElement(seq + 2, "dd");
        if (css is not null)
        {
            builder.AddAttribute(seq + 3, "class", css);
        }

        builder.AddContent(seq + 4, value);
        builder.CloseElement();
    }

    /// <summary>
    /// Any state not listed here, including error states, gets the "err" tone.
    /// </summary>
    private static string Tone(LicenseService.State s) => s switch
    {
        LicenseService.State.Active => "ok",
        LicenseService.State.Grace => "warn",
        LicenseService.State.Free => "muted",
        _ => "err",
    };

    /// <summary>
    /// Trimming drops the whitespace and newlines that pasting into the textarea commonly brings.
    /// </summary>
    private Task Save() => this.WriteAsync(this.key.Trim(), check: true);

    /// <summary>
    /// Removal writes an empty key rather than deleting the entry, and skips validation because
    /// there is nothing to check.
    /// </summary>
    private Task Remove() => this.WriteAsync(string.Empty, check: false);

    private async Task WriteAsync(string token, bool check)
    {
        this.busy = true;
        this.msg = null;
        this.err = false;
        try
        {
            if (check)
            {
                // Validation runs before anything is written. A rejected key leaves the settings
                // file and the audit log untouched, and the early return still reaches finally to
                // clear busy.
                var (info, why) = this.License.Check(token);
                if (info is null)
                {
                    this.err = true;
                    this.msg = why;
                    return;
                }
            }

            // The file is written before the audit entry. If the write throws, no apply or remove
            // is logged.
            await AppSettingsFile.UpdateAsync(this.Env, this.Cfg, root =>
                AppSettingsFile.Section(root, "License")["Key"] = token);
            await this.AuditSvc.LogAsync(
                check ? "license.apply" : "license.remove",
                "License",
                check ? this.License.Check(token).Item1?.Id : null);

            this.key = string.Empty;
            // Gives the configuration reload time to pick up the rewritten file before Current()
            // is read again. Otherwise the old state could be shown.
            await Task.Delay(1200);
            this.status = this.License.Current();
            this.msg = Strings.T(check ? "lic.applied" : "lic.removed");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            this.err = true;
            this.msg = Strings.T("common.error") + ": " + ex.Message;
        }
        finally
        {
            this.busy = false;
        }
    }
}
