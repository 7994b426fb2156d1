using QuavoTix.Core.Entities;
using QuavoTix.Web.Services;

namespace QuavoTix.Tests.Web;

public class FeedbackTests
{
    [Fact]
    public async Task WithSmtp_FeedbackIsMailedToVendor_AndUsersSeeOnlyTheirOwn()
    {
        using var smtp = new SmtpSink();
        using var app = new AppFactory { Settings = { ["Smtp:Host"] = "127.0.0.1", ["Smtp:Port"] = smtp.Port.ToString() } };

        var fb = await app.With<FeedbackService, Feedback>(s => s.SubmitAsync("alice", "bug", "  Export misses owners.  ", "alice@customer.example"));
        await app.With<FeedbackService, Feedback>(s => s.SubmitAsync("bob", "idea", "Dark mode", ""));

        Assert.True(fb.Sent);
        Assert.Equal("Export misses owners.", fb.Message);
        var mail = Assert.Single(smtp.Messages(), m => m.Contains("Subject: QuavoTix feedback: bug"));
        Assert.Contains("To: " + FeedbackService.VendorAddress, mail);
        Assert.Equal(["alice"], (await app.With<FeedbackService, List<Feedback>>(s => s.ListAsync("alice"))).Select(f => f.User));
        Assert.Equal(2, (await app.With<FeedbackService, List<Feedback>>(s => s.ListAsync(null))).Count);
    }

    [Fact]
    public async Task WithoutSmtp_FeedbackIsKeptWithMailto_FailedSendIsRecorded_AndInputIsChecked()
    {
        using var app = new AppFactory();
        var kept = await app.With<FeedbackService, Feedback>(s => s.SubmitAsync("carol", "question", "Where are backups?", ""));

        Assert.False(kept.Sent);
        Assert.Null(kept.SendError);
        Assert.StartsWith($"mailto:{FeedbackService.VendorAddress}?subject=QuavoTix%20feedback%3A%20question&body=Where%20are%20backups%3F", FeedbackService.MailtoLink(kept));
        foreach (var (category, message) in new[] { ("bug", "   "), ("bug", new string('x', 4001)), ("praise", "hi") })
            await Assert.ThrowsAsync<ArgumentException>(() => app.With<FeedbackService, Feedback>(s => s.SubmitAsync("carol", category, message, "")));

        using var down = new AppFactory { Settings = { ["Smtp:Host"] = "127.0.0.1", ["Smtp:Port"] = Loopback.FreePort().ToString() } };
        var failed = await down.With<FeedbackService, Feedback>(s => s.SubmitAsync("carol", "other", "Hello", ""));
        Assert.False(failed.Sent);
        Assert.NotNull(failed.SendError);
        Assert.Single(await down.With<FeedbackService, List<Feedback>>(s => s.ListAsync("carol")));
    }
}
