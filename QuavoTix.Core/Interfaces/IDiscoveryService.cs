using QuavoTix.Core.Entities;

namespace QuavoTix.Core.Interfaces;

public interface IDiscoveryService
{
    /// <summary>
    /// Reads certificates from one known target system, as opposed to a network sweep.
    /// </summary>
    Task<List<Certificate>> ScanAsync(TargetSystem target, CancellationToken ct = default);
    /// <summary>
    /// Checks a single host and port and reports what was presented there.
    /// </summary>
    Task<EndpointProbeResult> ProbeEndpointAsync(string host, int port, CancellationToken ct = default);
    /// <summary>
    /// Looks up certificates for a domain in Certificate Transparency logs rather than on the wire.
    /// </summary>
    Task<List<Certificate>> QueryCtLogAsync(string domain, CancellationToken ct = default);
    /// <summary>
    /// Targets and ports are passed as raw strings, parsed by the implementation.
    /// </summary>
    Task<List<Certificate>> ScanNetworkAsync(string targets, string ports, CancellationToken ct = default);

    /// <summary>Persists discovered certificates (deduplicated by
    /// fingerprint). Returns how many were new. Backs both interactive and
    /// scheduled discovery.</summary>
    Task<int> ImportAsync(IEnumerable<Certificate> certs, CancellationToken ct = default);
}
