using QuavoTix.Web.Localization;                    // Strings.T
using QuavoTix.Web.Services;
using Microsoft.AspNetCore.Authorization;            // [Authorize]
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;                // RuntimeInformation
using static QuavoTix.Web.Services.LicenseService;  // State

namespace QuavoTix.Web.Components.Pages;

[Authorize]
[Route("/about")]
[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Razor components generate protected members for injection/lifecycle; naming style is intentionally view-consistent.")]
public class About : ComponentBase, IDisposable
{
    [Inject] private LicenseService License { get; set; } = null!;
    [Inject] private LanguageService Lang { get; set; } = null!;

    private string _version = "";
    private string _env = "";
    /// <summary>
    /// Placeholder for the first render; OnInitialized replaces it with the real status.
    /// </summary>
    private LicenseService.Status _lic = new LicenseService.Status(
        State.Free, null, null, null);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cp");
        builder.OpenElement(2, "h3");
        builder.AddContent(3, Strings.T("about.title"));
        builder.CloseElement();
        builder.AddMarkupContent(4, "\n\n");

        // System card
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "cp-card");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "cp-card-body");

        builder.OpenElement(9, "div");
        builder.OpenElement(10, "strong");
        builder.AddContent(11, Strings.T("about.app"));
        builder.AddContent(12, ":");
        builder.CloseElement();
        builder.AddContent(13, " ");
        builder.AddContent(14, Strings.T("app.title"));
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n    ");

        builder.OpenElement(16, "div");
        builder.OpenElement(17, "strong");
        builder.AddContent(18, Strings.T("about.version"));
        builder.AddContent(19, ":");
        builder.CloseElement();
        builder.AddContent(20, " ");
        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", "cp-mono");
        builder.AddContent(23, _version);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n    ");

        builder.OpenElement(25, "div");
        builder.OpenElement(26, "strong");
        builder.AddContent(27, Strings.T("about.runtime"));
        builder.AddContent(28, ":");
        builder.CloseElement();
        builder.AddContent(29, " ");
        builder.OpenElement(30, "span");
        builder.AddAttribute(31, "class", "cp-mono");
        builder.AddContent(32, RuntimeInformation.FrameworkDescription);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n    ");

        builder.OpenElement(34, "div");
        builder.OpenElement(35, "strong");
        builder.AddContent(36, Strings.T("about.os"));
        builder.AddContent(37, ":");
        builder.CloseElement();
        builder.AddContent(38, " ");
        builder.AddContent(39, RuntimeInformation.OSDescription);
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n    ");

        builder.OpenElement(41, "div");
        builder.OpenElement(42, "strong");
        builder.AddContent(43, Strings.T("about.environment"));
        builder.AddContent(44, ":");
        builder.CloseElement();
        builder.AddContent(45, " ");
        builder.AddContent(46, _env);
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n    ");

        builder.OpenElement(48, "div");
        builder.OpenElement(49, "strong");
        builder.AddContent(50, Strings.T("about.serverTime"));
        builder.AddContent(51, ":");
        builder.CloseElement();
        builder.AddContent(52, " ");
        builder.OpenElement(53, "span");
        builder.AddAttribute(54, "class", "cp-mono");
        // This is UTC at render time. It does not tick, and only changes when the page re-renders.
        builder.AddContent(55, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(56, "\n\n");

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "cp-grid cp-about-grid");

        // Vendor card
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "cp-card");
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "cp-card-body");
        builder.OpenElement(63, "h6");
        builder.AddAttribute(64, "class", "cp-sect");
        builder.AddMarkupContent(65, "<span class=\"bi bi-person-badge\"></span> ");
        builder.AddContent(66, Strings.T("about.vendor"));
        builder.CloseElement();
        builder.AddMarkupContent(67, "\n        ");
        builder.OpenElement(68, "dl");
        builder.AddAttribute(69, "class", "cp-kv");
        builder.OpenElement(70, "dt");
        builder.AddContent(71, Strings.T("about.vendorPerson"));
        builder.CloseElement();
        builder.OpenElement(72, "dd");
        // Fixed contact text that is not localised; only the labels go through Strings.T.
        builder.AddContent(73, "Jordan Q. Sample");
        builder.CloseElement();
        builder.AddMarkupContent(74, "\n            ");
        builder.OpenElement(75, "dt");
        builder.AddContent(76, Strings.T("about.phone"));
        builder.CloseElement();
        builder.OpenElement(77, "dd");
        builder.OpenElement(78, "a");
        builder.AddAttribute(79, "class", "cp-mono");
        builder.AddAttribute(80, "href", "tel:+15550100000");
        builder.AddContent(81, "0555 010 00 00");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(82, "\n            ");
        builder.OpenElement(83, "dt");
        builder.AddContent(84, Strings.T("about.email"));
        builder.CloseElement();
        builder.OpenElement(85, "dd");
        builder.OpenElement(86, "a");
        builder.AddAttribute(87, "href", "mailto:contact@vendor.example");
        builder.AddContent(88, "contact@vendor.example");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(89, "\n    ");

        // License card
        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "cp-card");
        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "cp-card-body");
        builder.OpenElement(94, "h6");
        builder.AddAttribute(95, "class", "cp-sect");
        builder.AddMarkupContent(96, "<span class=\"bi bi-award\"></span> ");
        builder.AddContent(97, Strings.T("lic.title"));
        builder.CloseElement();
        builder.AddMarkupContent(98, "\n        ");
        builder.OpenElement(99, "dl");
        builder.AddAttribute(100, "class", "cp-kv");
        builder.OpenElement(101, "dt");
        builder.AddContent(102, Strings.T("lic.state"));
        builder.CloseElement();
        builder.OpenElement(103, "dd");
        // The key is built from the enum member name. Renaming a State member needs a matching
        // "lic.state.<Name>" string.
        builder.AddContent(104, Strings.T("lic.state." + _lic.State.ToString()));
        builder.CloseElement();
        var info = _lic.License;
        // A Free status carries no license record, so the licensee and expiry rows are left out.
        if (info is not null)
        {
            builder.OpenElement(105, "dt");
            builder.AddContent(106, Strings.T("lic.licensee"));
            builder.CloseElement();
            builder.OpenElement(107, "dd");
            builder.AddContent(108, info.Licensee);
            builder.CloseElement();
            builder.AddMarkupContent(109, "\n                ");
            builder.OpenElement(110, "dt");
            builder.AddContent(111, Strings.T("lic.expires"));
            builder.CloseElement();
            builder.OpenElement(112, "dd");
            builder.AddAttribute(113, "class", "cp-mono");
            // A null expiry means no end date, and the localised "perpetual" text is shown
            // instead.
            builder.AddContent(114, info.Expires?.ToString("yyyy-MM-dd") ?? Strings.T("lic.perpetual"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(115, "\n        ");

        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "class", "cp-about-links");
        builder.OpenElement(118, "a");
        builder.AddAttribute(119, "class", "btn btn-outline-primary btn-sm");
        // Relative hrefs resolve against the <base href="/"> set in App, so they always point to
        // the site root.
        builder.AddAttribute(120, "href", "help");
        builder.AddMarkupContent(121, "<span class=\"bi bi-journal-text\"></span> ");
        builder.AddContent(122, Strings.T("nav.help"));
        builder.CloseElement();
        builder.AddMarkupContent(123, "\n            ");
        builder.OpenElement(124, "a");
        builder.AddAttribute(125, "class", "btn btn-outline-primary btn-sm");
        builder.AddAttribute(126, "href", "feedback");
        builder.AddMarkupContent(127, "<span class=\"bi bi-chat-heart\"></span> ");
        builder.AddContent(128, Strings.T("nav.feedback"));
        builder.CloseElement();
        builder.AddMarkupContent(129, "\n            ");
        builder.OpenElement(130, "a");
        builder.AddAttribute(131, "class", "btn btn-outline-primary btn-sm");
        builder.AddAttribute(132, "href", "eula");
        builder.AddMarkupContent(133, "<span class=\"bi bi-file-earmark-text\"></span> ");
        builder.AddContent(134, Strings.T("eula.title"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(135, "\n\n");

        // Feature list
        builder.OpenElement(136, "h5");
        builder.AddContent(137, Strings.T("about.features"));
        builder.CloseElement();
        builder.AddMarkupContent(138, "\n");
        builder.OpenElement(139, "div");
        builder.AddAttribute(140, "class", "cp-card");
        builder.OpenElement(141, "div");
        builder.AddAttribute(142, "class", "cp-card-body");
        builder.OpenElement(143, "ul");
        builder.AddAttribute(144, "style", "margin:0; padding-left:18px;");
        builder.OpenElement(145, "li");
        builder.AddContent(146, Strings.T("about.f.certificates"));
        builder.CloseElement();
        builder.AddMarkupContent(147, "\n        ");
        builder.OpenElement(148, "li");
        builder.AddContent(149, Strings.T("about.f.acme"));
        builder.CloseElement();
        builder.AddMarkupContent(150, "\n        ");
        builder.OpenElement(151, "li");
        builder.AddContent(152, Strings.T("about.f.internalCa"));
        builder.CloseElement();
        builder.AddMarkupContent(153, "\n        ");
        builder.OpenElement(154, "li");
        builder.AddContent(155, Strings.T("about.f.deploy"));
        builder.CloseElement();
        builder.AddMarkupContent(156, "\n        ");
        builder.OpenElement(157, "li");
        builder.AddContent(158, Strings.T("about.f.discovery"));
        builder.CloseElement();
        builder.AddMarkupContent(159, "\n        ");
        builder.OpenElement(160, "li");
        builder.AddContent(161, Strings.T("about.f.policy"));
        builder.CloseElement();
        builder.AddMarkupContent(162, "\n        ");
        builder.OpenElement(163, "li");
        builder.AddContent(164, Strings.T("about.f.notifications"));
        builder.CloseElement();
        builder.AddMarkupContent(165, "\n        ");
        builder.OpenElement(166, "li");
        builder.AddContent(167, Strings.T("about.f.api"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    // Render-once: version/runtime/env can't change on a running process - no
    // timer, no SignalR round-trip. Re-renders only on language change (the
    // "about.version" label uses the number, which is language-neutral).
    protected override void OnInitialized()
    {
        // Subscribing ties this page to a longer-lived service. Dispose must unsubscribe, or the
        // page stays referenced and keeps receiving events.
        Lang.Changed += OnChanged;
        var v = typeof(Program).Assembly.GetName().Version;
        _version = v == null ? "unknown" : $"v{v.Major}.{v.Minor}.{(v.Build > 0 ? v.Build : 0)}";
        // An unset variable falls back to "Production", which is the ASP.NET Core default
        // environment.
        _env = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production";
        _lic = License.Current();   // offline-detectable validity, read-only
    }

    /// <summary>
    /// The event can fire outside the renderer's context, so StateHasChanged is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => Lang.Changed -= OnChanged;
}
