using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using GARVIRIO.NET.Core.Data;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Infrastructure.Services;

namespace GARVIRIO.NET.Infrastructure.Data;

/// <summary>
/// The application's database. The model matches the tables <see cref="DatabaseSchemaUpdater"/>
/// creates and alters (keys, indexes, seeds), so EnsureCreated and the updater agree. On save,
/// added and changed entities are stamped with the time and this node's id unless
/// <see cref="SetPreserveTimestamps"/> is on (full-sync imports keep the source's stamps).
/// </summary>
public class ApplicationDbContext : DbContext
{
    /// <summary>
    /// This is read once per process from the same variables as the heartbeat's instance id, so
    /// LastModifiedByNode matches the id this node reports.
    /// </summary>
    private static readonly string NodeId = Environment.GetEnvironmentVariable("INSTANCE_ID") ?? Environment.MachineName;
    /// <summary>
    /// This is per context instance and stays on until it is set back to false, so any later save
    /// on the same context is not stamped either.
    /// </summary>
    private bool preserveTimestamps;

    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options)
        : base(options)
    {
    }

    public DbSet<AccessList> AccessLists { get; set; }
    public DbSet<AccessListAuth> AccessListAuths { get; set; }
    public DbSet<AccessListClient> AccessListClients { get; set; }
    public DbSet<AuditLog> AuditLogs { get; set; }
    public DbSet<Certificate> Certificates { get; set; }
    public DbSet<CertificateProviderConfig> CertificateProviderConfigs { get; set; }
    public DbSet<ClientCaCertificate> ClientCaCertificates { get; set; }
    public DbSet<ClusterConfiguration> ClusterConfigurations { get; set; }
    public DbSet<ClusterInstance> ClusterInstances { get; set; }
    public DbSet<ConfigChangeJournal> ConfigChangeJournals { get; set; }
    public DbSet<ConfigVersion> ConfigVersions { get; set; }
    public DbSet<CustomPage> CustomPages { get; set; }
    public DbSet<DeadHost> DeadHosts { get; set; }
    public DbSet<DnsProviderConfig> DnsProviderConfigs { get; set; }
    public DbSet<DnsRecord> DnsRecords { get; set; }
    public DbSet<ExternalLog> ExternalLogs { get; set; }
    public DbSet<HaProxySettings> HaProxySettings { get; set; }
    public DbSet<NginxSettings> NginxSettings { get; set; }
    public DbSet<ProxyHost> ProxyHosts { get; set; }
    public DbSet<ProxyHostMetric> ProxyHostMetrics { get; set; }
    public DbSet<RateLimitMetrics> RateLimitMetrics { get; set; }
    public DbSet<RateLimitSettings> RateLimitSettings { get; set; }
    public DbSet<RedirectionHost> RedirectionHosts { get; set; }
    public DbSet<Setting> Settings { get; set; }
    public DbSet<SniRoute> SniRoutes { get; set; }
    public DbSet<StreamProxy> Streams { get; set; }
    public DbSet<SyncAcknowledgment> SyncAcknowledgments { get; set; }
    public DbSet<SyncOperation> SyncOperations { get; set; }
    public DbSet<User> Users { get; set; }

    /// <summary>
    /// While on, saving leaves ModifiedAt, LastModifiedTimestamp and LastModifiedByNode as given.
    /// </summary>
    public void SetPreserveTimestamps(bool preserve)
    {
        this.preserveTimestamps = preserve;
    }

    /// <summary>
    /// Only the overloads that take acceptAllChangesOnSuccess are overridden. EF Core routes the
    /// parameterless SaveChanges and SaveChangesAsync(token) through them, so every save is
    /// stamped.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        this.StampChanges();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        this.StampChanges();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    private void StampChanges()
    {
        // This skips every entry, so added rows also keep whatever stamps they were given.
        if (this.preserveTimestamps)
        {
            return;
        }

        var now = DateTime.UtcNow;
        // Only entities deriving from BaseEntity are stamped, and other entities save unchanged.
        foreach (var entry in this.ChangeTracker.Entries<BaseEntity>())
        {
            if (entry.State is not (EntityState.Added or EntityState.Modified))
            {
                continue;
            }

            // Added rows get no ModifiedAt, and CreatedAt is not set here.
            if (entry.State == EntityState.Modified)
            {
                entry.Entity.ModifiedAt = now;
            }

            // All rows in one save share the same now, so they carry identical timestamps.
            entry.Entity.LastModifiedTimestamp = now;
            entry.Entity.LastModifiedByNode = NodeId;
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // string[] columns are stored as one comma-joined TEXT value.
        var delimited = new ValueConverter<string[], string>(v => DelimitedStrings.Join(v), v => DelimitedStrings.Split(v));
        // Arrays compare by reference, so without this comparer an element edited in place would
        // not be seen as a change. The snapshot copies the array for the same reason.
        var sequenceComparer = new ValueComparer<string[]>(
            (a, b) => (a ?? Array.Empty<string>()).SequenceEqual(b ?? Array.Empty<string>()),
            v => v.Aggregate(0, (h, s) => HashCode.Combine(h, s.GetHashCode())),
            v => v.ToArray());
        modelBuilder.Entity<User>().Property(u => u.Roles).HasConversion(delimited, sequenceComparer);
        modelBuilder.Entity<ProxyHost>().Property(p => p.DomainNames).HasConversion(delimited, sequenceComparer);
        modelBuilder.Entity<RedirectionHost>().Property(p => p.DomainNames).HasConversion(delimited, sequenceComparer);
        modelBuilder.Entity<DeadHost>().Property(p => p.DomainNames).HasConversion(delimited, sequenceComparer);
        modelBuilder.Entity<Certificate>().Property(p => p.DomainNames).HasConversion(delimited, sequenceComparer);

        modelBuilder.Entity<ProxyHost>(e =>
        {
            // Deleting a certificate, access list or client CA nulls the host's link instead of
            // deleting the host.
            e.HasOne(p => p.Certificate).WithMany(c => c.ProxyHosts).HasForeignKey(p => p.CertificateId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(p => p.AccessList).WithMany(a => a.ProxyHosts).HasForeignKey(p => p.AccessListId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(p => p.ClientCaCertificate).WithMany(c => c.ProxyHosts).HasForeignKey(p => p.ClientCaCertificateId).OnDelete(DeleteBehavior.SetNull);
            // Locations belong to their host and are deleted with it.
            e.HasMany(p => p.Locations).WithOne().HasForeignKey(l => l.ProxyHostId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(p => p.ExternalRef);
        });

        modelBuilder.Entity<AccessList>(e =>
        {
            e.HasMany(a => a.Authorizations).WithOne().HasForeignKey(a => a.AccessListId).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(a => a.Clients).WithOne().HasForeignKey(c => c.AccessListId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(a => a.ExternalRef);
        });

        modelBuilder.Entity<Certificate>(e =>
        {
            e.HasOne(c => c.CertificateProviderConfig).WithMany().HasForeignKey(c => c.CertificateProviderConfigId).OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(c => c.ExternalRef);
        });

        modelBuilder.Entity<RedirectionHost>().HasOne(r => r.Certificate).WithMany().HasForeignKey(r => r.CertificateId).OnDelete(DeleteBehavior.SetNull);
        modelBuilder.Entity<DeadHost>().HasOne(d => d.Certificate).WithMany().HasForeignKey(d => d.CertificateId).OnDelete(DeleteBehavior.SetNull);
        // Deleting a user deletes that user's client CA certificates.
        modelBuilder.Entity<ClientCaCertificate>().HasOne<User>().WithMany().HasForeignKey(c => c.UserId).OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<SyncOperation>().HasOne(s => s.User).WithMany().HasForeignKey(s => s.UserId).OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<StreamProxy>(e =>
        {
            e.HasIndex(s => s.IncomingPort);
            e.HasIndex(s => s.Enabled);
            e.HasIndex(s => s.UserId);
        });

        modelBuilder.Entity<AuditLog>(e =>
        {
            e.HasOne(a => a.User).WithMany().HasForeignKey(a => a.UserId).OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(a => a.Timestamp);
            e.HasIndex(a => a.NodeId);
            e.HasIndex(a => a.UserId);
            e.HasIndex(a => a.EventType);
            e.HasIndex(a => new { a.EntityType, a.EntityId });
        });

        modelBuilder.Entity<DnsProviderConfig>(e =>
        {
            e.HasIndex(d => d.Name);
            e.HasIndex(d => d.IsActive);
        });

        modelBuilder.Entity<DnsRecord>(e =>
        {
            // DNS records are removed together with their proxy host.
            e.HasOne(r => r.ProxyHost).WithMany(p => p.DnsRecords).HasForeignKey(r => r.ProxyHostId).OnDelete(DeleteBehavior.Cascade);
            // Restrict means a DNS provider config cannot be deleted while any record still
            // references it.
            e.HasOne(r => r.DnsProviderConfig).WithMany().HasForeignKey(r => r.DnsProviderConfigId).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(r => r.ProxyHostId);
            e.HasIndex(r => r.Hostname);
            e.HasIndex(r => r.SyncStatus);
            e.HasIndex(r => new { r.ProxyHostId, r.Hostname });
        });

        modelBuilder.Entity<SniRoute>(e =>
        {
            e.HasOne(s => s.Certificate).WithMany().HasForeignKey(s => s.CertificateId).OnDelete(DeleteBehavior.SetNull);
            // Deleting a user also deletes that user's SNI routes.
            e.HasOne(s => s.User).WithMany().HasForeignKey(s => s.UserId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(s => s.ListenPort);
            e.HasIndex(s => s.SniHostname);
            e.HasIndex(s => s.Enabled);
            e.HasIndex(s => new { s.ListenPort, s.SniHostname });
        });

        modelBuilder.Entity<CertificateProviderConfig>(e =>
        {
            e.HasIndex(c => c.ProviderType);
            e.HasIndex(c => c.IsActive);
            e.HasIndex(c => c.Priority);
        });

        // The rows the updater seeds when it creates these tables itself.
        var seeded = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The ids and values are fixed. Changing them makes the model disagree with rows already
        // seeded.
        modelBuilder.Entity<CertificateProviderConfig>().HasData(
            new CertificateProviderConfig { Id = 1, Name = "Let's Encrypt (Production)", ProviderType = "letsencrypt", IsActive = true, Priority = 2, CreatedAt = seeded, LastModifiedTimestamp = seeded },
            new CertificateProviderConfig { Id = 2, Name = "Let's Encrypt (Staging)", ProviderType = "letsencrypt", IsActive = true, Priority = 3, UseStaging = true, CreatedAt = seeded, LastModifiedTimestamp = seeded },
            new CertificateProviderConfig { Id = 3, Name = "ValraVik CA", ProviderType = "valravik", IsActive = false, Priority = 1, CreatedAt = seeded, LastModifiedTimestamp = seeded });

        modelBuilder.Entity<CustomPage>(e =>
        {
            // The unique index allows only one row per PageKey.
            e.HasIndex(p => p.PageKey).IsUnique();
            // Id = i + 1 numbers the pages 1, 2, 3 in the order of DefaultPages, so reordering
            // DefaultPages changes which id each key gets.
            e.HasData(CustomPageService.DefaultPages.Select((p, i) => new CustomPage
            {
                Id = i + 1,
                PageKey = p.Key,
                Title = p.Value.Title,
                Heading = p.Value.Heading,
                Message = p.Value.Message,
                Icon = p.Value.Icon,
                AccentColor = p.Value.AccentColor,
                HttpStatusCode = p.Value.StatusCode,
                CreatedAt = seeded,
                LastModifiedTimestamp = seeded
            }));
        });
    }
}
