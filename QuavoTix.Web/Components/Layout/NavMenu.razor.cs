using QuavoTix.Web.Localization;
using QuavoTix.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace QuavoTix.Web.Components.Layout;

public class NavMenu : ComponentBase, IDisposable
{
    [Inject] private LanguageService Lang { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    private sealed record Item(string Href, string Icon, string LabelKey);
    private sealed record Group(string Key, string TitleKey, Item[] Items);

    // 4 top-level groups (+ the Dashboard hero panel outside every group).
    private static readonly Group[] Groups = new[]
    {
        new Group("certificates", "nav.group.certificates", new[]
        {
            new Item("certificates", "shield-lock", "nav.certificates"),
            new Item("renewals", "arrow-repeat", "nav.renewals"),
            new Item("requests", "inbox", "nav.requests"),
        }),
        new Group("infrastructure", "nav.group.infrastructure", new[]
        {
            new Item("targets", "hdd-network", "nav.targets"),
            new Item("deployments", "cloud-upload", "nav.deployments"),
            new Item("discovery", "search", "nav.discovery"),
        }),
        new Group("security", "nav.group.security", new[]
        {
            new Item("acme-accounts", "key", "nav.acmeAccounts"),
            new Item("internal-ca", "shield-check", "nav.internalCa"),
            new Item("users", "people", "nav.users"),
            new Item("profile", "person", "nav.profile"),
            new Item("settings", "gear", "nav.settings"),
        }),
        new Group("operations", "nav.group.operations", new[]
        {
            new Item("audit", "journal-text", "nav.audit"),
            new Item("reports", "clipboard-data", "nav.reports"),
            new Item("notifications", "bell", "notify.title"),
            new Item("dns-challenge", "globe", "dns.title"),
        }),
    };

    // Expanded groups, remembered in the browser (cpNavGet / cpNavSet).
    private readonly HashSet<string> expanded = new();
    private string currentPath = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"top-row navbar navbar-dark\"><a class=\"navbar-brand\" href><span class=\"brand-mark bi bi-shield-lock\" aria-hidden=\"true\"></span>\n        <span class=\"brand-text\" lang=\"en\">QuavoTix<small>Certificate Lifecycle Mgmt</small></span></a></div>\n\n<input type=\"checkbox\" title=\"Navigation menu\" class=\"navbar-toggler\">\n\n");

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "nav-scrollable");
        builder.AddAttribute(3, "onclick", "document.querySelector('.navbar-toggler').click()");
        builder.OpenElement(4, "nav");
        builder.AddAttribute(5, "class", "flex-column");

        // Dashboard hero link.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "nav-item nav-hero-item");
        builder.OpenComponent<NavLink>(8);
        builder.AddAttribute(9, "class", "nav-link nav-hero");
        builder.AddAttribute(10, "href", "");
        builder.AddAttribute(11, "Match", NavLinkMatch.All);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(13, "<span class=\"bi bi-house-door\" aria-hidden=\"true\"></span> ");
            content.AddContent(14, Strings.T("nav.dashboard"));
        }));
        builder.CloseComponent();
        builder.CloseElement();

        foreach (var group in Groups)
        {
            var isOpen = expanded.Contains(group.Key);
            var hasActive = group.Items.Any(i => i.Href == currentPath);

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "nav-group " + (isOpen ? "open" : ""));

            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "type", "button");
            builder.AddAttribute(19, "class", "nav-group-title " + (hasActive ? "has-active" : ""));
            builder.AddAttribute(20, "lang", LanguageService.Current);
            builder.AddAttribute(21, "aria-expanded", isOpen ? "true" : "false");
            builder.AddAttribute(22, "aria-controls", "nav-" + group.Key);
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleGroup(group.Key)));
            builder.AddEventStopPropagationAttribute(24, "onclick", true);
            builder.OpenElement(25, "span");
            builder.AddContent(26, Strings.T(group.TitleKey));
            builder.CloseElement();
            builder.AddMarkupContent(27, "\n                    <span class=\"nav-group-chevron bi bi-chevron-down\" aria-hidden=\"true\"></span>");
            builder.CloseElement();

            if (isOpen)
            {
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "nav-group-items");
                builder.AddAttribute(30, "id", "nav-" + group.Key);
                foreach (var item in group.Items)
                {
                    builder.OpenElement(31, "div");
                    builder.AddAttribute(32, "class", "nav-item");
                    builder.OpenComponent<NavLink>(33);
                    builder.AddAttribute(34, "class", "nav-link");
                    builder.AddAttribute(35, "href", item.Href);
                    builder.AddAttribute(36, "ChildContent", (RenderFragment)(content =>
                    {
                        content.OpenElement(37, "span");
                        content.AddAttribute(38, "class", "bi bi-" + item.Icon);
                        content.AddAttribute(39, "aria-hidden", "true");
                        content.CloseElement();
                        content.AddContent(40, " ");
                        content.AddContent(41, Strings.T(item.LabelKey));
                    }));
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Help / feedback / about links at the bottom of the menu.
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "nav-about-item");

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "nav-item");
        builder.OpenComponent<NavLink>(46);
        builder.AddAttribute(47, "class", "nav-link");
        builder.AddAttribute(48, "href", "help");
        builder.AddAttribute(49, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(50, "<span class=\"bi bi-journal-text\" aria-hidden=\"true\"></span> ");
            content.AddContent(51, Strings.T("nav.help"));
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(52, "\n            ");

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "nav-item");
        builder.OpenComponent<NavLink>(55);
        builder.AddAttribute(56, "class", "nav-link");
        builder.AddAttribute(57, "href", "feedback");
        builder.AddAttribute(58, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(59, "<span class=\"bi bi-chat-heart\" aria-hidden=\"true\"></span> ");
            content.AddContent(60, Strings.T("nav.feedback"));
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(61, "\n            ");

        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "nav-item");
        builder.OpenComponent<NavLink>(64);
        builder.AddAttribute(65, "class", "nav-link");
        builder.AddAttribute(66, "href", "about");
        builder.AddAttribute(67, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(68, "<span class=\"bi bi-info-circle\" aria-hidden=\"true\"></span> ");
            content.AddContent(69, Strings.T("nav.about"));
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement(); // nav-about-item
        builder.CloseElement(); // nav
        builder.CloseElement(); // nav-scrollable
        builder.AddMarkupContent(70, "\n\n");

        // Footer: language switch and logout.
        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "side-foot");

        builder.OpenElement(73, "button");
        builder.AddAttribute(74, "type", "button");
        builder.AddAttribute(75, "class", "lang-btn");
        builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleLang));
        builder.AddAttribute(77, "title", Strings.T("nav.language"));
        builder.AddMarkupContent(78, "<span class=\"bi bi-globe\" aria-hidden=\"true\"></span>");
        builder.OpenElement(79, "span");
        builder.AddAttribute(80, "class", "lang-code");
        builder.AddContent(81, LanguageService.Current.ToUpperInvariant());
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(82, "\n    ");

        builder.OpenElement(83, "form");
        builder.AddAttribute(84, "action", "/api/auth/logout");
        builder.AddAttribute(85, "method", "post");
        builder.AddAttribute(86, "class", "logout-form");
        builder.AddAttribute(87, "onsubmit", "cpSessionEnd()");
        builder.OpenElement(88, "button");
        builder.AddAttribute(89, "type", "submit");
        builder.AddAttribute(90, "class", "icon-btn");
        builder.AddAttribute(91, "title", Strings.T("rbac.logout"));
        builder.AddMarkupContent(92, "<span class=\"bi bi-box-arrow-right\" aria-hidden=\"true\"></span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement(); // side-foot
    }

    protected override void OnInitialized()
    {
        Lang.Changed += OnChanged;
        Nav.LocationChanged += OnLocationChanged;
        TrackLocation();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        try
        {
            var raw = await JS.InvokeAsync<string?>("cpNavGet");
            if (!string.IsNullOrEmpty(raw))
            {
                foreach (var key in raw.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    if (Groups.Any(g => g.Key == key)) expanded.Add(key);
                StateHasChanged();
            }
        }
        catch (JSException) { }
    }

    private void TrackLocation()
    {
        var rel = Nav.ToBaseRelativePath(Nav.Uri);
        currentPath = rel.Split(new[] { '?', '#' })[0].Split('/')[0].ToLowerInvariant();
        // Ensure the active route's group is expanded.
        var g = Groups.FirstOrDefault(x => x.Items.Any(i => i.Href == currentPath));
        if (g is not null) expanded.Add(g.Key);
    }

    private async Task ToggleGroup(string key)
    {
        if (!expanded.Remove(key)) expanded.Add(key);
        try { await JS.InvokeVoidAsync("cpNavSet", string.Join(",", expanded)); }
        catch (JSException) { }
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        => InvokeAsync(() => { TrackLocation(); StateHasChanged(); });

    private void ToggleLang() => Lang.Toggle();

    private void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Lang.Changed -= OnChanged;
        Nav.LocationChanged -= OnLocationChanged;
    }
}
