using QuavoTix.Core.Entities;
using QuavoTix.Core.Interfaces;
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace QuavoTix.Infrastructure.Data;

public class QuavoTixDbContext : DbContext, IDataProtectionKeyContext
{
    // The request's tenant flows in through DI; null when no tenant context is
    // available (e.g. the design-time factory), which turns the filter off.
    private readonly ITenantContext? _tenant;

    public QuavoTixDbContext(DbContextOptions<QuavoTixDbContext> options, ISecretProtector? protector = null,
        ITenantContext? tenant = null) : base(options)
    {
        Protector = protector;
        _tenant = tenant;
    }

    /// <summary>Whether the global query filter scopes to a team (false when there is no tenant context or it sees all).</summary>
    public bool TenantFilterOn => _tenant is { SeesAll: false };

    /// <summary>Team id the global query filter scopes to; null for global (unassigned) rows.</summary>
    public Guid? TenantTeamId => _tenant?.TeamId;

    /// <summary>
    /// Opportunistic encryption of connection secrets at the persistence boundary.
    /// Null → plaintext passthrough.
    /// </summary>
    public ISecretProtector? Protector { get; }

    // The model differs by protector (the converters capture it), so the model
    // cache key must include it.
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        => optionsBuilder.ReplaceService<IModelCacheKeyFactory, ProtectorModelCacheKeyFactory>();

