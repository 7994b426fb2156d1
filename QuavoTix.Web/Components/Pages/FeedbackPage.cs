using QuavoTix.Web.Localization;
using QuavoTix.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace QuavoTix.Web.Components.Pages;

/// <summary>
/// Feedback page built by hand as a render tree. It submits new feedback through FeedbackService
/// and lists past entries: the whole list for users in the Admin role, only the current user's own
/// entries for everyone else.
/// </summary>
[Authorize]
[Route("/feedback")]
public class FeedbackPage : ComponentBase, IDisposable
{
    private string category = "idea";
    private string contact = "";
    private string message = "";
    private string? msg;
    private bool msgErr;
    private string? mailto;
    private bool busy;

    private bool isAdmin;
    private string user = "";
    private List<QuavoTix.Core.Entities.Feedback> items = new();

    [Inject] private LanguageService Lang { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = null!;
    [Inject] private FeedbackService FeedbackSvc { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cp");

        builder.OpenElement(2, "h3");
        builder.AddContent(3, Strings.T("fb.title"));
        builder.CloseElement();

        // New feedback form
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "cp-card");
        builder.AddAttribute(7, "style", "margin-bottom: var(--cp-space);");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "cp-card-body");

        builder.OpenElement(10, "h6");
        builder.AddAttribute(11, "class", "cp-sect");
        builder.AddMarkupContent(12, "<span class=\"bi bi-chat-heart\"></span> ");
        builder.AddContent(13, Strings.T("fb.new"));
        builder.CloseElement();

