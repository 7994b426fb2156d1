using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using QuavoTix.Web.Components.Shared;
using QuavoTix.Web.Localization;
using QuavoTix.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace QuavoTix.Web.Components.Pages;

/// <summary>
/// Page for one certificate: details, lifecycle actions (renew, revoke, delete) and deployment
/// history. The route constraint only matches a GUID, so Id is always a parsed Guid when the page
/// renders.
/// </summary>
[Authorize]
[Route("/certificates/{Id:guid}")]
public class CertificateDetail : ComponentBase, IDisposable
{
    [Inject] private LanguageService Lang { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IAuditService AuditSvc { get; set; } = default!;
    [Inject] private ITargetSystemService TargetSvc { get; set; } = default!;
    [Inject] private IDeploymentService DeploySvc { get; set; } = default!;
    [Inject] private ICertificateService CertSvc { get; set; } = default!;

    /// <summary>
    /// Supplied by the authentication state cascade; each action handler passes it to
    /// Rbac.CanOperateAsync and returns without doing anything when that check fails.
    /// </summary>
    [CascadingParameter]
    private Task<AuthenticationState>? AuthTask { get; set; }

    [Parameter] public Guid Id { get; set; }
    private Certificate? cert;
    private List<TargetSystem>? targets;
    /// <summary>
    /// Holds the raw value of the target dropdown. The empty string is the placeholder option,
    /// which Deploy rejects because it does not parse as a Guid.
    /// </summary>
    private string targetId = "";
    private bool deploying;
    private bool renewing;
    [Inject] private IRenewalService RenewalSvc { get; set; } = default!;
    private bool revoking;
    /// <summary>
    /// Must match one of the option values in the revoke dropdown; it is also concatenated into a
    /// localization key when the stored reason is displayed.
    /// </summary>
    private string revokeReason = "unspecified";
    private bool deleting;
    /// <summary>
    /// Two-step delete: the first click only sets this flag to show the Yes/No prompt, and only Yes
    /// calls Delete.
    /// </summary>
    private bool deleteConfirm;
    /// <summary>
    /// Single status line shared by every action. Each handler clears it before starting, so only
    /// the latest result is shown.
    /// </summary>
    private string? msg;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cp");
        // cert stays null until Load finishes, so the skeleton shows on the first render and
        // whenever the lookup returns nothing.
        if (cert == null)
        {
            builder.OpenComponent<SkeletonRows>(2);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(3, "h3");
            builder.AddContent(4, cert.Name);
            builder.CloseElement();
            // Sequence numbers must stay fixed per source position so the renderer can diff
            // frames; when adding or moving content, use new numbers rather than renumbering by
            // position.
            builder.AddMarkupContent(5, "\n");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "cp-card");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "cp-card-body");

            builder.OpenElement(10, "div");
            builder.OpenElement(11, "strong");
            builder.AddContent(12, Strings.T("common.subject"));
            builder.AddContent(13, ":");
            builder.CloseElement();
            builder.AddContent(14, " ");
            builder.AddContent(15, cert.Subject);
            builder.CloseElement();
            builder.AddMarkupContent(16, "\n");

            builder.OpenElement(17, "div");
            builder.OpenElement(18, "strong");
            builder.AddContent(19, Strings.T("certs.issuer"));
            builder.AddContent(20, ":");
            builder.CloseElement();
            builder.AddContent(21, " ");
            builder.AddContent(22, cert.Issuer);
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n");

            builder.OpenElement(24, "div");
            builder.OpenElement(25, "strong");
            builder.AddContent(26, Strings.T("certs.source"));
            builder.AddContent(27, ":");
            builder.CloseElement();
            builder.AddContent(28, " ");
            builder.AddContent(29, cert.Source);
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n");

            builder.OpenElement(31, "div");
            builder.OpenElement(32, "strong");
            builder.AddContent(33, Strings.T("certs.owner"));
            builder.AddContent(34, ":");
            builder.CloseElement();
            builder.AddContent(35, " ");
            // An empty or null owner shows as "-" so the row never appears blank.
            builder.AddContent(36, string.IsNullOrEmpty(cert.Owner) ? "-" : cert.Owner);
            builder.CloseElement();
            builder.AddMarkupContent(37, "\n");

