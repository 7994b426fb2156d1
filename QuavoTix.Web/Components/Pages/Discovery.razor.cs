using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using QuavoTix.Core.Services;
using QuavoTix.Infrastructure.Services;
using QuavoTix.Web.Components.Shared;
using QuavoTix.Web.Localization;
using QuavoTix.Web.Services;

namespace QuavoTix.Web.Components.Pages;

/// <summary>
/// Certificate discovery in one of four modes, picked from a row of mode
/// buttons: <c>Target</c> scans an onboarded system's cert store,
/// <c>Endpoint</c> probes a live TLS host for its served leaf,
/// <c>Network</c> sweeps hosts and ports, <c>Ct</c> queries CT logs.
/// </summary>
[Authorize(Roles = "Admin,Operator")]
[Route("/discovery")]
public partial class Discovery : IDisposable
{
    [Inject] private LanguageService Lang { get; set; } = default!;
    [Inject] private IAuditService AuditSvc { get; set; } = default!;
    [Inject] private IWebHostEnvironment Env { get; set; } = default!;
    [Inject] private IConfiguration Cfg { get; set; } = default!;
    [Inject] private ICertificateService CertSvc { get; set; } = default!;
    [Inject] private ITargetSystemService TargetSvc { get; set; } = default!;
    [Inject] private IDiscoveryService DiscSvc { get; set; } = default!;

    /// <summary>Target mode is the default view.</summary>
    private enum DiscoveryMode { Target, Endpoint, Network, Ct }

    private DiscoveryMode mode = DiscoveryMode.Target;
    private List<TargetSystem>? targets;

    // Inventory scan state (mode: Target).
    private string targetId = "";
    private Dictionary<string, string> directFields = new();
    private bool scanning, importing;
    private string? msg;
    private List<Certificate>? targetFound;

    // Endpoint probe state (mode: Endpoint).
    private string host = "", port = "443";
    private bool probing;
    private EndpointProbeResult? ep;
    private string? epDriftKey;
    private string epTone = "muted";
    private bool epImported;

    // CT-log query state (mode: Ct).
    private string ctDomain = "";
    private bool ctQuerying;
    private List<Certificate>? ctFound;
    private bool ctImported;

    // Network-scan state (mode: Network).
    private string netTargets = "";   // one-off scan: comma-separated targets
    private string netPorts = "443,8443";
    private bool netScanning, netImported;
    private List<Certificate>? netFound;
    // Thumbprints already in inventory, loaded alongside the results so
    // re-scans flag known endpoints instead of looking new.
    private HashSet<string> inventoryThumbs =
        new(StringComparer.OrdinalIgnoreCase);

    private NetworkScanHostedService.Schedule schedule =
        new("", "443", 0);
    private int schedHours;

    private bool IsDirectScan => targetId.StartsWith("type:");

    // Direct scans pick a target type (plus its connection fields) instead of
    // a saved target. The sentinel value encodes the TargetType; nothing is
    // persisted.
    private TargetType? DirectType =>
        IsDirectScan && Enum.TryParse<TargetType>(
            targetId["type:".Length..], out var t) ? t : null;

    private void OnSourceChanged(ChangeEventArgs e)
    {
        targetId = e.Value?.ToString() ?? "";
        directFields = DirectType is { } t
            ? ConnSchema.Seed(ConnSchema.For(t))
            : new Dictionary<string, string>();
        msg = null;
        targetFound = null;
    }

    /// <summary>Whole days until the probed certificate expires; 0 until probed.</summary>
    private int epDays => ep is { } r
        ? (int)(r.Certificate.NotAfter - DateTime.UtcNow).TotalDays
        : 0;

    /// <summary>Whether a certificate is already in inventory (by thumbprint),
    /// so a re-scan result can be flagged as known instead of looking new.</summary>
    private bool InInventory(Certificate c) =>
        !string.IsNullOrEmpty(c.Thumbprint)
        && inventoryThumbs.Contains(c.Thumbprint);

    protected override async Task OnInitializedAsync()
    {
        Lang.Changed += OnChanged;
        schedule = NetworkScanHostedService.Read(Cfg);
        schedHours = schedule.IntervalHours;
        if (schedule.Targets.Length > 0)
        {
            netTargets = schedule.Targets;
            netPorts = schedule.Ports;
        }
        await Load();
    }

