using QuavoTix.Core.Entities;

namespace QuavoTix.Core.Interfaces;

/// <summary>
/// Sertifika yönetimi: oluşturma, okuma, listeleme, durum güncelleme, iptal, silme.
/// <para>Certificate lifecycle: create, read, list, status update, revoke, delete.</para>
/// </summary>
public interface ICertificateService
{
    /// <summary>
    /// Saves a new certificate record.
    /// </summary>
    Task<Certificate> CreateAsync(Certificate cert, CancellationToken ct = default);
    Task<Certificate?> GetAsync(Guid id, CancellationToken ct = default);
    Task<List<Certificate>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// Recomputes status for the certificate with this id.
    /// </summary>
    Task UpdateStatusAsync(Guid id, CancellationToken ct = default);

    /// <summary>Sertifikayı iptal eder (isteğe bağlı nedenle).
    /// <para>Revokes the certificate with an optional reason.</para></summary>
    Task RevokeAsync(Guid id, string? reason, CancellationToken ct = default);
    /// <summary>
    /// Deletes the record; RevokeAsync instead keeps it with RevokedAt set.
    /// </summary>
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
