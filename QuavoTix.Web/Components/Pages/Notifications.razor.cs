using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using QuavoTix.Web.Localization;
using QuavoTix.Web.Services;
using Microsoft.Extensions.Configuration;
using QuavoTix.Core.Interfaces;

namespace QuavoTix.Web.Components.Pages;

/// <summary>
/// Only the Admin and Operator roles can open this page, because it sends messages to any address
/// or URL an operator types in.
/// </summary>
[Authorize(Roles = "Admin,Operator")]
[Route("/notifications")]
public class Notifications : ComponentBase, IDisposable
{
    [Inject] private LanguageService Lang { get; set; } = default!;
    [Inject] private IConfiguration Cfg { get; set; } = default!;
    [Inject] private INotificationService NotifySvc { get; set; } = default!;
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "cp");
        __builder.OpenElement(2, "h3");
        __builder.AddContent(3, QuavoTix.Web.Localization.Strings.T("notify.title"));
        __builder.CloseElement();
        __builder.AddMarkupContent(4, "\n");
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "cp-form-row");
        __builder.OpenElement(7, "div");
        __builder.OpenElement(8, "input");
        __builder.AddAttribute(9, "class", "form-control");
        __builder.AddAttribute(10, "placeholder", QuavoTix.Web.Localization.Strings.T("notify.email"));
        __builder.AddAttribute(11, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(email));
        __builder.AddAttribute(12, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => email = __value, email));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(13, "\n    ");
        __builder.OpenElement(14, "div");
        __builder.OpenElement(15, "input");
        __builder.AddAttribute(16, "class", "form-control");
        __builder.AddAttribute(17, "placeholder", QuavoTix.Web.Localization.Strings.T("notify.webhook"));
        __builder.AddAttribute(18, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(webhook));
        __builder.AddAttribute(19, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => webhook = __value, webhook));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(20, "\n");
        __builder.OpenElement(21, "div");
        __builder.AddAttribute(22, "class", "cp-form-row");
        __builder.OpenElement(23, "div");
        __builder.OpenElement(24, "input");
        __builder.AddAttribute(25, "class", "form-control");
        __builder.AddAttribute(26, "placeholder", QuavoTix.Web.Localization.Strings.T("notify.slack"));
        __builder.AddAttribute(27, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(slack));
        __builder.AddAttribute(28, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => slack = __value, slack));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(29, "\n    ");
        __builder.OpenElement(30, "div");
        __builder.OpenElement(31, "input");
        __builder.AddAttribute(32, "class", "form-control");
        __builder.AddAttribute(33, "placeholder", QuavoTix.Web.Localization.Strings.T("notify.teams"));
        __builder.AddAttribute(34, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(teams));
        __builder.AddAttribute(35, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => teams = __value, teams));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(36, "\n    ");
        __builder.OpenElement(37, "div");
        __builder.OpenElement(38, "button");
        __builder.AddAttribute(39, "class", "btn btn-primary");
        __builder.AddAttribute(40, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Send));
        __builder.AddAttribute(41, "disabled", busy);
        __builder.AddContent(42, QuavoTix.Web.Localization.Strings.T("notify.test"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(43, "\n");
        __builder.OpenElement(44, "p");
        __builder.AddAttribute(45, "class", "cp-hint");
        __builder.AddContent(46, QuavoTix.Web.Localization.Strings.T("notify.chatHint"));
        __builder.CloseElement();
        global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2 = __builder;
        if (!string.IsNullOrEmpty(msg))
        {
            __builder2.OpenElement(47, "div");
            __builder2.AddAttribute(48, "class", "alert alert-info");
            __builder2.AddContent(49, msg);
            __builder2.CloseElement();
        }
        __builder2.CloseElement();
    }
    private string email = "", webhook = "", slack = "", teams = "";
    private bool busy;
    private string? msg;

    protected override void OnInitialized()
    {
        Lang.Changed += OnChanged;
        // The chat fields are prefilled from configuration, and a missing key becomes "". Edits
        // here only change this test send, not the stored settings.
        slack = Cfg["Notifications:SlackWebhookUrl"] ?? "";
        teams = Cfg["Notifications:TeamsWebhookUrl"] ?? "";
    }

    private void OnChanged() => InvokeAsync(StateHasChanged);

    private async Task Send()
    {
        // The busy flag disables the button so a double click cannot start overlapping sends. It
        // is cleared in finally, so a failed send does not leave the button disabled.
        busy = true; msg = null;
        try
        {
            // Builds one sample certificate valid from 83 days ago until 7 days from now, so the
            // chat payload builders have a near-expiry entry to format.
            var sample = new List<QuavoTix.Core.Entities.Certificate>
            {
                new() { Name = "test.example.com", NotBefore = DateTime.UtcNow.AddDays(-83), NotAfter = DateTime.UtcNow.AddDays(7), Owner = "QuavoTix" }
            };
            // Each channel is sent only when its field is not blank, so empty fields are skipped.
            // Sends are awaited in turn, so the first failure stops the remaining channels.
            if (!string.IsNullOrWhiteSpace(email))
                await NotifySvc.SendEmailAsync(email, "QuavoTix test", "Test notification");
            if (!string.IsNullOrWhiteSpace(webhook))
                await NotifySvc.SendWebhookAsync(webhook, "{\"event\":\"test\"}");
            if (!string.IsNullOrWhiteSpace(slack))
                await NotifySvc.SendWebhookAsync(slack, QuavoTix.Infrastructure.Services.NotificationService.BuildSlackPayload(sample));
            if (!string.IsNullOrWhiteSpace(teams))
                await NotifySvc.SendWebhookAsync(teams, QuavoTix.Infrastructure.Services.NotificationService.BuildTeamsPayload(sample));
            // Success is reported even when every field was blank and nothing was sent.
            msg = Strings.T("common.success");
        }
        catch (Exception ex) { msg = Strings.T("common.error") + ": " + ex.Message; }
        finally { busy = false; }
    }
    public void Dispose() => Lang.Changed -= OnChanged;
}
