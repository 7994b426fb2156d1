using Microsoft.EntityFrameworkCore;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Data;
using QuavoTix.Infrastructure.Services;

namespace QuavoTix.Web.Services;

/// <summary>
/// Feedback to the manufacturer: every entry is kept as a <see cref="Feedback"/> row and, when SMTP
/// is configured (the <c>Smtp:*</c> settings of <see cref="NotificationService"/>), e-mailed to
/// <see cref="VendorAddress"/>; otherwise the page offers a pre-filled mailto link.
/// </summary>
public class FeedbackService(QuavoTixDbContext db, INotificationService notify, IConfiguration cfg)
{
    /// <summary>The manufacturer's feedback address, as the page shows it.</summary>
    public const string VendorAddress = "feedback@support.example";

    public const int MaxLength = 4000;

    public static IReadOnlyList<string> Categories { get; } = ["bug", "idea", "question", "other"];

    public bool SmtpConfigured => NotificationService.SmtpConfigured(cfg);

    /// <summary>Newest first; a null user lists everyone's entries.</summary>
    public Task<List<Feedback>> ListAsync(string? user)
        => db.Feedback.Where(f => user == null || f.User == user).OrderByDescending(f => f.CreatedAt).ToListAsync();

    /// <summary>Stores the entry and, with SMTP, sends it; a failed send is kept in <c>SendError</c>.</summary>
    public async Task<Feedback> SubmitAsync(string user, string category, string message, string contact)
    {
        if (!Categories.Contains(category)) throw new ArgumentException("Geçersiz tür / Unknown category.");
        message = message.Trim();
        if (message.Length == 0) throw new ArgumentException("İleti gerekli / A message is required.");
        if (message.Length > MaxLength) throw new ArgumentException($"İleti en fazla {MaxLength} karakter olabilir / The message may be at most {MaxLength} characters.");

        var v = typeof(FeedbackService).Assembly.GetName().Version;
        var f = new Feedback
        {
            User = user, Category = category, Message = message,
            Version = v is null ? "" : $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}",
            ContactEmail = string.IsNullOrWhiteSpace(contact) ? null : contact.Trim(),
        };
        if (SmtpConfigured)
        {
            try
            {
                await notify.SendEmailAsync(VendorAddress, Subject(f), Body(f));
                f.Sent = true;
            }
            catch (Exception e) when (e is System.Net.Mail.SmtpException or InvalidOperationException or IOException or FormatException)
            {
                f.SendError = e.Message;
            }
        }
        db.Feedback.Add(f);
        await db.SaveChangesAsync();
        return f;
    }

    /// <summary>A mailto link carrying the entry, for sending it from the user's own mail client.</summary>
    public static string MailtoLink(Feedback f)
        => $"mailto:{VendorAddress}?subject={Uri.EscapeDataString(Subject(f))}&body={Uri.EscapeDataString(Body(f))}";

    private static string Subject(Feedback f) => $"QuavoTix feedback: {f.Category}";

    private static string Body(Feedback f)
        => $"{f.Message}\n\n--\n{f.User}{(f.ContactEmail is null ? "" : " <" + f.ContactEmail + ">")}\nQuavoTix {f.Version}, {f.CreatedAt:yyyy-MM-dd HH:mm} UTC";
}
