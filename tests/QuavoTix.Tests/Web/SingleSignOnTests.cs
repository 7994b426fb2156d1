using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Services;
using QuavoTix.Web.Services;

namespace QuavoTix.Tests.Web;

/// <summary>A server process of this machine on a free 127.0.0.1 port, ended with the tests.</summary>
public abstract class LocalServer : IDisposable
{
    public int Port { get; } = FreePort();
    public string Dir { get; } = Directory.CreateTempSubdirectory("quavotix-srv-").FullName;
    private Process? process;

    private static int FreePort()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    protected void Start(string file, params string[] args)
    {
        process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        for (var i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) { Thread.Sleep(100); }
            Assert.False(process.HasExited, $"{file} ended at start");
        }
        Assert.Fail($"{file} did not listen on {Port}");
    }

    protected static void Run(string file, string stdin, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
        p.StandardInput.Write(stdin);
        p.StandardInput.Close();
        var err = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"{file}: {err.Result}");
    }

    public void Dispose()
    {
        if (process is { HasExited: false }) { process.Kill(true); process.WaitForExit(); }
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>Debian's slapd with a directory of one operator (alice, in qtx-ops) and one user in no group (bob).</summary>
public sealed class SlapdServer : LocalServer
{
    public const string Base = "dc=quavotix,dc=test";

    public SlapdServer()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "db"));
        File.WriteAllText(Path.Combine(Dir, "slapd.conf"), $"""
            include /etc/ldap/schema/core.schema
            include /etc/ldap/schema/cosine.schema
            include /etc/ldap/schema/inetorgperson.schema
            modulepath /usr/lib/ldap
            moduleload back_mdb
            moduleload memberof
            database mdb
            suffix "{Base}"
            rootdn "cn=admin,{Base}"
            rootpw admin-secret
            directory {Dir}/db
            overlay memberof
            """);
        Start("/usr/sbin/slapd", "-f", Path.Combine(Dir, "slapd.conf"), "-h", $"ldap://127.0.0.1:{Port}/", "-d", "0");
        Run("ldapadd", $"""
            dn: {Base}
            objectClass: dcObject
            objectClass: organization
            o: QuavoTix test
            dc: quavotix

            dn: ou=people,{Base}
            objectClass: organizationalUnit
            ou: people

            dn: uid=alice,ou=people,{Base}
            objectClass: inetOrgPerson
            uid: alice
            cn: Alice
            sn: Directory
            userPassword: alice-pass

            dn: uid=bob,ou=people,{Base}
            objectClass: inetOrgPerson
            uid: bob
            cn: Bob
            sn: Directory
            userPassword: bob-pass

            dn: cn=qtx-ops,{Base}
            objectClass: groupOfNames
            cn: qtx-ops
            member: uid=alice,ou=people,{Base}

            """, "-x", "-H", $"ldap://127.0.0.1:{Port}", "-D", $"cn=admin,{Base}", "-w", "admin-secret");
    }
}

/// <summary>The OpenID Connect stand-in of stubs/oidc-provider with olivia (qtx-operators) and oscar (no group).</summary>
public sealed class OidcStandIn : LocalServer
{
    public const string Secret = "stand-in-secret";

    public OidcStandIn()
    {
        var stub = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/oidc-provider"));
        if (!Directory.Exists(Path.Combine(stub, "node_modules"))) Run("npm", "", "install", "--prefix", stub, "--no-audit", "--no-fund");
        var cfg = Path.Combine(Dir, "config.json");
        File.WriteAllText(cfg, JsonSerializer.Serialize(new
        {
            port = Port,
            clientId = "quavotix",
            clientSecret = Secret,
            redirectUris = new[] { "http://localhost/signin-oidc" },
            accounts = new Dictionary<string, object>
            {
                ["olivia"] = new { password = "olivia-pass", groups = new[] { "qtx-operators" } },
                ["oscar"] = new { password = "oscar-pass", groups = Array.Empty<string>() },
            },
        }));
        Start("node", Path.Combine(stub, "server.js"), cfg);
    }
}

