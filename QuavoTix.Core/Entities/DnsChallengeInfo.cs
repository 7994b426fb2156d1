namespace QuavoTix.Core.Entities;

/// <summary>dns-01 ön hazırlık: kullanıcı TXT kaydını yayımlayıp onayladığında tamamlanır.</summary>
public class DnsChallengeInfo
{
    /// <summary>
    /// Handle passed back to CompleteDnsChallengeAsync.
    /// </summary>
    public string Handle { get; set; } = "";
    public string Domain { get; set; } = "";
    public string RecordName { get; set; } = "";   // _acme-challenge.{domain}
    /// <summary>
    /// Value the TXT record must contain.
    /// </summary>
    public string TxtValue { get; set; } = "";

    /// <summary>TXT kaydı otomatik yayımlanamadıysa hata metni.</summary>
    public string? AutoDnsError { get; set; }
}
