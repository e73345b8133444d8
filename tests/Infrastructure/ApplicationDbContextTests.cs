using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Infrastructure.Data;

namespace GARVIRIO.NET.Tests.Infrastructure;

/// <summary>
/// The DbContext's model (string[] columns, navigations, save stamping) and the schema updater
/// running over the schema EnsureCreated makes.
/// </summary>
public class ApplicationDbContextTests
{
    private static ApplicationDbContext Open(SqliteConnection connection) =>
        new(new DbContextOptionsBuilder<ApplicationDbContext>().UseSqlite(connection).Options);

    [Fact]
    public async Task ProxyHostWithDomainsAndCertificate_RoundTrips_AndRolesAreOneTextValue()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        await using (var db = Open(connection))
        {
            await db.Database.EnsureCreatedAsync();
            db.Users.Add(new User { Email = "a@b.c", Name = "A", Roles = new[] { "admin", "user" } });
            db.ProxyHosts.Add(new ProxyHost
            {
                DomainNames = new[] { "a.example", "b.example" },
                ForwardHost = "127.0.0.1",
                Certificate = new Certificate { Name = "cert", DomainNames = new[] { "a.example" } },
            });
            await db.SaveChangesAsync();
        }

        await using (var db = Open(connection))
        {
            var host = await db.ProxyHosts.Include(p => p.Certificate).SingleAsync();
            Assert.Equal(new[] { "a.example", "b.example" }, host.DomainNames);
            Assert.Equal("cert", host.Certificate!.Name);
            Assert.NotNull(host.LastModifiedByNode);
            Assert.Equal(new[] { "admin", "user" }, (await db.Users.SingleAsync()).Roles);
        }

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Roles FROM Users";
        Assert.Equal("admin,user", command.ExecuteScalar());
    }

    [Fact]
    public async Task Save_StampsModifiedEntities_UnlessTimestampsArePreserved()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        await using var db = Open(connection);
        await db.Database.EnsureCreatedAsync();
        var source = new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc);
        var host = new ProxyHost { ForwardHost = "h", LastModifiedTimestamp = source, LastModifiedByNode = "peer" };

        db.SetPreserveTimestamps(true);
        db.ProxyHosts.Add(host);
        await db.SaveChangesAsync();
        Assert.Equal(("peer", source), (host.LastModifiedByNode, host.LastModifiedTimestamp));

        db.SetPreserveTimestamps(false);
        host.ForwardPort = 8080;
        await db.SaveChangesAsync();
        Assert.NotEqual("peer", host.LastModifiedByNode);
        Assert.True(host.LastModifiedTimestamp > source);
        Assert.NotNull(host.ModifiedAt);
    }

    [Fact]
    public async Task SchemaUpdater_RunsOnFreshFile_AndAgainOnTheSameFile()
    {
        var path = Path.Combine(Path.GetTempPath(), $"garvirio-schema-{Guid.NewGuid():N}.db");
        try
        {
            for (var run = 0; run < 2; run++)
            {
                await using var db = new ApplicationDbContext(
                    new DbContextOptionsBuilder<ApplicationDbContext>().UseSqlite($"Data Source={path};Pooling=False").Options);
                await new DatabaseSchemaUpdater(db, NullLogger<DatabaseSchemaUpdater>.Instance).UpdateSchemaAsync();

                Assert.Equal(3, await db.CertificateProviderConfigs.CountAsync());
                Assert.Equal(7, await db.CustomPages.CountAsync());
                Assert.Empty(await db.SniRoutes.ToListAsync());
            }
        }
        finally
        {
            File.Delete(path);
        }
    }
}
