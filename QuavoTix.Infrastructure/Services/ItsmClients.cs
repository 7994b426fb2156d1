using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Connectors;

namespace QuavoTix.Infrastructure.Services;

/// <summary>
/// ServiceNow Table API: a record in <c>Table</c> (default incident) per ticket, work notes as comments.
/// Basic authentication with <c>User</c> and <c>Token</c> (the password), or a bearer token when no user is set.
/// </summary>
public sealed class ServiceNowClient(HttpClient http, ServiceNowClient.Settings s) : IItsmClient
{
    public sealed record Settings(string InstanceUrl, string User, string Token, string Table, string AssignmentGroup);
    public string Name => "ServiceNow";
    public bool Enabled => s.InstanceUrl.Length > 0 && s.Token.Length > 0;
    private string Base => s.InstanceUrl.TrimEnd('/') + "/api/now/table/" + (s.Table.Length > 0 ? s.Table : "incident");

    public async Task<string?> CreateAsync(string summary, string description, CancellationToken ct = default)
    {
        if (!Enabled) return null;
        var body = new JsonObject { ["short_description"] = summary, ["description"] = description };
        if (s.AssignmentGroup.Length > 0) body["assignment_group"] = s.AssignmentGroup;
        using var resp = await http.SendAsync(Itsm.Request(HttpMethod.Post, Base, s.User, s.Token, body), ct);
        var json = JsonNode.Parse(await ConnectorHttp.EnsureAsync(resp, "ServiceNow create", ct));
        return (string?)json?["result"]?["number"] ?? throw new InvalidOperationException("ServiceNow: number missing");
    }

    public async Task CommentAsync(string ticketRef, string text, CancellationToken ct = default)
    {
        // The number is what people quote; the record is addressed by its sys_id.
        using var find = await http.SendAsync(Itsm.Request(HttpMethod.Get,
            $"{Base}?sysparm_query=number={Uri.EscapeDataString(ticketRef)}&sysparm_fields=sys_id&sysparm_limit=1", s.User, s.Token), ct);
        var found = JsonNode.Parse(await ConnectorHttp.EnsureAsync(find, "ServiceNow lookup", ct));
        var sysId = (string?)found?["result"]?[0]?["sys_id"] ?? throw new InvalidOperationException($"ServiceNow: {ticketRef} not found");
        using var resp = await http.SendAsync(Itsm.Request(HttpMethod.Patch, Base + "/" + sysId, s.User, s.Token,
            new JsonObject { ["work_notes"] = text }), ct);
        await ConnectorHttp.EnsureAsync(resp, "ServiceNow work note", ct);
    }
}

/// <summary>
/// Jira REST v2: an issue of <c>IssueType</c> in <c>Project</c> per ticket, comments on it. Jira Cloud signs in
/// with the e-mail as <c>User</c> and an API token; Jira Server / Data Center with a personal access token (no user).
/// </summary>
public sealed class JiraClient(HttpClient http, JiraClient.Settings s) : IItsmClient
{
    public sealed record Settings(string InstanceUrl, string User, string Token, string Project, string IssueType);
    public string Name => "Jira";
    public bool Enabled => s.InstanceUrl.Length > 0 && s.Token.Length > 0 && s.Project.Length > 0;
    private string Base => s.InstanceUrl.TrimEnd('/') + "/rest/api/2/issue";

    public async Task<string?> CreateAsync(string summary, string description, CancellationToken ct = default)
    {
        if (!Enabled) return null;
        var body = new JsonObject
        {
            ["fields"] = new JsonObject
            {
                ["project"] = new JsonObject { ["key"] = s.Project },
                ["summary"] = summary,
                ["description"] = description,
                ["issuetype"] = new JsonObject { ["name"] = s.IssueType.Length > 0 ? s.IssueType : "Task" },
            },
        };
        using var resp = await http.SendAsync(Itsm.Request(HttpMethod.Post, Base, s.User, s.Token, body), ct);
        var json = JsonNode.Parse(await ConnectorHttp.EnsureAsync(resp, "Jira create", ct));
        return (string?)json?["key"] ?? throw new InvalidOperationException("Jira: key missing");
    }

    public async Task CommentAsync(string ticketRef, string text, CancellationToken ct = default)
    {
        using var resp = await http.SendAsync(Itsm.Request(HttpMethod.Post, $"{Base}/{Uri.EscapeDataString(ticketRef)}/comment", s.User, s.Token,
            new JsonObject { ["body"] = text }), ct);
        await ConnectorHttp.EnsureAsync(resp, "Jira comment", ct);
    }
}

internal static class Itsm
{
    /// <summary>A JSON request with Basic authentication (user and token), or Bearer when there is no user.</summary>
    public static HttpRequestMessage Request(HttpMethod m, string url, string user, string token, JsonNode? body = null)
    {
        var r = new HttpRequestMessage(m, url);
        r.Headers.Authorization = user.Length > 0
            ? new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + token)))
            : new AuthenticationHeaderValue("Bearer", token);
        r.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (body is not null) r.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        return r;
    }
}
