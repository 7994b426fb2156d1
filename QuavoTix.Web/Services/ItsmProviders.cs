using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using QuavoTix.Core.Services;
using QuavoTix.Infrastructure.Data;
using QuavoTix.Infrastructure.Services;

namespace QuavoTix.Web.Services;

/// <summary>
/// The ITSM system that keeps a ticket per certificate request (Enterprise feature "itsm"), chosen by
/// <c>Itsm:Provider</c>: "None", "ServiceNow" or "Jira", at <c>Itsm:InstanceUrl</c> with <c>Itsm:User</c> and
/// <c>Itsm:Token</c> (sealed); ServiceNow also reads <c>Itsm:Table</c> and <c>Itsm:AssignmentGroup</c>, Jira
/// <c>Itsm:Project</c> and <c>Itsm:IssueType</c>. Read live, so a saved setting applies at once.
/// The request keeps its ticket as "System:reference" in <see cref="CertRequest.TicketRef"/>.
/// </summary>
public static class ItsmProviders
{
    public const string None = "None";

    /// <summary>The values <c>Itsm:Provider</c> may take.</summary>
    public static readonly string[] Names = [None, "ServiceNow", "Jira"];

    /// <summary>The configured client, or null for "None".</summary>
    public static IItsmClient? Create(IServiceProvider sp)
    {
        var cfg = sp.GetRequiredService<IConfiguration>().GetSection("Itsm");
        var provider = Names.FirstOrDefault(n => n.Equals(cfg["Provider"]?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? None;
        if (provider == None) return null;
        var http = sp.GetRequiredService<IHttpClientFactory>().CreateClient();
        var (url, user, token) = (cfg["InstanceUrl"] ?? "", cfg["User"] ?? "", SecretValue.Open(sp.GetRequiredService<ISecretProtector>(), cfg["Token"] ?? ""));
        return provider == "Jira"
            ? new JiraClient(http, new(url, user, token, cfg["Project"] ?? "", cfg["IssueType"] ?? ""))
            : new ServiceNowClient(http, new(url, user, token, cfg["Table"] ?? "", cfg["AssignmentGroup"] ?? ""));
    }

    /// <summary>Opens the request's ticket with <paramref name="text"/>, or adds it as a note; nothing without the licence.</summary>
    public static Task TrackAsync(IServiceProvider sp, CertRequest r, string text, CancellationToken ct) =>
        sp.GetRequiredService<ILicenseService>().Has(LicenseFeatures.Itsm) ? RecordAsync(sp, r, text, ct) : Task.CompletedTask;

    /// <summary>
    /// What <see cref="TrackAsync"/> does once licensed: the first call opens the ticket and stores its reference
    /// on the request (the caller saves it), later ones comment on it. An ITSM failure never reaches the caller;
    /// it is audited as <c>itsm.failed</c>.
    /// </summary>
    public static async Task RecordAsync(IServiceProvider sp, CertRequest r, string text, CancellationToken ct)
    {
        string? system = null;
        try
        {
            if (Create(sp) is not { Enabled: true } client) return;
            system = client.Name;
            if (r.TicketRef is null)
            {
                if (await client.CreateAsync($"QuavoTix: {r.CommonName} ({r.Issuer})", text, ct) is { } id) r.TicketRef = client.Name + ":" + id;
            }
            // A ticket opened in another system before the setting changed stays there.
            else if (r.TicketRef.StartsWith(client.Name + ":", StringComparison.Ordinal))
                await client.CommentAsync(r.TicketRef[(client.Name.Length + 1)..], text, ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested) // a timeout is a failure like any other
        {
            await sp.GetRequiredService<IAuditService>().LogAsync("itsm.failed", "CertRequest", $"{system} {r.CommonName} ({r.Id}): {ex.Message}");
        }
    }

    /// <summary>The ticket as people quote it: "INC0010001 (ServiceNow)".</summary>
    public static string Display(string? ticketRef) =>
        ticketRef?.IndexOf(':') is int i and > 0 ? $"{ticketRef[(i + 1)..]} ({ticketRef[..i]})" : ticketRef ?? "";
}
