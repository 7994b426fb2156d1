using System.Collections.Concurrent;

namespace QuavoTix.Infrastructure.Services;

/// <summary>
/// Pending ACME challenges, shared by every request (a singleton): the HTTP-01 key authorizations
/// the app answers at <c>/.well-known/acme-challenge/{token}</c>, and the DNS-01 challenges
/// prepared by <see cref="AcmeService.PrepareDnsChallengeAsync"/> and waiting for completion.
/// </summary>
public class AcmeChallengeStore
{
    /// <summary>HTTP-01 token → key authorization, while the CA validates it.</summary>
    public ConcurrentDictionary<string, string> Http { get; } = new();

    /// <summary>DNS-01 handle → what completing the challenge needs.</summary>
    public ConcurrentDictionary<string, PendingDns> Dns { get; } = new();

    /// <summary>A prepared DNS-01 challenge; <c>AutoDns</c> is true when the DNS provider created the TXT record.</summary>
    public sealed record PendingDns(Guid AccountId, string OrderUrl, string AuthzUrl, string ChallengeUrl,
        string Domain, string RecordName, string TxtValue, bool AutoDns);
}
