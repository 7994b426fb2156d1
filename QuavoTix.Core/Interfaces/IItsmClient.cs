namespace QuavoTix.Core.Interfaces;

/// <summary>
/// Creates and annotates ITSM tickets (ServiceNow, Jira) — the renewal incident the
/// ticket detail describes. Call sites invoke this fire-and-forget and never
/// throw to the caller: a down ITSM system must not block a renewal or deployment.
/// </summary>
public interface IItsmClient
{
    /// <summary>
    /// Display name of the ITSM system, used in messages and logs.
    /// </summary>
    string Name { get; }
    /// <summary>
    /// When false, CreateAsync yields null and callers should not expect a ticket reference.
    /// </summary>
    bool Enabled { get; }

    /// <summary>Creates a ticket and returns its reference (e.g. "INC0012345" or
    /// "OPS-123"), or null when the connector is disabled.</summary>
    Task<string?> CreateAsync(string summary, string description, CancellationToken ct = default);

    /// <summary>Adds a comment to an existing ticket (result of a renewal/deployment).</summary>
    Task CommentAsync(string ticketRef, string text, CancellationToken ct = default);
}
