using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using QuavoTix.Web.Components.Shared;
using QuavoTix.Web.Localization;
using QuavoTix.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace QuavoTix.Web.Components.Pages;

[Authorize]
[Route("/deployments")]
public class Deployments : ComponentBase, IDisposable
{
    [Inject] private LanguageService Lang { get; set; } = null!;
    [Inject] private ITargetSystemService TargetSvc { get; set; } = null!;
    [Inject] private ICertificateService CertSvc { get; set; } = null!;
    [Inject] private IDeploymentService DeploySvc { get; set; } = null!;

    private List<Deployment>? deps;
    private List<Certificate>? certs;
    private List<TargetSystem>? targets;
    private string certId = "";
    private string targetId = "";
    private bool deploying;
    private string? msg;

    [CascadingParameter] private Task<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>? AuthTask { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position, and the renderer diffs on them. They are
        // reused for every loop iteration, so they must stay constant literals rather than a
        // counter.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cp");
        builder.OpenElement(2, "h3");
        builder.AddContent(3, Strings.T("deployments.title"));
        builder.CloseElement();

        if (deps == null)
        {
            builder.OpenComponent<SkeletonRows>(4);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "cp-card");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "cp-card-body");
            builder.OpenElement(9, "table");
            builder.AddAttribute(10, "class", "cp-table");

