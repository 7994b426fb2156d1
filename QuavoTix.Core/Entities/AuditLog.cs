/*
 * Audit trail entry for one logged action, stamped at creation with a new Guid and the current UTC
 * time.
 */
namespace QuavoTix.Core.Entities;

public class AuditLog
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string Action { get; set; } = string.Empty;
    public string Entity { get; set; } = string.Empty;
    public string? Details { get; set; }
    public string? User { get; set; }
}
