using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using QuavoTix.Core.Services;
using QuavoTix.Web.Services;

namespace QuavoTix.Web.Components.Pages;

/// <summary>
/// The compliance and crypto-inventory report (<see cref="Compliance.Summarize"/>) over the current
/// certificates: not superseded, removed or revoked. Printable from the browser.
/// </summary>
[Authorize]
[Route("/reports")]
public partial class Reports : ComponentBase, IDisposable
{
    [Inject] private LanguageService Lang { get; set; } = default!;
    [Inject] private ICertificateService CertSvc { get; set; } = default!;
    [Inject] private IConfiguration Cfg { get; set; } = default!;

    private readonly DateTime now = DateTime.UtcNow;
    private Compliance.Summary? summary;
    private int weak;
    private List<(string Key, int Count)> checks = [];
    private List<(Certificate Cert, List<string> Findings)>? findings;

    protected override async Task OnInitializedAsync()
    {
        Lang.Changed += OnChanged;
        var policy = PolicyConfig.FromConfig(Cfg);
        var certs = (await CertSvc.ListAsync()).Where(c => c.Status is not (CertificateStatus.Revoked or CertificateStatus.Superseded or CertificateStatus.Removed)).ToList();
        var s = Compliance.Summarize(certs, policy, now);
        weak = certs.Count(c => Compliance.IsWeakKey(c) || Compliance.IsSha1(c));
        checks =
        [
            ("comp.expired", s.Expired), ("comp.expiring", s.Expiring30), ("comp.weakKey", s.WeakKey), ("comp.sha1", s.Sha1),
            ("comp.longValidity", s.LongValidity), ("comp.selfSigned", s.SelfSigned), ("reports.wildcard", s.Wildcard),
            ("reports.noOwner", s.NoOwner), ("policy.violationList", s.PolicyViolations), ("reports.keyUnknown", s.Total - s.KeyKnown),
        ];
        findings = certs.Select(c => (c, Compliance.Findings(c, policy, now))).Where(x => x.Item2.Count > 0)
            .OrderBy(x => x.c.NotAfter).ToList();
        summary = s;
    }

    private void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => Lang.Changed -= OnChanged;
}