    public DbSet<Certificate> Certificates => Set<Certificate>();
    public DbSet<TargetSystem> TargetSystems => Set<TargetSystem>();
    public DbSet<Deployment> Deployments => Set<Deployment>();
    public DbSet<AcmeAccount> AcmeAccounts => Set<AcmeAccount>();
    public DbSet<RenewalJob> RenewalJobs => Set<RenewalJob>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<AppUser> AppUsers => Set<AppUser>();
    public DbSet<JobState> JobStates => Set<JobState>();
    public DbSet<CertRequest> CertRequests => Set<CertRequest>();
    public DbSet<Team> Teams => Set<Team>();
    public DbSet<CaOrder> CaOrders => Set<CaOrder>();
    public DbSet<Feedback> Feedback => Set<Feedback>();
    public DbSet<AcmeServerAccount> AcmeServerAccounts => Set<AcmeServerAccount>();
    public DbSet<AcmeServerOrder> AcmeServerOrders => Set<AcmeServerOrder>();
    public DbSet<AcmeServerAuthz> AcmeServerAuthzs => Set<AcmeServerAuthz>();
    public DbSet<DataProtectionKey> DataProtectionKeys => Set<DataProtectionKey>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<Certificate>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Name).IsRequired().HasMaxLength(200);
            e.Property(x => x.Subject).HasMaxLength(500);
            e.HasOne(x => x.AcmeAccount).WithMany(a => a.Certificates).HasForeignKey(x => x.AcmeAccountId);
        });

        b.Entity<TargetSystem>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Name).IsRequired().HasMaxLength(200);
        });

        b.Entity<Deployment>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasOne(x => x.Certificate).WithMany(c => c.Deployments).HasForeignKey(x => x.CertificateId);
            e.HasOne(x => x.TargetSystem).WithMany(t => t.Deployments).HasForeignKey(x => x.TargetSystemId);
        });

        b.Entity<AcmeAccount>(e => e.HasKey(x => x.Id));

        b.Entity<RenewalJob>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasOne(x => x.Certificate).WithMany(c => c.RenewalJobs).HasForeignKey(x => x.CertificateId);
        });

        b.Entity<AuditLog>(e => e.HasKey(x => x.Id));

        b.Entity<CertRequest>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.CommonName).IsRequired().HasMaxLength(253);
            e.HasIndex(x => x.Status);
        });

        b.Entity<Team>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Name).IsRequired().HasMaxLength(100);
            e.HasIndex(x => x.Name).IsUnique();
        });

        b.Entity<Feedback>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Message).IsRequired().HasMaxLength(4000);
        });

        b.Entity<CaOrder>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => x.Status);
        });

        b.Entity<AcmeServerAccount>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.KeyThumbprint).HasMaxLength(64);
            e.HasIndex(x => x.KeyThumbprint).IsUnique();
        });

        b.Entity<AcmeServerOrder>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => x.AccountId);
        });

        b.Entity<AcmeServerAuthz>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => x.OrderId);
        });

        // Tenant isolation: every tenant-owned aggregate root is filtered to the current
        // user's team (contexts that see all are unfiltered; rows with TeamId==null are
        // visible to all). Children (Deployment/RenewalJob) scope via their cert.
        b.Entity<Certificate>().HasQueryFilter(c => !TenantFilterOn || c.TeamId == null || c.TeamId == TenantTeamId);
        b.Entity<TargetSystem>().HasQueryFilter(t => !TenantFilterOn || t.TeamId == null || t.TeamId == TenantTeamId);
        b.Entity<CertRequest>().HasQueryFilter(r => !TenantFilterOn || r.TeamId == null || r.TeamId == TenantTeamId);
        b.Entity<Deployment>().HasQueryFilter(d => !TenantFilterOn || d.Certificate.TeamId == null || d.Certificate.TeamId == TenantTeamId);
        b.Entity<RenewalJob>().HasQueryFilter(j => !TenantFilterOn || j.Certificate.TeamId == null || j.Certificate.TeamId == TenantTeamId);

        // JobState: name is the natural primary key.
        b.Entity<JobState>(e =>
        {
            e.HasKey(x => x.Name);
            e.Property(x => x.Name).HasMaxLength(100);
        });

        b.Entity<AppUser>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Username).IsRequired().HasMaxLength(100);
            e.HasIndex(x => x.Username).IsUnique();
        });

        // Opportunistic at-rest encryption of sensitive columns.
        if (Protector is { } p)
        {
            var seal = new ValueConverter<string?, string?>(
                v => SecretValue.Seal(p, v),
                v => SecretValue.Open(p, v));

            b.Entity<TargetSystem>().Property(x => x.ConnectionJson).HasConversion(seal);
            b.Entity<AppUser>().Property(x => x.TwoFactorSecret).HasConversion(seal);
            b.Entity<AcmeAccount>().Property(x => x.EabKey).HasConversion(seal);
            b.Entity<AcmeAccount>().Property(x => x.AccountKeyPem).HasConversion(seal);
            b.Entity<Certificate>().Property(x => x.PfxPassword).HasConversion(seal);
            b.Entity<CaOrder>().Property(x => x.KeyPem).HasConversion(seal);
        }
    }

    // --- Team stamping (data isolation) ---------------------------------
    // New tenant rows are stamped with the current user's team so the
    // write side keeps them inside their owner's view. Only applies when the
    // tenant filter is on with a team; otherwise rows are written unchanged.

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        StampTeam();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        StampTeam();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    /// <summary>
    /// Stamps new tenant rows' null TeamId with the current user's team.
    /// Called from both the synchronous and asynchronous save paths.
    /// </summary>
    private void StampTeam()
    {
        if (!TenantFilterOn || TenantTeamId is not Guid teamId) return;
        foreach (var entry in ChangeTracker.Entries().Where(e => e.State == EntityState.Added))
            switch (entry.Entity)
            {
                case Certificate cert when cert.TeamId == null: cert.TeamId = teamId; break;
                case TargetSystem target when target.TeamId == null: target.TeamId = teamId; break;
                case CertRequest request when request.TeamId == null: request.TeamId = teamId; break;
            }
    }

    /// <summary>
    /// Secret columns checked and normalized by the startup passes below.
    /// </summary>
    private static readonly (string Table, string Column)[] SecretColumns =
    {
        ("TargetSystems", "ConnectionJson"),
        ("AppUsers", "TwoFactorSecret"),
        ("AcmeAccounts", "EabKey"),
        ("AcmeAccounts", "AccountKeyPem"),
        ("Certificates", "PfxPassword"),
        ("CaOrders", "KeyPem"),
    };

    /// <summary>
    /// One-time correctness gate: every encrypted secret value already at rest must
    /// open with the CURRENT key ring. Legacy plaintext (no prefix) is skipped and is
    /// normalized later by <see cref="EncryptLegacySecretsAsync"/>; a CryptographicException
    /// here is a configuration error and fails loudly.
    /// </summary>
    public async Task VerifySecretsReadableAsync(CancellationToken ct = default)
    {
        if (Protector is null) return;
        var conn = Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open) await conn.OpenAsync(ct);
        foreach (var (table, col) in SecretColumns)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT \"{col}\" FROM \"{table}\" WHERE \"{col}\" LIKE 'enc:v1:%' LIMIT 1";
            if (await cmd.ExecuteScalarAsync(ct) is not string sample) continue;
            try
            {
                SecretValue.Open(Protector, sample);
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                throw new InvalidOperationException(
                    $"Şifreli sırlar mevcut anahtarlarla açılamıyor ({table}.{col}) / " +
                    $"Stored secrets cannot be decrypted with the current key ring ({table}.{col}).", e);
            }
        }
    }

    /// <summary>
    /// One-time, idempotent normalization: if any listed column still holds
    /// legacy plaintext (no <c>enc:v1:</c> prefix), marks the secret properties
    /// modified so the value converter seals them on write, and saves once.
    /// Returns the number of entities written.
    /// </summary>
    public async Task<int> EncryptLegacySecretsAsync(CancellationToken ct = default)
    {
        if (Protector is null) return 0;

        var conn = Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open) await conn.OpenAsync(ct);

        long pending = 0;
        foreach (var (table, col) in SecretColumns)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT COUNT(*) FROM \"{table}\" WHERE \"{col}\" IS NOT NULL AND \"{col}\" NOT LIKE 'enc:v1:%'";
            pending += System.Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
        }
        if (pending == 0) return 0;

        foreach (var t in await TargetSystems.ToListAsync(ct))
            Entry(t).Property(x => x.ConnectionJson).IsModified = true;
        foreach (var u in await AppUsers.Where(x => x.TwoFactorSecret != null).ToListAsync(ct))
            Entry(u).Property(x => x.TwoFactorSecret).IsModified = true;
        foreach (var a in await AcmeAccounts.ToListAsync(ct))
        {
            Entry(a).Property(x => x.AccountKeyPem).IsModified = true;
            if (a.EabKey != null) Entry(a).Property(x => x.EabKey).IsModified = true;
        }
        foreach (var c in await Certificates.Where(x => x.PfxPassword != null).ToListAsync(ct))
            Entry(c).Property(x => x.PfxPassword).IsModified = true;
        foreach (var o in await CaOrders.Where(x => x.KeyPem != null).ToListAsync(ct))
            Entry(o).Property(x => x.KeyPem).IsModified = true;

        return await SaveChangesAsync(ct);
    }
}
