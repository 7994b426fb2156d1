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

[Authorize(Roles = "Admin,Operator")]
[Route("/acme-accounts")]
public class AcmeAccounts : ComponentBase, IDisposable
{
    [Inject] private LanguageService Lang { get; set; } = default!;
    [Inject] private IAuditService AuditSvc { get; set; } = default!;
    [Inject] private IAcmeService AcmeSvc { get; set; } = default!;

    /// <summary>
    /// Key is the select option value, Url the ACME directory address, and EabRequired marks
    /// authorities that expect an external account binding key id and key.
    /// </summary>
    private record Template(string Key, string Name, string Url, bool EabRequired);

    /// <summary>
    /// The custom entry must keep an empty URL, because OnTemplateChanged uses that emptiness to
    /// leave serverUrl as typed.
    /// </summary>
    private static readonly Template[] Templates =
    [
        new("le-staging", "Let's Encrypt (Staging)", "https://acme-staging-v02.api.letsencrypt.org/directory", false),
        new("le-prod", "Let's Encrypt (Production)", "https://acme-v02.api.letsencrypt.org/directory", false),
        new("zerossl", "ZeroSSL", "https://acme.zerossl.com/v2/DV90", true),
        new("sectigo", "Sectigo (DV)", "https://acme.sectigo.com/v2/DV", true),
        new("sslcom-rsa", "SSL.com (DV RSA)", "https://acme.ssl.com/sslcom-dv-rsa", true),
        new("sslcom-ecc", "SSL.com (DV ECC)", "https://acme.ssl.com/sslcom-dv-ecc", true),
        new("digicert", "DigiCert ONE", "https://one.digicert.com/mpki/api/v1/acme/v2/directory", true),
        new("gts", "Google Trust Services", "https://dv.acme-v02.api.pki.goog/directory", false),
        new("custom", "Özel / Custom", "", false),
    ];

    /// <summary>
    /// These defaults match the first template, so the form starts consistent with the selected
    /// option.
    /// </summary>
    private string template = "le-staging";
    private string email = "";
    private string serverUrl = "https://acme-staging-v02.api.letsencrypt.org/directory";
    private string eabKid = "";
    private string eabKey = "";
    /// <summary>
    /// Looked up by key on each render; an unknown key counts as not requiring external account
    /// binding.
    /// </summary>
    private bool EabRequired =>
        Templates.FirstOrDefault(t => t.Key == template)?.EabRequired ?? false;
    private List<AcmeAccount>? accounts;
    private bool busy;
    private string? msg;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cp");

        builder.OpenElement(2, "h3");
        builder.AddContent(3, Strings.T("acme.accounts"));
        builder.CloseElement();

        // A null list means loading has not finished, while an empty list renders a table with no
        // rows.
        if (accounts == null)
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
            builder.OpenElement(13, "th");
            builder.AddContent(14, Strings.T("common.name"));
            builder.AddContent(15, " / Email");
            builder.CloseElement();
            builder.OpenElement(16, "th");
            builder.AddContent(17, Strings.T("acme.serverUrl"));
            builder.CloseElement();
            builder.AddMarkupContent(18, "<th>EAB</th>");
            builder.OpenElement(19, "th");
            builder.AddContent(20, Strings.T("targets.createdAt"));
            builder.CloseElement();
            builder.AddMarkupContent(21, "<th></th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n        ");