            builder.OpenComponent<TeamPicker>(38);
            builder.AddComponentParameter(39, "Kind", "cert");
            builder.AddComponentParameter(40, "Id", cert.Id);
            builder.AddComponentParameter(41, "TeamId", cert.TeamId);
            // Updates only the local copy so the page reflects the picker's choice without
            // reloading; any saving is left to the picker.
            builder.AddComponentParameter(42, "TeamIdChanged", EventCallback.Factory.Create<Guid?>(this, (Guid? value) => cert!.TeamId = value));
            builder.CloseComponent();

            // Optional fields render only when set, so the conditional sequence numbers keep their
            // own fixed slots even when the block is skipped.
            if (!string.IsNullOrEmpty(cert.Tags))
            {
                builder.OpenElement(43, "div");
                builder.OpenElement(44, "strong");
                builder.AddContent(45, Strings.T("certs.tags"));
                builder.AddContent(46, ":");
                builder.CloseElement();
                builder.AddContent(47, " ");
                builder.AddContent(48, cert.Tags);
                builder.CloseElement();
            }

            builder.OpenElement(49, "div");
            builder.OpenElement(50, "strong");
            builder.AddContent(51, Strings.T("certs.expires"));
            builder.AddContent(52, ":");
            builder.CloseElement();
            builder.AddContent(53, " ");
            builder.OpenElement(54, "span");
            builder.AddAttribute(55, "class", "cp-mono");
            // Fixed yyyy-MM-dd format, independent of the current UI language.
            builder.AddContent(56, cert.NotAfter.ToString("yyyy-MM-dd"));
            builder.CloseElement();
            builder.AddContent(57, " (");
            builder.AddContent(58, cert.DaysRemaining);
            builder.AddContent(59, " ");
            builder.AddContent(60, Strings.T("certs.daysLeft"));
            builder.AddContent(61, ")");
            builder.CloseElement();
            builder.AddMarkupContent(62, "\n");

            builder.OpenElement(63, "div");
            builder.OpenElement(64, "strong");
            builder.AddContent(65, Strings.T("common.status"));
            builder.AddContent(66, ":");
            builder.CloseElement();
            builder.AddContent(67, " ");
            builder.OpenComponent<CertBadge>(68);
            builder.AddComponentParameter(69, "Value", cert.Status);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(70, "\n");

            builder.OpenElement(71, "div");
            // Markup content is inserted as raw HTML, so only constant strings go here;
            // certificate values use AddContent, which encodes them.
            builder.AddMarkupContent(72, "<strong>ACME:</strong> ");
            builder.AddContent(73, cert.IsAcme ? Strings.T("common.yes") : Strings.T("common.no"));
            builder.CloseElement();

