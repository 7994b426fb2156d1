namespace QuavoTix.Core.Entities;

/// <summary>
/// Adlandırılmış sertifika/dağıtım havuzu (multi-tenant). Sertifika/hedef/talep/kullanıcı bir takıma
/// atanabilir; TeamId null ise ortak.
/// <para>Isolated pool. Null TeamId = shared.</para>
/// </summary>
public class Team
{
    /// <summary>
    /// Team record; null TeamId elsewhere means shared.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