public class DirectorySignInTests(SlapdServer ldap) : IClassFixture<SlapdServer>
{
    [Fact]
    public async Task Ldap_RefusedByTheLicenceGate_AndBehindItSignsInWithTheGroupRole()
    {
        using var app = new AppFactory();
        app.Settings["Auth:Ldap:Enabled"] = "true";
        app.Settings["Auth:Ldap:Server"] = $"127.0.0.1:{ldap.Port}";
        app.Settings["Auth:Ldap:BindFormat"] = $"uid={{0}},ou=people,{SlapdServer.Base}";
        app.Settings["Auth:Ldap:SearchBase"] = SlapdServer.Base;
        app.Settings["Auth:Ldap:UserFilter"] = "(uid={0})";
        app.Settings["Auth:Ldap:AdminGroups"] = "qtx-admins";
        app.Settings["Auth:Ldap:OperatorGroups"] = "qtx-ops";

        // The app runs as Free: the sign-in form does not ask the directory.
        Assert.StartsWith("/login?error=1", (await app.SignInAsync("alice", "alice-pass")).Location);
        Assert.Null(await app.With<IUserService, AppUser?>(u => u.GetByUsernameAsync("alice")));

        var settings = SingleSignOn.Ldap(app.Services.GetRequiredService<IConfiguration>())!;
        var alice = await app.With<IUserService, AppUser>(u => SingleSignOn.DirectorySignInAsync(settings, u, "alice", "alice-pass"));
        Assert.Equal(("ldap", AppRole.Operator), (alice.AuthSource, alice.Role));

        var wrong = await Assert.ThrowsAsync<LdapAuthenticator.LdapLoginException>(() =>
            app.With<IUserService, AppUser>(u => SingleSignOn.DirectorySignInAsync(settings, u, "alice", "nope")));
        Assert.True(wrong.InvalidCredentials);
        var noGroup = await Assert.ThrowsAsync<LdapAuthenticator.LdapLoginException>(() =>
            app.With<IUserService, AppUser>(u => SingleSignOn.DirectorySignInAsync(settings, u, "bob", "bob-pass")));
        Assert.False(noGroup.InvalidCredentials);
    }
}

public class OidcSignInTests(OidcStandIn idp) : IClassFixture<OidcStandIn>
{
    [Fact]
    public async Task Oidc_RefusedByTheLicenceGate_AndBehindItSignsInThroughTheProvider()
    {
        using var host = new AppFactory();
        host.Settings["Auth:Oidc:Enabled"] = "true";
        host.Settings["Auth:Oidc:Authority"] = $"http://127.0.0.1:{idp.Port}";
        host.Settings["Auth:Oidc:ClientId"] = "quavotix";
        host.Settings["Auth:Oidc:ClientSecret"] = OidcStandIn.Secret;
        host.Settings["Auth:Oidc:Scopes"] = "openid profile groups";
        host.Settings["Auth:Oidc:OperatorGroups"] = "qtx-operators";
        // Behind the gate: this test's own way in to the challenge that /api/auth/oidc makes once licensed.
        using var app = host.WithWebHostBuilder(b => b.ConfigureServices(s => s.AddSingleton<IStartupFilter>(new BehindTheGate())));

        var gated = await app.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false }).GetAsync("/api/auth/oidc?returnUrl=/profile");
        Assert.Equal("/login?error=sso", gated.Headers.Location?.OriginalString);

        var (browser, to) = await SignInAtProvider(app, "olivia", "olivia-pass");
        Assert.Equal("/profile", to);
        Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync("/api/auth/ping")).StatusCode);
        using var scope = app.Services.CreateScope();
        var olivia = await scope.ServiceProvider.GetRequiredService<IUserService>().GetByUsernameAsync("olivia");
        Assert.Equal(("oidc", AppRole.Operator), (olivia!.AuthSource, olivia.Role));

        Assert.Equal("/login?error=sso", (await SignInAtProvider(app, "oscar", "oscar-pass")).Location);
    }

    /// <summary>Starts the challenge, signs in on the provider's form and brings its answer back to /signin-oidc.</summary>
    private static async Task<(HttpClient Browser, string Location)> SignInAtProvider(WebApplicationFactory<Program> app, string user, string password)
    {
        var browser = app.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = true });
        using var provider = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() });
        var r = await browser.GetAsync("/test/sso");
        var next = r.Headers.Location!;
        while (!next.OriginalString.StartsWith("http://localhost/"))
        {
            r = await provider.GetAsync(next);
            if (r.StatusCode == HttpStatusCode.OK)
            {
                var action = Regex.Match(await r.Content.ReadAsStringAsync(), "action=\"([^\"]+)\"").Groups[1].Value;
                r = await provider.PostAsync(new Uri(next, action), new FormUrlEncodedContent(new Dictionary<string, string> { ["login"] = user, ["password"] = password }));
            }
            next = new Uri(next, r.Headers.Location!);
        }
        var back = await browser.GetAsync(next.PathAndQuery);
        return (browser, back.Headers.Location!.OriginalString);
    }

    private sealed class BehindTheGate : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => a =>
        {
            a.Use((ctx, rest) => ctx.Request.Path == "/test/sso" ? SingleSignOn.Challenge("/profile").ExecuteAsync(ctx) : rest(ctx));
            next(a);
        };
    }
}
