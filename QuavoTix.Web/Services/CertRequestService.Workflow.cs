namespace QuavoTix.Web.Services;

/// <summary>The workflow settings that pages read without a request service (DirectIssueGate).</summary>
public partial class CertRequestService
{
    static bool Flag(IConfiguration cfg, string key, bool def) => bool.TryParse(cfg[key], out var v) ? v : def;
    public static bool RequireApproval(IConfiguration cfg) => Flag(cfg, "Workflow:RequireApproval", false);
}
