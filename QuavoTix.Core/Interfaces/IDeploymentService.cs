/*
 * Contract for deploying a certificate, given by its id, to a target system, and for listing
 * deployments.
 */
using QuavoTix.Core.Entities;

namespace QuavoTix.Core.Interfaces;

public interface IDeploymentService
{
    Task<Deployment> DeployAsync(Guid certificateId, Guid targetSystemId, CancellationToken ct = default);
    Task<List<Deployment>> ListAsync(CancellationToken ct = default);
}
