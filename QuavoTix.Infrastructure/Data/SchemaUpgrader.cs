using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;

namespace QuavoTix.Infrastructure.Data;

/// <summary>
/// Idempotent schema upgrades for new columns on EXISTING tables that were added in app releases
/// after a database was first created. <c>EnsureCreatedAsync()</c> only creates a NEW/empty database
/// and is a no-op on an existing one, so without this a database created by an older build fails with
/// "no such column"/"undefined_column" on any feature using a column added after the database existed.
/// <see cref="Columns"/> lists every such column; each one is checked and added only when absent
/// (IF NOT EXISTS on PostgreSQL, a PRAGMA table_info probe on SQLite).
/// <see cref="CreateMissingTablesAsync"/> is the separate create-if-absent path for tables that are in
/// the model but missing from the database.
/// </summary>
public static class SchemaUpgrader
{
    /// <summary>A column added to an existing table, with its column type for SQLite and for PostgreSQL.</summary>
    public sealed record Column(string Table, string Name, string SqliteType, string PostgresType);

    /// <summary>Every column added to an existing table after a database was first created, in the
    /// order they are applied.</summary>
    public static readonly Column[] Columns =
    {
        // Certificate revocation.
        new("Certificates", "RevokedAt", "TEXT NULL", "timestamp with time zone NULL"),
        new("Certificates", "RevokeReason", "TEXT NULL", "text NULL"),
        // Two-factor authentication.
        new("AppUsers", "TwoFactorEnabled", "INTEGER NOT NULL DEFAULT 0", "boolean NOT NULL DEFAULT FALSE"),
        new("AppUsers", "TwoFactorSecret", "TEXT NULL", "text NULL"),
        // Forced password change.
        new("AppUsers", "MustChangePassword", "INTEGER NOT NULL DEFAULT 0", "boolean NOT NULL DEFAULT FALSE"),
        // ACME external account binding.
        new("AcmeAccounts", "EabKid", "TEXT NULL", "text NULL"),
        new("AcmeAccounts", "EabKey", "TEXT NULL", "text NULL"),
        // Authentication source of a user.
        new("AppUsers", "AuthSource", "TEXT NOT NULL DEFAULT 'local'", "text NOT NULL DEFAULT 'local'"),
        // Key-on-target CSR lifecycle.
        new("Certificates", "KeyOnTarget", "INTEGER NOT NULL DEFAULT 0", "boolean NOT NULL DEFAULT FALSE"),
        new("Certificates", "CsrTargetId", "TEXT NULL", "uuid NULL"),
        new("Certificates", "KeyAlgorithm", "TEXT NULL", "text NULL"),
        new("Certificates", "KeySize", "INTEGER NULL", "integer NULL"),
        new("Certificates", "SignatureAlgorithm", "TEXT NULL", "text NULL"),
        // Team sharing.
        new("Certificates", "TeamId", "TEXT NULL", "uuid NULL"),
        new("TargetSystems", "TeamId", "TEXT NULL", "uuid NULL"),
        new("CertRequests", "TeamId", "TEXT NULL", "uuid NULL"),
        new("AppUsers", "TeamId", "TEXT NULL", "uuid NULL"),
        // Optional ticket reference on a request.
        new("CertRequests", "TicketRef", "TEXT NULL", "text NULL"),
    };


    /// <summary>Pure Postgres DDL for one <see cref="Column"/> (IF NOT EXISTS — idempotent).</summary>
    public static string PostgresDdl(Column c) =>
        $"ALTER TABLE \"{c.Table}\" ADD COLUMN IF NOT EXISTS \"{c.Name}\" {c.PostgresType}";

    /// <summary>Pure SQLite DDL for one <see cref="Column"/> (caller guards existence via PRAGMA
    /// table_info; SQLite ADD COLUMN cannot be IF NOT EXISTS).</summary>
    public static string SqliteDdl(Column c) =>
        $"ALTER TABLE \"{c.Table}\" ADD COLUMN \"{c.Name}\" {c.SqliteType}";

