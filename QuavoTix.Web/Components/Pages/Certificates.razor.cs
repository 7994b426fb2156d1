using System.Globalization;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using QuavoTix.Core.Services;
using QuavoTix.Web.Components.Shared;
using QuavoTix.Web.Localization;
using QuavoTix.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;

namespace QuavoTix.Web.Components.Pages;

/// <summary>
/// Certificate inventory page. Any signed-in user can view and search it. The add, ACME-issue and
/// DNS-challenge forms sit inside OperatorOnly, and each handler checks Rbac.CanOperateAsync again
/// before it acts.
/// </summary>
[Authorize]
[Route("/certificates")]
public class Certificates : ComponentBase, IDisposable
{
    [CascadingParameter] private Task<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>? AuthTask { get; set; }
    [Inject] private LanguageService Lang { get; set; } = null!;
    [Inject] private IConfiguration Cfg { get; set; } = null!;
    [Inject] private IAcmeService AcmeSvc { get; set; } = null!;
    [Inject] private ICertificateService CertSvc { get; set; } = null!;

    private string search = "";
    private List<Certificate>? certs;
    private List<AcmeAccount>? accounts;
    private string newName = "";
    private string newSubject = "";
    private string newOwner = "";
    private string newTags = "";
    /// <summary>
    /// Default expiry for the manual form is one year from when the component was created. It is
    /// not reset after an add, so the next entry keeps the last date chosen.
    /// </summary>
    private DateTime newNotAfter = DateTime.UtcNow.AddYears(1);
    private Guid? selectedAccountId;
    private string acmeDomain = "";
    private bool issuing;
    private string? acmeMsg;
    private List<string> polViolations = new();
    private string? polMsg;
    private string dnsDomain = "";
    private Guid? dnsAccountId;
    private bool dnsBusy;
    private string? dnsHandle;
    private string? dnsTxt;
    private string? dnsRecord;
    private string? dnsMsg;

    /// <summary>
    /// The render tree is built by hand. Each sequence number must stay fixed for its source
    /// position so the diff can match frames. Numbers reused inside loops are expected; only the
    /// position in code matters.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cp");

