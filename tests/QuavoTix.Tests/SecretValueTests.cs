using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using QuavoTix.Infrastructure.Data;

namespace QuavoTix.Tests;

public class SecretValueTests
{
    /// <summary>A stand-in cipher: base64 of the reversed text, counting its calls.</summary>
    private sealed class TestProtector : ISecretProtector
    {
        public int Protected { get; private set; }

        public string Protect(string plaintext)
        {
            Protected++;
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(new string(plaintext.Reverse().ToArray())));
        }

        public string Unprotect(string protectedValue)
            => new(Encoding.UTF8.GetString(Convert.FromBase64String(protectedValue)).Reverse().ToArray());
    }

    [Fact]
    public void Seal_EnvelopesOnceAndOpenRestores()
    {
        var p = new TestProtector();

        var sealedValue = SecretValue.Seal(p, "s3cret");

        Assert.StartsWith(SecretValue.Prefix, sealedValue);
        Assert.DoesNotContain("s3cret", sealedValue);
        Assert.Equal(sealedValue, SecretValue.Seal(p, sealedValue));
        Assert.Equal(1, p.Protected);
        Assert.Equal("s3cret", SecretValue.Open(p, sealedValue));
    }

    [Fact]
    public void Open_PassesLegacyPlaintextThrough()
        => Assert.Equal("legacy-plain", SecretValue.Open(new TestProtector(), "legacy-plain"));

    [Fact]
    public async Task DbContext_StoresSecretColumnsSealed()
    {
        await using var conn = new SqliteConnection("Data Source=:memory:");
        await conn.OpenAsync();
        var p = new TestProtector();
        var options = new DbContextOptionsBuilder<QuavoTixDbContext>().UseSqlite(conn).Options;
        await using (var db = new QuavoTixDbContext(options, p))
        {
            await db.Database.EnsureCreatedAsync();
            db.Add(new Certificate { Name = "c", SerialNumber = "01", Thumbprint = "AA", PfxPassword = "pfx-pass" });
            await db.SaveChangesAsync();
        }

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT \"PfxPassword\" FROM \"Certificates\"";
        Assert.Equal(SecretValue.Seal(p, "pfx-pass"), await cmd.ExecuteScalarAsync());
        await using var reader = new QuavoTixDbContext(options, p);
        Assert.Equal("pfx-pass", (await reader.Certificates.SingleAsync()).PfxPassword);
    }
}