    /// <summary>Creates any table whose entity is in the model but missing from the database (e.g. tables
    /// added after a database first ran EnsureCreatedAsync, which will not back-fill a new table).
    /// Diffs the CURRENT MODEL against the LIVE database and never alters an existing table.
    /// Returns the names of the created tables, sorted.</summary>
    public static async Task<List<string>> CreateMissingTablesAsync(QuavoTixDbContext db, CancellationToken ct = default)
    {
        var conn = db.Database.GetDbConnection();
        if (conn.State != ConnectionState.Open) await conn.OpenAsync(ct);

        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = db.Database.IsNpgsql()
                ? "SELECT table_name FROM information_schema.tables WHERE table_schema = current_schema()"
                : "SELECT name FROM sqlite_master WHERE type = 'table'";
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) existing.Add(reader.GetString(0));
        }

        var model = db.GetService<IDesignTimeModel>().Model;
        var ops = db.GetService<IMigrationsModelDiffer>().GetDifferences(
            null, model.GetRelationalModel());

        // Only the missing tables and their indexes; index ops ride along because an index cannot
        // precede its table.
        var missing = ops.OfType<CreateTableOperation>().Select(t => t.Name)
            .Where(n => !existing.Contains(n)).ToHashSet();
        if (missing.Count == 0)
        {
            return new List<string>();
        }

        var toCreate = ops.Where(o =>
            o is CreateTableOperation t && missing.Contains(t.Name) ||
            o is CreateIndexOperation ix && missing.Contains(ix.Table)).ToList();
        var generator = db.GetService<IMigrationsSqlGenerator>();
        foreach (var cmd in generator.Generate(toCreate, model, MigrationsSqlGenerationOptions.Default))
        {
            await using var c = conn.CreateCommand();
            c.CommandText = cmd.CommandText;
            await c.ExecuteNonQueryAsync(ct);
        }

        return missing.OrderBy(n => n).ToList();
    }

    public static async Task<List<string>> UpgradeAsync(QuavoTixDbContext db, CancellationToken ct = default)
    {
        var applied = new List<string>();
        var conn = db.Database.GetDbConnection();
        if (conn.State != ConnectionState.Open) await conn.OpenAsync(ct);

        if (db.Database.IsNpgsql())
        {
            foreach (var c in Columns)
            {
                if (await PostgresHasColumnAsync(conn, c, ct)) continue;
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = PostgresDdl(c);
                _ = await cmd.ExecuteNonQueryAsync(ct);
                applied.Add($"{c.Table}.{c.Name}");
            }
        }
        else if (db.Database.IsSqlite())
        {
            // One PRAGMA table_info per table from `Columns`; only the absent columns are added.
            foreach (var table in Columns.Select(c => c.Table).Distinct())
            {
                var existingColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                await using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = $"PRAGMA table_info(\"{table}\")";
                    await using var reader = await cmd.ExecuteReaderAsync(ct);
                    while (await reader.ReadAsync(ct)) existingColumns.Add(reader.GetString(1));
                }
                foreach (var c in Columns.Where(c => c.Table == table && !existingColumns.Contains(c.Name)))
                {
                    await using var cmd = conn.CreateCommand();
                    cmd.CommandText = SqliteDdl(c);
                    _ = await cmd.ExecuteNonQueryAsync(ct);
                    applied.Add($"{c.Table}.{c.Name}");
                }
            }
        }
        else
        {
            throw new NotSupportedException($"Schema upgrade is not supported for provider {db.Database.ProviderName}.");
        }

        return applied;
    }

    private static async Task<bool> PostgresHasColumnAsync(DbConnection conn, Column c, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM information_schema.columns WHERE table_schema = current_schema() AND table_name = @t AND column_name = @c";
        var pt = cmd.CreateParameter(); pt.ParameterName = "t"; pt.Value = c.Table; _ = cmd.Parameters.Add(pt);
        var pc = cmd.CreateParameter(); pc.ParameterName = "c"; pc.Value = c.Name; _ = cmd.Parameters.Add(pc);
        var result = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt64(result) > 0;
    }
}
