namespace QuavoTix.Core.Interfaces;

public interface IDnsProvider
{
    /// <summary>
    /// Identifies the provider, for example in settings or logs.
    /// </summary>
    string Name { get; }

    /// <summary>Creates a TXT record (used to answer a DNS-01 challenge).</summary>
    Task CreateTxtRecordAsync(string recordName, string value, CancellationToken ct = default);

    /// <summary>Deletes a TXT record again (called after validation).</summary>
    Task DeleteTxtRecordAsync(string recordName, string value, CancellationToken ct = default);
}