            builder.OpenElement(11, "thead");
            builder.OpenElement(12, "tr");
            builder.OpenElement(13, "th"); builder.AddContent(14, Strings.T("certs.title")); builder.CloseElement();
            builder.OpenElement(15, "th"); builder.AddContent(16, Strings.T("targets.title")); builder.CloseElement();
            builder.OpenElement(17, "th"); builder.AddContent(18, Strings.T("common.status")); builder.CloseElement();
            builder.OpenElement(19, "th"); builder.AddContent(20, Strings.T("deployments.date")); builder.CloseElement();
            builder.OpenElement(21, "th"); builder.AddContent(22, Strings.T("deployments.error")); builder.CloseElement();
            builder.AddMarkupContent(23, "<th></th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(24, "\n        ");

            builder.OpenElement(25, "tbody");
            foreach (var d in deps)
            {
                builder.OpenElement(26, "tr");
                builder.OpenElement(27, "td"); builder.AddContent(28, d.Certificate?.Name); builder.CloseElement();
                builder.AddMarkupContent(29, "\n                ");
                builder.OpenElement(30, "td"); builder.AddContent(31, d.TargetSystem?.Name); builder.CloseElement();
                builder.AddMarkupContent(32, "\n                ");
                builder.OpenElement(33, "td");
                builder.OpenComponent<DeployBadge>(34);
                builder.AddComponentParameter(35, "Value", d.Status);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(36, "\n                ");
                builder.OpenElement(37, "td");
                builder.AddAttribute(38, "class", "cp-mono");
                // A null DeployedAt leaves the cell empty. The format is 24-hour time without
                // seconds.
                builder.AddContent(39, d.DeployedAt?.ToString("yyyy-MM-dd HH:mm"));
                builder.CloseElement();
                builder.AddMarkupContent(40, "\n                ");
                builder.OpenElement(41, "td"); builder.AddContent(42, d.Error); builder.CloseElement();
                builder.AddMarkupContent(43, "\n                ");
                builder.OpenElement(44, "td");
                builder.OpenComponent<OperatorOnly>(45);
                builder.AddAttribute(46, "ChildContent", (RenderFragment)(inner =>
                {
                    inner.OpenElement(47, "button");
                    inner.AddAttribute(48, "class", "btn btn-sm btn-outline-primary");
                    inner.AddAttribute(49, "disabled", deploying);
                    // The foreach variable d is a fresh variable on each iteration, so each button
                    // redeploys its own row.
                    inner.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Redeploy(d)));
                    inner.AddContent(51, Strings.T("deployments.redeploy"));
                    inner.CloseElement();
                }));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenComponent<OperatorOnly>(52);
        builder.AddComponentParameter(53, "ShowNotice", true);
        builder.AddAttribute(54, "ChildContent", (RenderFragment)(form =>
        {
            form.OpenElement(55, "h5");
            form.AddContent(56, Strings.T("deployments.new"));
            form.CloseElement();
            form.AddMarkupContent(57, "\n");
            form.OpenElement(58, "div");
            form.AddAttribute(59, "class", "cp-form-row");

            form.OpenElement(60, "div");
            form.OpenElement(61, "select");
            form.AddAttribute(62, "class", "form-select");
            form.AddAttribute(63, "value", BindConverter.FormatValue(certId));
            form.AddAttribute(64, "onchange", EventCallback.Factory.CreateBinder(this, value => certId = value, certId));
            // With this set, the rendered value follows certId after the binder updates it, as
            // @bind does.
            form.SetUpdatesAttributeName("value");
            form.OpenElement(65, "option");
            // A value attribute with no value makes this option submit an empty string.
            form.AddAttribute(66, "value");
            form.AddContent(67, Strings.T("deployments.selectCert"));
            form.CloseElement();
            if (certs != null)
            {
                foreach (var c in certs)
                {
                    form.OpenElement(68, "option");
                    form.AddAttribute(69, "value", c.Id);
                    form.AddContent(70, c.Name);
                    form.CloseElement();
                }
            }
            form.CloseElement();
            form.CloseElement();
            form.AddMarkupContent(71, "\n    ");

            form.OpenElement(72, "div");
            form.OpenElement(73, "select");
            form.AddAttribute(74, "class", "form-select");
            form.AddAttribute(75, "value", BindConverter.FormatValue(targetId));
            form.AddAttribute(76, "onchange", EventCallback.Factory.CreateBinder(this, value => targetId = value, targetId));
            form.SetUpdatesAttributeName("value");
            form.OpenElement(77, "option");
            form.AddAttribute(78, "value");
            form.AddContent(79, Strings.T("deployments.selectTarget"));
            form.CloseElement();
            if (targets != null)
            {
                foreach (var t in targets)
                {
                    form.OpenElement(80, "option");
                    form.AddAttribute(81, "value", t.Id);
                    form.AddContent(82, t.Name);
                    form.CloseElement();
                }
            }
            form.CloseElement();
            form.CloseElement();
            form.AddMarkupContent(83, "\n    ");

            form.OpenElement(84, "div");
            form.OpenElement(85, "button");
            form.AddAttribute(86, "class", "btn btn-primary");
            form.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Deploy));
            form.AddAttribute(88, "disabled", deploying);
            form.AddContent(89, Strings.T("deployments.deploy"));
            form.CloseElement();
            form.CloseElement();

            form.CloseElement();
        }));
        builder.CloseComponent();

        // The message area is rendered only when msg is neither null nor empty.
        if (!string.IsNullOrEmpty(msg))
        {
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "alert alert-info");
            builder.AddContent(92, msg);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// The first render happens while Load is awaited, with deps still null and the skeleton
    /// showing. A failed load reaches the renderer.
    /// </summary>
    protected override async Task OnInitializedAsync() { Lang.Changed += OnChanged; await Load(); }
    private async Task Load()
    {
        // The three lists load one after another, and only then is a render requested. The
        // skeleton therefore stays until all three lists have arrived.
        deps = await DeploySvc.ListAsync(); certs = await CertSvc.ListAsync(); targets = await TargetSvc.ListAsync(); await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Lang.Changed may be raised outside this component's renderer context, so the re-render is
    /// marshalled through InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    private async Task Deploy()
    {
        // The role check runs again on every action, separately from what OperatorOnly shows or
        // hides. A caller without the role gets no message and no deployment.
        if (!await Rbac.CanOperateAsync(AuthTask)) return;
        // The placeholder options have an empty value, which fails Guid.TryParse. Leaving either
        // select unchosen therefore shows the generic error and never reaches the service.
        if (!Guid.TryParse(certId, out var cert) || !Guid.TryParse(targetId, out var target)) { msg = Strings.T("common.error"); return; }
        // The deploying flag disables every Redeploy button and the Deploy button until the call
        // finishes. Clearing msg keeps an earlier result from showing while this one runs.
        deploying = true; msg = null;
        // A failed deployment can come back as a normal result with Error set, so both the status
        // and the error are shown. The table is reloaded only when the call did not throw.
        try { var d = await DeploySvc.DeployAsync(cert, target); msg = $"{Strings.T("common.status")}: {d.Status}" + (d.Error != null ? " - " + d.Error : ""); deps = await DeploySvc.ListAsync(); }
        catch (Exception ex) { msg = Strings.T("common.error") + ": " + ex.Message; }
        finally { deploying = false; }
    }

    private async Task Redeploy(Deployment d)
    {
        if (!await Rbac.CanOperateAsync(AuthTask)) return;
        deploying = true; msg = null;
        // Redeploy reuses the certificate and target ids stored on the row. If either no longer
        // exists, the call can throw, and that is reported through the catch below.
        try { var r = await DeploySvc.DeployAsync(d.CertificateId, d.TargetSystemId); msg = $"{Strings.T("common.status")}: {r.Status}" + (r.Error != null ? " - " + r.Error : ""); deps = await DeploySvc.ListAsync(); }
        catch (Exception ex) { msg = Strings.T("common.error") + ": " + ex.Message; }
        finally { deploying = false; }
    }

    /// <summary>
    /// Unsubscribing stops the language service from keeping a reference to this page and calling
    /// into it after disposal.
    /// </summary>
    public void Dispose() => Lang.Changed -= OnChanged;
}
