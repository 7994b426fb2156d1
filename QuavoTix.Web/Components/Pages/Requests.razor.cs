using System.Globalization;
using System.Security.Claims;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using QuavoTix.Web.Localization;
using QuavoTix.Web.Services;
using QuavoTix.Web.Components.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace QuavoTix.Web.Components.Pages;

/// <summary>Certificate requests onay akışı — talep + onay/red.</summary>
[Authorize]
[Route("/requests")]
public class Requests : ComponentBase, IDisposable
{
    [Inject] private LanguageService Lang { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = null!;
    [Inject] private Microsoft.Extensions.Configuration.IConfiguration Cfg { get; set; } = null!;
    [Inject] private ITargetSystemService TargetSvc { get; set; } = null!;
    [Inject] private IAcmeService AcmeSvc { get; set; } = null!;
    [Inject] private ILicenseService License { get; set; } = null!;
    [Inject] private CommercialCaIssuer Cca { get; set; } = null!;
    [Inject] private IAdcsService Adcs { get; set; } = null!;
    [Inject] private CertRequestService ReqSvc { get; set; } = null!;

    /// <summary>
    /// This holds the request being composed. It is replaced with a fresh instance after each
    /// successful submission.
    /// </summary>
    private CertRequest form = new();
    private string acmeAccount = "";
    private string targetId = "";
    private List<AcmeAccount> accounts = [];
    private List<TargetSystem> targets = [];
    private List<CertRequest> items = [];
    /// <summary>
    /// This maps request id to the reviewer comment typed for that row. Entries are created in
    /// LoadAsync.
    /// </summary>
    private readonly Dictionary<Guid, string> comments = [];
    private string user = "";
    private AppRole role = AppRole.Viewer;
    private bool isApprover;
    private bool onlyPending = true;
    private bool busy;
    private bool msgErr;
    private string? msg;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cp");
        builder.OpenElement(2, "h3");
        builder.AddContent(3, Strings.T("requests.title"));
        builder.CloseElement();
        builder.AddMarkupContent(4, "\n\n");

        // New request card
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "cp-card");
        builder.AddAttribute(7, "style", "margin-bottom: var(--cp-space);");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "cp-card-body");
        builder.OpenElement(10, "h6");
        builder.AddAttribute(11, "class", "cp-sect");
        builder.AddMarkupContent(12, "<span class=\"bi bi-plus-circle\"></span> ");
        builder.AddContent(13, Strings.T("requests.new"));
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n    ");
        builder.OpenElement(15, "p");
        builder.AddAttribute(16, "class", "cp-hint");
        builder.AddContent(17, Strings.T("requests.newHint"));
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n    ");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "cp-form-row");

        builder.OpenElement(21, "div");
        builder.OpenElement(22, "label");
        builder.AddAttribute(23, "class", "form-label req");
        builder.AddContent(24, Strings.T("kot.cn"));
        builder.CloseElement();
        builder.OpenElement(25, "input");
        builder.AddAttribute(26, "class", "form-control cp-mono");
        builder.AddAttribute(27, "placeholder", "www.example.com");
        builder.AddAttribute(28, "value", BindConverter.FormatValue(form.CommonName));
        builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, v => form.CommonName = v, form.CommonName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n        ");

        builder.OpenElement(31, "div");
        builder.OpenElement(32, "label");
        builder.AddAttribute(33, "class", "form-label");
        builder.AddContent(34, Strings.T("internalca.sans"));
        builder.CloseElement();
        builder.OpenElement(35, "input");
        builder.AddAttribute(36, "class", "form-control cp-mono");
        builder.AddAttribute(37, "value", BindConverter.FormatValue(form.Sans));
        builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, v => form.Sans = v, form.Sans));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n        ");

        builder.OpenElement(40, "div");
        builder.OpenElement(41, "label");
        builder.AddAttribute(42, "class", "form-label");
        builder.AddContent(43, Strings.T("kot.issuer"));
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n            ");
        builder.OpenElement(45, "select");
        builder.AddAttribute(46, "class", "form-select");
        builder.AddAttribute(47, "value", BindConverter.FormatValue(form.Issuer));
        builder.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder(this, v => form.Issuer = v, form.Issuer));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(49, "option");
        builder.AddAttribute(50, "value", "internalca");
        builder.AddContent(51, Strings.T("internalca.title"));
        builder.CloseElement();
        // The AD CS choice is offered only when the service is enabled and the license includes
        // "adcs".
        if (Adcs.Enabled && License.Has("adcs"))
        {
            builder.OpenElement(52, "option");
            builder.AddAttribute(53, "value", "adcs");
            builder.AddContent(54, "AD CS");
            builder.CloseElement();
        }
        // ACME is offered only when at least one ACME account exists, because an ACME request
        // needs an account.
        if (accounts.Count > 0)
        {
            builder.OpenElement(55, "option");
            builder.AddAttribute(56, "value", "acme");
            builder.AddContent(57, "ACME");
            builder.CloseElement();
        }
        // Each enabled commercial authority adds its own option. The option value is the
        // provider's Source string, which is stored as the request's Issuer.
        foreach (ICommercialCa ca in Cca.Enabled)
        {
            builder.OpenElement(58, "option");
            builder.AddAttribute(59, "value", ca.Source);
            builder.AddContent(60, ca.DisplayName);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // For ACME the form asks for an account and has no validity field. Every other issuer
        // shows the validity input.
        if (form.Issuer == "acme")
        {
            builder.OpenElement(61, "div");
            builder.OpenElement(62, "label");
            builder.AddAttribute(63, "class", "form-label req");
            builder.AddContent(64, Strings.T("acme.accounts"));
            builder.CloseElement();
            builder.AddMarkupContent(65, "\n                ");
            builder.OpenElement(66, "select");
            builder.AddAttribute(67, "class", "form-select");
            builder.AddAttribute(68, "value", BindConverter.FormatValue(acmeAccount));
            builder.AddAttribute(69, "onchange", EventCallback.Factory.CreateBinder(this, v => acmeAccount = v, acmeAccount));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(70, "option");
            // An attribute with no value renders an empty value, which parses to no account on
            // submit.
            builder.AddAttribute(71, "value");
            builder.AddMarkupContent(72, "—");
            builder.CloseElement();
            foreach (AcmeAccount account in accounts)
            {
                builder.OpenElement(73, "option");
                builder.AddAttribute(74, "value", account.Id);
                builder.AddContent(75, account.Email);
                builder.AddMarkupContent(76, " · ");
                builder.AddContent(77, account.ServerUrl);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "style", "max-width: 9rem;");
            builder.OpenElement(80, "label");
            builder.AddAttribute(81, "class", "form-label");
            builder.AddContent(82, Strings.T("internalca.validity"));
            builder.CloseElement();
            builder.OpenElement(83, "input");
            builder.AddAttribute(84, "type", "number");
            builder.AddAttribute(85, "class", "form-control cp-mono");
            // The number is formatted and parsed with the invariant culture, so the number input
            // round-trips the same way under any UI language.
            builder.AddAttribute(86, "value", BindConverter.FormatValue(form.ValidityDays, CultureInfo.InvariantCulture));
            builder.AddAttribute(87, "onchange", EventCallback.Factory.CreateBinder(this, v => form.ValidityDays = v, form.ValidityDays, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(88, "\n    ");

        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "cp-form-row");

        builder.OpenElement(91, "div");
        builder.OpenElement(92, "label");
        builder.AddAttribute(93, "class", "form-label");
        builder.AddContent(94, Strings.T("certs.owner"));
        builder.CloseElement();
        builder.OpenElement(95, "input");
        builder.AddAttribute(96, "class", "form-control");
        builder.AddAttribute(97, "value", BindConverter.FormatValue(form.Owner));
        builder.AddAttribute(98, "onchange", EventCallback.Factory.CreateBinder(this, v => form.Owner = v, form.Owner));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(99, "\n        ");

        builder.OpenElement(100, "div");
        builder.OpenElement(101, "label");
        builder.AddAttribute(102, "class", "form-label");
        builder.AddContent(103, Strings.T("requests.deployTo"));
        builder.CloseElement();
        builder.AddMarkupContent(104, "\n            ");
        builder.OpenElement(105, "select");
        builder.AddAttribute(106, "class", "form-select");
        builder.AddAttribute(107, "value", BindConverter.FormatValue(targetId));
        builder.AddAttribute(108, "onchange", EventCallback.Factory.CreateBinder(this, v => targetId = v, targetId));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(109, "option");
        // The blank choice means the request has no deployment target.
        builder.AddAttribute(110, "value");
        builder.AddMarkupContent(111, "—");
        builder.CloseElement();
        foreach (TargetSystem target in targets)
        {
            builder.OpenElement(112, "option");
            builder.AddAttribute(113, "value", target.Id);
            builder.AddContent(114, target.Name);
            builder.AddContent(115, " (");
            builder.AddContent(116, ConnSchema.TypeLabel(target.Type));
            builder.AddContent(117, ")");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(118, "\n        ");

        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "style", "flex: 2;");
        builder.OpenElement(121, "label");
        builder.AddAttribute(122, "class", "form-label");
        builder.AddContent(123, Strings.T("requests.justification"));
        builder.CloseElement();
        builder.OpenElement(124, "input");
        builder.AddAttribute(125, "class", "form-control");
        builder.AddAttribute(126, "value", BindConverter.FormatValue(form.Justification));
        builder.AddAttribute(127, "onchange", EventCallback.Factory.CreateBinder(this, v => form.Justification = v, form.Justification));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(128, "\n        ");

        builder.OpenElement(129, "div");
        builder.AddMarkupContent(130, "<label class=\"form-label\">&nbsp;</label>");
        builder.OpenElement(131, "button");
        builder.AddAttribute(132, "class", "btn btn-primary");
        builder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
        // Like the other action buttons, this stays disabled while any action is running, which
        // prevents overlapping submissions.
        builder.AddAttribute(134, "disabled", busy);
        builder.AddContent(135, Strings.T("requests.submit"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // A single message area shows the outcome of the last action. msgErr switches it between
        // error and info styling.
        if (!string.IsNullOrEmpty(msg))
        {
            builder.OpenElement(136, "div");
            builder.AddAttribute(137, "class", "alert " + (msgErr ? "alert-danger" : "alert-info"));
            builder.AddContent(138, msg);
            builder.CloseElement();
        }

        // Request list card
        builder.OpenElement(139, "div");
        builder.AddAttribute(140, "class", "cp-card");
        builder.OpenElement(141, "div");
        builder.AddAttribute(142, "class", "cp-card-body");
        builder.OpenElement(143, "div");
        builder.AddAttribute(144, "class", "cp-head-row");
        builder.OpenElement(145, "h6");
        builder.AddAttribute(146, "class", "cp-sect mb-0");
        builder.AddMarkupContent(147, "<span class=\"bi bi-inbox\"></span> ");
        builder.AddContent(148, Strings.T(isApprover ? "requests.all" : "requests.mine"));
        builder.CloseElement();
        builder.AddMarkupContent(149, "\n        ");
        builder.OpenElement(150, "span");
        builder.AddAttribute(151, "class", "cp-badge cp-badge-warn");
        // This counts pending requests across everything loaded, whether or not the filter is on.
        builder.AddContent(152, items.Count(x => x.Status == CertRequestStatus.Pending));
        builder.AddContent(153, " ");
        builder.AddContent(154, Strings.T("requests.status.Pending"));
        builder.CloseElement();
        builder.AddMarkupContent(155, "\n        ");
        builder.OpenElement(156, "div");
        builder.AddAttribute(157, "class", "form-check ms-auto mb-0");
        builder.OpenElement(158, "input");
        builder.AddAttribute(159, "class", "form-check-input");
        builder.AddAttribute(160, "type", "checkbox");
        builder.AddAttribute(161, "id", "onlyPending");
        builder.AddAttribute(162, "checked", BindConverter.FormatValue(onlyPending));
        builder.AddAttribute(163, "onchange", EventCallback.Factory.CreateBinder(this, v => onlyPending = v, onlyPending));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(164, "\n            ");
        builder.OpenElement(165, "label");
        builder.AddAttribute(166, "class", "form-check-label");
        builder.AddAttribute(167, "for", "onlyPending");
        builder.AddContent(168, Strings.T("requests.onlyPending"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (items.Count == 0)
        {
            builder.OpenElement(169, "p");
            builder.AddAttribute(170, "class", "text-muted mb-0");
            builder.AddContent(171, Strings.T("requests.empty"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(172, "div");
            builder.AddAttribute(173, "class", "cp-table-wrap");
            builder.OpenElement(174, "table");
            builder.AddAttribute(175, "class", "cp-table");
            builder.OpenElement(176, "thead");
            builder.OpenElement(177, "tr");
            builder.OpenElement(178, "th");
            builder.AddContent(179, Strings.T("common.date"));
            builder.CloseElement();
            builder.OpenElement(180, "th");
            builder.AddContent(181, Strings.T("requests.by"));
            builder.CloseElement();
            builder.OpenElement(182, "th");
            builder.AddContent(183, Strings.T("kot.cn"));
            builder.CloseElement();
            builder.OpenElement(184, "th");
            builder.AddContent(185, Strings.T("kot.issuer"));
            builder.CloseElement();
            builder.AddMarkupContent(186, "\n                ");
            builder.OpenElement(187, "th");
            builder.AddContent(188, Strings.T("common.status"));
            builder.CloseElement();
            builder.OpenElement(189, "th");
            builder.AddContent(190, Strings.T("requests.notes"));
            builder.CloseElement();
            builder.AddMarkupContent(191, "<th></th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(192, "\n            ");
            builder.OpenElement(193, "tbody");
            // The "only pending" filter applies here at render time. The badge count and the
            // empty-list check above use the unfiltered list. When no requests are pending and the
            // filter is on, the table shows headers with no rows.
            foreach (CertRequest r in items.Where(x => !onlyPending || x.Status == CertRequestStatus.Pending))
            {
                builder.OpenElement(194, "tr");

                builder.OpenElement(195, "td");
                builder.AddAttribute(196, "class", "cp-mono");
                // RequestedAt is converted with the time zone of the process rendering the page
                // and shown to the minute.
                builder.AddContent(197, r.RequestedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                builder.CloseElement();
                builder.AddMarkupContent(198, "\n                    ");

                builder.OpenElement(199, "td");
                builder.AddContent(200, r.RequestedBy);
                builder.CloseElement();
                builder.AddMarkupContent(201, "\n                    ");

                builder.OpenElement(202, "td");
                builder.AddAttribute(203, "class", "cp-mono");
                builder.AddContent(204, r.CommonName);
                // This shows how many comma-separated SAN entries follow the CN. For example,
                // "a.example.com,b.example.com" displays as " +2".
                builder.AddContent(205, string.IsNullOrEmpty(r.Sans) ? "" : $" +{r.Sans.Split(',').Length}");
                builder.CloseElement();
                builder.AddMarkupContent(206, "\n                    ");

                builder.OpenElement(207, "td");
                builder.AddContent(208, r.Issuer);
                builder.AddMarkupContent(209, " · ");
                // ACME rows always show 90 days. The stored ValidityDays is shown only for other
                // issuers.
                builder.AddContent(210, r.Issuer == "acme" ? "90" : r.ValidityDays.ToString());
                builder.AddContent(211, " ");
                builder.AddContent(212, Strings.T("policy.days"));
                builder.CloseElement();
                builder.AddMarkupContent(213, "\n                    ");

                builder.OpenElement(214, "td");
                builder.OpenElement(215, "span");
                builder.AddAttribute(216, "class", "cp-badge cp-badge-" + Tone(r.Status));
                builder.AddContent(217, Strings.T("requests.status." + r.Status));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(218, "\n                    ");

                builder.OpenElement(219, "td");
                builder.AddAttribute(220, "class", "small");
                if (!string.IsNullOrEmpty(r.PolicyNotes))
                {
                    // PolicyNotes holds comma-separated localization keys. Each key is translated
                    // and rendered as its own badge.
                    foreach (string note in r.PolicyNotes.Split(','))
                    {
                        builder.OpenElement(221, "span");
                        builder.AddAttribute(222, "class", "cp-badge cp-badge-warn");
                        builder.AddContent(223, Strings.T(note));
                        builder.CloseElement();
                    }
                }
                if (!string.IsNullOrEmpty(r.TicketRef))
                {
                    builder.OpenElement(224, "div");
                    builder.AddAttribute(225, "class", "cp-mono");
                    builder.AddContent(226, Strings.T("requests.ticket"));
                    builder.AddContent(227, ": ");
                    builder.AddContent(228, ItsmProviders.Display(r.TicketRef));
                    builder.CloseElement();
                }
                if (!string.IsNullOrEmpty(r.Justification))
                {
                    builder.OpenElement(229, "div");
                    builder.AddContent(230, r.Justification);
                    builder.CloseElement();
                }
                if (!string.IsNullOrEmpty(r.ReviewedBy))
                {
                    builder.OpenElement(231, "div");
                    builder.AddAttribute(232, "class", "text-muted");
                    builder.AddContent(233, r.ReviewedBy);
                    builder.AddContent(234, ": ");
                    builder.AddContent(235, r.ReviewComment);
                    builder.CloseElement();
                }
                if (!string.IsNullOrEmpty(r.Error))
                {
                    builder.OpenElement(236, "div");
                    builder.AddAttribute(237, "class", "text-danger");
                    builder.AddContent(238, r.Error);
                    builder.CloseElement();
                }
                // The certificate link appears only once a certificate id has been recorded on the
                // request.
                if (r.CertificateId is Guid certId)
                {
                    builder.OpenElement(239, "a");
                    builder.AddAttribute(240, "href", "certificates/" + certId);
                    builder.AddContent(241, Strings.T("requests.openCert"));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(242, "\n                    ");

                builder.OpenElement(243, "td");
                builder.AddAttribute(244, "style", "white-space: nowrap;");
                if (r.Status == CertRequestStatus.Pending)
                {
                    // The approve and reject controls appear per row, based on the configuration,
                    // the role, the row's requester and the current user. The same user can see
                    // approval controls on some rows and not on others.
                    if (CertRequestService.CanApprove(Cfg, role, r.RequestedBy, user))
                    {
                        builder.OpenElement(245, "input");
                        builder.AddAttribute(246, "class", "form-control form-control-sm d-inline-block");
                        builder.AddAttribute(247, "style", "width: 10rem;");
                        builder.AddAttribute(248, "placeholder", Strings.T("requests.comment"));
                        // The indexer throws if the id is missing. LoadAsync adds an entry for
                        // every listed request before the row is rendered, so this row always has
                        // one.
                        builder.AddAttribute(249, "value", BindConverter.FormatValue(comments[r.Id]));
                        // Each pending row binds its own comment box, keyed by request id, so
                        // comments typed on different rows don't overwrite each other.
                        builder.AddAttribute(250, "onchange", EventCallback.Factory.CreateBinder(this, v => comments[r.Id] = v, comments[r.Id]));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.AddMarkupContent(251, "\n                                ");
                        builder.OpenElement(252, "button");
                        builder.AddAttribute(253, "class", "btn btn-sm btn-success ms-1");
                        builder.AddAttribute(254, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Approve(r)));
                        builder.AddAttribute(255, "disabled", busy);
                        builder.AddContent(256, Strings.T("requests.approve"));
                        builder.CloseElement();
                        builder.AddMarkupContent(257, "\n                                ");
                        builder.OpenElement(258, "button");
                        builder.AddAttribute(259, "class", "btn btn-sm btn-outline-danger ms-1");
                        builder.AddAttribute(260, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reject(r)));
                        builder.AddAttribute(261, "disabled", busy);
                        builder.AddContent(262, Strings.T("requests.reject"));
                        builder.CloseElement();
                    }
                    // The requester match ignores case, so a name that differs only in letter case
                    // still gets the cancel button. A user who may approve their own request sees
                    // both sets of buttons.
                    if (string.Equals(r.RequestedBy, user, StringComparison.OrdinalIgnoreCase))
                    {
                        builder.OpenElement(263, "button");
                        builder.AddAttribute(264, "class", "btn btn-sm btn-outline-secondary ms-1");
                        builder.AddAttribute(265, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Cancel(r)));
                        builder.AddAttribute(266, "disabled", busy);
                        builder.AddContent(267, Strings.T("common.cancel"));
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // This subscribes to language changes so labels re-render in the new language. Dispose
        // removes the handler.
        Lang.Changed += OnChanged;
        AuthenticationState st = await AuthState.GetAuthenticationStateAsync();
        // An unauthenticated or nameless identity yields an empty user name. That name is the one
        // used to submit, filter and match the requester.
        user = st.User.Identity?.Name ?? "";
        // This is the standard role claim type. If the claim is missing or its value isn't an
        // AppRole name, the role falls back to Viewer, the least privileged default in this page.
        role = Enum.TryParse(st.User.FindFirst(ClaimTypes.Role)?.Value, out AppRole r)
            ? r : AppRole.Viewer;
        // An empty requester is passed here because this asks whether the user may approve at all.
        // It decides both the heading and whether every request is loaded. Each row asks again
        // with its real requester.
        isApprover = CertRequestService.CanApprove(Cfg, role, "", user);
        accounts = await AcmeSvc.ListAccountsAsync();
        targets = await TargetSvc.ListAsync();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Approvers pass null to get every request. Everyone else gets only requests filtered by
        // their own name.
        items = await ReqSvc.ListAsync(isApprover ? null : user);
        foreach (CertRequest r in items)
        {
            // TryAdd keeps a comment the user already typed when the list reloads after another
            // action. New ids start empty. Entries for requests that leave the list are never
            // removed.
            comments.TryAdd(r.Id, "");
        }
    }

    /// <summary>
    /// Maps each status to a badge suffix. Issued is "ok", Pending and AwaitingCa are "warn", Failed
    /// and Rejected are "err", and every other status is "muted".
    /// </summary>
    private static string Tone(CertRequestStatus s) => s switch
    {
        CertRequestStatus.Issued => "ok",
        CertRequestStatus.Pending or CertRequestStatus.AwaitingCa => "warn",
        CertRequestStatus.Failed or CertRequestStatus.Rejected => "err",
        _ => "muted",
    };

    /// <summary>
    /// The language event may be raised outside the renderer's context, so the re-render is
    /// marshalled through InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    private async Task Run(Func<Task> action, string okKey)
    {
        // The previous message is cleared before the action, so a stale success or error doesn't
        // stay on screen during the new one.
        busy = true;
        msg = null;
        msgErr = false;
        try
        {
            await action();
            msg = Strings.T(okKey);
            // The list is reloaded only after a successful action. Statuses, reviewer notes and
            // the pending count then reflect the server's state.
            await LoadAsync();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or UnauthorizedAccessException)
        {
            msg = ex.Message;
            msgErr = true;
        }
        finally
        {
            // This runs on both the success and error paths, so the buttons disabled by busy are
            // always enabled again.
            busy = false;
        }
    }

    private Task Submit()
    {
        return Run(async () =>
        {
            // An empty or unparseable selection, such as the "—" option, becomes null and not a
            // Guid. The account is parsed whatever issuer is selected.
            form.AcmeAccountId = Guid.TryParse(acmeAccount, out Guid a) ? a : null;
            form.TargetId = Guid.TryParse(targetId, out Guid t) ? t : null;
            await ReqSvc.SubmitAsync(form, user);
            // The form is reset only after SubmitAsync returns without throwing, so a rejected
            // submission keeps what the user typed. The chosen issuer carries over, so the next
            // request defaults to the same authority.
            form = new CertRequest { Issuer = form.Issuer };
        }, "requests.submitted");
    }

    private Task Approve(CertRequest r) => Run(async () =>
    {
        // The review comment comes from this row's box. GetValueOrDefault gives null if no entry
        // exists.
        CertRequest done = await ReqSvc.ApproveAsync(r.Id, user, role, comments.GetValueOrDefault(r.Id));
        // Approval can finish with a Failed request and no exception. Throwing here routes it
        // through Run's error path, so the user sees the stored error and not the success message.
        if (done.Status == CertRequestStatus.Failed)
        {
            throw new InvalidOperationException(done.Error);
        }
    }, "requests.approved");

    private Task Reject(CertRequest r) => Run(() => ReqSvc.RejectAsync(r.Id, user, role, comments.GetValueOrDefault(r.Id)), "requests.rejected");

    private Task Cancel(CertRequest r) => Run(() => ReqSvc.CancelAsync(r.Id, user), "requests.cancelled");

    /// <summary>
    /// Unsubscribing stops the language service from keeping a reference to this page and calling
    /// it after disposal.
    /// </summary>
    public void Dispose() => Lang.Changed -= OnChanged;
}
