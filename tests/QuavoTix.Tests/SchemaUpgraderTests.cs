using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using QuavoTix.Infrastructure.Data;

namespace QuavoTix.Tests;

public sealed class SchemaUpgraderTests : IDisposable
{
    private readonly SqliteConnection _conn = new("Data Source=:memory:");

    public SchemaUpgraderTests() => _conn.Open();

    public void Dispose() => _conn.Dispose();

    private QuavoTixDbContext NewContext() =>
        new(new DbContextOptionsBuilder<QuavoTixDbContext>().UseSqlite(_conn).Options);

    private void Exec(string sql)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private HashSet<string> ColumnsOf(string table)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info(\"{table}\")";
        using var r = cmd.ExecuteReader();
        var cols = new HashSet<string>();
        while (r.Read()) cols.Add(r.GetString(1));
        return cols;
    }

    [Fact]
    public async Task OldDatabase_GetsMissingTablesAndColumns()
    {
        // An older build's database: two tables without the later columns, the other tables absent.
        Exec("""
            CREATE TABLE "Certificates" ("Id" TEXT NOT NULL PRIMARY KEY, "Name" TEXT NOT NULL, "Subject" TEXT NOT NULL,
                "Issuer" TEXT NOT NULL, "SanDomains" TEXT NULL, "Owner" TEXT NULL, "Tags" TEXT NULL,
                "SerialNumber" TEXT NOT NULL, "Thumbprint" TEXT NOT NULL, "NotBefore" TEXT NOT NULL, "NotAfter" TEXT NOT NULL,
                "Status" INTEGER NOT NULL, "Source" TEXT NOT NULL, "IsAcme" INTEGER NOT NULL, "AcmeAccountId" TEXT NULL,
                "PfxPath" TEXT NULL, "PfxPassword" TEXT NULL, "Notes" TEXT NULL, "CreatedAt" TEXT NOT NULL, "UpdatedAt" TEXT NOT NULL);
            INSERT INTO "Certificates" VALUES ('6f1c2a34-0000-0000-0000-000000000001', 'old', 'CN=old', 'CN=ca', NULL, NULL, NULL,
                '01', 'AA', '2025-01-01 00:00:00', '2026-01-01 00:00:00', 0, 'manual', 0, NULL, NULL, NULL, NULL,
                '2025-01-01 00:00:00', '2025-01-01 00:00:00');
            CREATE TABLE "AppUsers" ("Id" TEXT NOT NULL PRIMARY KEY, "Username" TEXT NOT NULL, "PasswordHash" TEXT NOT NULL,
                "Salt" TEXT NOT NULL, "Role" INTEGER NOT NULL, "CreatedAt" TEXT NOT NULL);
            INSERT INTO "AppUsers" VALUES ('6f1c2a34-0000-0000-0000-000000000002', 'admin', 'h', 's', 0, '2025-01-01 00:00:00');
            """);
        await using var db = NewContext();

        var created = await SchemaUpgrader.CreateMissingTablesAsync(db);
        var applied = await SchemaUpgrader.UpgradeAsync(db);

        Assert.Contains("CertRequests", created);
        Assert.Contains("AcmeAccounts", created);
        Assert.DoesNotContain("Certificates", created);
        Assert.Equal(created.Order(StringComparer.Ordinal), created);
        var expected = SchemaUpgrader.Columns.Where(c => c.Table is "Certificates" or "AppUsers").Select(c => $"{c.Table}.{c.Name}");
        Assert.Equal(expected.Order(), applied.Order());
        foreach (var entity in db.Model.GetEntityTypes())
            Assert.Subset(ColumnsOf(entity.GetTableName()!), entity.GetProperties().Select(p => p.GetColumnName()).ToHashSet());

        // Both passes are idempotent, and existing rows read back through the current model with the defaults.
        Assert.Empty(await SchemaUpgrader.CreateMissingTablesAsync(db));
        Assert.Empty(await SchemaUpgrader.UpgradeAsync(db));
        var cert = await db.Certificates.SingleAsync();
        var user = await db.AppUsers.SingleAsync();
        Assert.Equal(("old", false, null), (cert.Name, cert.KeyOnTarget, cert.KeyAlgorithm));
        Assert.Equal(("admin", "local", false), (user.Username, user.AuthSource, user.TwoFactorEnabled));
    }
}
