using QuavoTix.Core.Entities;

namespace QuavoTix.Core.Interfaces;

/// <summary>
/// Connectors that can drive a CSR flow: key generated on the endpoint,
/// CSR returned, signature applied afterwards. Kept separate from
/// IConnector so existing connector behaviour stays untouched.
/// </summary>
public interface ICsrCapableConnector
{
    /// <summary>
    /// Runs on the endpoint, so the private key never leaves it; only the CSR PEM comes back.
    /// </summary>
    Task<string> CreateCsrAsync(TargetSystem target, string commonName, string[] sans, CancellationToken ct = default);
    /// <summary>
    /// Called after signing with the certificate and its chain as separate PEM strings.
    /// </summary>
    Task InstallSignedAsync(TargetSystem target, string certPem, string chainPem, CancellationToken ct = default);
}
