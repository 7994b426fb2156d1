using QuavoTix.Core.Entities;

namespace QuavoTix.Core.Interfaces;

/// <summary>
/// ACME (RFC 8555) istemcisi: hesap kaydı, sipariş, doğrulama (HTTP-01/DNS-01) ve sertifika alma.
/// <para>ACME v2 client (RFC 8555): account registration, orders, challenge handling (HTTP-01/DNS-01), and certificate issuance.</para>
/// </summary>
public interface IAcmeService
{
    /// <summary>Yeni ACME hesabı kaydet. <paramref name="eabKid"/> + <paramref name="eabKey"/>: CA EAB isterse (Zero-Ssl vb.).</summary>
    Task<AcmeAccount> CreateAccountAsync(string email, string serverUrl, string? eabKid = null, string? eabKey = null, CancellationToken ct = default);
    /// <summary>Domain(ler) için sertifika alır; <paramref name="outputDir"/> dizinine kaydeder.</summary>
    Task<Certificate> IssueAsync(AcmeAccount account, string[] domains, string outputDir, string pfxPassword, CancellationToken ct = default);

    /// <summary>DNS-01 sınamasını hazırlar (TXT kaydı bilgisi döner); <see cref="CompleteDnsChallengeAsync"/> ile tamamlanır.</summary>
    Task<DnsChallengeInfo> PrepareDnsChallengeAsync(AcmeAccount account, string domain, CancellationToken ct = default);
    /// <summary>
    /// Finishes the challenge identified by the handle from PrepareDnsChallengeAsync after the TXT
    /// record is live.
    /// </summary>
    Task<Certificate> CompleteDnsChallengeAsync(string handle, string outputDir, string pfxPassword, CancellationToken ct = default);

    /// <summary>
    /// Lists stored ACME accounts.
    /// </summary>
    Task<List<AcmeAccount>> ListAccountsAsync(CancellationToken ct = default);
    /// <summary>
    /// Deletes the stored ACME account with this id.
    /// </summary>
    Task DeleteAccountAsync(Guid id, CancellationToken ct = default);
}
