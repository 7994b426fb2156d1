using System.Net;
using Microsoft.Extensions.DependencyInjection;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Services;

namespace QuavoTix.Tests.Web;

public class NotificationServiceTests
{
    private static readonly List<Certificate> Expiring =
        [new() { Name = "shop.example.com", NotBefore = DateTime.UtcNow.AddDays(-80), NotAfter = DateTime.UtcNow.AddDays(10), Owner = "web-team" }];

    [Fact]
    public async Task TestSends_ReachSmtpWebhookSlackAndTeams()
    {
        using var smtp = new SmtpSink();
        using var hooks = new HttpSink();
        using var app = new AppFactory { Settings = { ["Smtp:Host"] = "127.0.0.1", ["Smtp:Port"] = smtp.Port.ToString(), ["Smtp:From"] = "quavotix@test.example" } };
        var notify = app.Services.GetRequiredService<INotificationService>();

        await notify.SendEmailAsync("ops@test.example", "QuavoTix test", "Test notification");
        await notify.SendWebhookAsync(hooks.Url + "generic", "{\"event\":\"test\"}");
        await notify.SendWebhookAsync(hooks.Url + "slack", NotificationService.BuildSlackPayload(Expiring));
        await notify.SendWebhookAsync(hooks.Url + "teams", NotificationService.BuildTeamsPayload(Expiring));

        var mail = Assert.Single(smtp.Messages());
        Assert.Contains("To: ops@test.example", mail);
        Assert.Contains("Subject: QuavoTix test", mail);
        Assert.Equal(["/generic", "/slack", "/teams"], hooks.Received.Select(r => r.Path));
        Assert.Contains("shop.example.com", hooks.Received[1].Body);
        Assert.StartsWith("{\"text\":", hooks.Received[1].Body);
        Assert.Contains("application/vnd.microsoft.card.adaptive", hooks.Received[2].Body);
        Assert.Contains("shop.example.com", hooks.Received[2].Body);
    }

    [Fact]
    public async Task ExpiryWarning_GoesToRecipientAndChats_TextToComplianceAddressee_AndFailuresDoNotThrow()
    {
        using var smtp = new SmtpSink();
        using var hooks = new HttpSink();
        using var app = new AppFactory { Settings =
        {
            ["Smtp:Host"] = "127.0.0.1", ["Smtp:Port"] = smtp.Port.ToString(),
            ["Notifications:Email"] = "pki@test.example", ["Notifications:ComplianceEmail"] = "compliance@test.example",
            ["Notifications:SlackWebhookUrl"] = hooks.Url + "slack", ["Notifications:TeamsWebhookUrl"] = hooks.Url + "teams",
        } };
        var notify = app.Services.GetRequiredService<INotificationService>();

        await notify.NotifyExpiringAsync(Expiring);
        await notify.NotifyTextAsync("E-18", "declaration");

        var mails = smtp.Messages();
        Assert.Equal(2, mails.Count);
        Assert.Contains(mails, m => m.Contains("To: pki@test.example"));
        Assert.Contains(mails, m => m.Contains("To: compliance@test.example") && m.Contains("Subject: E-18"));
        Assert.Equal(["/slack", "/teams"], hooks.Received.Select(r => r.Path).Order());

        // A chat endpoint that refuses fails the direct send, but not the warning.
        hooks.Status = HttpStatusCode.InternalServerError;
        await Assert.ThrowsAsync<HttpRequestException>(() => notify.SendWebhookAsync(hooks.Url + "slack", "{}"));
        await notify.NotifyExpiringAsync(Expiring);
        Assert.Equal(3, smtp.Messages().Count);
    }

    [Fact]
    public async Task WithoutSmtp_TestMailExplains_AndNotificationsStayQuiet()
    {
        using var app = new AppFactory { Settings = { ["Notifications:ComplianceEmail"] = "compliance@test.example" } };
        var notify = app.Services.GetRequiredService<INotificationService>();

        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => notify.SendEmailAsync("ops@test.example", "s", "b"));
        Assert.Contains("Smtp:Host", e.Message);
        await notify.NotifyTextAsync("E-18", "declaration");
        await notify.NotifyExpiringAsync(Expiring);
    }
}
