namespace GARVIRIO.NET.Core.Services;

/// <summary>
/// Process-wide record of the database and schema health, updated by the diagnostics checks and
/// read by the health endpoints. Registered as a singleton.
/// </summary>
public class ApplicationHealthState
{
    public bool DatabaseConnected { get; private set; } = true;

    public bool MigrationsApplied { get; private set; } = true;

    public List<string> MissingTables { get; private set; } = new();

    public List<string> PendingMigrations { get; private set; } = new();

    public string? LastError { get; private set; }

    public DateTime LastChecked { get; private set; } = DateTime.UtcNow;

    /// <summary>
    /// True when the database is unreachable, migrations failed or required tables are missing.
    /// </summary>
    public bool IsDegraded => !this.DatabaseConnected || !this.MigrationsApplied || this.MissingTables.Count > 0;

    /// <summary>
    /// Host configs are generated from the ProxyHosts table, so nginx can be managed only while it
    /// is reachable.
    /// </summary>
    public bool CanManageNginx => this.DatabaseConnected && !this.MissingTables.Contains("ProxyHosts");

    /// <summary>
    /// Rate limiting reads its settings from the RateLimitSettings table.
    /// </summary>
    public bool RateLimitingAvailable => this.DatabaseConnected && !this.MissingTables.Contains("RateLimitSettings");

    /// <summary>
    /// A one-line summary of the current state.
    /// </summary>
    public string GetStatusMessage()
    {
        if (!this.DatabaseConnected)
        {
            return $"Database connection failed: {this.LastError}";
        }

        if (!this.MigrationsApplied)
        {
            return $"Database migrations failed ({this.PendingMigrations.Count} pending): {this.LastError}";
        }

        return this.MissingTables.Count > 0
            ? $"Database schema incomplete, missing tables: {string.Join(", ", this.MissingTables)}"
            : "All systems operational";
    }

    public void SetMigrationsApplied()
    {
        this.MigrationsApplied = true;
        this.PendingMigrations = new List<string>();
        this.LastChecked = DateTime.UtcNow;
    }

    public void SetMigrationsFailed(List<string> pendingMigrations, string error)
    {
        this.MigrationsApplied = false;
        this.PendingMigrations = pendingMigrations;
        this.LastError = error;
        this.LastChecked = DateTime.UtcNow;
    }

    public void SetDatabaseConnected()
    {
        this.DatabaseConnected = true;
        this.LastChecked = DateTime.UtcNow;
    }

    public void SetDatabaseConnectionFailed(string error)
    {
        this.DatabaseConnected = false;
        this.LastError = error;
        this.LastChecked = DateTime.UtcNow;
    }

    public void SetMissingTables(List<string> missingTables)
    {
        this.MissingTables = missingTables;
        this.LastChecked = DateTime.UtcNow;
    }
}
