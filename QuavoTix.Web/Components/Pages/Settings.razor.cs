using System.Globalization;
using System.Text.Json.Nodes;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using QuavoTix.Core.Services;
using QuavoTix.Infrastructure.Data;
using QuavoTix.Infrastructure.Services;
using QuavoTix.Web.Components.Shared;
using QuavoTix.Web.Localization;
using QuavoTix.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using Npgsql.EntityFrameworkCore.PostgreSQL;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace QuavoTix.Web.Components.Pages;

[Authorize(Roles = "Admin")]
[Route("/settings")]
public class Settings : ComponentBase, IDisposable
{
    /// <summary>
    /// Each preset sets only the maximum validity in days. The label key supplies the tooltip text.
    /// </summary>
    private static readonly (int Days, string LabelKey)[] PolicyPresets =
    {
        (398, "policy.preset.398"), (200, "policy.preset.200"), (100, "policy.preset.100"), (47, "policy.preset.47"),
    };

    /// <summary>
    /// Preset idle timeouts in minutes. All of them lie inside the accepted 5..720 range.
    /// </summary>
    private static readonly int[] IdlePresets = { 15, 30, 60, 120 };

    [Inject] private QuavoTixDbContext Db { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private LanguageService Lang { get; set; } = default!;
    [Inject] private IWebHostEnvironment Env { get; set; } = default!;
    [Inject] private IAuditService AuditSvc { get; set; } = default!;
    [Inject] private INotificationService NotifySvc { get; set; } = default!;
    [Inject] private ICertificateService CertSvc { get; set; } = default!;
    [Inject] private IInternalCaService CaSvc { get; set; } = default!;
    [Inject] private IConfiguration Cfg { get; set; } = default!;

    /// <summary>
    /// Outcome of the key backup/restore form post, passed back in the query string
    /// together with the number of restored keys.
    /// </summary>
    [SupplyParameterFromQuery(Name = "keys")]
    public string? KeysResult { get; set; }

    [SupplyParameterFromQuery(Name = "n")]
    public int KeysCount { get; set; }

    [SupplyParameterFromQuery(Name = "db")]
    public string? DbResult { get; set; }

    /// <summary>
    /// Any provider name other than "Postgres" (case-insensitive) counts as Sqlite, so an unknown
    /// or empty setting still enables the Sqlite-only backup and restore forms.
    /// </summary>
    private bool currentIsSqlite => !currentProvider.Equals("Postgres", StringComparison.OrdinalIgnoreCase);

    [SupplyParameterFromQuery(Name = "tab")]
    public string? TabParam { get; set; }

    // ==================== Tabs ====================
    private static readonly (string Key, string Icon)[] Tabs =
    {
        ("general", "palette"),       // design
        ("policy", "shield-check"),   // Policy
        ("security", "key"),          // Guvenlik — key backup + session
        ("integrations", "plug"),     // Entegrasyonlar
        ("license", "award"),         // Lisans
        ("updates", "cloud-arrow-down"), // Surum
        ("system", "hdd-stack"),      // Sistem — db + storage + api
    };
    private string tab = "general";
    private string? msg;

    private void SelectTab(string key)
    {
        tab = key;
        msg = null;
    }

    // ==================== Policy ====================
    private string msgTone = "info";
    private int polMin;
    private int polMax;
    private bool polRequireOwner;
    private bool savingPolicy;
    private readonly HashSet<string> selectedCas = new(StringComparer.OrdinalIgnoreCase);
    private List<(string Match, string Label, bool Inventory)> caOptions = new();
    private string customCa = "";

    /// <summary>
    /// Toggling works on the match string, not the label, so two labels with the same match share
    /// one state.
    /// </summary>
    private void ToggleCa(string match)
    {
        // HashSet.Remove returns false when the entry was absent, so one call toggles. The set
        // ignores case, so "R3" and "r3" are the same issuer.
        if (!selectedCas.Remove(match)) selectedCas.Add(match);
    }

    /// <summary>
    /// Catalogue matches are compared exactly here, while selection uses case-insensitive matching.
    /// </summary>
    private static bool IsKnownCa(string match) => CaCatalog.Known.Any(k => k.Match == match);

    private RenderFragment CaItem(string match, string label, string? tag = null) => builder =>
    {
        var on = selectedCas.Contains(match);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "cp-ca-item " + (on ? "on" : ""));
        builder.AddAttribute(2, "title", match);
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", "checkbox");
        builder.AddAttribute(5, "class", "form-check-input");
        builder.AddAttribute(6, "checked", on);
        builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleCa(match)));
        builder.CloseElement();
        builder.AddMarkupContent(8, " ");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "cp-ca-name");
        builder.AddContent(11, label);
        builder.CloseElement();
        if (tag is not null)
        {
            builder.OpenElement(12, "small");
            builder.AddAttribute(13, "class", "cp-ca-tag");
            builder.AddContent(14, tag);
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    private void AddCustomCa()
    {
        // Whitespace-only input is ignored, and a value already in the list is not added again.
        var v = customCa.Trim();
        if (v.Length == 0) return;
        selectedCas.Add(v);
        if (!caOptions.Any(o => o.Match.Equals(v, StringComparison.OrdinalIgnoreCase)))
            caOptions.Add((v, v, false)); // shown as a one-off chip until saved
        customCa = "";
    }

    // ==================== API key ====================
    private bool apiConfigured => ApiKeys.IsEnabled(Cfg);
    private string? newApiKey;   // shown once, right after generation
    private bool apiCopied;

    private async Task GenerateApiKey()
    {
        msg = null;
        var key = ApiKeys.Generate();
        // The hash is written before the plain key is kept. If the write fails, newApiKey stays
        // unset, so a key that was never stored is never shown.
        var written = await WriteApiConfig(ApiKeys.Hash(key), "api.key.rotate");
        if (!written) return;
        newApiKey = key;
        apiCopied = false;
    }

    private async Task DisableApi()
    {
        msg = null;
        var written = await WriteApiConfig(null, "api.key.disable");
        // The shown key is cleared only when the config write succeeded. On failure it stays on
        // screen next to the error message.
        if (written) newApiKey = null;
    }

    private async Task<bool> WriteApiConfig(string? hash, string auditAction)
    {
        try
        {
            // This rewrites the whole appsettings.json. Other sections survive the parse and
            // serialise round trip, but the file must be strict JSON: comments or trailing commas
            // make JsonNode.Parse throw, and the catch below reports that error.
            var path = Path.Combine(Env.ContentRootPath, "appsettings.json");
            var root = JsonNode.Parse(await File.ReadAllTextAsync(path))!.AsObject();
            ApiKeys.WriteTo(root, hash);
            await File.WriteAllTextAsync(path, root.ToJsonString(
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
                new System.Text.UTF8Encoding(false));
            // The running configuration must reflect the change at once.
            (Cfg as IConfigurationRoot)?.Reload();
            // The audit detail names only the outcome, never the key or its hash.
            await AuditSvc.LogAsync(auditAction, nameof(Settings), hash is null ? "disabled" : "new key");
            return true;
        }
        catch (Exception ex)
        {
            msgTone = "err";
            msg = Strings.T("common.error") + ": " + ex.Message;
            return false;
        }
    }

    private async Task CopyApiKey()
    {
        if (newApiKey is null) return;
        // Clipboard access can be refused by the browser, for example outside a secure context.
        // The error is ignored and apiCopied stays false, so the button keeps its copy label.
        try { await JS.InvokeVoidAsync("navigator.clipboard.writeText", newApiKey); apiCopied = true; }
        catch (JSException) { }
    }

    // ==================== Session ====================
    private int idleMinutes;
    private int maxHours;
    private bool savingSession;

    // ==================== System ====================
    private List<JobState> jobs = new();
    private bool testing;
    private bool saving;
    private bool caConfigured;
    private string testEmail = "";

    private string currentProvider = "Sqlite";
    private string dbProvider = "Sqlite";
    private string connStr = "";
    private string curTheme = "auto";
    private string curAccent = "blue";
    private string curMotion = "on";
    protected override async Task OnInitializedAsync()
    {
        Lang.Changed += OnChanged;
        // A missing Database:Provider setting falls back to Sqlite, matching the field defaults.
        currentProvider = Cfg["Database:Provider"] ?? "Sqlite";
        dbProvider = currentProvider;
        // Connection strings are looked up under the provider name, e.g.
        // ConnectionStrings:Postgres. If none is set, the built-in default for that provider fills
        // the box.
        connStr = Cfg.GetConnectionString(dbProvider) ?? DefaultConn(dbProvider);
        caConfigured = await CaSvc.IsConfiguredAsync();
        idleMinutes = SessionTimeout.Minutes(Cfg);
        // Job states are read once, when the page is set up. The lease and last-run columns show
        // that snapshot until the page is reloaded.
        jobs = await Db.JobStates.AsNoTracking().OrderBy(j => j.Name).ToListAsync();
        maxHours = SessionTimeout.LifetimeHours(Cfg);

        var pol = PolicyConfig.FromConfig(Cfg);
        polMin = pol.MinValidityDays;
        polMax = pol.MaxValidityDays;
        polRequireOwner = pol.RequireOwner;
        foreach (var c in pol.AllowedIssuers) selectedCas.Add(c);

        var certs = await CertSvc.ListAsync();
        caOptions = CaCatalog.Options(certs.Select(c => c.Issuer), selectedCas);

        // Open on the tab the operator came from — after a key backup/restore that is the
        // security tab, otherwise the key restore would look like it had not worked.
        tab = !string.IsNullOrEmpty(KeysResult) ? "security"
            : Tabs.Any(t => t.Key == TabParam) ? TabParam! : "general";
    }

    private async Task SaveSession()
    {
        msg = null;
        // The range numbers in these messages must match the min and max of the number inputs in
        // RenderSecurity (5..720 minutes, 1..24 hours).
        if (!SessionTimeout.IsValid(idleMinutes)) { msgTone = "err"; msg = string.Format(Strings.T("session.err.range"), SessionTimeout.MinMinutes, SessionTimeout.MaxMinutes); return; }
        if (!SessionTimeout.IsValidHours(maxHours)) { msgTone = "err"; msg = string.Format(Strings.T("session.err.hours"), SessionTimeout.MinHours, SessionTimeout.MaxHours); return; }
        savingSession = true;
        try
        {
            var path = Path.Combine(Env.ContentRootPath, "appsettings.json");
            var root = JsonNode.Parse(await File.ReadAllTextAsync(path))!.AsObject();
            SessionTimeout.WriteTo(root, idleMinutes, maxHours);
            await File.WriteAllTextAsync(path, root.ToJsonString(
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
                new System.Text.UTF8Encoding(false));
            (Cfg as IConfigurationRoot)?.Reload();
            await AuditSvc.LogAsync("settings.session", nameof(Settings), $"idle={idleMinutes}m max={maxHours}h");
            // This restarts the browser-side idle timer with the new value. A JS failure is
            // ignored because the file is already saved.
            try { await JS.InvokeVoidAsync("cpSessionStart", idleMinutes); } catch (JSException) { }
            msgTone = "info"; msg = Strings.T("session.saved");
        }
        catch (Exception ex) { msgTone = "err"; msg = Strings.T("common.error") + ": " + ex.Message; }
        finally { savingSession = false; }
    }

    // ==================== Certificate policy ====================
    private async Task SavePolicy()
    {
        msg = null;
        var cfg = new PolicyOptions
        {
            MinValidityDays = polMin,
            MaxValidityDays = polMax,
            AllowedIssuers = caOptions.Select(d => d.Match).Where(selectedCas.Contains).ToList(),
            RequireOwner = polRequireOwner,
        };
        var err = PolicyConfig.Validate(cfg);
        if (err is not null) { msgTone = "err"; msg = Strings.T(err); return; }

        savingPolicy = true;
        try
        {
            var path = Path.Combine(Env.ContentRootPath, "appsettings.json");
            var root = JsonNode.Parse(await File.ReadAllTextAsync(path))!.AsObject();
            PolicyConfig.WriteTo(root, cfg);
            await File.WriteAllTextAsync(path, root.ToJsonString(
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
                new System.Text.UTF8Encoding(false));
            (Cfg as IConfigurationRoot)?.Reload();
            // The audit line lists the issuers too, e.g. "min=1 max=398 issuers=[A,B] owner=True".
            // An empty list shows as "issuers=[]".
            await AuditSvc.LogAsync("settings.policy", nameof(Settings),
                $"min={cfg.MinValidityDays} max={cfg.MaxValidityDays} issuers=[{string.Join(",", cfg.AllowedIssuers)}] owner={cfg.RequireOwner}");
            msgTone = "info"; msg = Strings.T("policy.saved");
        }
        catch (Exception ex) { msgTone = "err"; msg = Strings.T("common.error") + ": " + ex.Message; }
        finally { savingPolicy = false; }
    }

    /// <summary>
    /// JS interop is only possible once the component is live in the browser, so the design state
    /// is read after the first render. StateHasChanged is needed because OnAfterRenderAsync does
    /// not re-render by itself.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                var s = await JS.InvokeAsync<DesignState>("cpGetState");
                // Until this runs, the theme buttons show the DesignState defaults. If the call
                // fails, those defaults stay highlighted.
                curTheme = s.Theme; curAccent = s.Accent; curMotion = s.Motion;
                StateHasChanged();
            }
            catch (JSException) { }
        }
    }

    /// <summary>
    /// The field is set before the JS call, so the button becomes active even while the browser
    /// applies the change.
    /// </summary>
    private async Task SetTheme(string v) { curTheme = v; await JS.InvokeVoidAsync("cpSetTheme", v); }
    private async Task SetAccent(string v) { curAccent = v; await JS.InvokeVoidAsync("cpSetAccent", v); }
    private async Task SetMotion(string v) { curMotion = v; await JS.InvokeVoidAsync("cpSetMotion", v); }

    /// <summary>
    /// Lang.Changed can be raised outside this component's renderer context. InvokeAsync marshals
    /// the re-render back onto it. The handler is removed in Dispose.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    internal static string DefaultConn(string p) => p.Equals("Postgres", StringComparison.OrdinalIgnoreCase)
        ? "Host=localhost;Port=5432;Database=quavotix;Username=postgres;Password=postgres"
        : "Data Source=quavotix.db";

    private void OnProviderChanged(ChangeEventArgs e)
    {
        // Switching providers replaces the connection string box with the configured or default
        // string for the new provider, which discards unsaved edits.
        dbProvider = e.Value?.ToString() ?? "Sqlite";
        connStr = Cfg.GetConnectionString(dbProvider) ?? DefaultConn(dbProvider);
        msg = null;
    }

    private async Task TestDb()
    {
        testing = true; msg = null;
        try
        {
            var b = new DbContextOptionsBuilder<QuavoTixDbContext>();
            if (dbProvider.Equals("Postgres", StringComparison.OrdinalIgnoreCase)) b.UseNpgsql(connStr);
            else b.UseSqlite(connStr);
            // The context is built from the form's provider and connection string rather than
            // taken from DI, so the test targets what is typed, not the running database. The
            // using statement disposes it.
            using var db = new QuavoTixDbContext(b.Options, null, null);
            // CanConnectAsync can return false instead of throwing, so both the false result and
            // the catch report a failure.
            var ok = await db.Database.CanConnectAsync();
            msgTone = ok ? "info" : "err";
            msg = ok ? Strings.T("settings.connOk") + " (" + dbProvider + ")" : Strings.T("settings.connFail");
        }
        catch (Exception ex) { msgTone = "err"; msg = Strings.T("settings.connFail") + ": " + ex.Message; }
        finally { testing = false; }
    }

    private async Task SaveDb()
    {
        saving = true; msg = null;
        try
        {
            var path = Path.Combine(Env.ContentRootPath, "appsettings.json");
            var root = JsonNode.Parse(await File.ReadAllTextAsync(path))!.AsObject();
            // Both Database and ConnectionStrings must already exist as objects in the file.
            // Otherwise the null-forgiving access throws, and the error is shown through the
            // catch.
            root["Database"]!["Provider"] = dbProvider;
            root["ConnectionStrings"]!.AsObject()[dbProvider] = connStr;
            await File.WriteAllTextAsync(path, root.ToJsonString(
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
                new System.Text.UTF8Encoding(false));
            await AuditSvc.LogAsync("settings.db", nameof(Settings), currentProvider + " -> " + dbProvider);
            // Only the displayed provider changes here. The running context keeps its database
            // until restart, as the savedRestart message tells the operator.
            currentProvider = dbProvider;
            msgTone = "info"; msg = Strings.T("settings.savedRestart") + " (" + dbProvider + ")";
        }
        catch (Exception ex) { msgTone = "err"; msg = Strings.T("common.error") + ": " + ex.Message; }
        finally { saving = false; }
    }

    private async Task EnsureCa()
    {
        try
        {
            await CaSvc.EnsureCaAsync();
            caConfigured = true;
            msgTone = "info";
            msg = Strings.T("common.success");
        }
        catch (Exception ex) { msgTone = "err"; msg = Strings.T("common.error") + ": " + ex.Message; }
    }

    private async Task TestEmail()
    {
        try { await NotifySvc.SendEmailAsync(testEmail, "QuavoTix test", "Test notification"); msgTone = "info"; msg = Strings.T("common.success"); }
        catch (Exception ex) { msgTone = "err"; msg = Strings.T("common.error") + ": " + ex.Message; }
    }

    public void Dispose() => Lang.Changed -= OnChanged;

    // ==================== Layout ====================
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cp cp-settings");
        TextElement(builder, 2, "h3", null, Strings.T("settings.title"));

        builder.OpenElement(3, "nav");
        builder.AddAttribute(4, "class", "cp-tabs");
        builder.AddAttribute(5, "role", "tablist");
        foreach (var (key, icon) in Tabs)
        {
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "type", "button");
            builder.AddAttribute(8, "role", "tab");
            builder.AddAttribute(9, "aria-selected", tab == key);
            builder.AddAttribute(10, "class", "cp-tab " + (tab == key ? "active" : ""));
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTab(key)));
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "bi bi-" + icon);
            builder.AddAttribute(14, "aria-hidden", "true");
            builder.CloseElement();
            builder.AddContent(15, " ");
            builder.AddContent(16, Strings.T("settings.tab." + key));
            builder.CloseElement();
        }
        builder.CloseElement();

        if (!string.IsNullOrEmpty(msg))
            TextElement(builder, 17, "div", "alert " + (msgTone == "err" ? "alert-danger" : "alert-info"), msg);

        // The default branch covers "system" and any other value, so tab never renders an empty
        // page.
        switch (tab)
        {
            case "general":
                // Each tab gets its own region so its helpers can restart sequence numbers at 0
                // without clashing with the tab bar.
                builder.OpenRegion(18);
                RenderGeneral(builder);
                builder.CloseRegion();
                break;
            case "policy":
                builder.OpenRegion(19);
                RenderPolicy(builder);
                builder.CloseRegion();
                break;
            case "security":
                builder.OpenRegion(20);
                RenderSecurity(builder);
                builder.CloseRegion();
                break;
            case "license":
                builder.OpenComponent<LicenseCard>(21);
                builder.CloseComponent();
                break;
            case "updates":
                builder.OpenComponent<UpdateCard>(22);
                builder.CloseComponent();
                break;
            case "integrations":
                builder.OpenRegion(23);
                RenderIntegrations(builder);
                builder.CloseRegion();
                break;
            default:
                builder.OpenRegion(24);
                RenderSystem(builder);
                builder.CloseRegion();
                break;
        }

        builder.CloseElement();
    }

    private void RenderGeneral(RenderTreeBuilder builder)
    {
        // OpenCard uses sequence numbers 0..3, so the next free number is 4. The same gap of four
        // follows every OpenCard call below.
        OpenCard(builder, 0, "cp-card");
        Section(builder, 4, "settings.design");

        TextElement(builder, 5, "label", "form-label", Strings.T("settings.theme"));
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "cp-theme-row");
        ChoiceButton(builder, 8, curTheme == "auto", "auto", "settings.themeAuto", () => SetTheme("auto"));
        builder.AddMarkupContent(9, " ");
        ChoiceButton(builder, 10, curTheme == "light", "light", "settings.themeLight", () => SetTheme("light"));
        builder.AddMarkupContent(11, " ");
        ChoiceButton(builder, 12, curTheme == "dark", "dark", "settings.themeDark", () => SetTheme("dark"));
        builder.CloseElement();

        TextElement(builder, 13, "label", "form-label", Strings.T("settings.accent"));
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "cp-theme-row");
        ChoiceButton(builder, 16, curAccent == "blue", "blue", "settings.accentBlue", () => SetAccent("blue"));
        builder.AddMarkupContent(17, " ");
        ChoiceButton(builder, 18, curAccent == "violet", "violet", "settings.accentViolet", () => SetAccent("violet"));
        builder.AddMarkupContent(19, " ");
        ChoiceButton(builder, 20, curAccent == "teal", "teal", "settings.accentTeal", () => SetAccent("teal"));
        builder.AddMarkupContent(21, " ");
        ChoiceButton(builder, 22, curAccent == "pink", "pink", "settings.accentPink", () => SetAccent("pink"));
        builder.CloseElement();

        TextElement(builder, 23, "label", "form-label", Strings.T("settings.motion"));
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "cp-theme-row");
        ChoiceButton(builder, 26, curMotion == "on", null, "settings.motionOn", () => SetMotion("on"));
        builder.AddMarkupContent(27, " ");
        ChoiceButton(builder, 28, curMotion == "off", null, "settings.motionOff", () => SetMotion("off"));
        builder.CloseElement();

        TextElement(builder, 29, "p", "cp-hint mb-0", Strings.T("settings.designNote"));
        CloseCard(builder);
    }

    private void RenderPolicy(RenderTreeBuilder builder)
    {
        OpenCard(builder, 0, "cp-card cp-settings-row");
        Section(builder, 4, "policy.validity");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "cp-validity");

        builder.OpenElement(7, "div");
        TextElement(builder, 8, "label", "form-label", Strings.T("policy.minValidityLbl"));
        // The minimum has no upper bound in the input. Checks between minimum and maximum are left
        // to PolicyConfig.Validate.
        NumberInput(builder, 9, "1", null, polMin, value => polMin = value);
        builder.CloseElement();

        builder.OpenElement(10, "div");
        TextElement(builder, 11, "label", "form-label", Strings.T("policy.maxValidityLbl"));
        NumberInput(builder, 12, "1", "3650", polMax, value => polMax = value);
        builder.CloseElement();

        builder.OpenElement(13, "div");
        TextElement(builder, 14, "label", "form-label", Strings.T("policy.presets"));
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "cp-chips");
        foreach (var (days, labelKey) in PolicyPresets)
        {
            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "type", "button");
            // A preset chip is highlighted whenever the maximum equals its day count, including
            // when that value was typed in by hand.
            builder.AddAttribute(19, "class", "cp-chip " + (polMax == days ? "on" : ""));
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => polMax = days));
            builder.AddAttribute(21, "title", Strings.T(labelKey));
            builder.AddContent(22, days);
            builder.AddContent(23, " ");
            builder.AddContent(24, Strings.T("policy.days"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "form-check cp-validity-owner");
        builder.OpenElement(27, "input");
        builder.AddAttribute(28, "class", "form-check-input");
        builder.AddAttribute(29, "type", "checkbox");
        builder.AddAttribute(30, "id", "polOwner");
        builder.AddAttribute(31, "checked", BindConverter.FormatValue(polRequireOwner));
        // CreateBinder together with SetUpdatesAttributeName gives the same two-way binding that
        // @bind produces for a checkbox.
        builder.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => polRequireOwner = value, polRequireOwner));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(33, " ");
        builder.OpenElement(34, "label");
        builder.AddAttribute(35, "class", "form-check-label");
        builder.AddAttribute(36, "for", "polOwner");
        builder.AddContent(37, Strings.T("policy.requireOwner"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        CloseCard(builder);

        OpenCard(builder, 38, "cp-card cp-settings-row");
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "cp-ca-head");
        Section(builder, 44, "policy.allowedIssuers", cssClass: "cp-sect mb-0");
        builder.AddMarkupContent(45, " ");
        // An empty selection means no issuer restriction, which is why the badge then shows the
        // "all" label instead of a count.
        TextElement(builder, 46, "span", "cp-badge " + (selectedCas.Count == 0 ? "cp-badge-muted" : "cp-badge-info"),
            selectedCas.Count == 0 ? Strings.T("policy.caAll") : $"{selectedCas.Count} {Strings.T("policy.caSelected")}");
        builder.AddMarkupContent(47, " ");
        builder.OpenElement(48, "button");
        builder.AddAttribute(49, "type", "button");
        builder.AddAttribute(50, "class", "btn btn-sm btn-link ms-auto");
        builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => selectedCas.Clear()));
        builder.AddAttribute(52, "disabled", selectedCas.Count == 0);
        builder.AddContent(53, Strings.T("policy.caClear"));
        builder.CloseElement();
        builder.CloseElement();

        TextElement(builder, 54, "div", "cp-ca-group", Strings.T("policy.caPublic"));
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "cp-ca-grid");
        // Catalogue issuers are listed first. Issuers found in the inventory or added by hand
        // follow in their own group, tagged by source.
        foreach (var ca in caOptions.Where(o => IsKnownCa(o.Match)))
            builder.AddContent(57, CaItem(ca.Match, ca.Label));
        builder.CloseElement();

        if (caOptions.Any(o => !IsKnownCa(o.Match)))
        {
            TextElement(builder, 58, "div", "cp-ca-group", Strings.T("policy.caOther"));
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "cp-ca-grid");
            foreach (var ca in caOptions.Where(o => !IsKnownCa(o.Match)))
                builder.AddContent(61, CaItem(ca.Match, ca.Label,
                    ca.Inventory ? Strings.T("policy.caInventory") : Strings.T("policy.caCustomTag")));
            builder.CloseElement();
        }

        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "cp-ca-add");
        builder.OpenElement(64, "input");
        builder.AddAttribute(65, "class", "form-control");
        builder.AddAttribute(66, "placeholder", Strings.T("policy.caCustom"));
        builder.AddAttribute(67, "value", BindConverter.FormatValue(customCa));
        // oninput rather than onchange, so the Add button enables while the operator is still
        // typing.
        builder.AddAttribute(68, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => customCa = value ?? "", customCa));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(69, " ");
        builder.OpenElement(70, "button");
        builder.AddAttribute(71, "type", "button");
        builder.AddAttribute(72, "class", "btn btn-outline-secondary");
        builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddCustomCa));
        builder.AddAttribute(74, "disabled", string.IsNullOrWhiteSpace(customCa));
        builder.AddMarkupContent(75, "<span class=\"bi bi-plus-lg\"></span> ");
        builder.AddContent(76, Strings.T("common.add"));
        builder.CloseElement();
        builder.CloseElement();
        CloseCard(builder);

        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "cp-actions");
        TextElement(builder, 79, "p", "cp-hint mb-0", Strings.T("policy.note"));
        builder.AddMarkupContent(80, " ");
        BusyButton(builder, 81, "btn btn-primary", savingPolicy, SavePolicy, "common.save");
        builder.CloseElement();
    }

    private void RenderSecurity(RenderTreeBuilder builder)
    {
        OpenCard(builder, 0, "cp-card cp-settings-row");
        Section(builder, 4, "session.title", "hourglass-split");
        TextElement(builder, 5, "p", "cp-hint", Strings.T("session.note"));
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "cp-session");

        builder.OpenElement(8, "div");
        TextElement(builder, 9, "label", "form-label", Strings.T("session.minutes"));
        NumberInput(builder, 10, "5", "720", idleMinutes, value => idleMinutes = value);
        builder.CloseElement();

        builder.OpenElement(11, "div");
        TextElement(builder, 12, "label", "form-label", Strings.T("session.hours"));
        NumberInput(builder, 13, "1", "24", maxHours, value => maxHours = value);
        builder.CloseElement();

        builder.OpenElement(14, "div");
        TextElement(builder, 15, "label", "form-label", Strings.T("policy.presets"));
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "cp-chips");
        foreach (var m in IdlePresets)
        {
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "type", "button");
            builder.AddAttribute(20, "class", "cp-chip " + (idleMinutes == m ? "on" : ""));
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => idleMinutes = m));
            builder.AddContent(22, m);
            builder.AddContent(23, " ");
            builder.AddContent(24, Strings.T("session.min"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(25, " ");
        BusyButton(builder, 26, "btn btn-primary", savingSession, SaveSession, "common.save");
        builder.CloseElement();
        CloseCard(builder);

        OpenCard(builder, 27, "cp-card cp-settings-row");
        Section(builder, 31, "settings.keyRing");
        TextElement(builder, 32, "div", "cp-mono cp-path", KeyRing.ResolvePath(Cfg, null));
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "alert alert-warning small mb-0");
        builder.AddAttribute(35, "style", "margin-top: 0.5rem;");
        builder.AddContent(36, Strings.T("settings.keyRingBackup"));
        builder.CloseElement();
        CloseCard(builder);

        // The result code picks the localisation key "settings.keys.{code}". Only "restored" is a
        // success, and it shows the count from the n parameter, e.g. n=3 gives "3 …".
        if (!string.IsNullOrEmpty(KeysResult))
            TextElement(builder, 37, "div", "alert " + (KeysResult == "restored" ? "alert-success" : "alert-danger"),
                KeysResult == "restored" ? $"{KeysCount} {Strings.T("settings.keysRestored")}" : Strings.T("settings.keys." + KeysResult));

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "cp-settings-grid");

        OpenCard(builder, 40, "cp-card");
        Section(builder, 44, "settings.backupKeys", "download");
        TextElement(builder, 45, "p", "cp-hint", Strings.T("settings.keyBackupNote"));
        // Key backup and restore are plain HTML form posts to server endpoints, outside the Blazor
        // circuit. Their outcome comes back through the keys and n query parameters.
        OpenForm(builder, 46, "/api/admin/keys/backup", false);
        // minlength 8 is only a browser-side check on the backup password and its confirmation.
        PasswordInput(builder, 51, "password", "8", "settings.backupPwd", "new-password");
        builder.AddMarkupContent(52, " ");
        PasswordInput(builder, 53, "confirm", "8", "settings.backupPwdRepeat", "new-password");
        builder.AddMarkupContent(54, " ");
        SubmitButton(builder, 55, "btn btn-primary", false, "settings.backupKeys");
        builder.CloseElement();
        CloseCard(builder);

        builder.AddMarkupContent(56, " ");

        OpenCard(builder, 57, "cp-card");
        Section(builder, 61, "settings.restoreKeys", "upload");
        TextElement(builder, 62, "p", "cp-hint", Strings.T("settings.restoreNote"));
        OpenForm(builder, 63, "/api/admin/keys/restore", true);
        FileInput(builder, 68, ".cpkeys", false);
        builder.AddMarkupContent(69, " ");
        // The restore password gets no minimum length, so a backup made under any length rule can
        // still be opened.
        PasswordInput(builder, 70, "password", null, "settings.backupPwd", "off");
        builder.AddMarkupContent(71, " ");
        SubmitButton(builder, 72, "btn btn-outline-warning", false, "settings.restoreKeys");
        builder.CloseElement();
        CloseCard(builder);

        builder.CloseElement();
    }

    private void RenderIntegrations(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cp-integ-stack");
        foreach (var section in IntegrationCatalog.Sections)
        {
            builder.OpenComponent<IntegrationCard>(2);
            builder.AddComponentParameter(3, "Section", section);
            // Keying by section id keeps each card's own state when the catalogue order changes.
            builder.SetKey(section.Id);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    private void RenderSystem(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cp-settings-grid");

        OpenCard(builder, 2, "cp-card");
        Section(builder, 6, "settings.system");
        builder.OpenElement(7, "dl");
        builder.AddAttribute(8, "class", "cp-kv");
        TextElement(builder, 9, "dt", null, Strings.T("settings.dbProvider"));
        builder.OpenElement(10, "dd");
        TextElement(builder, 11, "span", "cp-badge cp-badge-info", currentProvider);
        builder.CloseElement();
        TextElement(builder, 12, "dt", null, Strings.T("settings.caConfigured"));
        builder.OpenElement(13, "dd");
        TextElement(builder, 14, "span", "cp-badge " + (caConfigured ? "cp-badge-ok" : "cp-badge-muted"),
            caConfigured ? Strings.T("common.yes") : Strings.T("common.no"));
        builder.CloseElement();
        TextElement(builder, 15, "dt", null, Strings.T("settings.apiStatus"));
        builder.OpenElement(16, "dd");
        if (apiConfigured) TextElement(builder, 17, "span", "cp-badge cp-badge-ok", Strings.T("settings.apiEnabled"));
        else TextElement(builder, 18, "span", "cp-badge cp-badge-muted", Strings.T("settings.apiDisabled"));
        builder.CloseElement();
        builder.CloseElement();
        CloseCard(builder);

        builder.AddMarkupContent(19, " ");

        OpenCard(builder, 20, "cp-card");
        Section(builder, 24, "settings.tools");
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "cp-stack");
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "class", "btn btn-outline-secondary");
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EnsureCa));
        builder.AddContent(30, Strings.T("internalca.ensure"));
        builder.CloseElement();
        builder.AddMarkupContent(31, " ");
        builder.OpenElement(32, "a");
        builder.AddAttribute(33, "class", "btn btn-outline-primary");
        builder.AddAttribute(34, "href", "/api/export/certificates.csv");
        builder.AddContent(35, Strings.T("settings.exportCsv"));
        builder.CloseElement();
        builder.AddMarkupContent(36, " ");
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "cp-form-row");
        builder.OpenElement(39, "div");
        builder.OpenElement(40, "input");
        builder.AddAttribute(41, "class", "form-control");
        builder.AddAttribute(42, "placeholder", Strings.T("certs.email"));
        builder.AddAttribute(43, "value", BindConverter.FormatValue(testEmail));
        builder.AddAttribute(44, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => testEmail = value ?? "", testEmail));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(45, " ");
        builder.OpenElement(46, "div");
        builder.OpenElement(47, "button");
        builder.AddAttribute(48, "class", "btn btn-outline-info");
        builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestEmail));
        builder.AddContent(50, Strings.T("settings.sendTest"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        CloseCard(builder);

        builder.CloseElement();

        // API access
        OpenCard(builder, 51, "cp-card cp-settings-row");
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "cp-ca-head");
        Section(builder, 57, "api.title", cssClass: "cp-sect mb-0");
        builder.AddMarkupContent(58, " ");
        TextElement(builder, 59, "span", "cp-badge " + (apiConfigured ? "cp-badge-ok" : "cp-badge-muted"),
            apiConfigured ? Strings.T("settings.apiEnabled") : Strings.T("settings.apiDisabled"));
        builder.CloseElement();
        TextElement(builder, 60, "p", "cp-hint", Strings.T("api.note"));
        if (newApiKey is not null)
        {
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "alert alert-warning");
            TextElement(builder, 63, "strong", null, Strings.T("api.showOnce"));
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "cp-api-key");
            TextElement(builder, 66, "code", "cp-mono", newApiKey);
            builder.AddMarkupContent(67, " ");
            builder.OpenElement(68, "button");
            builder.AddAttribute(69, "type", "button");
            builder.AddAttribute(70, "class", "btn btn-sm btn-outline-secondary");
            builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyApiKey));
            builder.AddMarkupContent(72, "<span class=\"bi bi-clipboard\"></span> ");
            builder.AddContent(73, Strings.T(apiCopied ? "api.copied" : "api.copy"));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "cp-mono small");
            builder.AddAttribute(76, "style", "margin-top: 0.5rem;");
            builder.AddContent(77, $"curl -H \"X-Api-Key: {newApiKey}\" ");
            builder.AddContent(78, Nav.BaseUri);
            builder.AddMarkupContent(79, "<span>api/v1/certificates</span>");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "cp-ca-head");
        builder.OpenElement(82, "button");
        builder.AddAttribute(83, "class", "btn btn-primary");
        builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateApiKey));
        builder.AddMarkupContent(85, "<span class=\"bi bi-key\"></span> ");
        builder.AddContent(86, Strings.T(apiConfigured ? "api.rotate" : "api.enable"));
        builder.CloseElement();
        if (apiConfigured)
        {
            builder.OpenElement(87, "button");
            builder.AddAttribute(88, "class", "btn btn-outline-danger");
            builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DisableApi));
            builder.AddContent(90, Strings.T("api.disable"));
            builder.CloseElement();
        }
        builder.AddMarkupContent(91, "<span class=\"cp-hint mb-0 ms-auto cp-mono\">GET /api/v1/certificates · /targets · /deployments · POST /api/v1/renewals/run</span>");
        builder.CloseElement();
        CloseCard(builder);

        // Database
        OpenCard(builder, 92, "cp-card cp-settings-row");
        Section(builder, 96, "settings.database");
        builder.OpenElement(97, "div");
        builder.AddAttribute(98, "class", "cp-form-row");
        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "style", "max-width: 14rem;");
        TextElement(builder, 101, "label", "form-label", Strings.T("settings.provider"));
        builder.OpenElement(102, "select");
        builder.AddAttribute(103, "class", "form-select");
        builder.AddAttribute(104, "value", dbProvider);
        builder.AddAttribute(105, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnProviderChanged));
        builder.OpenElement(106, "option");
        builder.AddAttribute(107, "value", "Sqlite");
        builder.AddContent(108, "Sqlite");
        builder.CloseElement();
        builder.OpenElement(109, "option");
        builder.AddAttribute(110, "value", "Postgres");
        builder.AddContent(111, "Postgres");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "style", "flex: 2; min-width: 16rem;");
        TextElement(builder, 114, "label", "form-label", Strings.T("settings.connStr"));
        builder.OpenElement(115, "input");
        builder.AddAttribute(116, "class", "form-control cp-mono");
        builder.AddAttribute(117, "value", BindConverter.FormatValue(connStr));
        builder.AddAttribute(118, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => connStr = value ?? "", connStr));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "style", "align-self: end;");
        BusyButton(builder, 121, "btn btn-outline-secondary", testing, TestDb, "settings.testConn");
        builder.AddMarkupContent(122, " ");
        BusyButton(builder, 123, "btn btn-primary ms-1", saving, SaveDb, "settings.saveDb");
        builder.CloseElement();
        builder.CloseElement();
        TextElement(builder, 124, "p", "cp-hint mb-0", Strings.T("settings.dbNote"));
        CloseCard(builder);

        // High availability
        OpenCard(builder, 125, "cp-card cp-settings-row");
        Section(builder, 129, "ha.title", "diagram-2");
        builder.OpenElement(130, "dl");
        builder.AddAttribute(131, "class", "cp-kv");
        TextElement(builder, 132, "dt", null, Strings.T("ha.instance"));
        TextElement(builder, 133, "dd", "cp-mono", JobGate.InstanceId);
        TextElement(builder, 134, "dt", null, Strings.T("ha.keyStore"));
        TextElement(builder, 135, "dd", null, HaConfig.KeysInDatabase(Cfg) ? Strings.T("ha.keysDb") : Strings.T("ha.keysFile"));
        TextElement(builder, 136, "dt", null, Strings.T("ha.protection"));
        var thumbprint = Cfg["DataProtection:CertificateThumbprint"];
        // With no certificate thumbprint configured, key protection is shown as DPAPI.
        TextElement(builder, 137, "dd", null, string.IsNullOrWhiteSpace(thumbprint) ? "DPAPI" : Strings.T("ha.cert") + " " + thumbprint);
        TextElement(builder, 138, "dt", null, Strings.T("ha.caKey"));
        TextElement(builder, 139, "dd", null, CaSvc.KeyStorageDescription);
        foreach (var job in jobs)
        {
            builder.OpenElement(140, "dt");
            builder.AddContent(141, Strings.T("ha.job"));
            builder.AddContent(142, " ");
            TextElement(builder, 143, "span", "cp-mono", job.Name);
            builder.CloseElement();
            builder.OpenElement(144, "dd");
            builder.AddAttribute(145, "class", "cp-mono small");
            // A job counts as running only while its lease end lies in the future, in UTC. An
            // expired lease shows a dash even if a holder is stored.
            builder.AddContent(146, job.LeaseUntil > DateTime.UtcNow ? "▶ " + job.Holder : "—");
            builder.AddMarkupContent(147, " · ");
            builder.AddContent(148, Strings.T("ha.lastRun"));
            builder.AddContent(149, " ");
            // Stored run times are converted to the server's local time for display.
            builder.AddContent(150, job.LastRunAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "—");
            builder.CloseElement();
        }
        builder.CloseElement();
        TextElement(builder, 151, "p", "cp-hint mb-0", Strings.T("ha.note"));
        CloseCard(builder);

        // Database backup / restore
        if (!string.IsNullOrEmpty(DbResult))
            TextElement(builder, 152, "div", "alert " + (DbResult == "staged" ? "alert-success" : "alert-danger"),
                Strings.T("dbBackup." + DbResult));

        builder.OpenElement(153, "div");
        builder.AddAttribute(154, "class", "cp-settings-grid");

        OpenCard(builder, 155, "cp-card");
        Section(builder, 159, "dbBackup.backup", "database-down");
        TextElement(builder, 160, "p", "cp-hint", Strings.T(currentIsSqlite ? "dbBackup.backupNote" : "dbBackup.unsupported"));
        OpenForm(builder, 161, "/api/admin/db/backup", false);
        // Both database forms are disabled unless the configured provider is Sqlite.
        SubmitButton(builder, 166, "btn btn-primary", !currentIsSqlite, "dbBackup.backup");
        builder.CloseElement();
        CloseCard(builder);

        builder.AddMarkupContent(167, " ");

        OpenCard(builder, 168, "cp-card");
        Section(builder, 172, "dbBackup.restore", "database-up");
        TextElement(builder, 173, "p", "cp-hint", Strings.T(currentIsSqlite ? "dbBackup.restoreNote" : "dbBackup.unsupported"));
        OpenForm(builder, 174, "/api/admin/db/restore", true);
        FileInput(builder, 179, ".db,.sqlite,.sqlite3", !currentIsSqlite);
        builder.AddMarkupContent(180, " ");
        SubmitButton(builder, 181, "btn btn-outline-warning", !currentIsSqlite, "dbBackup.restore");
        builder.CloseElement();
        CloseCard(builder);

        builder.CloseElement();
    }

    // ==================== Layout helpers ====================
    private static void TextElement(RenderTreeBuilder builder, int seq, string tag, string? cssClass, object? text)
    {
        // The region lets every element inside use fixed sequence numbers 0..2, whatever seq the
        // caller passes.
        builder.OpenRegion(seq);
        builder.OpenElement(0, tag);
        if (cssClass is not null) builder.AddAttribute(1, "class", cssClass);
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void Section(RenderTreeBuilder builder, int seq, string textKey, string? icon = null, string cssClass = "cp-sect")
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "h6");
        builder.AddAttribute(1, "class", cssClass);
        if (icon is not null) builder.AddMarkupContent(2, $"<span class=\"bi bi-{icon}\"></span> ");
        builder.AddContent(3, Strings.T(textKey));
        builder.CloseElement();
        builder.CloseRegion();
    }

    // Uses sequence numbers seq .. seq + 3.
    private static void OpenCard(RenderTreeBuilder builder, int seq, string cssClass)
    {
        builder.OpenElement(seq, "div");
        builder.AddAttribute(seq + 1, "class", cssClass);
        builder.OpenElement(seq + 2, "div");
        builder.AddAttribute(seq + 3, "class", "cp-card-body");
    }

    private static void CloseCard(RenderTreeBuilder builder)
    {
        builder.CloseElement();
        builder.CloseElement();
    }

    // Uses sequence numbers seq .. seq + 4.
    private static void OpenForm(RenderTreeBuilder builder, int seq, string action, bool multipart)
    {
        builder.OpenElement(seq, "form");
        builder.AddAttribute(seq + 1, "method", "post");
        builder.AddAttribute(seq + 2, "action", action);
        if (multipart) builder.AddAttribute(seq + 3, "enctype", "multipart/form-data");
        builder.AddAttribute(seq + 4, "class", "cp-stack");
    }

    private static void PasswordInput(RenderTreeBuilder builder, int seq, string name, string? minLength, string placeholderKey, string autocomplete)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "class", "form-control");
        builder.AddAttribute(2, "type", "password");
        builder.AddAttribute(3, "name", name);
        if (minLength is not null) builder.AddAttribute(4, "minlength", minLength);
        // A value-less attribute renders as plain "required", so the browser blocks an empty
        // submit.
        builder.AddAttribute(5, "required");
        builder.AddAttribute(6, "placeholder", Strings.T(placeholderKey));
        builder.AddAttribute(7, "autocomplete", autocomplete);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void FileInput(RenderTreeBuilder builder, int seq, string accept, bool disabled)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "class", "form-control");
        builder.AddAttribute(2, "type", "file");
        builder.AddAttribute(3, "name", "file");
        builder.AddAttribute(4, "accept", accept);
        builder.AddAttribute(5, "required");
        builder.AddAttribute(6, "disabled", disabled);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void SubmitButton(RenderTreeBuilder builder, int seq, string cssClass, bool disabled, string labelKey)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "submit");
        builder.AddAttribute(2, "class", cssClass);
        builder.AddAttribute(3, "disabled", disabled);
        builder.AddContent(4, Strings.T(labelKey));
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void BusyButton(RenderTreeBuilder builder, int seq, string cssClass, bool busy, Func<Task> onClick, string labelKey)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(3, "disabled", busy);
        builder.AddContent(4, busy ? Strings.T("certs.processing") : Strings.T(labelKey));
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void ChoiceButton(RenderTreeBuilder builder, int seq, bool active, string? swatch, string labelKey, Func<Task> onClick)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "cp-theme-btn " + (active ? "active" : ""));
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        if (swatch is not null) builder.AddMarkupContent(4, $"<span class=\"swatch {swatch}\"></span>");
        builder.AddContent(5, Strings.T(labelKey));
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void NumberInput(RenderTreeBuilder builder, int seq, string? min, string? max, int value, Action<int> setter)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "class", "form-control cp-mono");
        builder.AddAttribute(2, "type", "number");
        if (min is not null) builder.AddAttribute(3, "min", min);
        if (max is not null) builder.AddAttribute(4, "max", max);
        // Invariant culture keeps the number in the plain digit form that HTML number inputs
        // expect in every UI language.
        builder.AddAttribute(5, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        // If the browser sends text that cannot be parsed, the binder keeps the previous value.
        builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The defaults match the field defaults, so properties missing from the cpGetState result
    /// leave the page in its initial state.
    /// </summary>
    private sealed class DesignState
    {
        public string Theme { get; set; } = "auto";
        public string Accent { get; set; } = "blue";
        public string Motion { get; set; } = "on";
    }
}
