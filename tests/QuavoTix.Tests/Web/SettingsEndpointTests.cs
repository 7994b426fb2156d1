using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Enums;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Data;
using QuavoTix.Web.Services;

namespace QuavoTix.Tests.Web;

public class SettingsEndpointTests
{
    private const string Password = "admin-pass-1";

    /// <summary>A signed-in administrator who does not have to change the password first.</summary>
    private static async Task<HttpClient> AdminAsync(AppFactory app)
    {
        await app.With<IUserService, AppUser>(u => u.RegisterAsync("root", Password, AppRole.Admin));
        return (await app.SignInAsync("root", Password)).Client;
    }

    private static MultipartFormDataContent Upload(byte[] file, string name, string? password = null)
    {
        var form = new MultipartFormDataContent { { new ByteArrayContent(file), "file", name } };
        if (password is not null) form.Add(new StringContent(password), "password");
        return form;
    }

    private static string Location(HttpResponseMessage r) => r.Headers.Location!.OriginalString;

    [Fact]
    public async Task KeyBackup_MovesTheKeyRingToAnotherServer_AddingOnlyMissingKeys()
    {
        using var first = new AppFactory();
        var c = await AdminAsync(first);
        var sealedSecret = SecretValue.Seal(first.Services.GetRequiredService<ISecretProtector>(), "target-password");

        var mismatch = await c.PostAsync("/api/admin/keys/backup", new FormUrlEncodedContent(new Dictionary<string, string> { ["password"] = "backup-pw-1", ["confirm"] = "backup-pw-2" }));
        Assert.Equal("/settings?keys=badpwd", Location(mismatch));
        var backup = await c.PostAsync("/api/admin/keys/backup", new FormUrlEncodedContent(new Dictionary<string, string> { ["password"] = "backup-pw-1", ["confirm"] = "backup-pw-1" }));
        Assert.EndsWith(".cpkeys", backup.Content.Headers.ContentDisposition!.FileName);
        var file = await backup.Content.ReadAsByteArrayAsync();

        Assert.Equal("/settings?keys=restored&n=0", Location(await c.PostAsync("/api/admin/keys/restore", Upload(file, "k.cpkeys", "backup-pw-1"))));

        using var second = new AppFactory();
        var c2 = await AdminAsync(second);
        Assert.Equal("/settings?keys=invalid", Location(await c2.PostAsync("/api/admin/keys/restore", Upload(file, "k.cpkeys", "wrong-password"))));
        var restored = await c2.PostAsync("/api/admin/keys/restore", Upload(file, "k.cpkeys", "backup-pw-1"));
        Assert.Matches(@"^/settings\?keys=restored&n=[1-9]", Location(restored));

        // A fresh host on the second server's key ring now opens the first server's secret.
        using var restarted = second.WithWebHostBuilder(_ => { });
        Assert.Equal("target-password", SecretValue.Open(restarted.Services.GetRequiredService<ISecretProtector>(), sealedSecret));
    }

    [Fact]
    public async Task DbBackup_DownloadsACopy_RestoreIsValidatedStagedAndSwappedInAtStart()
    {
        using var app = new AppFactory();
        var c = await AdminAsync(app);
        var backup = await c.PostAsync("/api/admin/db/backup", null);
        var copy = await backup.Content.ReadAsByteArrayAsync();
        Assert.StartsWith("SQLite format 3", Encoding.ASCII.GetString(copy, 0, 15));

        await app.With<ICertificateService, Certificate>(s => s.CreateAsync(new() { Name = "after-backup", SerialNumber = "1", Thumbprint = "AA" }));
        Assert.Equal("/settings?tab=system&db=invalid", Location(await c.PostAsync("/api/admin/db/restore", Upload("not a database"u8.ToArray(), "x.db"))));
        Assert.Equal("/settings?tab=system&db=staged", Location(await c.PostAsync("/api/admin/db/restore", Upload(copy, "backup.db"))));

        DbBackup.ApplyStagedRestore(app.Services.GetRequiredService<IConfiguration>());

        Assert.Single(Directory.GetFiles(app.Root, "test.db.bak-*"), f => !f.EndsWith("-wal") && !f.EndsWith("-shm"));
        using var db = new SqliteConnection($"Data Source={Path.Combine(app.Root, "test.db")};Pooling=False");
        db.Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT (SELECT count(*) FROM Certificates WHERE Name = 'after-backup') || '/' || (SELECT count(*) FROM AppUsers WHERE Username = 'root')";
        Assert.Equal("0/1", cmd.ExecuteScalar());
    }

    [Fact]
    public async Task CsvExport_ListsTheInventory_ForSignedInUsersOnly()
    {
        using var app = new AppFactory();
        await app.With<ICertificateService, Certificate>(s => s.CreateAsync(new()
        { Name = "shop.example", Subject = "CN=shop.example, O=\"Shop, Inc\"", Issuer = "CN=R3", SerialNumber = "01", Thumbprint = "AB", NotAfter = DateTime.UtcNow.AddDays(40) }));
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.Browser().GetAsync("/api/export/certificates.csv")).StatusCode);

        var r = await (await AdminAsync(app)).GetAsync("/api/export/certificates.csv");
        Assert.Equal("text/csv", r.Content.Headers.ContentType!.MediaType);
        var lines = (await r.Content.ReadAsStringAsync()).TrimStart('\uFEFF').Split("\r\n");
        Assert.StartsWith("Name,Subject,Issuer,", lines[0]);
        Assert.StartsWith("shop.example,\"CN=shop.example, O=\"\"Shop, Inc\"\"\",CN=R3,", lines[1]);
    }

    [Fact]
    public async Task RestApi_AnswersOnlyTheStoredKey_AndShowsEveryTeam()
    {
        using var app = new AppFactory();
        await app.With<ICertificateService, Certificate>(s => s.CreateAsync(new() { Name = "team.example", SerialNumber = "2", Thumbprint = "CD", TeamId = Guid.NewGuid() }));
        var c = app.Browser();
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.GetAsync("/api/v1/certificates")).StatusCode);

        var key = ApiKeys.Generate();
        await AppSettingsFile.UpdateAsync(app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.IWebHostEnvironment>(),
            app.Services.GetRequiredService<IConfiguration>(), root => ApiKeys.WriteTo(root, ApiKeys.Hash(key)));

        c.DefaultRequestHeaders.Add(ApiKeys.Header, key + "x");
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.GetAsync("/api/v1/targets")).StatusCode);
        c.DefaultRequestHeaders.Remove(ApiKeys.Header);
        c.DefaultRequestHeaders.Add(ApiKeys.Header, key);
        Assert.Contains("\"team.example\"", await c.GetStringAsync("/api/v1/certificates"));
        Assert.Equal("[]", await c.GetStringAsync("/api/v1/deployments"));
        // 503 until a renewal service is registered; never refused with the key.
        Assert.NotEqual(HttpStatusCode.Unauthorized, (await c.PostAsync("/api/v1/renewals/run", null)).StatusCode);
    }
}
