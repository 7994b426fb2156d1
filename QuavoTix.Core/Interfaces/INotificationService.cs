using QuavoTix.Core.Entities;

namespace QuavoTix.Core.Interfaces;

public interface INotificationService
{
    /// <summary>
    /// Plain delivery primitives; the recipient or URL is supplied by the caller.
    /// </summary>
    Task SendEmailAsync(string to, string subject, string body, CancellationToken ct = default);
    Task SendWebhookAsync(string url, string payload, CancellationToken ct = default);
    /// <summary>
    /// Sends the expiry warning for the given batch of certificates.
    /// </summary>
    Task NotifyExpiringAsync(IEnumerable<Certificate> certs, CancellationToken ct = default);
    /// <summary>Sends the on-demand declaration mail to the compliance
    /// addressee, which comes from platform Settings rather than the caller.</summary>
    Task NotifyTextAsync(string subject, string text, CancellationToken ct = default);
}
