using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Connectors;
using QuavoTix.Infrastructure.Data;
using QuavoTix.Infrastructure.Services;
using QuavoTix.Web.Components;
using QuavoTix.Web.Services;

var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;
var services = builder.Services;
// Serve the framework's and the packages' static assets from the build output in every environment.
builder.WebHost.UseStaticWebAssets();

services.AddRazorComponents().AddInteractiveServerComponents();
services.AddHttpContextAccessor();
services.AddHttpClient();

// Database: Database:Provider (Sqlite by default, or Postgres) with ConnectionStrings:<Provider>; one context per scope
// (a circuit or a request), which the services of one piece of work share.
var provider = cfg["Database:Provider"] ?? "Sqlite";
var conn = cfg.GetConnectionString(provider);
services.AddDbContext<QuavoTixDbContext>(o =>
{
    conn ??= QuavoTix.Web.Components.Pages.Settings.DefaultConn(provider);
    if (provider.Equals("Postgres", StringComparison.OrdinalIgnoreCase)) o.UseNpgsql(conn);
    else o.UseSqlite(conn);
});

// Data Protection: the key ring in the keys folder, or in the database for several instances.
var dp = services.AddDataProtection().SetApplicationName("QuavoTix");
if (HaConfig.KeysInDatabase(cfg)) dp.PersistKeysToDbContext<QuavoTixDbContext>();
else dp.PersistKeysToFileSystem(new DirectoryInfo(KeyRing.ResolvePath(cfg, builder.Environment.ContentRootPath)));
if (cfg["DataProtection:CertificateThumbprint"] is { Length: > 0 } thumbprint) dp.ProtectKeysWithCertificate(thumbprint);
services.AddSingleton<ISecretProtector, SecretProtector>();
services.AddScoped<ITenantContext, TenantContext>();

// Sign-in: a cookie session with the idle and absolute limits of SessionTimeout.
services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(o =>
{
    o.LoginPath = "/login";
    o.AccessDeniedPath = "/login";
    o.Cookie.Name = "cp.session";
    o.Cookie.HttpOnly = true;
    o.Cookie.SameSite = SameSiteMode.Lax;
    o.ExpireTimeSpan = TimeSpan.FromMinutes(SessionTimeout.MaxMinutes);
    o.SlidingExpiration = false;
    o.Events.OnValidatePrincipal = AuthEndpoints.ValidateSession;
    o.Events.OnRedirectToLogin = c =>
    {
        // API callers get a bare 401, pages the sign-in form.
        if (c.Request.Path.StartsWithSegments("/api")) c.Response.StatusCode = StatusCodes.Status401Unauthorized;
        else c.Response.Redirect(c.RedirectUri);
        return Task.CompletedTask;
    };
    o.Events.OnRedirectToAccessDenied = c =>
    {
        // API callers get a bare 403, pages the sign-in form with the denial message.
        if (c.Request.Path.StartsWithSegments("/api")) c.Response.StatusCode = StatusCodes.Status403Forbidden;
        else c.Response.Redirect(c.Options.AccessDeniedPath + "?error=denied");
        return Task.CompletedTask;
    };
});
services.AddAuthorization();
services.AddCascadingAuthenticationState();

// The app's own services.
services.AddSingleton<LanguageService>();
services.AddSingleton<LicenseService>();
services.AddSingleton<ILicenseService>(sp => sp.GetRequiredService<LicenseService>());

// Core and Infrastructure services.
services.AddScoped<ICertificateService, CertificateService>();
services.AddScoped<ITargetSystemService, TargetSystemService>();
services.AddScoped<IDeploymentService, DeploymentService>();
services.AddScoped<IAuditService, AuditService>();
services.AddScoped<IUserService, UserService>();
// A team picker loads while its page does, which one context does not allow: each team service gets a context of its
// own, made by the container and disposed with the scope.
services.AddKeyedTransient<QuavoTixDbContext>(nameof(TeamService), (sp, _) => ActivatorUtilities.CreateInstance<QuavoTixDbContext>(sp));
services.AddTransient(sp => new TeamService(sp.GetRequiredKeyedService<QuavoTixDbContext>(nameof(TeamService))));
services.AddSingleton<IProcessRunner, ProcessRunner>();
services.AddSingleton<IInternalCaService, InternalCaService>();
services.AddScoped<IAdcsService, AdcsService>();
services.AddSingleton<SshCaService>();

// Every connector, one per target type (the factory refuses two for the same type).
foreach (var t in typeof(ConnectorBase).Assembly.GetTypes()
             .Where(t => t is { IsClass: true, IsAbstract: false } && typeof(IConnector).IsAssignableFrom(t)))
    services.AddSingleton(typeof(IConnector), t);
services.AddSingleton<IConnectorFactory, ConnectorFactory>();

// Directory sign-in and OpenID Connect single sign-on (Auth:Ldap, Auth:Oidc).
services.AddAuthentication().AddSingleSignOn(cfg);