        builder.OpenElement(2, "h3");
        builder.AddContent(3, Strings.T("certs.title"));
        builder.CloseElement();
        builder.AddMarkupContent(4, "\n\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "mb-2");
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "class", "form-control");
        builder.AddAttribute(9, "placeholder", Strings.T("common.search"));
        builder.AddAttribute(10, "value", BindConverter.FormatValue(search));
        // Search binds on oninput, so the list filters on every keystroke. The form fields below
        // bind on onchange and update only when the field loses focus.
        builder.AddAttribute(11, "oninput", EventCallback.Factory.CreateBinder(this, v => search = v, search));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        if (certs is null)
        {
            builder.OpenComponent<SkeletonRows>(12);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "cp-card");
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "cp-card-body");
            builder.OpenElement(17, "table");
            builder.AddAttribute(18, "class", "cp-table");

            builder.OpenElement(19, "thead");
            builder.OpenElement(20, "tr");
            builder.OpenElement(21, "th");
            builder.AddContent(22, Strings.T("common.name"));
            builder.CloseElement();
            builder.OpenElement(23, "th");
            builder.AddContent(24, Strings.T("common.subject"));
            builder.CloseElement();
            builder.OpenElement(25, "th");
            builder.AddContent(26, Strings.T("certs.owner"));
            builder.CloseElement();
            builder.OpenElement(27, "th");
            builder.AddContent(28, Strings.T("certs.expires"));
            builder.CloseElement();
            builder.OpenElement(29, "th");
            builder.AddContent(30, Strings.T("certs.daysLeft"));
            builder.CloseElement();
            builder.OpenElement(31, "th");
            builder.AddContent(32, Strings.T("common.status"));
            builder.CloseElement();
            builder.OpenElement(33, "th");
            builder.AddContent(34, Strings.T("certs.isAcme"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(35, "\n        ");

            builder.OpenElement(36, "tbody");
            foreach (var cert in FilteredCerts)
            {
                builder.OpenElement(37, "tr");

                builder.OpenElement(38, "td");
                builder.OpenElement(39, "a");
                builder.AddAttribute(40, "href", "certificates/" + cert.Id);
                builder.AddContent(41, cert.Name);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(42, "\n                ");

                builder.OpenElement(43, "td");
                builder.AddContent(44, cert.Subject);
                builder.CloseElement();
                builder.AddMarkupContent(45, "\n                ");

                builder.OpenElement(46, "td");
                builder.AddContent(47, cert.Owner);
                builder.CloseElement();
                builder.AddMarkupContent(48, "\n                ");

                builder.OpenElement(49, "td");
                builder.AddAttribute(50, "class", "cp-mono");
                // Only the date part is shown. NotAfter is stored in UTC, so near midnight the day
                // shown can differ from the operator's local date.
                builder.AddContent(51, cert.NotAfter.ToString("yyyy-MM-dd"));
                builder.CloseElement();
                builder.AddMarkupContent(52, "\n                ");

                // Below zero means already expired and gets the error style. Zero to 30 gets the
                // warning style, e.g. 30 days left is a warning and 31 is plain.
                var daysClass = cert.DaysRemaining < 0 ? "cp-days-err" : cert.DaysRemaining <= 30 ? "cp-days-warn" : "";
                builder.OpenElement(53, "td");
                builder.AddAttribute(54, "class", "cp-mono " + daysClass);
                builder.AddContent(55, cert.DaysRemaining);
                builder.CloseElement();
                builder.AddMarkupContent(56, "\n                ");

                builder.OpenElement(57, "td");
                builder.OpenComponent<CertBadge>(58);
                builder.AddComponentParameter(59, "Value", cert.Status);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(60, "\n                ");

                builder.OpenElement(61, "td");
                builder.AddContent(62, cert.IsAcme ? Strings.T("common.yes") : Strings.T("common.no"));
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenComponent<OperatorOnly>(63);
        builder.AddComponentParameter(64, "ShowNotice", true);
        builder.AddAttribute(65, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(66, "h5");
            body.AddContent(67, Strings.T("certs.newManual"));
            body.CloseElement();
            body.AddMarkupContent(68, "\n");

            body.OpenElement(69, "div");
            body.AddAttribute(70, "class", "cp-form-row");

            body.OpenElement(71, "div");
            body.OpenElement(72, "input");
            body.AddAttribute(73, "class", "form-control");
            body.AddAttribute(74, "placeholder", Strings.T("common.name"));
            body.AddAttribute(75, "value", BindConverter.FormatValue(newName));
            body.AddAttribute(76, "onchange", EventCallback.Factory.CreateBinder(this, v => newName = v, newName));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.CloseElement();
            body.AddMarkupContent(77, "\n    ");

            body.OpenElement(78, "div");
            body.OpenElement(79, "input");
            body.AddAttribute(80, "class", "form-control");
            body.AddAttribute(81, "placeholder", Strings.T("certs.cn"));
            body.AddAttribute(82, "value", BindConverter.FormatValue(newSubject));
            body.AddAttribute(83, "onchange", EventCallback.Factory.CreateBinder(this, v => newSubject = v, newSubject));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.CloseElement();
            body.AddMarkupContent(84, "\n    ");

            body.OpenElement(85, "div");
            body.OpenElement(86, "input");
            body.AddAttribute(87, "type", "date");
            body.AddAttribute(88, "class", "form-control");
            // The invariant "yyyy-MM-dd" format is the value format an HTML date input reads and
            // writes. A culture-specific format would not round-trip.
            body.AddAttribute(89, "value", BindConverter.FormatValue(newNotAfter, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            body.AddAttribute(90, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime v) => newNotAfter = v, newNotAfter, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.CloseElement();
            body.AddMarkupContent(91, "\n    ");

            body.OpenElement(92, "div");
            body.OpenElement(93, "input");
            body.AddAttribute(94, "class", "form-control");
            body.AddAttribute(95, "placeholder", Strings.T("certs.owner"));
            body.AddAttribute(96, "value", BindConverter.FormatValue(newOwner));
            body.AddAttribute(97, "onchange", EventCallback.Factory.CreateBinder(this, v => newOwner = v, newOwner));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.CloseElement();
            body.AddMarkupContent(98, "\n    ");

            body.OpenElement(99, "div");
            body.OpenElement(100, "input");
            body.AddAttribute(101, "class", "form-control");
            body.AddAttribute(102, "placeholder", Strings.T("certs.tags"));
            body.AddAttribute(103, "value", BindConverter.FormatValue(newTags));
            body.AddAttribute(104, "onchange", EventCallback.Factory.CreateBinder(this, v => newTags = v, newTags));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.CloseElement();
            body.AddMarkupContent(105, "\n    ");

            body.OpenElement(106, "div");
            body.OpenElement(107, "button");
            body.AddAttribute(108, "class", "btn btn-primary");
            body.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddCert));
            body.AddContent(110, Strings.T("common.add"));
            body.CloseElement();
            body.CloseElement();

            body.CloseElement();

            if (polMsg is not null)
            {
                body.OpenElement(111, "div");
                body.AddAttribute(112, "class", "alert alert-warning");
                body.OpenElement(113, "strong");
                body.AddContent(114, Strings.T("policy.violationList"));
                body.AddContent(115, ":");
                body.CloseElement();
                body.AddMarkupContent(116, "\n        ");
                body.AddContent(117, string.Join(", ", polViolations.Select(v => Strings.T(v))));
                body.CloseElement();
            }

            body.OpenElement(118, "h5");
            body.AddContent(119, Strings.T("certs.issueAcme"));
            body.CloseElement();
            body.AddMarkupContent(120, "\n");

            // The direct ACME form is wrapped in DirectIssueGate. The DNS-challenge form below is
            // not.
            body.OpenComponent<DirectIssueGate>(121);
            body.AddAttribute(122, "ChildContent", (RenderFragment)(gate =>
            {
                gate.OpenElement(123, "div");
                gate.AddAttribute(124, "class", "cp-form-row");

                gate.OpenElement(125, "div");
                gate.OpenElement(126, "select");
                gate.AddAttribute(127, "class", "form-select");
                gate.AddAttribute(128, "value", BindConverter.FormatValue(selectedAccountId));
                gate.AddAttribute(129, "onchange", EventCallback.Factory.CreateBinder<Guid?>(this, v => selectedAccountId = v, selectedAccountId));
                gate.SetUpdatesAttributeName("value");
                gate.OpenElement(130, "option");
                // The empty-valued placeholder option binds to null. The handler treats null as
                // "no account chosen".
                gate.AddAttribute(131, "value");
                gate.AddContent(132, Strings.T("certs.selectAccount"));
                gate.CloseElement();
                if (accounts is not null)
                {
                    foreach (var acct in accounts)
                    {
                        gate.OpenElement(133, "option");
                        // Only ids from the loaded accounts list are offered. That is why the
                        // handler can look the choice up with First.
                        gate.AddAttribute(134, "value", acct.Id);
                        gate.AddContent(135, acct.Email);
                        gate.CloseElement();
                    }
                }
                gate.CloseElement();
                gate.CloseElement();
                gate.AddMarkupContent(136, "\n    ");

                gate.OpenElement(137, "div");
                gate.OpenElement(138, "input");
                gate.AddAttribute(139, "class", "form-control");
                gate.AddAttribute(140, "placeholder", Strings.T("certs.domain"));
                gate.AddAttribute(141, "value", BindConverter.FormatValue(acmeDomain));
                gate.AddAttribute(142, "onchange", EventCallback.Factory.CreateBinder(this, v => acmeDomain = v, acmeDomain));
                gate.SetUpdatesAttributeName("value");
                gate.CloseElement();
                gate.CloseElement();
                gate.AddMarkupContent(143, "\n    ");

                gate.OpenElement(144, "div");
                gate.OpenElement(145, "button");
                gate.AddAttribute(146, "class", "btn btn-success");
                gate.AddAttribute(147, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, IssueAcme));
                gate.AddAttribute(148, "disabled", issuing);
                gate.AddContent(149, issuing ? Strings.T("certs.processing") : Strings.T("certs.issue"));
                gate.CloseElement();
                gate.CloseElement();

                gate.CloseElement();
            }));
            body.CloseComponent();

            if (!string.IsNullOrEmpty(acmeMsg))
            {
                body.OpenElement(150, "div");
                body.AddAttribute(151, "class", "alert alert-info");
                body.AddContent(152, acmeMsg);
                body.CloseElement();
            }

            body.OpenElement(153, "h5");
            body.AddContent(154, Strings.T("certs.dnsChallenge"));
            body.CloseElement();
            body.AddMarkupContent(155, "\n");

            body.OpenElement(156, "div");
            body.AddAttribute(157, "class", "cp-form-row");

            body.OpenElement(158, "div");
            body.OpenElement(159, "select");
            body.AddAttribute(160, "class", "form-select");
            body.AddAttribute(161, "value", BindConverter.FormatValue(dnsAccountId));
            body.AddAttribute(162, "onchange", EventCallback.Factory.CreateBinder<Guid?>(this, v => dnsAccountId = v, dnsAccountId));
            body.SetUpdatesAttributeName("value");
            body.OpenElement(163, "option");
            body.AddAttribute(164, "value");
            body.AddContent(165, Strings.T("certs.selectAccount"));
            body.CloseElement();
            if (accounts is not null)
            {
                foreach (var acct in accounts)
                {
                    body.OpenElement(166, "option");
                    body.AddAttribute(167, "value", acct.Id);
                    body.AddContent(168, acct.Email);
                    body.CloseElement();
                }
            }
            body.CloseElement();
            body.CloseElement();
            body.AddMarkupContent(169, "\n    ");

            body.OpenElement(170, "div");
            body.OpenElement(171, "input");
            body.AddAttribute(172, "class", "form-control");
            body.AddAttribute(173, "placeholder", Strings.T("certs.domain"));
            body.AddAttribute(174, "value", BindConverter.FormatValue(dnsDomain));
            body.AddAttribute(175, "onchange", EventCallback.Factory.CreateBinder(this, v => dnsDomain = v, dnsDomain));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.CloseElement();
            body.AddMarkupContent(176, "\n    ");

            body.OpenElement(177, "div");
            body.OpenElement(178, "button");
            body.AddAttribute(179, "class", "btn btn-warning");
            body.AddAttribute(180, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrepareDns));
            body.AddAttribute(181, "disabled", dnsBusy);
            body.AddContent(182, dnsBusy ? Strings.T("certs.processing") : Strings.T("certs.prepareDns"));
            body.CloseElement();
            body.CloseElement();

            body.CloseElement();

            if (dnsHandle is not null)
            {
                body.OpenElement(183, "div");
                body.AddAttribute(184, "class", "alert alert-secondary");

                body.OpenElement(185, "div");
                body.OpenElement(186, "strong");
                body.AddContent(187, Strings.T("certs.txtRecord"));
                body.AddContent(188, ":");
                body.CloseElement();
                body.AddContent(189, " ");
                body.OpenElement(190, "span");
                body.AddAttribute(191, "class", "cp-mono");
                // The record name is the one prepared with the stored handle, so editing the domain
                // field afterwards does not change it.
                body.AddContent(192, dnsRecord);
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(194, "\n        ");

                body.OpenElement(195, "div");
                body.OpenElement(196, "strong");
                body.AddContent(197, Strings.T("certs.txtValue"));
                body.AddContent(198, ":");
                body.CloseElement();
                body.AddContent(199, " ");
                body.OpenElement(200, "span");
                body.AddAttribute(201, "class", "cp-mono");
                body.AddContent(202, dnsTxt);
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(203, "\n        ");

                body.OpenElement(204, "button");
                body.AddAttribute(205, "class", "btn btn-success mt-2");
                body.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CompleteDns));
                body.AddAttribute(207, "disabled", dnsBusy);
                body.AddContent(208, dnsBusy ? Strings.T("certs.processing") : Strings.T("certs.completeDns"));
                body.CloseElement();

                body.CloseElement();
            }

            if (!string.IsNullOrEmpty(dnsMsg))
            {
                body.OpenElement(209, "div");
                body.AddAttribute(210, "class", "alert alert-info");
                body.AddContent(211, dnsMsg);
                body.CloseElement();
            }
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Re-render when the language changes so Strings.T output refreshes. This subscription is
        // removed in Dispose.
        Lang.Changed += OnChanged;
        // The first render runs while Load is awaited, so it shows SkeletonRows while certs is
        // still null. A failed load reaches the renderer.
        await Load();
    }

    /// <summary>
    /// Fields are concatenated with no separator, so a match can span two fields. For example, Name
    /// "web" and Subject "api" give "webapi", which matches the search "bapi". Null fields add
    /// nothing to the joined string.
    /// </summary>
    private IEnumerable<Certificate> FilteredCerts =>
        certs is null ? [] : string.IsNullOrWhiteSpace(search) ? certs :
        certs.Where(c => (c.Name + c.Subject + c.Issuer + c.Owner + c.Tags).Contains(search, StringComparison.OrdinalIgnoreCase));

    private async Task Load()
    {
        // Certificates load before accounts, so the table can fill while the account lists are
        // still empty.
        certs = await CertSvc.ListAsync();
        accounts = await AcmeSvc.ListAccountsAsync();
        // The continuation may run after the initial render has finished, so the re-render is
        // queued through InvokeAsync.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Lang.Changed can be raised outside the renderer's context, so the render is dispatched with
    /// InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    private async Task AddCert()
    {
        // OperatorOnly only controls what is rendered. This check stops the action even if the
        // handler is triggered some other way.
        if (!await Rbac.CanOperateAsync(AuthTask)) return;
        var cert = new Certificate
        {
            Name = newName,
            Subject = newSubject,
            // The picked day is a UTC date, as the list shows it; the date input gives no kind.
            NotAfter = DateTime.SpecifyKind(newNotAfter, DateTimeKind.Utc),
            NotBefore = DateTime.UtcNow,
            Issuer = "Manual",
            // A manual record has no certificate to read a serial or thumbprint from; the columns are required.
            SerialNumber = "",
            Thumbprint = "",
            Owner = string.IsNullOrWhiteSpace(newOwner) ? null : newOwner.Trim(),
            Tags = string.IsNullOrWhiteSpace(newTags) ? null : newTags.Trim(),
        };
        // Policy is evaluated before the save, and the save below runs whether or not violations
        // were found. The result is only shown as a warning.
        polViolations = PolicyEngine.Evaluate(cert, PolicyConfig.FromConfig(Cfg));
        // polMsg only switches the warning block on. The text shown comes from the translated
        // violation keys in polViolations.
        polMsg = polViolations.Count > 0 ? "policy" : null;
        await CertSvc.CreateAsync(cert);
        // Only the text fields are cleared. The expiry date keeps its last value.
        newName = ""; newSubject = ""; newOwner = ""; newTags = "";
        await Load();
    }

    private async Task IssueAcme()
    {
        if (!await Rbac.CanOperateAsync(AuthTask)) return;
        // Null means the placeholder option is still selected.
        if (selectedAccountId is null) { acmeMsg = "Select account"; return; }
        var acct = accounts!.First(a => a.Id == selectedAccountId);
        // issuing disables the button and changes its label. The finally block clears it even when
        // issuance throws.
        issuing = true; acmeMsg = null;
        try
        {
            // A new 24-byte password is generated for every issuance.
            var cert = await AcmeSvc.IssueAsync(acct, new[] { acmeDomain }, "certs", SecretGenerator.NewPassword(24));
            var v = PolicyEngine.Evaluate(cert, PolicyConfig.FromConfig(Cfg));
            // Policy is checked after the certificate already exists, so violations are only
            // reported next to the issued name, never used to block it.
            acmeMsg = $"{Strings.T("certs.issued")}: {cert.Name}" + (v.Count > 0 ? $" · {Strings.T("policy.violationList")}: {string.Join(", ", v.Select(Strings.T))}" : "");
            await Load();
        }
        catch (Exception ex) { acmeMsg = $"{Strings.T("common.error")}: {ex.Message}"; }
        finally { issuing = false; }
    }

    private async Task PrepareDns()
    {
        if (!await Rbac.CanOperateAsync(AuthTask)) return;
        if (dnsAccountId is null) { dnsMsg = "Select account"; return; }
        // dnsAccountId can only hold an id rendered from accounts. This lookup depends on that.
        var acct = accounts!.First(a => a.Id == dnsAccountId);
        dnsBusy = true; dnsMsg = null;
        try
        {
            var info = await AcmeSvc.PrepareDnsChallengeAsync(acct, dnsDomain);
            // The handle stays only in this component's memory. CompleteDns needs it, so leaving
            // the page before completing loses the pending challenge.
            dnsHandle = info.Handle; dnsTxt = info.TxtValue; dnsRecord = info.RecordName;
            dnsMsg = Strings.T("common.success");
        }
        catch (Exception ex) { dnsMsg = $"{Strings.T("common.error")}: {ex.Message}"; }
        finally { dnsBusy = false; }
    }

    private async Task CompleteDns()
    {
        if (!await Rbac.CanOperateAsync(AuthTask)) return;
        dnsBusy = true; dnsMsg = null;
        try
        {
            // The complete button is rendered only while dnsHandle is set, so the handle is
            // non-null here.
            var cert = await AcmeSvc.CompleteDnsChallengeAsync(dnsHandle!, "certs", SecretGenerator.NewPassword(24));
            dnsMsg = $"{Strings.T("certs.issued")}: {cert.Name}";
            // The handle and TXT value are cleared only on success. After a failure they stay, so
            // the operator can fix the DNS record and press complete again.
            dnsHandle = null; dnsTxt = null;
            await Load();
        }
        catch (Exception ex) { dnsMsg = $"{Strings.T("common.error")}: {ex.Message}"; }
        finally { dnsBusy = false; }
    }

    /// <summary>
    /// Unsubscribing keeps LanguageService from holding this component after it leaves the page.
    /// </summary>
    public void Dispose() => Lang.Changed -= OnChanged;
}
