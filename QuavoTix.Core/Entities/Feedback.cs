namespace QuavoTix.Core.Entities;

/// <summary>
/// Kullanıcı geri bildirimi (fikir / hata / istek) — iletilmek üzere saklanır.
/// <para>User feedback (idea / bug / request) — stored to be relayed.</para>
/// </summary>
public class Feedback
{
    /// <summary>
    /// Feedback entry.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>Feedback sahibi (mevcut kullanıcı kimliği).</summary>
    public string User { get; set; } = "";
    public string Category { get; set; } = "idea"; // idea | bug | request
    /// <summary>
    /// Message text; Sent turns true after successful forwarding.
    /// </summary>
    public string Message { get; set; } = "";
    /// <summary>Uygulama sürümü (tanı için).</summary>
    public string Version { get; set; } = "";
    /// <summary>Opsiyonel iletişim e-postası.</summary>
    public string? ContactEmail { get; set; }
    /// <summary>Başarıyla gönderildi mi?</summary>
    public bool Sent { get; set; }
    /// <summary>En son gönderim hatası (varsa).</summary>
    public string? SendError { get; set; }
}
