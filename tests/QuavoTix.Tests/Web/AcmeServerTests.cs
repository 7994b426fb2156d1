using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Data;
using QuavoTix.Infrastructure.Services;
using QuavoTix.Web.Services;

namespace QuavoTix.Tests.Web;

/// <summary>
/// The ACME server's own handlers (<see cref="AcmeServerEndpoints.MapAcmeServer"/>) hosted past the
/// licence gate on Kestrel at 127.0.0.1, with the app's services, EAB required and
/// pebble-challtestsrv as the dns-01 DNS server; the client is the app's own <see cref="IAcmeService"/>.
/// </summary>
public sealed class AcmeServerFixture : IAsyncLifetime
{
    public const int HostPort = 14280, DnsPort = 14253, ChallMgmtPort = 14255;
    public const string EabKid = "eab-1";
    public static readonly string EabKey = Jws.B64(Encoding.ASCII.GetBytes("an HMAC key of thirty-two bytes!"));
    public static readonly string Dir = $"http://127.0.0.1:{HostPort}{AcmeServer.Prefix}/";

    public AppFactory App { get; } = new();
    private WebApplication host = null!;
    private Process dns = null!;

    public async Task InitializeAsync()
    {
        App.Settings["AcmeServer:Enabled"] = "true";
        App.Settings["AcmeServer:AllowedDomains"] = "localhost, acme.test";
        App.Settings["AcmeServer:EabKid"] = EabKid;
        App.Settings["AcmeServer:EabHmacKey"] = EabKey;
        App.Settings["AcmeServer:DnsServer"] = $"127.0.0.1:{DnsPort}";
        App.Settings["AcmeServer:HttpPort"] = HostPort.ToString();
        App.Settings["InternalCa:Path"] = Path.Combine(App.Root, "ca");

        dns = Servers.Start("pebble-challtestsrv",
            $"-dns01 127.0.0.1:{DnsPort} -http01 \"\" -https01 \"\" -tlsalpn01 \"\" -management 127.0.0.1:{ChallMgmtPort} -defaultIPv6 \"\"", ChallMgmtPort);

        // The test's own host: the server's routes with no gate, each request in a scope of the app,
        // and the app's HTTP-01 answers (the client side) on the same port.
        var b = WebApplication.CreateSlimBuilder();
        b.WebHost.UseUrls($"http://127.0.0.1:{HostPort}");
        b.Services.AddScoped(_ => App.Services.CreateScope());
        b.Services.AddScoped(sp => sp.GetRequiredService<IServiceScope>().ServiceProvider.GetRequiredService<AcmeServer>());
        b.Services.AddSingleton(App.Services.GetRequiredService<AcmeNonces>());
        b.Services.AddSingleton(App.Services.GetRequiredService<AcmeChallengeStore>());
        host = b.Build();
        host.MapGroup(AcmeServer.Prefix).MapAcmeServer();
        host.MapAcmeChallengeEndpoints();
        await host.StartAsync();
    }

    /// <summary>Publishes a TXT record through pebble-challtestsrv's management API.</summary>
    public Task SetTxtAsync(string name, string value) => Servers.SetTxtAsync(ChallMgmtPort, name, value);

    public async Task DisposeAsync()
    {
        await host.DisposeAsync();
        App.Dispose();
        dns.Kill(true);
        dns.WaitForExit();
        dns.Dispose();
    }
}

public class AcmeServerTests(AcmeServerFixture f) : IClassFixture<AcmeServerFixture>
{
    private string Out => Path.Combine(f.App.Root, "certs");
    private readonly HttpClient http = new();

    private Task<AcmeAccount> NewAccountAsync(IAcmeService acme, string? eabKey = null) =>
        acme.CreateAccountAsync("ops@quavotix.test", AcmeServerFixture.Dir + "directory", AcmeServerFixture.EabKid, eabKey ?? AcmeServerFixture.EabKey);