    private async Task ScanNet()
    {
        netScanning = true;
        msg = null;
        netFound = null;
        netImported = false;
        try
        {
            netFound = await DiscSvc.ScanNetworkAsync(netTargets, netPorts);
            var inventory = await CertSvc.ListAsync();
            inventoryThumbs = inventory
                .Where(x => !string.IsNullOrEmpty(x.Thumbprint))
                .Select(x => x.Thumbprint)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            msg = $"{netFound.Count} {Strings.T("discovery.found")}";
        }
        catch (ArgumentException ex)
        {
            msg = ex.Message;
        }
        catch (Exception ex)
        {
            msg = Strings.T("common.error") + ": " + ex.Message;
        }
        finally
        {
            netScanning = false;
        }
    }

    private async Task ImportNet()
    {
        if (netFound is not { Count: > 0 }) return;
        importing = true;
        msg = null;
        try
        {
            var viol = CountViolations(netFound);
            var n = await DiscSvc.ImportAsync(netFound);
            netImported = true;
            msg = WithViolations(n, viol);
        }
        catch (Exception ex)
        {
            msg = Strings.T("common.error") + ": " + ex.Message;
        }
        finally
        {
            importing = false;
        }
    }

    /// <summary>Saves the background sweep schedule (interval, targets, ports)
    /// to appsettings.json, then re-reads it and audits the change.</summary>
    private async Task SaveSchedule()
    {
        msg = null;
        try
        {
            if (schedHours > 0)
            {
                // Reject unparsable targets and ports at save time.
                NetworkScanner.ExpandTargets(netTargets);
                NetworkScanner.ParsePorts(netPorts);
            }
            await AppSettingsFile.UpdateAsync(Env, Cfg, root =>
            {
                var sec = AppSettingsFile.Section(root, "Discovery:Schedule");
                sec["Targets"] = netTargets.Trim();
                sec["Ports"] = netPorts.Trim();
                sec["IntervalHours"] = Math.Clamp(schedHours, 0, 720).ToString();
            });
            schedule = NetworkScanHostedService.Read(Cfg);
            await AuditSvc.LogAsync("discovery.schedule", "Discovery",
                $"{schedule.Targets} ports={schedule.Ports} every={schedule.IntervalHours}h");
            msg = Strings.T("discovery.net.scheduleSaved");
        }
        catch (ArgumentException ex)
        {
            msg = ex.Message;
        }
        catch (Exception ex)
        {
            msg = Strings.T("common.error") + ": " + ex.Message;
        }
    }

    private void SetMode(DiscoveryMode m) { mode = m; msg = null; }

    private async Task Load()
    {
        targets = await TargetSvc.ListAsync();
        await InvokeAsync(StateHasChanged);
    }

    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>Letter grade → badge color: A/B ok, C warn, D/F error.</summary>
    private static string GradeTone(string g) => g is "A" or "B" ? "ok" : g is "C" ? "warn" : "err";

    /// <summary>Revocation state → badge color: good ok, revoked error, otherwise warn.</summary>
    private static string RevTone(string r) => r is "good" ? "ok" : r is "revoked" ? "err" : "warn";

    /// <summary>How many of the given certificates breach the configured
    /// posture policy — shown at import so a qualifying import can't pass
    /// silently.</summary>
    private int CountViolations(IEnumerable<Certificate> items)
    {
        var opts = PolicyConfig.FromConfig(Cfg);
        return items.Count(c => PolicyEngine.Evaluate(c, opts).Count > 0);
    }

    private string WithViolations(int imported, int violations) =>
        violations > 0
            ? $"{imported} {Strings.T("discovery.imported")} · {violations} {Strings.T("policy.violations")}"
            : $"{imported} {Strings.T("discovery.imported")}";

