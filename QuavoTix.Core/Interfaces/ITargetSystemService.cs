/*
 * Create, read, update and delete contract for target systems keyed by Guid; the nullable result
 * of GetAsync allows for an id with no match.
 */
using QuavoTix.Core.Entities;

namespace QuavoTix.Core.Interfaces;

public interface ITargetSystemService
{
    Task<TargetSystem> CreateAsync(TargetSystem t, CancellationToken ct = default);
    Task<TargetSystem?> GetAsync(Guid id, CancellationToken ct = default);
    Task<List<TargetSystem>> ListAsync(CancellationToken ct = default);
    Task UpdateAsync(TargetSystem t, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
