namespace QuavoTix.Core.Entities;

/// <summary>Canlı uç noktanın sunduğu sertifika + zincir geçerliliği + not (A-F).</summary>
public class EndpointProbeResult
{
    /// <summary>
    /// Certificate as presented by the endpoint; not stored.
    /// </summary>
    public Certificate Certificate { get; set; } = new();

    /// <summary>Zincir doğrulama sonucu.
    /// <para>Live-endpoint chain validity.</para></summary>
    public bool ChainValid { get; set; }

    /// <summary>İptal durumu ipucu.</summary>
    public string Revocation { get; set; } = "unknown";
    public List<string> Issues { get; set; } = new();
    /// <summary>
    /// Defaults to F, so a probe that never grades counts as failing.
    /// </summary>
    public string Grade { get; set; } = "F"; // A | B | C | F
}