// Settings: the REST API key scheme, and the SIEM sink of the audit log with its background sender.
services.AddAuthentication().AddScheme<AuthenticationSchemeOptions, ApiKeyHandler>(ApiKeys.Scheme, null);
services.AddSingleton<SiemSink>();
services.AddSingleton<IAuditSink>(sp => sp.GetRequiredService<SiemSink>());
services.AddHostedService<SiemForwarder>();

// ACME client: accounts, HTTP-01 answered by the app, DNS-01 through the chosen DNS provider.
services.AddHttpClient(AcmeService.HttpClientName)
    .ConfigurePrimaryHttpMessageHandler(sp => AcmeService.Handler(sp.GetRequiredService<IConfiguration>()));
services.AddSingleton<AcmeChallengeStore>();
services.AddSingleton<Func<IDnsProvider?>>(sp => () => DnsProviders.Create(sp));
services.AddScoped<IAcmeService, AcmeService>();

// Notifications (SMTP e-mail, webhooks, Slack/Teams), feedback to the manufacturer, update checks.
services.AddSingleton<INotificationService, NotificationService>();
services.AddScoped<FeedbackService>();
services.AddSingleton<UpdateService>();
services.AddHostedService(sp => sp.GetRequiredService<UpdateService>());

// Discovery: target, endpoint, network and CT-log scans, and the scheduled network scan.
services.AddScoped<IDiscoveryService, DiscoveryService>();
services.AddHostedService<NetworkScanHostedService>();

// Renewals: the renewal engine and its daily scheduler.
services.AddScoped<IRenewalService, RenewalService>();
services.AddSingleton<RenewalScheduler>();
services.AddHostedService(sp => sp.GetRequiredService<RenewalScheduler>());

// ACME server (RFC 8555) at /acme, issuing from the internal CA.
services.AddSingleton<AcmeNonces>();
services.AddSingleton<IAcmeChallengeValidator, AcmeChallengeValidator>();
services.AddScoped<AcmeServer>();

// Certificate requests: the approval workflow, the commercial CAs (DigiCert, Sectigo, GlobalSign, read live)
// and the poller that collects their pending orders; ITSM tickets come from ItsmProviders (read live).
services.AddScoped<CertRequestService>();
services.AddScoped<ICommercialCa>(CommercialCaOrders.DigiCert);
services.AddScoped<ICommercialCa>(CommercialCaOrders.Sectigo);
services.AddScoped<ICommercialCa>(CommercialCaOrders.GlobalSign);
services.AddScoped<CommercialCaOrders>();
services.AddScoped<CommercialCaIssuer>();
services.AddSingleton<CaOrderPoller>();
services.AddHostedService(sp => sp.GetRequiredService<CaOrderPoller>());

// Internal CA and PKI: the CSR signers by Source, key on target, device enrollment (SCEP/EST).
services.AddSingleton<ICsrSigner>(sp => sp.GetRequiredService<IInternalCaService>());
services.AddScoped<ICsrSigner>(sp => sp.GetRequiredService<IAdcsService>());
services.AddScoped<KeyOnTargetIssuer>();
services.AddScoped<DeviceEnrollment>();

var app = builder.Build();

// A database restore staged on Settings → System is swapped in before anything opens the database.
DbBackup.ApplyStagedRestore(cfg);

// Start-up: create or upgrade the schema, check the key ring opens the stored secrets, seal
// legacy plain-text ones, and make the first administrator on an empty database.
using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<QuavoTixDbContext>();
    await db.Database.EnsureCreatedAsync();
    await SchemaUpgrader.CreateMissingTablesAsync(db);
    await SchemaUpgrader.UpgradeAsync(db);
    // On switching to the database key store, the key files move in with it.
    if (HaConfig.KeysInDatabase(cfg) && !await db.DataProtectionKeys.AnyAsync()
        && new DirectoryInfo(KeyRing.ResolvePath(cfg, app.Environment.ContentRootPath)) is { Exists: true } keyDir)
    {
        foreach (var f in keyDir.GetFiles("key-*.xml"))
            db.DataProtectionKeys.Add(new() { FriendlyName = Path.GetFileNameWithoutExtension(f.Name), Xml = await File.ReadAllTextAsync(f.FullName) });
        await db.SaveChangesAsync();
    }
    await db.VerifySecretsReadableAsync();
    await db.EncryptLegacySecretsAsync();
    var users = scope.ServiceProvider.GetRequiredService<IUserService>();
    if (!await users.HasAnyUserAsync())
        await users.RegisterAsync("admin", LegacyDefaults.AdminPassword, QuavoTix.Core.Enums.AppRole.Admin, mustChangePassword: true);
}

if (!app.Environment.IsDevelopment()) app.UseExceptionHandler("/login", createScopeForErrors: true);
app.UseStaticFiles();
app.UseAuthentication();
app.UseAuthorization();
app.UseAntiforgery();

app.MapAuthEndpoints();
app.MapAcmeServerEndpoints();
app.MapSingleSignOnEndpoints();
app.MapSettingsEndpoints();
app.MapPkiEndpoints();
app.MapAcmeChallengeEndpoints();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

app.Run();

/// <summary>Entry point; public so that tests can host the app.</summary>
public partial class Program;
