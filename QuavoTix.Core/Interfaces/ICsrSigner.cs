using QuavoTix.Core.Entities;

namespace QuavoTix.Core.Interfaces;

/// <summary>
/// A source of signed certificates. The manager builds the renewal-instruction
/// mail and the deploy API against this interface, so every signer — the internal
/// CA, CAcert, HARICA/Sectigo later — is interchangeable without
/// touching the workflow around it.
/// </summary>
public interface ICsrSigner
{
    /// <summary>Keyword the deploy API matches (QuavoTix.deploy-<c>key</c>).</summary>
    string Source { get; }

    /// <summary>
    /// The CSR arrives as PEM; validityDays is chosen by the caller, not the signer.
    /// </summary>
    Task<SignedCertificate> SignCsrAsync(string csrPem, int validityDays, CancellationToken ct = default);
}
