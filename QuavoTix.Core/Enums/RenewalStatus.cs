/*
 * State of a RenewalJob; new jobs start as Scheduled.
 */
namespace QuavoTix.Core.Enums;

public enum RenewalStatus
{
    Scheduled,
    Running,
    Success,
    Failed,
    Cancelled
}
