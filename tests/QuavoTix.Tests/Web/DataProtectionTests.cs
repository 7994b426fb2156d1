using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Data;
using QuavoTix.Web.Services;

namespace QuavoTix.Tests.Web;

public class DataProtectionTests(AppFactory app) : IClassFixture<AppFactory>
{
    [Fact]
    public void Protector_RoundTrips_PassesLegacyText_AndRefusesForeignCiphertext()
    {
        var p = app.Services.GetRequiredService<ISecretProtector>();
        var sealedText = SecretValue.Seal(p, "s3cret");

        Assert.StartsWith(SecretValue.Prefix, sealedText);
        Assert.Equal("s3cret", SecretValue.Open(p, sealedText));
        Assert.Equal("plain legacy", SecretValue.Open(p, "plain legacy"));
        Assert.ThrowsAny<CryptographicException>(() => SecretValue.Open(p, SecretValue.Prefix + "Q2ZESjhBQUFBQUFB"));
    }

    [Fact]
    public async Task StartupPass_SealsALegacyPlaintextCaOrderKey()
    {
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<QuavoTixDbContext>();
            db.CaOrders.Add(new CaOrder { Provider = "Sectigo", OrderRef = "legacy-1", CommonName = "legacy.example", KeyPem = "sealed" });
            await db.SaveChangesAsync();
            await db.Database.ExecuteSqlAsync($"UPDATE \"CaOrders\" SET \"KeyPem\" = {"legacy key"} WHERE \"OrderRef\" = {"legacy-1"}");
        }
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<QuavoTixDbContext>();
            await db.EncryptLegacySecretsAsync();
            Assert.StartsWith(SecretValue.Prefix, await db.Database.SqlQuery<string>($"SELECT \"KeyPem\" AS \"Value\" FROM \"CaOrders\" WHERE \"OrderRef\" = {"legacy-1"}").SingleAsync());
            Assert.Equal("legacy key", (await db.CaOrders.AsNoTracking().SingleAsync(o => o.OrderRef == "legacy-1")).KeyPem);
        }
    }

    [Fact]
    public async Task TenantFilter_HidesAnotherTeamsCertificate_FromATeamMember()
    {
        var teamA = Guid.NewGuid();
        var teamB = Guid.NewGuid();
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<QuavoTixDbContext>();
            db.Certificates.AddRange(Cert("a.example", teamA), Cert("b.example", teamB), Cert("shared.example", null));
            await db.SaveChangesAsync();
        }

        var names = await Visible("Operator", teamA);
        Assert.Contains("a.example", names);
        Assert.Contains("shared.example", names);
        Assert.DoesNotContain("b.example", names);
        Assert.Contains("b.example", await Visible("Admin", teamA));
    }

    /// <summary>The certificates a signed-in user of this role and team sees through the app's own tenant context.</summary>
    private async Task<List<string>> Visible(string role, Guid team)
    {
        using var scope = app.Services.CreateScope();
        var user = new ClaimsPrincipal(new ClaimsIdentity(
            [new Claim(ClaimTypes.Name, "u"), new Claim(ClaimTypes.Role, role), new Claim(TenantContext.TeamClaim, team.ToString())], "test"));
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { User = user };
        var db = scope.ServiceProvider.GetRequiredService<QuavoTixDbContext>();
        return await db.Certificates.Select(c => c.Name).ToListAsync();
    }

    private static Certificate Cert(string name, Guid? team) => new()
    {
        Name = name, Subject = "CN=" + name, SerialNumber = name, Thumbprint = name,
        NotBefore = DateTime.UtcNow, NotAfter = DateTime.UtcNow.AddDays(90), TeamId = team,
    };
}