        builder.OpenElement(15, "p");
        builder.AddAttribute(16, "class", "cp-hint");
        builder.AddContent(17, Strings.T(FeedbackSvc.SmtpConfigured ? "fb.noteSmtp" : "fb.noteMailto"));
        builder.AddContent(18, " ");
        builder.OpenElement(19, "a");
        builder.AddAttribute(20, "href", "mailto:" + FeedbackService.VendorAddress);
        builder.AddContent(21, FeedbackService.VendorAddress);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "cp-form-row");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "style", "max-width: 14rem;");
        builder.OpenElement(27, "label");
        builder.AddAttribute(28, "class", "form-label");
        builder.AddContent(29, Strings.T("fb.category"));
        builder.CloseElement();
        builder.OpenElement(31, "select");
        builder.AddAttribute(32, "class", "form-select");
        builder.AddAttribute(33, "value", BindConverter.FormatValue(category));
        // Two-way binding: the binder writes the chosen option back to category, and
        // SetUpdatesAttributeName tells the renderer that "value" changes in the browser, so it is
        // not overwritten on every render.
        builder.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, v => category = v!, category));
        builder.SetUpdatesAttributeName("value");
        // Option values are the raw category keys while the text comes from "fb.cat." + key, so
        // each category needs a matching localisation entry.
        foreach (var c in FeedbackService.Categories)
        {
            builder.OpenElement(35, "option");
            builder.AddAttribute(36, "value", c);
            builder.AddContent(37, Strings.T("fb.cat." + c));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(39, "div");
        builder.OpenElement(40, "label");
        builder.AddAttribute(41, "class", "form-label");
        builder.AddContent(42, Strings.T("fb.contact"));
        builder.CloseElement();
        builder.OpenElement(43, "input");
        builder.AddAttribute(44, "class", "form-control");
        builder.AddAttribute(45, "type", "email");
        builder.AddAttribute(46, "placeholder", "ad@kurum.com");
        builder.AddAttribute(47, "value", BindConverter.FormatValue(contact));
        builder.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder(this, v => contact = v!, contact));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(50, "label");
        builder.AddAttribute(51, "class", "form-label req");
        builder.AddContent(52, Strings.T("fb.message"));
        builder.CloseElement();

        builder.OpenElement(54, "textarea");
        builder.AddAttribute(55, "class", "form-control");
        builder.AddAttribute(56, "rows", "5");
        // The 4000-character maxlength is enforced only by the browser. Length and emptiness
        // checks that reject input have to come from SubmitAsync, whose ArgumentException is shown
        // as an error below.
        builder.AddAttribute(57, "maxlength", FeedbackService.MaxLength.ToString());
        builder.AddAttribute(58, "value", BindConverter.FormatValue(message));
        builder.AddAttribute(59, "onchange", EventCallback.Factory.CreateBinder(this, v => message = v!, message));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "cp-head-row");
        builder.AddAttribute(63, "style", "margin: 0.75rem 0 0;");
        if (!string.IsNullOrEmpty(msg))
        {
            builder.OpenElement(64, "span");
            // msgErr only switches the colour. The same span shows both the thank-you text and
            // validation errors.
            builder.AddAttribute(65, "class", "cp-hint mb-0 " + (msgErr ? "text-danger" : ""));
            builder.AddContent(66, msg);
            builder.CloseElement();
        }
        // A mailto link is set only after a submit that was not sent by mail. It offers the user a
        // way to send the saved entry from their own mail client.
        if (mailto is not null)
        {
            builder.OpenElement(67, "a");
            builder.AddAttribute(68, "class", "btn btn-outline-primary ms-auto");
            builder.AddAttribute(69, "href", mailto);
            builder.AddMarkupContent(70, "<span class=\"bi bi-envelope\"></span> ");
            builder.AddContent(71, Strings.T("fb.sendMail"));
            builder.CloseElement();
        }
        builder.OpenElement(72, "button");
        // The button takes the ms-auto push only when no mail link sits before it, which keeps the
        // buttons right-aligned.
        builder.AddAttribute(73, "class", "btn btn-primary " + (mailto is null ? "ms-auto" : ""));
        builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
        // busy disables the button while a submit is running, so a double click cannot store the
        // same feedback twice.
        builder.AddAttribute(75, "disabled", busy);
        builder.AddContent(76, Strings.T("fb.submit"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // History
        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "cp-card");
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "cp-card-body");

        builder.OpenElement(82, "h6");
        builder.AddAttribute(83, "class", "cp-sect");
        builder.AddMarkupContent(84, "<span class=\"bi bi-clock-history\"></span> ");
        builder.AddContent(85, Strings.T(isAdmin ? "fb.all" : "fb.mine"));
        builder.CloseElement();

        if (items.Count == 0)
        {
            builder.OpenElement(86, "p");
            builder.AddAttribute(87, "class", "cp-hint mb-0");
            builder.AddContent(88, Strings.T("fb.empty"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "cp-table-wrap");
            builder.OpenElement(91, "table");
            builder.AddAttribute(92, "class", "cp-table");

            builder.OpenElement(93, "thead");
            builder.OpenElement(94, "tr");
            builder.OpenElement(95, "th");
            builder.AddContent(96, Strings.T("common.date"));
            builder.CloseElement();
            builder.OpenElement(97, "th");
            builder.AddContent(98, Strings.T("fb.category"));
            builder.CloseElement();
            builder.OpenElement(99, "th");
            builder.AddContent(100, Strings.T("requests.by"));
            builder.CloseElement();
            builder.OpenElement(101, "th");
            builder.AddContent(102, Strings.T("fb.message"));
            builder.CloseElement();
            builder.OpenElement(103, "th");
            builder.AddContent(104, Strings.T("common.status"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(106, "tbody");
            foreach (var e in items)
            {
                builder.OpenElement(107, "tr");

                builder.OpenElement(108, "td");
                builder.AddAttribute(109, "class", "cp-mono");
                // CreatedAt is converted with ToLocalTime, which uses the server's time zone
                // rather than the browser's.
                builder.AddContent(110, e.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                builder.CloseElement();

                builder.OpenElement(112, "td");
                builder.AddContent(113, Strings.T("fb.cat." + e.Category));
                builder.CloseElement();

                builder.OpenElement(115, "td");
                builder.AddContent(116, e.User);
                builder.CloseElement();

                builder.OpenElement(118, "td");
                builder.AddAttribute(119, "style", "white-space: pre-wrap;");
                builder.AddContent(120, e.Message);
                builder.CloseElement();

                builder.OpenElement(122, "td");
                if (e.Sent)
                {
                    builder.OpenElement(123, "span");
                    builder.AddAttribute(124, "class", "cp-badge cp-badge-ok");
                    builder.AddContent(125, Strings.T("fb.sent"));
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(126, "span");
                    builder.AddAttribute(127, "class", "cp-badge cp-badge-muted");
                    // SendError holds the delivery failure text, shown as a tooltip. When it is
                    // null, the entry was only stored locally and no send was attempted.
                    builder.AddAttribute(128, "title", e.SendError);
                    builder.AddContent(129, Strings.T("fb.local"));
                    builder.CloseElement();
                    builder.OpenElement(131, "a");
                    builder.AddAttribute(132, "class", "ms-1");
                    // Every entry that was not sent keeps its own mail link, so it can still be
                    // sent later from the history table.
                    builder.AddAttribute(133, "href", FeedbackService.MailtoLink(e));
                    builder.AddContent(134, Strings.T("fb.sendMail"));
                    builder.CloseElement();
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

    /// <summary>
    /// Subscribing before the first await lets a language switch during loading still re-render the
    /// page. Dispose removes the handler so the language service does not keep the page alive.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Lang.Changed += OnChanged;
        var st = await AuthState.GetAuthenticationStateAsync();
        // An anonymous identity gives an empty user name. That empty string is then passed both as
        // the submitter and as the list filter.
        user = st.User.Identity?.Name ?? "";
        isAdmin = st.User.IsInRole("Admin");
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // A null filter means no user restriction, so admins see every entry.
        items = await FeedbackSvc.ListAsync(isAdmin ? null : user);
    }

    private async Task Submit()
    {
        // The state from the previous attempt is cleared first, so an old message or mail link
        // never stays next to a new result.
        busy = true;
        msg = null;
        msgErr = false;
        mailto = null;
        try
        {
            var fb = await FeedbackSvc.SubmitAsync(user, category, message, contact);
            if (fb.Sent)
            {
                msg = Strings.T("fb.thanksSent");
            }
            else
            {
                mailto = FeedbackService.MailtoLink(fb);
                // An entry that was not sent has two possible texts. A null SendError means it was
                // kept locally by design; a non-null one means sending failed.
                msg = Strings.T(fb.SendError is null ? "fb.thanksLocal" : "fb.sendFailed");
            }
            // The message box is cleared only on success. After a validation error the typed text
            // stays in the box so it can be corrected.
            message = "";
            await LoadAsync();
        }
        catch (ArgumentException ex)
        {
            // Only ArgumentException is caught, and its text is shown to the user as is. Any other
            // exception leaves the submit method, with busy reset in the finally block.
            msg = ex.Message;
            msgErr = true;
        }
        finally { busy = false; }
    }

    /// <summary>
    /// The language event may fire from another thread, so InvokeAsync moves the re-render onto the
    /// component's dispatcher.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);
    public void Dispose() => Lang.Changed -= OnChanged;
}