    /// <summary>A signed POST as an ACME client sends it: with the key's jwk, or with <paramref name="kid"/>.</summary>
    private async Task<HttpResponseMessage> PostJwsAsync(string url, JsonNode? payload, ECDsa key, string? kid = null, bool spoil = false)
    {
        using var head = await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, AcmeServerFixture.Dir + "new-nonce"));
        var q = key.ExportParameters(false).Q;
        var header = new JsonObject { ["alg"] = "ES256", ["nonce"] = head.Headers.GetValues("Replay-Nonce").Single(), ["url"] = url };
        if (kid is null) header["jwk"] = new JsonObject { ["crv"] = "P-256", ["kty"] = "EC", ["x"] = Jws.B64(q.X!), ["y"] = Jws.B64(q.Y!) };
        else header["kid"] = kid;
        var prot = Jws.B64(Encoding.UTF8.GetBytes(header.ToJsonString()));
        var body = payload is null ? "" : Jws.B64(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        var sig = key.SignData(Encoding.ASCII.GetBytes(prot + "." + body), HashAlgorithmName.SHA256);
        if (spoil) sig[^1] ^= 1;
        return await http.PostAsync(url, new StringContent(
            new JsonObject { ["protected"] = prot, ["payload"] = body, ["signature"] = Jws.B64(sig) }.ToJsonString(), Encoding.UTF8, "application/jose+json"));
    }

    private static async Task<string?> ProblemTypeAsync(HttpResponseMessage r) => (string?)(await r.Content.ReadFromJsonAsync<JsonObject>())?["type"];

    /// <summary>The account URL of the key, looked up as a client does (onlyReturnExisting).</summary>
    private async Task<string> KidAsync(ECDsa key)
    {
        using var r = await PostJwsAsync(AcmeServerFixture.Dir + "new-account", new JsonObject { ["onlyReturnExisting"] = true }, key);
        return r.Headers.Location!.ToString();
    }

    private static ECDsa KeyOf(AcmeAccount a)
    {
        var key = ECDsa.Create();
        key.ImportFromPem(a.AccountKeyPem);
        return key;
    }

    [Fact]
    public async Task FullOrder_Http01_FromAccountToCertificateInTheInventory()
    {
        var acc = await f.App.With<IAcmeService, AcmeAccount>(a => NewAccountAsync(a));
        var cert = await f.App.With<IAcmeService, Certificate>(a => a.IssueAsync(acc, ["localhost"], Out, "pfx-pass"));

        Assert.Equal("CN=QuavoTix Internal CA", cert.Issuer);
        var order = await f.App.With<QuavoTixDbContext, AcmeServerOrder>(db => db.AcmeServerOrders.SingleAsync(o => o.Identifiers == "[\"localhost\"]"));
        Assert.Equal("valid", order.Status);
        var row = await f.App.With<QuavoTixDbContext, Certificate>(db => db.Certificates.SingleAsync(c => c.Id == order.CertificateId));
        Assert.Equal((cert.Thumbprint, "internalca", "localhost"), (row.Thumbprint, row.Source, row.SanDomains));

        using var key = KeyOf(acc);
        var kid = await KidAsync(key);
        using var pem = await PostJwsAsync(AcmeServerFixture.Dir + "cert/" + order.Id, null, key, kid);
        Assert.Equal("application/pem-certificate-chain", pem.Content.Headers.ContentType!.MediaType);
        Assert.Equal(2, (await pem.Content.ReadAsStringAsync()).Split("BEGIN CERTIFICATE").Length - 1);
    }

    [Fact]
    public async Task Dns01_Wildcard_IsOfferedDnsOnly_AndIssuesOnceTheTxtRecordIsLive()
    {
        var acc = await f.App.With<IAcmeService, AcmeAccount>(a => NewAccountAsync(a));
        var info = await f.App.With<IAcmeService, DnsChallengeInfo>(a => a.PrepareDnsChallengeAsync(acc, "*.acme.test"));
        Assert.Equal("_acme-challenge.acme.test", info.RecordName);
        var authz = await f.App.With<QuavoTixDbContext, AcmeServerAuthz>(db => db.AcmeServerAuthzs.SingleAsync(a => a.Wildcard && a.Domain == "acme.test"));
        using var key = KeyOf(acc);
        using (var r = await PostJwsAsync(AcmeServerFixture.Dir + "authz/" + authz.Id, null, key, await KidAsync(key)))
            Assert.Equal(["dns-01"], (await r.Content.ReadFromJsonAsync<JsonObject>())!["challenges"]!.AsArray().Select(c => (string?)c!["type"]));

        await f.SetTxtAsync(info.RecordName, info.TxtValue);
        var cert = await f.App.With<IAcmeService, Certificate>(a => a.CompleteDnsChallengeAsync(info.Handle, Out, "pfx-pass"));

        Assert.Equal("*.acme.test", cert.Name);
        Assert.Equal("dns-01", (await f.App.With<QuavoTixDbContext, AcmeServerAuthz>(db => db.AcmeServerAuthzs.SingleAsync(a => a.Id == authz.Id))).ValidatedBy);
    }

    [Fact]
    public async Task RefusedOrders_NameNotAllowed_BadSignature_WrongEabKey()
    {
        var acc = await f.App.With<IAcmeService, AcmeAccount>(a => NewAccountAsync(a));
        using var key = KeyOf(acc);
        var kid = await KidAsync(key);

        var ids = new JsonArray(new JsonObject { ["type"] = "dns", ["value"] = "localhost.evil.example" });
        using var refused = await PostJwsAsync(AcmeServerFixture.Dir + "new-order", new JsonObject { ["identifiers"] = ids }, key, kid);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("urn:ietf:params:acme:error:rejectedIdentifier", await ProblemTypeAsync(refused));

        using var forged = await PostJwsAsync(AcmeServerFixture.Dir + "new-order",
            new JsonObject { ["identifiers"] = new JsonArray(new JsonObject { ["type"] = "dns", ["value"] = "localhost" }) }, key, kid, spoil: true);
        Assert.Equal("urn:ietf:params:acme:error:malformed", await ProblemTypeAsync(forged));
        var accountId = Guid.Parse(kid[^36..]);
        Assert.False(await f.App.With<QuavoTixDbContext, bool>(db => db.AcmeServerOrders.AnyAsync(o => o.AccountId == accountId)));

        var wrong = Jws.B64(new byte[32]);
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => f.App.With<IAcmeService, AcmeAccount>(a => NewAccountAsync(a, wrong)));
        Assert.Contains("403", e.Message);
    }

    [Fact]
    public async Task RunningApp_AnswersThatTheFeatureIsNotLicensed()
    {
        using var r = await f.App.CreateClient().GetAsync("/acme/directory");
        Assert.Equal(HttpStatusCode.Forbidden, r.StatusCode);
        var problem = (await r.Content.ReadFromJsonAsync<JsonObject>())!;
        Assert.Equal("urn:ietf:params:acme:error:unauthorized", (string?)problem["type"]);
        Assert.Equal(QuavoTix.Web.Localization.Strings.T("lic.locked"), (string?)problem["detail"]);
    }
}
