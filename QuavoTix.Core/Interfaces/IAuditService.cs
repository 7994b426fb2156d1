using QuavoTix.Core.Entities;

namespace QuavoTix.Core.Interfaces;

/// <summary>
/// Uygulama denetim kaydı.
/// <para>Audit trail.</para>
/// </summary>
public interface IAuditService
{
    /// <summary>
    /// Records an audit entry; user may be null for system actions.
    /// </summary>
    Task LogAsync(string action, string entity, string? details = null, string? user = null);
    /// <summary>
    /// Returns at most take entries, 100 by default.
    /// </summary>
    Task<List<AuditLog>> ListAsync(int take = 100, CancellationToken ct = default);
}

/// <summary>Opsiyonel dışa aktarım konnektörü (Syslog/SIEM).
/// <para>Optional export connector that receives audit records.</para></summary>
public interface IAuditSink
{
    /// <summary>Denetim kaydını dışarı iletir.
    /// <para>Forwards an audit record.</para></summary>
    void Publish(AuditLog entry);
}
