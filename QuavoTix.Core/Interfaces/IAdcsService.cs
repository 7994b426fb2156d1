using QuavoTix.Core.Entities;

namespace QuavoTix.Core.Interfaces;

/// <summary>
/// ADCS (Active Directory Certificate Services) üzerinden sertifika alma.
/// <para>Active Directory Certificate Services enrollment.</para>
/// </summary>
public interface IAdcsService : ICsrSigner
{
    /// <summary>
    /// False when ADCS is not configured.
    /// </summary>
    bool Enabled { get; }
    /// <summary>Sertifika alır; talep beklemedeyse CertificatePendingException fırlatılır.</summary>
    Task<Certificate> IssueAsync(string subject, string[] sanDomains, string outputDir, string pfxPassword, CancellationToken ct = default);
    /// <summary>
    /// Fetches a certificate whose IssueAsync threw CertificatePendingException, using its
    /// RequestId.
    /// </summary>
    Task<Certificate> RetrieveAsync(int requestId, string outputDir, string pfxPassword, CancellationToken ct = default);
}
