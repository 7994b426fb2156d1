namespace QuavoTix.Web.Components.Pages;

using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using QuavoTix.Web.Components.Shared;
using QuavoTix.Web.Localization;
using QuavoTix.Web.Services;

/// <summary>
/// The whole dashboard requires an authenticated user, and the route is the site root.
/// </summary>
[Authorize]
[Route("/")]
public class Home : ComponentBase, IDisposable
{
    [Inject] private ICertificateService CertSvc { get; set; } = default!;
    [Inject] private ITargetSystemService TargetSvc { get; set; } = default!;
    [Inject] private IDeploymentService DeploySvc { get; set; } = default!;
    [Inject] private LanguageService Lang { get; set; } = default!;

    private List<Certificate>? certs;
    private List<TargetSystem>? targets;
    private List<Deployment>? deps;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cp");
        builder.OpenElement(2, "h3");
        builder.AddContent(3, Strings.T("dashboard.title"));
        builder.CloseElement();

        // certs is the only loading signal. Once it is set, the rest of the dashboard renders even
        // if targets or deps are still missing.
        if (certs == null)
        {
            builder.OpenComponent<SkeletonRows>(4);
            builder.CloseComponent();
        }
        else
        {
            // KPI cards
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "cp-grid cp-grid-kpi");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "card cp-card cp-kpi cp-kpi-info");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "card-body cp-card-body");
            builder.OpenElement(11, "h6");
            builder.AddContent(12, Strings.T("dashboard.totalCerts"));
            builder.CloseElement();
            builder.OpenElement(13, "h2");
            builder.AddAttribute(14, "class", "cp-mono");
            builder.AddContent(15, certs.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(16, "\r\n        ");

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "card cp-card cp-kpi cp-kpi-warn");
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "card-body cp-card-body");
            builder.OpenElement(21, "h6");
            builder.AddContent(22, Strings.T("dashboard.expiring"));
            builder.CloseElement();
            builder.OpenElement(23, "h2");
            builder.AddAttribute(24, "class", "cp-mono");
            // Uses the same 0–30 day window as WarnCount and DaysClass, so this card, the legend
            // and the table highlighting agree.
            builder.AddContent(25, certs.Count(c => c.DaysRemaining >= 0 && c.DaysRemaining <= 30));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(26, "\r\n        ");

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "card cp-card cp-kpi cp-kpi-err");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "card-body cp-card-body");
            builder.OpenElement(31, "h6");
            builder.AddContent(32, Strings.T("dashboard.expired"));
            builder.CloseElement();
            builder.OpenElement(33, "h2");
            builder.AddAttribute(34, "class", "cp-mono");
            // Negative DaysRemaining is counted as expired, matching ExpiredCount.
            builder.AddContent(35, certs.Count(c => c.DaysRemaining < 0));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(36, "\r\n        ");

            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "card cp-card cp-kpi cp-kpi-ok");
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "card-body cp-card-body");
            builder.OpenElement(41, "h6");
            builder.AddContent(42, Strings.T("dashboard.targets"));
            builder.CloseElement();
            builder.OpenElement(43, "h2");
            builder.AddAttribute(44, "class", "cp-mono");
            // Shows 0 while targets has not loaded yet.
            builder.AddContent(45, targets?.Count ?? 0);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Health and timeline
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "cp-grid cp-grid-health");

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "card cp-card");
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "card-body cp-card-body");
            builder.OpenElement(52, "h6");
            builder.AddContent(53, Strings.T("home.health"));
            builder.CloseElement();
            builder.AddMarkupContent(54, "\r\n            ");
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "cp-health");
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "cp-gauge-wrap");
            builder.OpenElement(59, "svg");
            builder.AddAttribute(60, "viewBox", "0 0 120 120");
            builder.AddAttribute(61, "class", "cp-gauge " + HealthTone());
            builder.AddMarkupContent(62, "<circle class=\"cp-gauge-track\" cx=\"60\" cy=\"60\" r=\"52\"></circle>\r\n                        ");
            builder.OpenElement(63, "circle");
            builder.AddAttribute(64, "class", "cp-gauge-fill");
            builder.AddAttribute(65, "cx", "60");
            builder.AddAttribute(66, "cy", "60");
            builder.AddAttribute(67, "r", "52");
            // Scales the percentage to the gauge circle. The circumference of a circle with r=52
            // is 2π·52 ≈ 326.7, so 3.26726 is one percent of it. At 75% the dash is 245.0 and the
            // gap stays 326.7. Invariant culture keeps a dot as the decimal separator, because a
            // comma from some cultures would break the CSS value.
            var dash = (HealthPct() * 3.26726).ToString("F1", CultureInfo.InvariantCulture);
            builder.AddAttribute(68, "style", "stroke-dasharray: " + dash + " 326.7");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(69, "\r\n                    ");
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "cp-gauge-center");
            builder.OpenElement(72, "span");
            builder.AddAttribute(73, "class", "cp-mono");
            // HealthPct is computed again here. It uses the same list as the gauge dash above, so
            // the two values match.
            builder.AddContent(74, HealthPct());
            builder.CloseElement();
            builder.AddMarkupContent(75, "<small>%</small>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(76, "\r\n                ");
            builder.OpenElement(77, "ul");
            builder.AddAttribute(78, "class", "cp-health-legend");
            builder.OpenElement(79, "li");
            builder.AddMarkupContent(80, "<span class=\"dot ok\"></span>");
            builder.AddContent(81, Strings.T("home.h.ok"));
            builder.OpenElement(82, "span");
            builder.AddAttribute(83, "class", "n cp-mono");
            builder.AddContent(84, HealthyCount);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(85, "\r\n                    ");
            builder.OpenElement(86, "li");
            builder.AddMarkupContent(87, "<span class=\"dot warn\"></span>");
            builder.AddContent(88, Strings.T("home.h.warn"));
            builder.OpenElement(89, "span");
            builder.AddAttribute(90, "class", "n cp-mono");
            builder.AddContent(91, WarnCount);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(92, "\r\n                    ");
            builder.OpenElement(93, "li");
            builder.AddMarkupContent(94, "<span class=\"dot err\"></span>");
            builder.AddContent(95, Strings.T("home.tl.expired"));
            builder.OpenElement(96, "span");
            builder.AddAttribute(97, "class", "n cp-mono");
            builder.AddContent(98, ExpiredCount);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(99, "\r\n        ");

            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "card cp-card");
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "card-body cp-card-body");
            builder.OpenElement(104, "h6");
            builder.AddContent(105, Strings.T("home.timeline"));
            builder.CloseElement();
            foreach (var bucket in Buckets())
            {
                // Sequence numbers inside the loop are the same fixed numbers on every iteration.
                // The diff relies on them being constant in the source, so they must not be
                // computed from the loop index.
                builder.OpenElement(106, "div");
                builder.AddAttribute(107, "class", "cp-timeline-row");
                builder.OpenElement(108, "span");
                builder.AddAttribute(109, "class", "cp-timeline-label");
                builder.AddContent(110, Strings.T(bucket.LabelKey));
                builder.CloseElement();
                builder.AddMarkupContent(111, "\r\n                    ");
                builder.OpenElement(112, "div");
                builder.AddAttribute(113, "class", "cp-timeline-track");
                builder.OpenElement(114, "div");
                builder.AddAttribute(115, "class", "cp-timeline-bar " + bucket.Kind);
                builder.AddAttribute(116, "style", "width:" + bucket.Pct + "%");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(117, "\r\n                    ");
                builder.OpenElement(118, "span");
                builder.AddAttribute(119, "class", "cp-mono cp-timeline-count");
                builder.AddContent(120, bucket.Count);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Upcoming expiries
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "card cp-card");
            builder.AddAttribute(123, "style", "margin-top:18px;");
            builder.OpenElement(124, "div");
            builder.AddAttribute(125, "class", "card-body cp-card-body");
            builder.OpenElement(126, "h6");
            builder.AddContent(127, Strings.T("dashboard.upcoming"));
            builder.CloseElement();
            builder.AddMarkupContent(128, "\r\n            ");
            builder.OpenElement(129, "table");
            builder.AddAttribute(130, "class", "cp-table");
            builder.OpenElement(131, "thead");
            builder.OpenElement(132, "tr");
            builder.OpenElement(133, "th");
            builder.AddContent(134, Strings.T("common.name"));
            builder.CloseElement();
            builder.OpenElement(135, "th");
            builder.AddContent(136, Strings.T("common.subject"));
            builder.CloseElement();
            builder.OpenElement(137, "th");
            builder.AddContent(138, Strings.T("certs.expires"));
            builder.CloseElement();
            builder.OpenElement(139, "th");
            builder.AddContent(140, Strings.T("certs.daysLeft"));
            builder.CloseElement();
            builder.OpenElement(141, "th");
            builder.AddContent(142, Strings.T("common.status"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(143, "\r\n                ");
            builder.OpenElement(144, "tbody");
            // Sorting ascending by NotAfter puts already expired certificates at the top, ahead of
            // the ones that are about to expire.
            foreach (var cert in certs.OrderBy(c => c.NotAfter).Take(10))
            {
                builder.OpenElement(145, "tr");
                builder.OpenElement(146, "td");
                builder.AddContent(147, cert.Name);
                builder.CloseElement();
                builder.OpenElement(148, "td");
                builder.AddContent(149, cert.Subject);
                builder.CloseElement();
                builder.AddMarkupContent(150, "\r\n                        ");
                builder.OpenElement(151, "td");
                builder.AddAttribute(152, "class", "cp-mono");
                builder.AddContent(153, cert.NotAfter.ToString("yyyy-MM-dd"));
                builder.CloseElement();
                builder.AddMarkupContent(154, "\r\n                        ");
                builder.OpenElement(155, "td");
                builder.AddAttribute(156, "class", "cp-mono " + DaysClass(cert.DaysRemaining));
                builder.AddContent(157, cert.DaysRemaining);
                builder.CloseElement();
                builder.OpenElement(158, "td");
                builder.OpenComponent<CertBadge>(159);
                builder.AddComponentParameter(160, "Value", cert.Status);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Recent deployments
            builder.OpenElement(161, "div");
            builder.AddAttribute(162, "class", "card cp-card");
            builder.AddAttribute(163, "style", "margin-top:18px;");
            builder.OpenElement(164, "div");
            builder.AddAttribute(165, "class", "card-body cp-card-body");
            builder.OpenElement(166, "h6");
            builder.AddContent(167, Strings.T("dashboard.recentDeployments"));
            builder.CloseElement();
            // Until deployments load, only the card heading is shown.
            if (deps != null)
            {
                builder.OpenElement(168, "table");
                builder.AddAttribute(169, "class", "cp-table");
                builder.OpenElement(170, "thead");
                builder.OpenElement(171, "tr");
                builder.OpenElement(172, "th");
                builder.AddContent(173, Strings.T("common.name"));
                builder.CloseElement();
                builder.OpenElement(174, "th");
                builder.AddContent(175, Strings.T("dashboard.targets"));
                builder.CloseElement();
                builder.OpenElement(176, "th");
                builder.AddContent(177, Strings.T("common.status"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(178, "\r\n                    ");
                builder.OpenElement(179, "tbody");
                // The newest five deployments, by CreatedAt.
                foreach (var dep in deps.OrderByDescending(d => d.CreatedAt).Take(5))
                {
                    builder.OpenElement(180, "tr");
                    builder.OpenElement(181, "td");
                    // A deployment without a loaded Certificate or TargetSystem renders an empty
                    // cell instead of failing.
                    builder.AddContent(182, dep.Certificate?.Name);
                    builder.CloseElement();
                    builder.OpenElement(183, "td");
                    builder.AddContent(184, dep.TargetSystem?.Name);
                    builder.CloseElement();
                    builder.OpenElement(185, "td");
                    builder.OpenComponent<DeployBadge>(186);
                    builder.AddComponentParameter(187, "Value", dep.Status);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        Lang.Changed += OnChanged;
        // The first render runs while Load is awaited, so it shows the skeleton while certs is
        // still null. An exception from Load reaches the renderer.
        await Load();
    }

    private async Task Load()
    {
        // Removed and Scheduled certificates are dropped here, so every count, the gauge, the
        // timeline and the upcoming table use only the remaining certificates.
        certs = (await CertSvc.ListAsync())
            .Where(c => c.Status != QuavoTix.Core.Enums.CertificateStatus.Removed && c.Status != QuavoTix.Core.Enums.CertificateStatus.Scheduled)
            .ToList();
        // certs is assigned before targets and deps. A render that happens in between, such as one
        // after a language change, can show certificate figures while targets and deps are still
        // null. This is why the code uses targets?.Count ?? 0 and the deps != null guard.
        targets = await TargetSvc.ListAsync();
        deps = await DeploySvc.ListAsync();
        // The re-render is marshalled through the component's dispatcher, because the continuation
        // after the awaits is not guaranteed to run on the renderer's context.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// A language change only triggers a re-render, so every label from Strings.T is read again in
    /// the new language. No data is reloaded.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(StateHasChanged);

    // Distribution by bucket: label key (i18n), fill colour, count, % of the bar.
    private IEnumerable<(string LabelKey, string Kind, int Count, int Pct)> Buckets()
    {
        var all = certs ?? new List<Certificate>();
        // The day ranges are contiguous over whole days (<0, 0–7, 8–30, 31–60, 61–90, ≥91), so
        // every certificate lands in exactly one bucket and the counts add up to the total. The
        // two "err" rows split what the KPI cards treat as expired and expiring.
        var rows = new List<(string LabelKey, string Kind, int Count)>
        {
            ("home.tl.expired", "err",  all.Count(c => c.DaysRemaining < 0)),
            ("home.tl.7",       "err",  all.Count(c => c.DaysRemaining >= 0 && c.DaysRemaining <= 7)),
            ("home.tl.30",      "warn", all.Count(c => c.DaysRemaining >= 8 && c.DaysRemaining <= 30)),
            ("home.tl.60",      "info", all.Count(c => c.DaysRemaining >= 31 && c.DaysRemaining <= 60)),
            ("home.tl.90",      "info", all.Count(c => c.DaysRemaining >= 61 && c.DaysRemaining <= 90)),
            ("home.tl.later",   "ok",   all.Count(c => c.DaysRemaining >= 91))
        };
        // Bars are scaled to the largest bucket, not to the total, so the biggest bucket always
        // fills the track. With counts 4 and 2 the widths are 100% and 50%. The floor of 1 avoids
        // dividing by zero when every bucket is empty, and all bars then get 0%.
        var max = Math.Max(1, rows.Max(r => r.Count));
        return rows.Select(r => (r.LabelKey, r.Kind, r.Count, (int)Math.Round(r.Count * 100.0 / max)));
    }

    /// <summary>
    /// The thresholds match the KPI cards: below 0 is expired, 0–30 is expiring, and anything above
    /// 30 gets no class.
    /// </summary>
    private static string DaysClass(int days) => days < 0 ? "cp-days-err" : (days <= 30 ? "cp-days-warn" : "");

    // Health: the share of certificates above the expiry warning threshold (30 days) — they
    // still serve, with no immediate risk.
    private int HealthyCount => certs?.Count(c => c.DaysRemaining > 30) ?? 0;
    private int WarnCount => certs?.Count(c => c.DaysRemaining >= 0 && c.DaysRemaining <= 30) ?? 0;
    private int ExpiredCount => certs?.Count(c => c.DaysRemaining < 0) ?? 0;

    private int HealthPct()
    {
        var total = certs?.Count ?? 0;
        // With no certificates the gauge shows 100%, and HealthTone then reports "ok".
        if (total == 0) { return 100; }
        // Certificates expiring within 30 days count as half healthy and expired ones count as
        // zero. For example, 10 certificates with 6 healthy, 2 expiring and 2 expired give 6 + 1 =
        // 7, which is 70%.
        var healthy = HealthyCount + WarnCount * 0.5;
        return (int)Math.Round(healthy * 100.0 / total);
    }

    private string HealthTone()
    {
        var pct = HealthPct();
        // A score of 80 or more is "ok", 50–79 is "warn", and below 50 is "err". The empty-list
        // case scores 100 and falls under "ok".
        return pct >= 80 ? "ok" : (pct >= 50 ? "warn" : "err");
    }

    /// <summary>
    /// Unsubscribing stops LanguageService from holding a reference to this component and calling
    /// StateHasChanged on it after it has been disposed.
    /// </summary>
    public void Dispose() => Lang.Changed -= OnChanged;
}
