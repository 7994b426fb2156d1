/*
 * Outcome of a Deployment; new deployments start as Pending.
 */
namespace QuavoTix.Core.Enums;

public enum DeploymentStatus
{
    Pending,
    Success,
    Failed,
    RolledBack
}
