using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using GARVIRIO.NET.Infrastructure.Data;

namespace GARVIRIO.NET.Infrastructure.Data;

/// <summary>
/// Design-time factory for creating ApplicationDbContext instances during EF Core migrations
/// </summary>
public class ApplicationDbContextFactory : IDesignTimeDbContextFactory<ApplicationDbContext>
{
    /// <summary>
    /// Tooling calls this instead of the app's host setup. args is ignored, so the database comes
    /// only from the environment variable or the local fallback file.
    /// </summary>
    public ApplicationDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<ApplicationDbContext>();
        
        // Use the design-time connection string
        var connectionString = Environment.GetEnvironmentVariable("ConnectionStrings__DefaultConnection") 
            ?? "Data Source=garvirio-net-design.db";
        
        optionsBuilder.UseSqlite(connectionString);

        return new ApplicationDbContext(optionsBuilder.Options);
    }
}
