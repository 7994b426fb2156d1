using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;

namespace QuavoTix.Core.Interfaces;

/// <summary>
/// Connector contract for pushing generated certificates into target systems.
/// </summary>
public interface IConnector
{
    /// <summary>
    /// Display name of the connector.
    /// </summary>
    string Name { get; }
    /// <summary>
    /// Target type this connector handles; a factory resolves connectors by this value.
    /// </summary>
    TargetType Type { get; }

    /// <summary>
    /// Reports reachability as a bool rather than throwing.
    /// </summary>
    Task<bool> TestConnectionAsync(TargetSystem target, CancellationToken ct = default);
    /// <summary>
    /// Pushes the certificate to the target.
    /// </summary>
    Task DeployAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default);
    /// <summary>
    /// Removes the certificate from the target.
    /// </summary>
    Task RemoveAsync(Certificate certificate, TargetSystem target, CancellationToken ct = default);

    /// <summary>Hedef sistemdeki mevcut sertifikaları okur (envanter tarama). Varsayılan: desteklenmiyor.</summary>
    Task<List<Certificate>> DiscoverAsync(TargetSystem target, CancellationToken ct = default) =>
        Task.FromResult(new List<Certificate>());
}

/// <summary>İmzalanmış sertifika: yaprak + ara zincir (PEM).</summary>
public sealed record SignedCertificate(string CertPem, string ChainPem);

/// <summary>Certificate is pending CA approval (issued later).</summary>
public sealed class CertificatePendingException(int requestId) : Exception(
    $"Talep CA onayı bekliyor (RequestId {requestId}) / Request is pending CA approval (RequestId {requestId}).")
{
    /// <summary>
    /// CA request number to pass to IAdcsService.RetrieveAsync later.
    /// </summary>
    public int RequestId { get; } = requestId;
}

/// <summary>CA sipariş durumu: sipariş referansı ve (verildiyse) imzalı sertifika.</summary>
public sealed record CaOrderStatus(string OrderRef, SignedCertificate? Signed);

/// <summary>Commercial CA order is pending CA validation.</summary>
public sealed class CaOrderPendingException(string provider, string orderRef) : Exception(
    $"{provider} siparişi CA doğrulamasını bekliyor ({orderRef}); verilince otomatik alınacak / {provider} order awaits CA validation ({orderRef}); it is collected automatically once issued.")
{
    /// <summary>
    /// Provider and reference identify the order to query again through ICommercialCa.CheckAsync.
    /// </summary>
    public string Provider { get; } = provider;
    public string OrderRef { get; } = orderRef;
}