    private async Task Scan()
    {
        TargetSystem t;
        if (IsDirectScan)
        {
            var direct = DirectType;
            if (direct is null) { msg = Strings.T("common.error"); return; }
            var schema = ConnSchema.For(direct.Value);
            if (!ConnSchema.Validate(schema, directFields, out var bad))
            {
                msg = bad;
                return;
            }
            t = new TargetSystem
            {
                Name = $"direct-{direct}",
                Type = direct.Value,
                ConnectionJson = ConnSchema.Build(schema, directFields, new())
            };
        }
        else
        {
            if (!Guid.TryParse(targetId, out var tid)) { msg = Strings.T("common.error"); return; }
            t = targets!.First(x => x.Id == tid);
        }
        scanning = true;
        msg = null;
        targetFound = null;
        try
        {
            targetFound = await DiscSvc.ScanAsync(t);
            msg = $"{targetFound.Count} {Strings.T("discovery.found")}";
        }
        catch (Exception ex)
        {
            msg = Strings.T("common.error") + ": " + ex.Message;
        }
        finally { scanning = false; }
    }

    private async Task ImportTarget()
    {
        if (targetFound is null) return;
        importing = true;
        msg = null;
        try
        {
            var viol = CountViolations(targetFound);
            var n = await DiscSvc.ImportAsync(targetFound);
            msg = WithViolations(n, viol);
            targetFound = null;
        }
        catch (Exception ex)
        {
            msg = Strings.T("common.error") + ": " + ex.Message;
        }
        finally
        {
            importing = false;
        }
    }

    private async Task Probe()
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            msg = Strings.T("discovery.probeFailed");
            return;
        }
        var p = int.TryParse(port, out var n) ? n : 443;
        probing = true;
        msg = null;
        ep = null;
        epDriftKey = null;
        epImported = false;
        epTone = "muted";
        try
        {
            ep = await DiscSvc.ProbeEndpointAsync(host.Trim(), p);
            if (ep is null)
            {
                msg = Strings.T("discovery.probeFailed") + ": " + host;
                return;
            }
            // Compare against the existing inventory row with the same
            // thumbprint: none = first time seeing it, a superseded row =
            // stale, otherwise unchanged.
            var inventory = await CertSvc.ListAsync();
            var known = inventory.FirstOrDefault(x =>
                !string.IsNullOrEmpty(x.Thumbprint)
                && x.Thumbprint == ep.Certificate.Thumbprint);
            if (known is null)
            {
                epDriftKey = "discovery.drift.unknown";
                epTone = "err";
            }
            else if (known.Status == CertificateStatus.Superseded)
            {
                // A served cert whose inventory record was Superseded is
                // surfaced as Stale.
                epDriftKey = "discovery.drift.stale";
                epTone = "warn";
            }
            else
            {
                epDriftKey = "discovery.drift.ok";
                epTone = "ok";
            }
        }
        catch (Exception ex)
        {
            msg = Strings.T("discovery.probeFailed") + ": " + ex.Message;
        }
        finally
        {
            probing = false;
        }
    }

    private async Task ImportEp()
    {
        if (ep is null) return;
        importing = true;
        msg = null;
        try
        {
            var batch = new[] { ep.Certificate };
            var viol = CountViolations(batch);
            var n = await DiscSvc.ImportAsync(batch);
            epImported = true;
            msg = WithViolations(n, viol);
        }
        catch (Exception ex)
        {
            msg = Strings.T("common.error") + ": " + ex.Message;
        }
        finally
        {
            importing = false;
        }
    }

    private async Task QueryCt()
    {
        if (string.IsNullOrWhiteSpace(ctDomain))
        {
            msg = Strings.T("discovery.probeFailed");
            return;
        }
        ctQuerying = true;
        msg = null;
        ctFound = null;
        ctImported = false;
        try
        {
            ctFound = await DiscSvc.QueryCtLogAsync(ctDomain.Trim());
            msg = ctFound.Count > 0
                ? $"{ctFound.Count} {Strings.T("discovery.found")}"
                : Strings.T("discovery.noResults");
        }
        catch (Exception ex)
        {
            msg = Strings.T("common.error") + ": " + ex.Message;
        }
        finally
        {
            ctQuerying = false;
        }
    }

    private async Task ImportCt()
    {
        if (ctFound is not { Count: > 0 }) return;
        importing = true;
        msg = null;
        try
        {
            var viol = CountViolations(ctFound);
            var n = await DiscSvc.ImportAsync(ctFound);
            ctImported = true;
            msg = WithViolations(n, viol);
        }
        catch (Exception ex)
        {
            msg = Strings.T("common.error") + ": " + ex.Message;
        }
        finally
        {
            importing = false;
        }
    }

    public void Dispose() => Lang.Changed -= OnChanged;
}
