using QuavoTix.Core.Enums;

namespace QuavoTix.Core.Entities;

/// <summary>
/// Deployment target; ConnectionJson is interpreted by the connector for Type.
/// </summary>
public class TargetSystem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Selects the connector through IConnectorFactory.
    /// </summary>
    public TargetType Type { get; set; }

    /// <summary>Bağlantı bilgileri JSON olarak saklanır; her konektörün yapısı farklı (IIS, NGINX, FortiGate, UCM).</summary>
    public string ConnectionJson { get; set; } = "{}";
    /// <summary>
    /// Null means shared across teams.
    /// </summary>
    public Guid? TeamId { get; set; }
    /// <summary>
    /// Enabled target flag.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public ICollection<Deployment> Deployments { get; set; } = new List<Deployment>();
}

/// <summary>Sertifika talebinin durumu.</summary>
public enum CertRequestStatus
{
    /// <summary>
    /// AwaitingCa is used while a commercial CA order is still pending.
    /// </summary>
    Pending,        // onay bekliyor
    Issued,         // sertifika üretildi (+ hedefe gönderildi)
    Rejected,       // onaylanmadı
    Failed,         // üretim/dağıtım hatası
    Cancelled,      // iptal edildi
    AwaitingCa,     // commercial CA order in flight
}
