namespace QuavoTix.Core.Interfaces;

public interface IRenewalService
{
    /// <summary>
    /// One pass over the inventory, renewing only what is due; intended for the scheduler.
    /// </summary>
    Task RunOnceAsync(CancellationToken ct = default);

    /// <summary>
    /// Renews one certificate now, regardless of how soon it expires.
    /// Exists mainly to run a test renewal against the /sandbox ACME test
    /// server, which is useful early on though the issued chain is not
    /// browser-trusted.
    /// </summary>
    Task<string> ForceRenewAsync(Guid certificateId, CancellationToken ct = default);
}