            if (!string.IsNullOrEmpty(cert.PfxPath))
            {
                builder.OpenElement(74, "div");
                builder.AddMarkupContent(75, "<strong>PFX:</strong> ");
                builder.OpenElement(76, "span");
                builder.AddAttribute(77, "class", "cp-mono");
                builder.AddContent(78, cert.PfxPath);
                builder.CloseElement();
                builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(cert.SanDomains))
            {
                builder.OpenElement(79, "div");
                builder.AddMarkupContent(80, "<strong>SAN:</strong> ");
                builder.AddContent(81, cert.SanDomains);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<OperatorOnly>(82);
            builder.AddComponentParameter(83, "ShowNotice", true);
            // The outer builder cannot be used inside the fragment; everything here must go
            // through inner, with sequence numbers that do not collide with the enclosing frame.
            builder.AddAttribute(84, "ChildContent", (RenderFragment)(inner =>
            {
                // Renewal is offered only when the renewal service allows it and the certificate
                // is neither revoked nor deleted. The ! is needed because the lambda runs later,
                // but it only executes inside the non-null branch.
                if (RenewalService.CanRenew(cert!) && cert!.Status != CertificateStatus.Revoked && cert.Status != CertificateStatus.Removed)
                {
                    inner.OpenElement(85, "div");
                    inner.AddAttribute(86, "style", "margin:18px 0;");
                    inner.OpenElement(87, "button");
                    inner.AddAttribute(88, "class", "btn btn-primary");
                    inner.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RenewNow));
                    // The button is disabled while a renewal is in flight, so a second click
                    // cannot queue another forced renewal.
                    inner.AddAttribute(90, "disabled", renewing);
                    inner.AddContent(91, renewing ? Strings.T("certs.renewRunning") : Strings.T("certs.renewNow"));
                    inner.CloseElement();
                    inner.CloseElement();
                }
            }));
            builder.CloseComponent();

            builder.OpenElement(92, "h5");
            builder.AddContent(93, Strings.T("certs.lifecycle"));
            builder.CloseElement();
            builder.AddMarkupContent(94, "\n");
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "cp-card");
            builder.OpenElement(97, "div");
            builder.AddAttribute(98, "class", "cp-card-body");
            if (cert.Status == CertificateStatus.Revoked)
            {
                builder.OpenElement(99, "div");
                builder.AddAttribute(100, "class", "alert alert-danger");
                builder.OpenElement(101, "strong");
                builder.AddContent(102, Strings.T("status.revoked"));
                builder.CloseElement();
                if (cert.RevokedAt.HasValue)
                {
                    builder.OpenElement(103, "span");
                    builder.AddMarkupContent(104, " — ");
                    // RevokedAt is shown with a literal UTC suffix, which assumes the stored value
                    // is already UTC.
                    builder.AddContent(105, cert.RevokedAt.Value.ToString("yyyy-MM-dd HH:mm"));
                    builder.AddContent(106, " UTC");
                    builder.CloseElement();
                }
                if (!string.IsNullOrEmpty(cert.RevokeReason))
                {
                    builder.OpenElement(107, "span");
                    builder.AddContent(108, " (");
                    // The reason code becomes part of the resource key, e.g. "keyCompromise" looks
                    // up "certs.reason.keyCompromise". A code with no matching key falls back to
                    // whatever Strings.T returns for unknown keys.
                    builder.AddContent(109, Strings.T("certs.reason." + cert.RevokeReason));
                    builder.AddContent(110, ")");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenComponent<OperatorOnly>(111);
            builder.AddAttribute(112, "ChildContent", (RenderFragment)(inner =>
            {
                // The revoke controls are hidden once a certificate is revoked, but delete stays
                // available.
                if (cert!.Status != CertificateStatus.Revoked)
                {
                    inner.OpenElement(113, "div");
                    inner.AddAttribute(114, "class", "cp-form-row");
                    inner.OpenElement(115, "div");
                    inner.OpenElement(116, "select");
                    inner.AddAttribute(117, "class", "form-select");
                    inner.AddAttribute(118, "value", BindConverter.FormatValue(revokeReason));
                    inner.AddAttribute(119, "onchange", EventCallback.Factory.CreateBinder(this, value => revokeReason = value!, revokeReason));
                    // Required with the value/onchange pair so the select and revokeReason stay in
                    // two-way binding.
                    inner.SetUpdatesAttributeName("value");
                    inner.OpenElement(120, "option");
                    // These option values are the codes sent to RevokeAsync and written to the
                    // audit log; renaming one also needs a matching certs.reason.* string.
                    inner.AddAttribute(121, "value", "unspecified");
                    inner.AddContent(122, Strings.T("certs.reason.unspecified"));
                    inner.CloseElement();
                    inner.AddMarkupContent(123, "\n");
                    inner.OpenElement(124, "option");
                    inner.AddAttribute(125, "value", "keyCompromise");
                    inner.AddContent(126, Strings.T("certs.reason.keyCompromise"));
                    inner.CloseElement();
                    inner.AddMarkupContent(127, "\n");
                    inner.OpenElement(128, "option");
                    inner.AddAttribute(129, "value", "cACompromise");
                    inner.AddContent(130, Strings.T("certs.reason.cACompromise"));
                    inner.CloseElement();
                    inner.AddMarkupContent(131, "\n");
                    inner.OpenElement(132, "option");
                    inner.AddAttribute(133, "value", "affiliationChanged");
                    inner.AddContent(134, Strings.T("certs.reason.affiliationChanged"));
                    inner.CloseElement();
                    inner.AddMarkupContent(135, "\n");
                    inner.OpenElement(136, "option");
                    inner.AddAttribute(137, "value", "superseded");
                    inner.AddContent(138, Strings.T("certs.reason.superseded"));
                    inner.CloseElement();
                    inner.AddMarkupContent(139, "\n");
                    inner.OpenElement(140, "option");
                    inner.AddAttribute(141, "value", "cessationOfOperation");
                    inner.AddContent(142, Strings.T("certs.reason.cessationOfOperation"));
                    inner.CloseElement();
                    inner.AddMarkupContent(143, "\n");
                    inner.OpenElement(144, "option");
                    inner.AddAttribute(145, "value", "privilegeWithdrawn");
                    inner.AddContent(146, Strings.T("certs.reason.privilegeWithdrawn"));
                    inner.CloseElement();
                    inner.CloseElement();
                    inner.CloseElement();
                    inner.AddMarkupContent(147, "\n");
                    inner.OpenElement(148, "div");
                    inner.OpenElement(149, "button");
                    inner.AddAttribute(150, "class", "btn btn-warning");
                    inner.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Revoke));
                    inner.AddAttribute(152, "disabled", revoking);
                    inner.AddContent(153, revoking ? Strings.T("certs.processing") : Strings.T("certs.revoke"));
                    inner.CloseElement();
                    inner.CloseElement();
                    inner.CloseElement();
                }
                // The delete prompt is not reset after a failed delete, so the confirmation stays
                // open for a retry.
                if (!deleteConfirm)
                {
                    inner.OpenElement(154, "button");
                    inner.AddAttribute(155, "class", "btn btn-outline-danger mt-2");
                    inner.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => deleteConfirm = true));
                    inner.AddContent(157, Strings.T("certs.delete"));
                    inner.CloseElement();
                }
                else
                {
                    inner.OpenElement(158, "div");
                    inner.AddAttribute(159, "class", "alert alert-warning mt-2");
                    inner.OpenElement(160, "strong");
                    inner.AddContent(161, Strings.T("certs.deleteConfirm"));
                    inner.CloseElement();
                    inner.AddMarkupContent(162, "\n");
                    inner.OpenElement(163, "div");
                    inner.AddAttribute(164, "class", "mt-2");
                    inner.OpenElement(165, "button");
                    inner.AddAttribute(166, "class", "btn btn-danger");
                    inner.AddAttribute(167, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Delete));
                    inner.AddAttribute(168, "disabled", deleting);
                    inner.AddContent(169, deleting ? Strings.T("certs.processing") : Strings.T("common.yes"));
                    inner.CloseElement();
                    inner.AddMarkupContent(170, "\n");
                    inner.OpenElement(171, "button");
                    inner.AddAttribute(172, "class", "btn btn-outline-secondary");
                    inner.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => deleteConfirm = false));
                    inner.AddContent(174, Strings.T("common.no"));
                    inner.CloseElement();
                    inner.CloseElement();
                    inner.CloseElement();
                }
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // Renewal attempts, newest first, with their result or error.
            builder.OpenElement(238, "h5");
            builder.AddContent(239, Strings.T("renewals.title"));
            builder.CloseElement();
            builder.OpenElement(240, "div");
            builder.AddAttribute(241, "class", "cp-card");
            builder.OpenElement(242, "div");
            builder.AddAttribute(243, "class", "cp-card-body");
            builder.OpenElement(244, "table");
            builder.AddAttribute(245, "class", "cp-table");
            builder.OpenElement(246, "thead");
            builder.OpenElement(247, "tr");
            builder.OpenElement(248, "th");
            builder.AddContent(249, Strings.T("common.date"));
            builder.CloseElement();
            builder.OpenElement(250, "th");
            builder.AddContent(251, Strings.T("common.status"));
            builder.CloseElement();
            builder.OpenElement(252, "th");
            builder.AddContent(253, Strings.T("renewals.result"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(254, "tbody");
            foreach (var j in cert.RenewalJobs.OrderByDescending(j => j.CreatedAt))
            {
                builder.OpenElement(255, "tr");
                builder.OpenElement(256, "td");
                builder.AddAttribute(257, "class", "cp-mono");
                builder.AddContent(258, (j.CompletedAt ?? j.ScheduledAt).ToString("yyyy-MM-dd HH:mm"));
                builder.CloseElement();
                builder.OpenElement(259, "td");
                builder.OpenComponent<RenewBadge>(260);
                builder.AddComponentParameter(261, "Value", j.Status);
                builder.CloseComponent();
                builder.CloseElement();
                builder.OpenElement(262, "td");
                builder.AddContent(263, j.Error ?? j.Result);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(175, "h5");
            builder.AddContent(176, Strings.T("deployments.title"));
            builder.CloseElement();
            builder.AddMarkupContent(177, "\n");
            builder.OpenElement(178, "div");
            builder.AddAttribute(179, "class", "cp-card");
            builder.OpenElement(180, "div");
            builder.AddAttribute(181, "class", "cp-card-body");
            builder.OpenElement(182, "table");
            builder.AddAttribute(183, "class", "cp-table");
            builder.OpenElement(184, "thead");
            builder.OpenElement(185, "tr");
            builder.OpenElement(186, "th");
            builder.AddContent(187, Strings.T("targets.title"));
            builder.CloseElement();
            builder.OpenElement(188, "th");
            builder.AddContent(189, Strings.T("common.status"));
            builder.CloseElement();
            builder.OpenElement(190, "th");
            builder.AddContent(191, Strings.T("deployments.date"));
            builder.CloseElement();
            builder.OpenElement(192, "th");
            builder.AddContent(193, Strings.T("deployments.error"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(194, "\n");
            builder.OpenElement(195, "tbody");
            // A null deployment collection is treated as an empty history rather than skipping the
            // table.
            foreach (var d in cert.Deployments ?? new List<Deployment>())
            {
                builder.OpenElement(196, "tr");
                builder.OpenElement(197, "td");
                builder.AddContent(198, d.TargetSystem?.Name);
                builder.CloseElement();
                builder.AddMarkupContent(199, "\n");
                builder.OpenElement(200, "td");
                builder.OpenComponent<DeployBadge>(201);
                builder.AddComponentParameter(202, "Value", d.Status);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(203, "\n");
                builder.OpenElement(204, "td");
                builder.AddAttribute(205, "class", "cp-mono");
                // A deployment with no DeployedAt leaves the date cell empty.
                builder.AddContent(206, d.DeployedAt?.ToString("yyyy-MM-dd HH:mm"));
                builder.CloseElement();
                builder.AddMarkupContent(207, "\n");
                builder.OpenElement(208, "td");
                builder.AddContent(209, d.Error);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<OperatorOnly>(210);
            builder.AddAttribute(211, "ChildContent", (RenderFragment)(inner =>
            {
                inner.OpenElement(212, "h5");
                inner.AddContent(213, Strings.T("deployments.new"));
                inner.CloseElement();
                inner.AddMarkupContent(214, "\n");
                inner.OpenElement(215, "div");
                inner.AddAttribute(216, "class", "cp-form-row");
                inner.OpenElement(217, "div");
                inner.OpenElement(218, "select");
                inner.AddAttribute(219, "class", "form-select");
                inner.AddAttribute(220, "value", BindConverter.FormatValue(targetId));
                inner.AddAttribute(221, "onchange", EventCallback.Factory.CreateBinder(this, value => targetId = value!, targetId));
                inner.SetUpdatesAttributeName("value");
                inner.OpenElement(222, "option");
                // A valueless attribute gives the placeholder an empty value, which Deploy treats
                // as no selection.
                inner.AddAttribute(223, "value");
                inner.AddContent(224, Strings.T("deployments.selectTarget"));
                inner.CloseElement();
                // targets is null until Load completes, so at first only the placeholder option is
                // listed.
                if (targets != null)
                {
                    foreach (var t in targets)
                    {
                        inner.OpenElement(225, "option");
                        inner.AddAttribute(226, "value", t.Id);
                        inner.AddContent(227, t.Name);
                        inner.CloseElement();
                    }
                }
                inner.CloseElement();
                inner.CloseElement();
                inner.AddMarkupContent(228, "\n");
                inner.OpenElement(229, "div");
                inner.OpenElement(230, "button");
                inner.AddAttribute(231, "class", "btn btn-primary");
                inner.AddAttribute(232, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Deploy));
                inner.AddAttribute(233, "disabled", deploying);
                inner.AddContent(234, Strings.T("deployments.deploy"));
                inner.CloseElement();
                inner.CloseElement();
                inner.CloseElement();
            }));
            builder.CloseComponent();

            if (!string.IsNullOrEmpty(msg))
            {
                builder.OpenElement(235, "div");
                builder.AddAttribute(236, "class", "alert alert-info");
                builder.AddContent(237, msg);
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // The subscription is removed in Dispose so the page stops re-rendering after navigation;
        // otherwise the service would keep a reference to a dead component.
        Lang.Changed += OnChanged;
    }

    /// <summary>
    /// Loads on every parameter set, so a link to another certificate, which reuses this page with
    /// a new Id, shows that one; the previous one is not shown meanwhile. A failed load reaches the
    /// renderer.
    /// </summary>
    protected override Task OnParametersSetAsync()
    {
        if (cert?.Id != Id) cert = null;
        return Load();
    }

    private async Task Load()
    {
        // The certificate is fetched before targets, so details can render even if the targets
        // call is slow. Both are assigned before the single re-render.
        cert = await CertSvc.GetAsync(Id);
        targets = await TargetSvc.ListAsync();
        // InvokeAsync is needed because the continuation may not run on the renderer's
        // synchronization context.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Language changes may come from outside this circuit, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    private async Task Deploy()
    {
        // The permission is checked again on the server; OperatorOnly only hides the controls and
        // does not block a handler that still fires.
        if (!await Rbac.CanOperateAsync(AuthTask)) return;
        // An empty or non-GUID selection stops here with a generic error and no deployment call.
        if (!Guid.TryParse(targetId, out var tid)) { msg = Strings.T("common.error"); return; }
        deploying = true;
        msg = null;
        try
        {
            var d = await DeploySvc.DeployAsync(Id, tid);
            // The deployment status is reported even when it failed. Error is appended only when
            // it is non-null, e.g. "Status: Failed - timeout".
            msg = $"{Strings.T("common.status")}: {d.Status}" + (d.Error != null ? " - " + d.Error : "");
            // Reloaded so the new deployment shows up in the history table.
            cert = await CertSvc.GetAsync(Id);
        }
        catch (Exception ex)
        {
            msg = Strings.T("common.error") + ": " + ex.Message;
        }
        finally { deploying = false; }
    }

    private async Task RenewNow()
    {
        if (!await Rbac.CanOperateAsync(AuthTask)) return;
        renewing = true;
        msg = null;
        try
        {
            // The renewal service returns the text shown to the user directly.
            msg = await RenewalSvc.ForceRenewAsync(Id);
            cert = await CertSvc.GetAsync(Id);
        }
        catch (Exception ex)
        {
            msg = Strings.T("common.error") + ": " + ex.Message;
        }
        finally { renewing = false; }
    }

    private async Task Revoke()
    {
        if (!await Rbac.CanOperateAsync(AuthTask)) return;
        revoking = true;
        msg = null;
        try
        {
            // Revoke runs before the audit entry, so an entry is only written after a successful
            // revoke. If LogAsync throws, the revoke has still happened but the reload is skipped
            // and an error is shown.
            await CertSvc.RevokeAsync(Id, revokeReason);
            // cert?.Name uses the name loaded before revocation; the reason code is recorded
            // exactly as selected.
            await AuditSvc.LogAsync("revoke", "Certificate", $"{cert?.Name} ({Id}) reason={revokeReason}");
            cert = await CertSvc.GetAsync(Id);
            msg = Strings.T("certs.revoked");
        }
        catch (Exception ex)
        {
            msg = Strings.T("common.error") + ": " + ex.Message;
        }
        finally { revoking = false; }
    }

    private async Task Delete()
    {
        if (!await Rbac.CanOperateAsync(AuthTask)) return;
        deleting = true;
        msg = null;
        try
        {
            // The audit entry is written only after a successful delete. Navigating away
            // afterwards means the local cert is never reloaded.
            await CertSvc.DeleteAsync(Id);
            await AuditSvc.LogAsync("delete", "Certificate", $"{cert?.Name} ({Id})");
            // Leaves the page, so the finally block resets state on a component that is being torn
            // down.
            Nav.NavigateTo("/certificates");
        }
        catch (Exception ex)
        {
            msg = Strings.T("common.error") + ": " + ex.Message;
        }
        finally { deleting = false; }
    }

    /// <summary>
    /// Detaches from the language service's event; no other cleanup is needed.
    /// </summary>
    public void Dispose() => Lang.Changed -= OnChanged;
}
