/*
 * Brings an existing SQLite database up to the table and column layout the application's entities
 * expect. UpdateSchemaAsync first lets the context create a missing database, then takes the
 * context's own connection, opens it, and passes it through a fixed sequence of per-table steps
 * before closing it. Each step reads the live schema through GetTableColumnsAsync,
 * GetTableNamesAsync or IndexExistsAsync, and issues CREATE TABLE, ALTER TABLE ADD COLUMN, index
 * or data statements only for what is absent, so a repeated run leaves in place whatever already
 * exists. All raw SQL goes through ExecuteNonQueryAsync, and any failure that escapes a step is
 * logged and rethrown as InvalidOperationException.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace GARVIRIO.NET.Infrastructure.Data;

/// <summary>
/// Handles automatic database schema updates
/// Ensures database schema matches entity models without manual intervention
/// </summary>
public class DatabaseSchemaUpdater
{
    /// <summary>
    /// Used only to ensure the database exists and to obtain its underlying connection; every later
    /// schema check and change goes through raw ADO.NET commands on that connection, not through
    /// the context's model.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly ILogger<DatabaseSchemaUpdater> _logger;

    /// <summary>
    /// Both dependencies are stored as given, with no null checks. No work happens until
    /// UpdateSchemaAsync is called.
    /// </summary>
    public DatabaseSchemaUpdater(ApplicationDbContext context, ILogger<DatabaseSchemaUpdater> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Updates database schema to match current entity models
    /// </summary>
    public async Task UpdateSchemaAsync()
    {
        // The steps run without a surrounding transaction, so each statement takes effect on its
        // own. If one step throws, the changes made by earlier steps stay. Because every step
        // first checks what already exists, the next run picks up where the failed one stopped.
        try
        {
            // Order matters in places. CertificateProviderConfigs is created before its column
            // update runs, so on a fresh table that update finds both columns present and adds
            // nothing. The ExternalRef columns come last, after every table they touch has been
            // handled.
            _logger.LogInformation("Starting automatic schema update...");

            // Ensure database exists
            await _context.Database.EnsureCreatedAsync();

            // Get database connection
            var connection = (SqliteConnection)_context.Database.GetDbConnection();
            // EnsureCreatedAsync builds the full model schema only when the database is missing;
            // for an existing database it changes nothing, which is why the explicit steps follow.
            // Because of the cast, only the SQLite provider works here; any other connection type
            // throws InvalidCastException, which the catch wraps. The connection is opened once
            // here and shared by every step.
            await connection.OpenAsync();

            // Update AuditLogs table
            await UpdateAuditLogsSchemaAsync(connection);

            // Update Users table
            await UpdateUsersSchemaAsync(connection);

            // Update ProxyHosts table
            await UpdateProxyHostsSchemaAsync(connection);

            // Update Streams table
            await UpdateStreamsSchemaAsync(connection);

            // Update Certificates table
            await UpdateCertificatesSchemaAsync(connection);

            // Create CertificateProviderConfigs table if not exists
            await CreateCertificateProviderConfigsTableAsync(connection);

            // Update CertificateProviderConfigs table with cluster sync columns
            await UpdateCertificateProviderConfigsSchemaAsync(connection);

            // Create ClientCaCertificates table if it does not exist
            await CreateClientCaCertificatesTableAsync(connection);

            // Update NginxSettings table with new default columns
            await UpdateNginxSettingsSchemaAsync(connection);

            // Create DNS provider tables if it does not exist
            await CreateDnsProviderTablesAsync(connection);

            // Create CustomPages table if it does not exist
            await CreateCustomPagesTableAsync(connection);

            // Create HaProxySettings and SniRoutes tables if it does not exist
            await CreateHaProxySettingsTableAsync(connection);
            // SniRoutes declares foreign keys to Certificates and Users, tables that the earlier
            // steps already expect to exist.
            await CreateSniRoutesTableAsync(connection);

            // Add ExternalRef columns for declarative config sync
            await UpdateExternalRefColumnsAsync(connection);

            // Reached only when every step has succeeded; on an exception, control jumps to the
            // catch and this close does not run.
            await connection.CloseAsync();

            _logger.LogInformation("Schema update completed successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during schema update");
            // The original exception is kept as InnerException, so callers see one exception type
            // for any failure: a SQL error, a failed cast, or a missing table in one of the ALTER
            // steps.
            throw new InvalidOperationException("Database schema update failed", ex);
        }
    }

    /// <summary>
    /// Rebuilds AuditLogs instead of altering it. The table is copied to AuditLogs_backup, dropped,
    /// recreated with the new columns and indexes, refilled with whatever maps across, and the
    /// backup is then dropped. A table that already has a Timestamp column is left untouched.
    /// </summary>
    private async Task UpdateAuditLogsSchemaAsync(SqliteConnection connection)
    {
        var columns = await GetTableColumnsAsync(connection, "AuditLogs");
        // Timestamp is the only marker checked. A table that has Timestamp but lacks other new
        // columns is not changed by this method.
        var hasNewSchema = columns.Contains("Timestamp");

        if (!hasNewSchema)
        {
            _logger.LogInformation("Migrating AuditLogs table to new schema...");

            // Step 1: Backup old data
            await ExecuteNonQueryAsync(connection, @"
                CREATE TABLE AuditLogs_backup AS SELECT * FROM AuditLogs;");

            // Step 2: Drop old table
            await ExecuteNonQueryAsync(connection, "DROP TABLE AuditLogs;");

            // Step 3: Create new table with correct schema
            await ExecuteNonQueryAsync(connection, @"
                CREATE TABLE ""AuditLogs"" (
                    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_AuditLogs"" PRIMARY KEY AUTOINCREMENT,
                    ""Timestamp"" TEXT NOT NULL,
                    ""NodeId"" TEXT NOT NULL,
                    ""UserId"" INTEGER NULL,
                    ""UserEmail"" TEXT NULL,
                    ""EventType"" TEXT NOT NULL,
                    ""EntityType"" TEXT NULL,
                    ""EntityId"" INTEGER NULL,
                    ""EntityName"" TEXT NULL,
                    ""Action"" TEXT NOT NULL,
                    ""ChangeData"" TEXT NULL,
                    ""PreviousData"" TEXT NULL,
                    ""Success"" INTEGER NOT NULL DEFAULT 1,
                    ""ErrorMessage"" TEXT NULL,
                    ""SyncOperationId"" TEXT NULL,
                    ""IpAddress"" TEXT NULL,
                    ""Metadata"" TEXT NULL,
                    ""CreatedAt"" TEXT NOT NULL,
                    ""ModifiedAt"" TEXT NULL,
                    ""LastModifiedTimestamp"" TEXT NOT NULL,
                    ""LastModifiedByNode"" TEXT NULL,
                    CONSTRAINT ""FK_AuditLogs_Users_UserId"" FOREIGN KEY (""UserId"") REFERENCES ""Users"" (""Id"") ON DELETE SET NULL
                );");

            // Step 4: Create indexes
            await ExecuteNonQueryAsync(connection, @"
                CREATE INDEX ""IX_AuditLogs_Timestamp"" ON ""AuditLogs"" (""Timestamp"");
                CREATE INDEX ""IX_AuditLogs_NodeId"" ON ""AuditLogs"" (""NodeId"");
                CREATE INDEX ""IX_AuditLogs_UserId"" ON ""AuditLogs"" (""UserId"");
                CREATE INDEX ""IX_AuditLogs_EventType"" ON ""AuditLogs"" (""EventType"");
                CREATE INDEX ""IX_AuditLogs_EntityType_EntityId"" ON ""AuditLogs"" (""EntityType"", ""EntityId"");");

            // Step 5: Migrate old data if backup exists
            var backupColumns = await GetTableColumnsAsync(connection, "AuditLogs_backup");
            // Count is the number of columns, not rows. An empty backup table still has columns,
            // so the copy is attempted and simply inserts nothing. Only a missing backup table
            // skips straight to the drop.
            if (backupColumns.Count > 0)
            {
                _logger.LogInformation("Migrating old audit log data...");

                // Try to migrate data - if it fails, just continue with fresh table
                try
                {
                    // Maps legacy rows onto the new columns: ObjectType and ObjectId become
                    // EntityType and EntityId, LastModifiedByNode becomes NodeId (or 'unknown'),
                    // and a missing CreatedAt falls back to the current UTC time for both
                    // Timestamp and CreatedAt. EventType is built from Action, so a row with
                    // Action 'Delete' gets 'Legacy_Delete'. A row whose Action is NULL produces
                    // NULL for two NOT NULL columns. If that happens, or if the old table lacks a
                    // column named here, the whole INSERT fails and lands in the catch.
                    await ExecuteNonQueryAsync(connection, @"
                        INSERT INTO AuditLogs (Timestamp, NodeId, UserId, Action, EntityType, EntityId, CreatedAt, LastModifiedTimestamp, EventType)
                        SELECT
                            COALESCE(CreatedAt, datetime('now')),
                            COALESCE(LastModifiedByNode, 'unknown'),
                            UserId,
                            Action,
                            ObjectType,
                            ObjectId,
                            COALESCE(CreatedAt, datetime('now')),
                            COALESCE(LastModifiedTimestamp, datetime('now')),
                            'Legacy_' || Action
                        FROM AuditLogs_backup;");

                    _logger.LogInformation("Old audit log data migrated successfully");
                }
                catch (Exception ex)
                {
                    // If the copy fails, the new table stays empty. Step 6 is skipped, so the
                    // legacy rows remain in AuditLogs_backup.
                    _logger.LogWarning(ex, "Could not migrate old audit log data - continuing with fresh table");
                    return;
                }
            }

            // Step 6: Drop backup table
            await ExecuteNonQueryAsync(connection, "DROP TABLE IF EXISTS AuditLogs_backup;");

            // Logged only on the path that also dropped the backup; the early return in the catch
            // above skips it.
            _logger.LogInformation("AuditLogs table migration completed");
        }
    }

    /// <summary>
    /// Converts the old boolean IsAdmin flag into the Roles text column, but only when IsAdmin
    /// exists and Roles does not. A table with neither column, or one that already has Roles, is
    /// left alone. IsAdmin itself is kept after the copy.
    /// </summary>
    private async Task UpdateUsersSchemaAsync(SqliteConnection connection)
    {
        var columns = await GetTableColumnsAsync(connection, "Users");

        // Check if we need to migrate from IsAdmin to Roles
        var hasOldSchema = columns.Contains("IsAdmin");
        var hasNewSchema = columns.Contains("Roles");

        if (hasOldSchema && !hasNewSchema)
        {
            // Roles is added with the default '' because SQLite rejects adding a NOT NULL column
            // without a non-null default. The UPDATE then overwrites every row, so the empty
            // string does not survive: IsAdmin 1 gives 'admin', while 0 or NULL gives 'user'.
            _logger.LogInformation("Migrating Users table from old schema...");

            // Add new columns if they don't exist
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE Users ADD COLUMN Roles TEXT NOT NULL DEFAULT '';");

            // Migrate data: convert IsAdmin boolean to Roles string
            await ExecuteNonQueryAsync(connection, @"
                UPDATE Users SET Roles = CASE WHEN IsAdmin = 1 THEN 'admin' ELSE 'user' END;");

            _logger.LogInformation("Users table migration completed");
        }
    }

    /// <summary>
    /// Adds each ProxyHosts column that the table lacks, with one ALTER TABLE per column. The
    /// column set is read once up front, so every check below tests the table as it was on entry.
    /// NOT NULL columns all carry a DEFAULT, which SQLite requires when adding such a column and
    /// which also fills existing rows; for example, every existing host gets UseCustomMaxBodySize 0
    /// and SslVerifyClient 'off'. Nullable columns leave existing rows NULL.
    /// </summary>
    private async Task UpdateProxyHostsSchemaAsync(SqliteConnection connection)
    {
        // If ProxyHosts is absent, the set is empty, every check passes and the first ALTER TABLE
        // throws, which fails the whole update. This step assumes the table already exists.
        var columns = await GetTableColumnsAsync(connection, "ProxyHosts");

        if (!columns.Contains("UseCustomMaxBodySize"))
        {
            _logger.LogInformation("Adding UseCustomMaxBodySize column to ProxyHosts table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE ProxyHosts ADD COLUMN UseCustomMaxBodySize INTEGER NOT NULL DEFAULT 0;");
        }

        if (!columns.Contains("CustomMaxBodySizeMB"))
        {
            _logger.LogInformation("Adding CustomMaxBodySizeMB column to ProxyHosts table...");
            // Nullable with no default, so existing hosts get NULL here next to
            // UseCustomMaxBodySize 0.
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE ProxyHosts ADD COLUMN CustomMaxBodySizeMB INTEGER NULL;");
        }

        // Streaming optimization columns (v1.5.7+)
        if (!columns.Contains("EnableRequestBuffering"))
        {
            _logger.LogInformation("Adding EnableRequestBuffering column to ProxyHosts table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE ProxyHosts ADD COLUMN EnableRequestBuffering INTEGER NOT NULL DEFAULT 0;");
        }

        if (!columns.Contains("ClientBodyBufferSizeKB"))
        {
            _logger.LogInformation("Adding ClientBodyBufferSizeKB column to ProxyHosts table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE ProxyHosts ADD COLUMN ClientBodyBufferSizeKB INTEGER NULL;");
        }

        // Service preset column (v1.5.8+)
        if (!columns.Contains("ServicePreset"))
        {
            _logger.LogInformation("Adding ServicePreset column to ProxyHosts table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE ProxyHosts ADD COLUMN ServicePreset TEXT NULL;");
        }

        // Blazor optimization columns (v1.5.8+)
        if (!columns.Contains("EnableBlazorWasmOptimization"))
        {
            _logger.LogInformation("Adding EnableBlazorWasmOptimization column to ProxyHosts table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE ProxyHosts ADD COLUMN EnableBlazorWasmOptimization INTEGER NOT NULL DEFAULT 0;");
        }

        if (!columns.Contains("EnableBlazorServerOptimization"))
        {
            _logger.LogInformation("Adding EnableBlazorServerOptimization column to ProxyHosts table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE ProxyHosts ADD COLUMN EnableBlazorServerOptimization INTEGER NOT NULL DEFAULT 0;");
        }

        // Tor hidden service columns (v1.5.8+)
        if (!columns.Contains("TorHiddenServiceEnabled"))
        {
            _logger.LogInformation("Adding TorHiddenServiceEnabled column to ProxyHosts table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE ProxyHosts ADD COLUMN TorHiddenServiceEnabled INTEGER NOT NULL DEFAULT 0;");
        }

        if (!columns.Contains("TorOnionAddress"))
        {
            _logger.LogInformation("Adding TorOnionAddress column to ProxyHosts table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE ProxyHosts ADD COLUMN TorOnionAddress TEXT NULL;");
        }

        if (!columns.Contains("TorHiddenServicePort"))
        {
            _logger.LogInformation("Adding TorHiddenServicePort column to ProxyHosts table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE ProxyHosts ADD COLUMN TorHiddenServicePort INTEGER NULL;");
        }

        // Tor outbound proxy columns (v1.5.8+)
        if (!columns.Contains("TorOutboundEnabled"))
        {
            _logger.LogInformation("Adding TorOutboundEnabled column to ProxyHosts table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE ProxyHosts ADD COLUMN TorOutboundEnabled INTEGER NOT NULL DEFAULT 0;");
        }

        if (!columns.Contains("TorRoutingMode"))
        {
            _logger.LogInformation("Adding TorRoutingMode column to ProxyHosts table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE ProxyHosts ADD COLUMN TorRoutingMode TEXT NULL;");
        }

        if (!columns.Contains("TorCircuitCount"))
        {
            _logger.LogInformation("Adding TorCircuitCount column to ProxyHosts table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE ProxyHosts ADD COLUMN TorCircuitCount INTEGER NULL;");
        }

        if (!columns.Contains("TorServiceName"))
        {
            _logger.LogInformation("Adding TorServiceName column to ProxyHosts table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE ProxyHosts ADD COLUMN TorServiceName TEXT NULL;");
        }

        // Response buffering control column (v1.5.10+)
        if (!columns.Contains("DisableResponseBuffering"))
        {
            _logger.LogInformation("Adding DisableResponseBuffering column to ProxyHosts table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE ProxyHosts ADD COLUMN DisableResponseBuffering INTEGER NOT NULL DEFAULT 0;");
        }

        // AutoManageDns column (v1.5.13+) - opt-in per hostname auto DNS record management
        if (!columns.Contains("AutoManageDns"))
        {
            _logger.LogInformation("Adding AutoManageDns column to ProxyHosts table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE ProxyHosts ADD COLUMN AutoManageDns INTEGER NOT NULL DEFAULT 0;");
        }

        // Download optimization column (v1.5.15+)
        if (!columns.Contains("EnableFileDownloadOptimization"))
        {
            _logger.LogInformation("Adding EnableFileDownloadOptimization column to ProxyHosts table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE ProxyHosts ADD COLUMN EnableFileDownloadOptimization INTEGER NOT NULL DEFAULT 0;");
        }

        // DisableAutoGeneratedLocations column (v1.5.16+)
        if (!columns.Contains("DisableAutoGeneratedLocations"))
        {
            _logger.LogInformation("Adding DisableAutoGeneratedLocations column to ProxyHosts table...");
            // Unlike most of the flags here, this one is nullable with no default, so existing
            // hosts get NULL rather than 0. The matching NginxSettings column,
            // DefaultDisableAutoGeneratedLocations, is instead NOT NULL DEFAULT 0.
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE ProxyHosts ADD COLUMN DisableAutoGeneratedLocations INTEGER NULL;");
        }

        // Maintenance mode columns (v1.5.16+)
        if (!columns.Contains("MaintenanceMode"))
        {
            _logger.LogInformation("Adding MaintenanceMode column to ProxyHosts table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE ProxyHosts ADD COLUMN MaintenanceMode INTEGER NOT NULL DEFAULT 0;");
        }

        if (!columns.Contains("MaintenanceMessage"))
        {
            _logger.LogInformation("Adding MaintenanceMessage column to ProxyHosts table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE ProxyHosts ADD COLUMN MaintenanceMessage TEXT NULL;");
        }

        if (!columns.Contains("MaintenanceEstimatedEnd"))
        {
            _logger.LogInformation("Adding MaintenanceEstimatedEnd column to ProxyHosts table...");
            // Stored as TEXT, as the other date and time values in this schema are; existing rows
            // get NULL.
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE ProxyHosts ADD COLUMN MaintenanceEstimatedEnd TEXT NULL;");
        }

        // mTLS client CA columns
        if (!columns.Contains("ClientCaCertificateId"))
        {
            _logger.LogInformation("Adding ClientCaCertificateId column to ProxyHosts table...");
            // A plain INTEGER with no REFERENCES clause, so SQLite does not tie it to
            // ClientCaCertificates. That table is created later in UpdateSchemaAsync, after this
            // column is added.
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE ProxyHosts ADD COLUMN ClientCaCertificateId INTEGER NULL;");
        }

        if (!columns.Contains("SslVerifyClient"))
        {
            _logger.LogInformation("Adding SslVerifyClient column to ProxyHosts table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE ProxyHosts ADD COLUMN SslVerifyClient TEXT NOT NULL DEFAULT 'off';");
        }
    }

    /// <summary>
    /// Adds two default-value columns to NginxSettings, but only to a table that already exists. An
    /// empty column set is taken to mean there is no table, and this method never creates one.
    /// </summary>
    private async Task UpdateNginxSettingsSchemaAsync(SqliteConnection connection)
    {
        var columns = await GetTableColumnsAsync(connection, "NginxSettings");

        if (columns.Count == 0)
        {
            // Table doesn't exist yet
            return;
        }

        if (!columns.Contains("DefaultBlazorWasmOptimization"))
        {
            _logger.LogInformation("Adding DefaultBlazorWasmOptimization column to NginxSettings table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE NginxSettings ADD COLUMN DefaultBlazorWasmOptimization INTEGER NOT NULL DEFAULT 0;");
        }

        if (!columns.Contains("DefaultDisableAutoGeneratedLocations"))
        {
            _logger.LogInformation("Adding DefaultDisableAutoGeneratedLocations column to NginxSettings table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE NginxSettings ADD COLUMN DefaultDisableAutoGeneratedLocations INTEGER NOT NULL DEFAULT 0;");
        }
    }

    /// <summary>
    /// Creates DnsProviderConfigs and DnsRecords tables if they do not exist.
    /// </summary>
    private async Task CreateDnsProviderTablesAsync(SqliteConnection connection)
    {
        // DnsProviderConfigs
        var dpColumns = await GetTableColumnsAsync(connection, "DnsProviderConfigs");
        if (dpColumns.Count == 0)
        {
            _logger.LogInformation("Creating DnsProviderConfigs table...");
            await ExecuteNonQueryAsync(connection, @"
                CREATE TABLE ""DnsProviderConfigs"" (
                    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_DnsProviderConfigs"" PRIMARY KEY AUTOINCREMENT,
                    ""Name"" TEXT NOT NULL,
                    ""ProviderType"" TEXT NOT NULL,
                    ""IsEnabled"" INTEGER NOT NULL DEFAULT 1,
                    ""IsActive"" INTEGER NOT NULL DEFAULT 0,
                    ""ApiBaseUrl"" TEXT NOT NULL,
                    ""ApiToken"" TEXT NOT NULL,
                    ""DefaultZone"" TEXT NOT NULL,
                    ""DefaultTtl"" INTEGER NOT NULL DEFAULT 300,
                    ""TargetIpAddress"" TEXT NULL,
                    ""TargetIpv6Address"" TEXT NULL,
                    ""UseCname"" INTEGER NOT NULL DEFAULT 0,
                    ""DefaultCnameTarget"" TEXT NULL,
                    ""CreateAaaaRecords"" INTEGER NOT NULL DEFAULT 0,
                    ""Description"" TEXT NULL,
                    ""LastTestedAt"" TEXT NULL,
                    ""LastTestSuccess"" INTEGER NULL,
                    ""LastTestError"" TEXT NULL,
                    ""CreatedAt"" TEXT NOT NULL,
                    ""ModifiedAt"" TEXT NULL,
                    ""LastModifiedTimestamp"" TEXT NOT NULL,
                    ""LastModifiedByNode"" TEXT NULL
                );");
            await ExecuteNonQueryAsync(connection, @"
                CREATE INDEX ""IX_DnsProviderConfigs_Name"" ON ""DnsProviderConfigs"" (""Name"");
                CREATE INDEX ""IX_DnsProviderConfigs_IsActive"" ON ""DnsProviderConfigs"" (""IsActive"");");
            _logger.LogInformation("DnsProviderConfigs table created successfully");
        }

        // DnsRecords
        var drColumns = await GetTableColumnsAsync(connection, "DnsRecords");
        if (drColumns.Count == 0)
        {
            // DnsProviderConfigs is handled first, so it is in place before DnsRecords refers to
            // it. When SQLite foreign-key enforcement is on, deleting a proxy host removes its DNS
            // records through CASCADE. A provider config that still has records cannot be deleted,
            // because of RESTRICT.
            _logger.LogInformation("Creating DnsRecords table...");
            await ExecuteNonQueryAsync(connection, @"
                CREATE TABLE ""DnsRecords"" (
                    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_DnsRecords"" PRIMARY KEY AUTOINCREMENT,
                    ""ProxyHostId"" INTEGER NOT NULL,
                    ""DnsProviderConfigId"" INTEGER NOT NULL,
                    ""Hostname"" TEXT NOT NULL,
                    ""Zone"" TEXT NOT NULL,
                    ""RecordType"" TEXT NOT NULL,
                    ""RecordValue"" TEXT NOT NULL,
                    ""Ttl"" INTEGER NOT NULL,
                    ""SyncStatus"" TEXT NOT NULL DEFAULT 'Pending',
                    ""LastError"" TEXT NULL,
                    ""LastSyncedAt"" TEXT NULL,
                    ""RetryCount"" INTEGER NOT NULL DEFAULT 0,
                    ""CreatedAt"" TEXT NOT NULL,
                    ""ModifiedAt"" TEXT NULL,
                    ""LastModifiedTimestamp"" TEXT NOT NULL,
                    ""LastModifiedByNode"" TEXT NULL,
                    CONSTRAINT ""FK_DnsRecords_ProxyHosts_ProxyHostId"" FOREIGN KEY (""ProxyHostId"") REFERENCES ""ProxyHosts"" (""Id"") ON DELETE CASCADE,
                    CONSTRAINT ""FK_DnsRecords_DnsProviderConfigs_DnsProviderConfigId"" FOREIGN KEY (""DnsProviderConfigId"") REFERENCES ""DnsProviderConfigs"" (""Id"") ON DELETE RESTRICT
                );");
            // Several CREATE INDEX statements share one command. Microsoft.Data.Sqlite runs them
            // in order, and an error in one stops the rest while the earlier ones stay applied.
            await ExecuteNonQueryAsync(connection, @"
                CREATE INDEX ""IX_DnsRecords_ProxyHostId"" ON ""DnsRecords"" (""ProxyHostId"");
                CREATE INDEX ""IX_DnsRecords_DnsProviderConfigId"" ON ""DnsRecords"" (""DnsProviderConfigId"");
                CREATE INDEX ""IX_DnsRecords_Hostname"" ON ""DnsRecords"" (""Hostname"");
                CREATE INDEX ""IX_DnsRecords_SyncStatus"" ON ""DnsRecords"" (""SyncStatus"");
                CREATE INDEX ""IX_DnsRecords_ProxyHostId_Hostname"" ON ""DnsRecords"" (""ProxyHostId"", ""Hostname"");");
            _logger.LogInformation("DnsRecords table created successfully");
        }
    }

    /// <summary>
    /// Creates CustomPages table and seeds it with default pages.
    /// </summary>
    private async Task CreateCustomPagesTableAsync(SqliteConnection connection)
    {
        var columns = await GetTableColumnsAsync(connection, "CustomPages");
        // Seeding is tied to creation: pages are inserted only in the run that creates the table,
        // so later runs never restore default pages that were deleted.
        if (columns.Count == 0)
        {
            _logger.LogInformation("Creating CustomPages table...");
            await ExecuteNonQueryAsync(connection, @"
                CREATE TABLE ""CustomPages"" (
                    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_CustomPages"" PRIMARY KEY AUTOINCREMENT,
                    ""PageKey"" TEXT NOT NULL,
                    ""Title"" TEXT NOT NULL,
                    ""Heading"" TEXT NOT NULL,
                    ""Message"" TEXT NOT NULL,
                    ""CustomHtml"" TEXT NULL,
                    ""CustomCss"" TEXT NULL,
                    ""UseDefaultTemplate"" INTEGER NOT NULL DEFAULT 1,
                    ""HttpStatusCode"" INTEGER NULL,
                    ""Icon"" TEXT NOT NULL DEFAULT '🌐',
                    ""AccentColor"" TEXT NOT NULL DEFAULT '#6366f1',
                    ""IsEnabled"" INTEGER NOT NULL DEFAULT 1,
                    ""CreatedAt"" TEXT NOT NULL,
                    ""ModifiedAt"" TEXT NULL,
                    ""LastModifiedTimestamp"" TEXT NOT NULL,
                    ""LastModifiedByNode"" TEXT NULL
                );");
            // The unique index on PageKey allows each key only once. It is created before seeding,
            // so the seed rows, which all have distinct keys, are checked against it.
            await ExecuteNonQueryAsync(connection, @"
                CREATE UNIQUE INDEX ""IX_CustomPages_PageKey"" ON ""CustomPages"" (""PageKey"");");

            // Seed default pages
            await SeedDefaultCustomPagesAsync(connection);
            _logger.LogInformation("CustomPages table created successfully");
        }
    }

    /// <summary>
    /// Inserts seven fixed pages keyed 'default', '404', '429', '502', '503', '504' and
    /// 'maintenance'. Each INSERT runs as its own command, so a failure partway through leaves the
    /// earlier pages in place. UseDefaultTemplate and IsEnabled are set to 1 on every row, and
    /// HttpStatusCode is NULL only for 'default' and 'maintenance'.
    /// </summary>
    private async Task SeedDefaultCustomPagesAsync(SqliteConnection connection)
    {
        // The round-trip "o" format of a UTC DateTime gives ISO 8601 text with a 'T' separator,
        // fractional seconds and a trailing 'Z', unlike the datetime('now') text used for other
        // seed rows. It contains no quote characters, so splicing it into the SQL below keeps the
        // literals intact.
        var now = DateTime.UtcNow.ToString("o");

        // CreatedAt and LastModifiedTimestamp receive the same value, so every seeded page starts
        // with identical timestamps.
        await ExecuteNonQueryAsync(connection, $@"
            INSERT INTO CustomPages (PageKey, Title, Heading, Message, Icon, AccentColor, HttpStatusCode, UseDefaultTemplate, IsEnabled, CreatedAt, LastModifiedTimestamp)
            VALUES ('default', 'Domain Not Configured', 'Domain Not Configured', 'This domain is not yet configured on this server. If you are the administrator, please add this domain in the SolmeRex management panel.', '🌐', '#6366f1', NULL, 1, 1, '{now}', '{now}');");

        await ExecuteNonQueryAsync(connection, $@"
            INSERT INTO CustomPages (PageKey, Title, Heading, Message, Icon, AccentColor, HttpStatusCode, UseDefaultTemplate, IsEnabled, CreatedAt, LastModifiedTimestamp)
            VALUES ('404', 'Page Not Found', 'Page Not Found', 'The page you are looking for does not exist or has been moved.', '🔍', '#f59e0b', 404, 1, 1, '{now}', '{now}');");

        await ExecuteNonQueryAsync(connection, $@"
            INSERT INTO CustomPages (PageKey, Title, Heading, Message, Icon, AccentColor, HttpStatusCode, UseDefaultTemplate, IsEnabled, CreatedAt, LastModifiedTimestamp)
            VALUES ('429', 'Too Many Requests', 'Slow Down!', 'You have sent too many requests in a short period. Please wait a moment before trying again.', '⏳', '#ef4444', 429, 1, 1, '{now}', '{now}');");

        await ExecuteNonQueryAsync(connection, $@"
            INSERT INTO CustomPages (PageKey, Title, Heading, Message, Icon, AccentColor, HttpStatusCode, UseDefaultTemplate, IsEnabled, CreatedAt, LastModifiedTimestamp)
            VALUES ('502', 'Bad Gateway', 'Service Unavailable', 'We could not connect to the upstream service. This is usually a temporary issue.', '🔌', '#f5576c', 502, 1, 1, '{now}', '{now}');");

        await ExecuteNonQueryAsync(connection, $@"
            INSERT INTO CustomPages (PageKey, Title, Heading, Message, Icon, AccentColor, HttpStatusCode, UseDefaultTemplate, IsEnabled, CreatedAt, LastModifiedTimestamp)
            VALUES ('503', 'Service Unavailable', 'Under Maintenance', 'This service is temporarily unavailable for maintenance. Please try again later.', '🔧', '#8b5cf6', 503, 1, 1, '{now}', '{now}');");

        await ExecuteNonQueryAsync(connection, $@"
            INSERT INTO CustomPages (PageKey, Title, Heading, Message, Icon, AccentColor, HttpStatusCode, UseDefaultTemplate, IsEnabled, CreatedAt, LastModifiedTimestamp)
            VALUES ('504', 'Gateway Timeout', 'Request Timed Out', 'The upstream server did not respond in time. This may be due to high load.', '⏰', '#06b6d4', 504, 1, 1, '{now}', '{now}');");

        await ExecuteNonQueryAsync(connection, $@"
            INSERT INTO CustomPages (PageKey, Title, Heading, Message, Icon, AccentColor, HttpStatusCode, UseDefaultTemplate, IsEnabled, CreatedAt, LastModifiedTimestamp)
            VALUES ('maintenance', 'Scheduled Maintenance', 'We Will Be Back Soon', 'We are currently performing scheduled maintenance. Please check back later.', '🛠️', '#10b981', NULL, 1, 1, '{now}', '{now}');");

        _logger.LogInformation("Seeded default custom pages");
    }

    /// <summary>
    /// Brings Certificates to the current column set: it removes the legacy Provider column if
    /// present, then adds each missing column. The column set is read once, before the drop.
    /// Provider is not tested again, so that snapshot stays valid for the later checks. As with
    /// ProxyHosts, a missing table makes the first ALTER fail.
    /// </summary>
    private async Task UpdateCertificatesSchemaAsync(SqliteConnection connection)
    {
        var columns = await GetTableColumnsAsync(connection, "Certificates");

        // Step 1: Drop legacy 'Provider' column (replaced by CertificateProviderConfigId)
        if (columns.Contains("Provider"))
        {
            _logger.LogInformation("Removing legacy Provider column from Certificates table (replaced by CertificateProviderConfigId)...");
            // DROP COLUMN discards the stored values; nothing copies them into
            // CertificateProviderConfigId, which is added below as a new, empty column. SQLite
            // refuses DROP COLUMN on a column that is indexed or used in a constraint, and such a
            // refusal ends the whole update.
            await ExecuteNonQueryAsync(connection, @"ALTER TABLE Certificates DROP COLUMN Provider;");
        }

        // Step 2: Add CertificateProviderConfigId if missing
        if (!columns.Contains("CertificateProviderConfigId"))
        {
            _logger.LogInformation("Adding CertificateProviderConfigId column to Certificates table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE Certificates ADD COLUMN CertificateProviderConfigId INTEGER;");

            // The index is created only in the run that adds the column; IF NOT EXISTS makes the
            // statement a no-op if an index of that name is already there.
            await ExecuteNonQueryAsync(connection, @"
                CREATE INDEX IF NOT EXISTS ""IX_Certificates_CertificateProviderConfigId"" 
                ON ""Certificates"" (""CertificateProviderConfigId"");");
        }

        if (!columns.Contains("ProviderMetadata"))
        {
            _logger.LogInformation("Adding ProviderMetadata column to Certificates table...");
            // Existing certificates, and new rows inserted without this column, get the text '{}'
            // through the default. The column is nullable, so an explicit NULL is still accepted.
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE Certificates ADD COLUMN ProviderMetadata TEXT DEFAULT '{}';");
        }

        if (!columns.Contains("ValraVikOrderId"))
        {
            _logger.LogInformation("Adding ValraVikOrderId column to Certificates table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE Certificates ADD COLUMN ValraVikOrderId TEXT;");
        }

        if (!columns.Contains("ValraVikAccountId"))
        {
            _logger.LogInformation("Adding ValraVikAccountId column to Certificates table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE Certificates ADD COLUMN ValraVikAccountId TEXT;");
        }

        if (!columns.Contains("ChallengeType"))
        {
            _logger.LogInformation("Adding ChallengeType column to Certificates table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE Certificates ADD COLUMN ChallengeType TEXT;");
        }

        // Root CA tracking columns
        if (!columns.Contains("RequiresRootCaInstall"))
        {
            _logger.LogInformation("Adding RequiresRootCaInstall column to Certificates table...");
            // NOT NULL requires the DEFAULT here, and every existing certificate starts with 0.
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE Certificates ADD COLUMN RequiresRootCaInstall INTEGER NOT NULL DEFAULT 0;");
        }

        if (!columns.Contains("RootCaFingerprint"))
        {
            _logger.LogInformation("Adding RootCaFingerprint column to Certificates table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE Certificates ADD COLUMN RootCaFingerprint TEXT;");
        }

        if (!columns.Contains("RootCaInstalledAt"))
        {
            _logger.LogInformation("Adding RootCaInstalledAt column to Certificates table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE Certificates ADD COLUMN RootCaInstalledAt TEXT;");
        }
    }

    /// <summary>
    /// Creates CertificateProviderConfigs and seeds three provider rows, but only when
    /// sqlite_master lists no table of that name. Seeding belongs to the creation step, so rows
    /// removed later are never re-added.
    /// </summary>
    private async Task CreateCertificateProviderConfigsTableAsync(SqliteConnection connection)
    {
        // GetTableNamesAsync swallows its own errors and returns an empty or partial set. A failed
        // lookup therefore reads as "table missing" and leads to the CREATE TABLE below, which has
        // no IF NOT EXISTS.
        var tables = await GetTableNamesAsync(connection);

        if (!tables.Contains("CertificateProviderConfigs"))
        {
            _logger.LogInformation("Creating CertificateProviderConfigs table...");

            await ExecuteNonQueryAsync(connection, @"
                CREATE TABLE ""CertificateProviderConfigs"" (
                    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_CertificateProviderConfigs"" PRIMARY KEY AUTOINCREMENT,
                    ""Name"" TEXT NOT NULL,
                    ""ProviderType"" TEXT NOT NULL,
                    ""IsActive"" INTEGER NOT NULL DEFAULT 1,
                    ""Priority"" INTEGER NOT NULL DEFAULT 1,
                    ""ApiBaseUrl"" TEXT NULL,
                    ""ApiKey"" TEXT NULL,
                    ""CaCertificatePem"" TEXT NULL,
                    ""CaFingerprint"" TEXT NULL,
                    ""AutoInstallRootCa"" INTEGER NOT NULL DEFAULT 1,
                    ""UseStaging"" INTEGER NOT NULL DEFAULT 0,
                    ""AcmeEmail"" TEXT NULL,
                    ""AcmeAccountKey"" TEXT NULL,
                    ""AcmeAccountUri"" TEXT NULL,
                    ""CustomConfig"" TEXT NULL,
                    ""LastTestedAt"" TEXT NULL,
                    ""LastTestSuccess"" INTEGER NULL,
                    ""LastTestError"" TEXT NULL,
                    ""SuccessCount"" INTEGER NOT NULL DEFAULT 0,
                    ""FailureCount"" INTEGER NOT NULL DEFAULT 0,
                    ""LastSuccessAt"" TEXT NULL,
                    ""LastFailureAt"" TEXT NULL,
                    ""CreatedAt"" TEXT NOT NULL,
                    ""ModifiedAt"" TEXT NULL,
                    ""LastModifiedTimestamp"" TEXT NOT NULL DEFAULT '0001-01-01T00:00:00+00:00',
                    ""LastModifiedByNode"" TEXT NULL
                );");

            // Three separate indexes, one per lookup column. None is unique, so duplicate provider
            // types or priorities are allowed. In the seed insert that follows, the doubled quote
            // in 'Let''s' is SQL's escape for a single quote inside a literal.
            await ExecuteNonQueryAsync(connection, @"
                CREATE INDEX ""IX_CertificateProviderConfigs_ProviderType"" ON ""CertificateProviderConfigs"" (""ProviderType"");
                CREATE INDEX ""IX_CertificateProviderConfigs_IsActive"" ON ""CertificateProviderConfigs"" (""IsActive"");
                CREATE INDEX ""IX_CertificateProviderConfigs_Priority"" ON ""CertificateProviderConfigs"" (""Priority"");");

            // Priorities are ValraVik CA 1, production 2 and staging 3, but ValraVik CA is seeded
            // with IsActive 0. datetime('now') stores UTC as 'YYYY-MM-DD HH:MM:SS', with no 'T'
            // and no offset.
            await ExecuteNonQueryAsync(connection, @"
                INSERT INTO CertificateProviderConfigs
                (Name, ProviderType, IsActive, Priority, UseStaging, CreatedAt, ModifiedAt, LastModifiedTimestamp)
                VALUES
                ('Let''s Encrypt (Production)', 'letsencrypt', 1, 2, 0, datetime('now'), datetime('now'), datetime('now')),
                ('Let''s Encrypt (Staging)', 'letsencrypt', 1, 3, 1, datetime('now'), datetime('now'), datetime('now')),
                ('ValraVik CA', 'valravik', 0, 1, 0, datetime('now'), datetime('now'), datetime('now'));");

            _logger.LogInformation("CertificateProviderConfigs table created with default providers");
        }
    }

    /// <summary>
    /// Adds the cluster-sync columns to a CertificateProviderConfigs table that lacks them, and
    /// returns at once when the table is missing. Right after
    /// CreateCertificateProviderConfigsTableAsync has built the table, both columns already exist
    /// and this method adds nothing.
    /// </summary>
    private async Task UpdateCertificateProviderConfigsSchemaAsync(SqliteConnection connection)
    {
        var columns = await GetTableColumnsAsync(connection, "CertificateProviderConfigs");

        if (columns.Count == 0)
        {
            return;
        }

        if (!columns.Contains("LastModifiedTimestamp"))
        {
            _logger.LogInformation("Adding LastModifiedTimestamp column to CertificateProviderConfigs table...");
            // SQLite needs a non-null default to add a NOT NULL column. Existing rows get
            // '0001-01-01T00:00:00+00:00', the same text the CREATE TABLE default uses; compared
            // as text, it sorts before any timestamp with a later year.
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE CertificateProviderConfigs ADD COLUMN LastModifiedTimestamp TEXT NOT NULL DEFAULT '0001-01-01T00:00:00+00:00';");
        }

        if (!columns.Contains("LastModifiedByNode"))
        {
            _logger.LogInformation("Adding LastModifiedByNode column to CertificateProviderConfigs table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE CertificateProviderConfigs ADD COLUMN LastModifiedByNode TEXT NULL;");
        }
    }

    /// <summary>
    /// Creates ClientCaCertificates and its UserId index in a single command when sqlite_master
    /// lacks the table. Both statements use IF NOT EXISTS, so if the name lookup came back empty
    /// because of an error, an existing table or index is left as it is.
    /// </summary>
    private async Task CreateClientCaCertificatesTableAsync(SqliteConnection connection)
    {
        var tables = await GetTableNamesAsync(connection);

        if (!tables.Contains("ClientCaCertificates"))
        {
            // With SQLite foreign-key enforcement on, deleting a user removes that user's client
            // CA certificates through the CASCADE constraint.
            _logger.LogInformation("Creating ClientCaCertificates table...");
            await ExecuteNonQueryAsync(connection, @"
                CREATE TABLE IF NOT EXISTS ""ClientCaCertificates"" (
                    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_ClientCaCertificates"" PRIMARY KEY AUTOINCREMENT,
                    ""Name"" TEXT NOT NULL,
                    ""Description"" TEXT NULL,
                    ""CaCertificatePem"" TEXT NOT NULL,
                    ""Subject"" TEXT NULL,
                    ""Issuer"" TEXT NULL,
                    ""NotBefore"" TEXT NULL,
                    ""NotAfter"" TEXT NULL,
                    ""FingerprintSha256"" TEXT NULL,
                    ""UserId"" INTEGER NOT NULL,
                    ""CreatedAt"" TEXT NOT NULL,
                    ""ModifiedAt"" TEXT NULL,
                    ""LastModifiedTimestamp"" TEXT NOT NULL DEFAULT '0001-01-01T00:00:00+00:00',
                    ""LastModifiedByNode"" TEXT NULL,
                    CONSTRAINT ""FK_ClientCaCertificates_Users_UserId"" FOREIGN KEY (""UserId"") REFERENCES ""Users"" (""Id"") ON DELETE CASCADE
                );
                CREATE INDEX IF NOT EXISTS ""IX_ClientCaCertificates_UserId"" ON ""ClientCaCertificates"" (""UserId"");");
            _logger.LogInformation("ClientCaCertificates table created");
        }
    }

    /// <summary>
    /// Reads every table name from sqlite_master into a case-insensitive set. Any exception is
    /// logged and swallowed, so callers get whatever names were read before the failure, possibly
    /// none, and cannot tell that apart from a database without those tables.
    /// </summary>
    private async Task<HashSet<string>> GetTableNamesAsync(SqliteConnection connection)
    {
        var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var command = connection.CreateCommand();
            // sqlite_master also lists indexes, views and triggers; type='table' keeps tables
            // only. That still includes SQLite's internal sqlite_sequence table once AUTOINCREMENT
            // has been used.
            command.CommandText = "SELECT name FROM sqlite_master WHERE type='table'";

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                tables.Add(reader.GetString(0));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting table names");
        }

        return tables;
    }

    /// <summary>
    /// Returns one table's column names as a case-insensitive set, matching how SQLite treats
    /// identifiers, so Contains("timestamp") finds a column named Timestamp. An empty set is how
    /// every caller recognises a missing table.
    /// </summary>
    private async Task<HashSet<string>> GetTableColumnsAsync(SqliteConnection connection, string tableName)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var command = connection.CreateCommand();
            command.CommandText = $"PRAGMA table_info({tableName})";

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                columns.Add(reader.GetString(1));
            }
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 1)
        {
            // Table doesn't exist yet - this is fine for CREATE operations
            _logger.LogDebug(ex, "Table {TableName} does not exist", tableName);
        }

        // Only SQLite error code 1 (SQLITE_ERROR) is caught and turned into an empty set. Any
        // other SQLite error, and any other exception type, propagates to UpdateSchemaAsync and
        // fails the update.
        return columns;
    }

    private async Task CreateHaProxySettingsTableAsync(SqliteConnection connection)
    {
        var columns = await GetTableColumnsAsync(connection, "HaProxySettings");
        if (columns.Count == 0)
        {
            _logger.LogInformation("Creating HaProxySettings table...");
            await ExecuteNonQueryAsync(connection, @"
                CREATE TABLE ""HaProxySettings"" (
                    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_HaProxySettings"" PRIMARY KEY AUTOINCREMENT,
                    ""Enabled"" INTEGER NOT NULL DEFAULT 0,
                    ""ConfigPath"" TEXT NOT NULL DEFAULT '/etc/haproxy/haproxy.cfg',
                    ""GlobalMaxConnections"" INTEGER NOT NULL DEFAULT 10000,
                    ""DefaultConnectTimeoutMs"" INTEGER NOT NULL DEFAULT 5000,
                    ""DefaultClientTimeoutMs"" INTEGER NOT NULL DEFAULT 50000,
                    ""DefaultServerTimeoutMs"" INTEGER NOT NULL DEFAULT 50000,
                    ""StatsEnabled"" INTEGER NOT NULL DEFAULT 1,
                    ""StatsPort"" INTEGER NOT NULL DEFAULT 8404,
                    ""StatsBindAddress"" TEXT NOT NULL DEFAULT '127.0.0.1',
                    ""LogConnectionMetadata"" INTEGER NOT NULL DEFAULT 0,
                    ""LogRetentionDays"" INTEGER NOT NULL DEFAULT 7,
                    ""RejectUnmatchedSni"" INTEGER NOT NULL DEFAULT 1,
                    ""DefaultHealthCheckIntervalSeconds"" INTEGER NOT NULL DEFAULT 5,
                    ""ProcessMode"" TEXT NOT NULL DEFAULT 'auto',
                    ""CreatedAt"" TEXT NOT NULL,
                    ""ModifiedAt"" TEXT NULL,
                    ""LastModifiedTimestamp"" TEXT NOT NULL,
                    ""LastModifiedByNode"" TEXT NULL
                );");
            _logger.LogInformation("HaProxySettings table created successfully");
        }
    }

    /// <summary>
    /// Creates SniRoutes with six indexes when it has no columns. With foreign-key enforcement on,
    /// deleting a certificate clears CertificateId on its routes (SET NULL), and deleting a user
    /// removes that user's routes (CASCADE). The composite ListenPort and SniHostname index is not
    /// unique, so two routes may share a port and hostname.
    /// </summary>
    private async Task CreateSniRoutesTableAsync(SqliteConnection connection)
    {
        var columns = await GetTableColumnsAsync(connection, "SniRoutes");
        if (columns.Count == 0)
        {
            _logger.LogInformation("Creating SniRoutes table...");
            await ExecuteNonQueryAsync(connection, @"
                CREATE TABLE ""SniRoutes"" (
                    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_SniRoutes"" PRIMARY KEY AUTOINCREMENT,
                    ""ListenPort"" INTEGER NOT NULL,
                    ""SniHostname"" TEXT NOT NULL,
                    ""BackendHost"" TEXT NOT NULL,
                    ""BackendPort"" INTEGER NOT NULL,
                    ""BackendProtocol"" TEXT NOT NULL DEFAULT 'tcp',
                    ""TerminateTls"" INTEGER NOT NULL DEFAULT 0,
                    ""CertificateId"" INTEGER NULL,
                    ""IsDefault"" INTEGER NOT NULL DEFAULT 0,
                    ""MaxConnections"" INTEGER NULL,
                    ""ConnectTimeoutSeconds"" INTEGER NULL,
                    ""TimeoutSeconds"" INTEGER NULL,
                    ""HealthCheckIntervalSeconds"" INTEGER NULL,
                    ""HealthCheckType"" TEXT NOT NULL DEFAULT 'tcp',
                    ""Label"" TEXT NULL,
                    ""Enabled"" INTEGER NOT NULL DEFAULT 1,
                    ""UserId"" INTEGER NOT NULL,
                    ""CreatedAt"" TEXT NOT NULL,
                    ""ModifiedAt"" TEXT NULL,
                    ""LastModifiedTimestamp"" TEXT NOT NULL,
                    ""LastModifiedByNode"" TEXT NULL,
                    CONSTRAINT ""FK_SniRoutes_Certificates_CertificateId"" FOREIGN KEY (""CertificateId"") REFERENCES ""Certificates"" (""Id"") ON DELETE SET NULL,
                    CONSTRAINT ""FK_SniRoutes_Users_UserId"" FOREIGN KEY (""UserId"") REFERENCES ""Users"" (""Id"") ON DELETE CASCADE
                );");

            await ExecuteNonQueryAsync(connection, @"
                CREATE INDEX ""IX_SniRoutes_ListenPort"" ON ""SniRoutes"" (""ListenPort"");
                CREATE INDEX ""IX_SniRoutes_SniHostname"" ON ""SniRoutes"" (""SniHostname"");
                CREATE INDEX ""IX_SniRoutes_Enabled"" ON ""SniRoutes"" (""Enabled"");
                CREATE INDEX ""IX_SniRoutes_UserId"" ON ""SniRoutes"" (""UserId"");
                CREATE INDEX ""IX_SniRoutes_CertificateId"" ON ""SniRoutes"" (""CertificateId"");
                CREATE INDEX ""IX_SniRoutes_ListenPort_SniHostname"" ON ""SniRoutes"" (""ListenPort"", ""SniHostname"");");
            _logger.LogInformation("SniRoutes table created successfully");
        }
    }

    /// <summary>
    /// Adds any missing Streams columns and three indexes, each behind its own existence check.
    /// Unlike the other steps, this one writes its success line on every run, even when nothing
    /// changed.
    /// </summary>
    private async Task UpdateStreamsSchemaAsync(SqliteConnection connection)
    {
        var columns = await GetTableColumnsAsync(connection, "Streams");

        // Streams table should already exist, but ensure all columns are present
        if (!columns.Contains("IncomingPort"))
        {
            _logger.LogInformation("Adding IncomingPort column to Streams table...");
            // Existing streams get 0 here. Together with ForwardingPort 0, ForwardingHost '' and
            // UserId 0 below, rows created before these columns hold those default values until
            // they are edited.
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE Streams ADD COLUMN IncomingPort INTEGER NOT NULL DEFAULT 0;");
        }

        if (!columns.Contains("ForwardingHost"))
        {
            _logger.LogInformation("Adding ForwardingHost column to Streams table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE Streams ADD COLUMN ForwardingHost TEXT NOT NULL DEFAULT '';");
        }

        if (!columns.Contains("ForwardingPort"))
        {
            _logger.LogInformation("Adding ForwardingPort column to Streams table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE Streams ADD COLUMN ForwardingPort INTEGER NOT NULL DEFAULT 0;");
        }

        if (!columns.Contains("Protocol"))
        {
            _logger.LogInformation("Adding Protocol column to Streams table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE Streams ADD COLUMN Protocol TEXT NOT NULL DEFAULT 'tcp';");
        }

        if (!columns.Contains("Enabled"))
        {
            _logger.LogInformation("Adding Enabled column to Streams table...");
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE Streams ADD COLUMN Enabled INTEGER NOT NULL DEFAULT 1;");
        }

        if (!columns.Contains("UserId"))
        {
            _logger.LogInformation("Adding UserId column to Streams table...");
            // Existing rows get UserId 0. No foreign key to Users is declared, so 0 is accepted
            // even when no user has that id.
            await ExecuteNonQueryAsync(connection, @"
                ALTER TABLE Streams ADD COLUMN UserId INTEGER NOT NULL DEFAULT 0;");
        }

        // Add indexes if they don't exist
        if (!await IndexExistsAsync(connection, "Streams", "IX_Streams_IncomingPort"))
        {
            // These CREATE INDEX statements carry no IF NOT EXISTS, so the IndexExistsAsync check
            // is what keeps a repeat run from hitting an existing index.
            await ExecuteNonQueryAsync(connection, @"
                CREATE INDEX IX_Streams_IncomingPort ON Streams (IncomingPort);");
        }

        if (!await IndexExistsAsync(connection, "Streams", "IX_Streams_Enabled"))
        {
            await ExecuteNonQueryAsync(connection, @"
                CREATE INDEX IX_Streams_Enabled ON Streams (Enabled);");
        }

        if (!await IndexExistsAsync(connection, "Streams", "IX_Streams_UserId"))
        {
            await ExecuteNonQueryAsync(connection, @"
                CREATE INDEX IX_Streams_UserId ON Streams (UserId);");
        }

        _logger.LogInformation("Streams table schema updated successfully");
    }

    /// <summary>
    /// Reports whether sqlite_master holds an index with the given name on the given table, binding
    /// both values as parameters. The reader yields a row only on a match, so ReadAsync's result is
    /// the answer. Any exception returns false, which the caller treats as "missing" and answers
    /// with a CREATE INDEX.
    /// </summary>
    private static async Task<bool> IndexExistsAsync(SqliteConnection connection, string tableName, string indexName)
    {
        try
        {
            var command = connection.CreateCommand();
            command.CommandText = $"SELECT name FROM sqlite_master WHERE type='index' AND name=@name AND tbl_name=@table";

            var nameParam = command.CreateParameter();
            nameParam.ParameterName = "@name";
            nameParam.Value = indexName;
            command.Parameters.Add(nameParam);

            var tableParam = command.CreateParameter();
            tableParam.ParameterName = "@table";
            tableParam.Value = tableName;
            command.Parameters.Add(tableParam);

            using var reader = await command.ExecuteReaderAsync();
            return await reader.ReadAsync();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs one SQL text that returns no result. The affected-row count is discarded, and errors
    /// propagate unchanged to the caller. A text holding several statements runs them in order.
    /// </summary>
    private static async Task ExecuteNonQueryAsync(SqliteConnection connection, string sql)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Adds a nullable ExternalRef column to ProxyHosts, Certificates, and AccessLists,
    /// together with an index on it.
    /// </summary>
    private async Task UpdateExternalRefColumnsAsync(SqliteConnection connection)
    {
        // Each of these tables must already exist: for a missing one the column set is empty, the
        // ALTER TABLE fails and the whole update stops.
        foreach (var table in new[] { "ProxyHosts", "Certificates", "AccessLists" })
        {
            var columns = await GetTableColumnsAsync(connection, table);
            if (!columns.Contains("ExternalRef"))
            {
                _logger.LogInformation("Adding ExternalRef to {Table}...", table);
                await ExecuteNonQueryAsync(connection, $@"
                    ALTER TABLE {table} ADD COLUMN ExternalRef TEXT NULL;");
            }

            // Runs on every call, not only when the column was just added; IF NOT EXISTS makes it
            // a no-op once the index exists. The name is built from the table, so "AccessLists"
            // gives IX_AccessLists_ExternalRef.
            await ExecuteNonQueryAsync(connection, $@"
                CREATE INDEX IF NOT EXISTS IX_{table}_ExternalRef ON {table} (ExternalRef);");
        }
    }
}