            builder.OpenElement(23, "tbody");
            // Sequence numbers inside the loop repeat for every row, which the renderer allows for
            // elements opened in a loop.
            foreach (var a in accounts)
            {
                builder.OpenElement(24, "tr");
                builder.OpenElement(25, "td");
                builder.AddContent(26, a.Email);
                builder.CloseElement();
                builder.AddMarkupContent(27, "\n                ");
                builder.OpenElement(28, "td");
                builder.AddAttribute(29, "class", "cp-mono");
                builder.AddContent(30, a.ServerUrl);
                builder.CloseElement();
                builder.AddMarkupContent(31, "\n                ");
                builder.OpenElement(32, "td");
                // Only the presence of a key id is shown; the key itself is never rendered.
                builder.AddContent(33, string.IsNullOrEmpty(a.EabKid) ? "-" : Strings.T("common.yes"));
                builder.CloseElement();
                builder.AddMarkupContent(34, "\n                ");
                builder.OpenElement(35, "td");
                builder.AddContent(36, a.CreatedAt.ToString("yyyy-MM-dd"));
                builder.CloseElement();
                builder.AddMarkupContent(37, "\n                ");
                builder.OpenElement(38, "td");
                builder.OpenElement(39, "button");
                builder.AddAttribute(40, "class", "btn btn-sm btn-outline-danger");
                // The lambda captures the loop variable a, so each row's button deletes that row's
                // own account id; a foreach variable is fresh per iteration, so no copy is needed.
                builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Delete(a.Id)));
                builder.AddContent(42, Strings.T("acme.delete"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(43, "h5");
        builder.AddContent(44, Strings.T("acme.newAccount"));
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n");

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "cp-card");
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "cp-card-body");

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "cp-form-row");
        builder.AddAttribute(52, "style", "margin-bottom:var(--cp-space);");
        builder.OpenElement(53, "div");
        builder.OpenElement(54, "label");
        builder.AddAttribute(55, "class", "form-label");
        builder.AddContent(56, Strings.T("acme.caTemplate"));
        builder.CloseElement();
        builder.AddMarkupContent(57, "\n            ");
        builder.OpenElement(58, "select");
        builder.AddAttribute(59, "class", "form-select");
        builder.AddAttribute(60, "value", template);
        builder.AddAttribute(61, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTemplateChanged));
        foreach (var t in Templates)
        {
            builder.OpenElement(62, "option");
            builder.AddAttribute(63, "value", t.Key);
            builder.AddContent(64, t.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(65, "\n        ");
        builder.OpenElement(66, "div");
        builder.OpenElement(67, "label");
        builder.AddAttribute(68, "class", "form-label");
        builder.AddContent(69, Strings.T("certs.email"));
        builder.CloseElement();
        builder.AddMarkupContent(70, "\n            ");
        builder.OpenElement(71, "input");
        builder.AddAttribute(72, "class", "form-control");
        builder.AddAttribute(73, "placeholder", Strings.T("certs.email"));
        builder.AddAttribute(74, "value", BindConverter.FormatValue(email));
        // The binder writes the input back into the field on change, and a null value becomes the
        // empty string so the whitespace checks in Create never see null.
        builder.AddAttribute(75, "onchange", EventCallback.Factory.CreateBinder(this, value => email = value ?? "", email));
        // Tells the renderer that onchange updates value, so the diff does not overwrite text the
        // user is typing with a stale field value.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(76, "\n    ");

        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "cp-form-row");
        builder.AddAttribute(79, "style", "margin-bottom:var(--cp-space);");
        builder.OpenElement(80, "div");
        builder.OpenElement(81, "label");
        builder.AddAttribute(82, "class", "form-label");
        builder.AddContent(83, Strings.T("acme.serverUrl"));
        builder.CloseElement();
        builder.AddMarkupContent(84, "\n            ");
        builder.OpenElement(85, "input");
        builder.AddAttribute(86, "class", "form-control cp-mono");
        // The server address can be typed only for the custom template; every other template fills
        // it from its own URL.
        builder.AddAttribute(87, "disabled", template != "custom");
        builder.AddAttribute(88, "style", "font-size:0.85rem;");
        builder.AddAttribute(89, "value", BindConverter.FormatValue(serverUrl));
        builder.AddAttribute(90, "onchange", EventCallback.Factory.CreateBinder(this, value => serverUrl = value ?? "", serverUrl));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The warning follows the selected template and is re-evaluated on every render.
        if (EabRequired)
        {
            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "alert alert-warning");
            builder.AddContent(93, Strings.T("acme.eabRequired"));
            builder.CloseElement();
        }

        builder.OpenElement(94, "div");
        builder.AddAttribute(95, "class", "cp-form-row");
        builder.AddAttribute(96, "style", "margin-bottom:var(--cp-space);");
        builder.OpenElement(97, "div");
        builder.OpenElement(98, "label");
        builder.AddAttribute(99, "class", "form-label");
        builder.AddContent(100, Strings.T("acme.eabKid"));
        builder.CloseElement();
        builder.AddMarkupContent(101, "\n            ");
        builder.OpenElement(102, "input");
        builder.AddAttribute(103, "class", "form-control cp-mono");
        builder.AddAttribute(104, "placeholder", Strings.T("acme.eabKid"));
        builder.AddAttribute(105, "value", BindConverter.FormatValue(eabKid));
        builder.AddAttribute(106, "onchange", EventCallback.Factory.CreateBinder(this, value => eabKid = value ?? "", eabKid));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(107, "\n        ");
        builder.OpenElement(108, "div");
        builder.OpenElement(109, "label");
        builder.AddAttribute(110, "class", "form-label");
        builder.AddContent(111, Strings.T("acme.eabKey"));
        builder.CloseElement();
        builder.AddMarkupContent(112, "\n            ");
        builder.OpenElement(113, "input");
        builder.AddAttribute(114, "class", "form-control cp-mono");
        builder.AddAttribute(115, "placeholder", Strings.T("acme.eabKey"));
        builder.AddAttribute(116, "value", BindConverter.FormatValue(eabKey));
        builder.AddAttribute(117, "onchange", EventCallback.Factory.CreateBinder(this, value => eabKey = value ?? "", eabKey));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(118, "\n    ");

        builder.OpenElement(119, "button");
        builder.AddAttribute(120, "class", "btn btn-primary");
        builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Create));
        builder.AddAttribute(122, "disabled", busy);
        builder.AddContent(123, busy ? Strings.T("certs.processing") : Strings.T("common.add"));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // The message area appears only after a create attempt set a result or error.
        if (!string.IsNullOrEmpty(msg))
        {
            builder.OpenElement(124, "div");
            builder.AddAttribute(125, "class", "alert alert-info");
            builder.AddContent(126, msg);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The first render runs while Load is awaited and accounts is still null, so it shows the
    /// skeleton rows; Load re-renders when the list arrives. A failed load reaches the renderer.
    /// </summary>
    protected override async Task OnInitializedAsync() { Lang.Changed += OnChanged; await Load(); }
    /// <summary>
    /// Lists are fetched asynchronously, so the render is requested explicitly afterwards through
    /// InvokeAsync to run on the component's dispatcher.
    /// </summary>
    private async Task Load() { accounts = await AcmeSvc.ListAccountsAsync(); await InvokeAsync(StateHasChanged); }
    /// <summary>
    /// Language change events may be raised off the renderer's context, so StateHasChanged is
    /// marshalled through InvokeAsync to redraw the translated strings.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    private void OnTemplateChanged(ChangeEventArgs e)
    {
        // A missing select value falls back to the staging template, which is also the initial
        // selection.
        template = e.Value?.ToString() ?? "le-staging";
        var t = Templates.FirstOrDefault(x => x.Key == template);
        // Only templates with a URL replace serverUrl; choosing the custom entry, whose URL is
        // empty, keeps whatever address is already in the field so it can be edited.
        if (t != null && !string.IsNullOrEmpty(t.Url)) serverUrl = t.Url;
    }

    private async Task Create()
    {
        // busy disables the add button while the request runs; clearing msg removes the previous
        // result before validation.
        busy = true; msg = null;
        try
        {
            // Validation failures return early, and the finally block still resets busy.
            if (string.IsNullOrWhiteSpace(email)) { msg = Strings.T("certs.emailRequired"); return; }
            if (string.IsNullOrWhiteSpace(serverUrl)) { msg = Strings.T("acme.urlRequired"); return; }
            // Blank or whitespace-only binding fields are sent as null, so authorities without
            // binding get no key id or key.
            var acc = await AcmeSvc.CreateAccountAsync(email, serverUrl,
                string.IsNullOrWhiteSpace(eabKid) ? null : eabKid,
                string.IsNullOrWhiteSpace(eabKey) ? null : eabKey);
            // The audit entry is written only after the account is created; if creation throws,
            // nothing is logged and the catch shows the error.
            await AuditSvc.LogAsync("acme.account.create", "AcmeAccount", $"{acc.Email} @ {acc.ServerUrl}");
            msg = Strings.T("common.success");
            // Email and binding fields are cleared after success, while the template and server
            // address stay for the next account.
            email = ""; eabKid = ""; eabKey = "";
            // Reloads the list so the new account appears in the table.
            await Load();
        }
        catch (Exception ex) { msg = Strings.T("common.error") + ": " + ex.Message; }
        finally { busy = false; }
    }

    private async Task Delete(Guid id)
    {
        // The list is reloaded after deletion so the removed row disappears.
        await AcmeSvc.DeleteAccountAsync(id);
        await Load();
    }

    /// <summary>
    /// Unsubscribes so the shared language service does not keep this page alive or call into it
    /// after it leaves the screen.
    /// </summary>
    public void Dispose() => Lang.Changed -= OnChanged;
}
