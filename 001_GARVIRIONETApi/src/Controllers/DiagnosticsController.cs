/*
 * Exposes an HTTP diagnostics surface that reports combined health, migration and schema state,
 * cache-cluster reachability, the service on local port 5002 and the nginx process. Authorized
 * callers can also apply or repair migrations, reload nginx, and save or test database settings.
 * Many endpoints both read and update the shared ApplicationHealthState, so applying migrations,
 * testing the connection or revalidating the schema changes what GetHealth reports afterwards.
 * Database work goes through the injected ApplicationDbContext, either through EF Core migration
 * APIs or through raw commands on its underlying connection. Each endpoint catches its own
 * failures and logs them; most answer with a 500 status, while several probes answer 200 with a
 * false flag in the body.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Core.Services;
using GARVIRIO.NET.Infrastructure.Data;

namespace GARVIRIO.NET.Api.Controllers;

/// <summary>
/// Diagnostics API endpoints
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class DiagnosticsController : ControllerBase
{
  /// <summary>
  /// Health record that this controller both reads and writes; updates made by one endpoint appear
  /// in GetHealth and in the currentHealth messages of the others.
  /// </summary>
  private readonly ApplicationHealthState healthState;
  /// <summary>
  /// Used for EF Core migration queries, and also as the source of the raw DbConnection that
  /// RevalidateSchema and RepairMigrationHistory open themselves and close in a finally block.
  /// </summary>
  private readonly ApplicationDbContext dbContext;
  private readonly ILogger<DiagnosticsController> logger;
  /// <summary>
  /// Read for Database:Provider, which selects the SQL dialect in RevalidateSchema and is reported
  /// by GetHealth and GetDatabaseInfo; unset falls back to "sqlite" in every place.
  /// </summary>
  private readonly IConfiguration configuration;
  /// <summary>
  /// Supplies cluster status, serial number and currency checks; callers treat any exception from
  /// it as the cache being unreachable.
  /// </summary>
  private readonly IConfigurationSyncService syncService;
  /// <summary>
  /// Test and reload signal success by completing and failure by throwing; the endpoints below rely
  /// only on that.
  /// </summary>
  private readonly INginxConfigService nginxConfigService;

  public DiagnosticsController(
    ApplicationHealthState healthState,
    ApplicationDbContext dbContext,
    ILogger<DiagnosticsController> logger,
    IConfiguration configuration,
    IConfigurationSyncService syncService,
    INginxConfigService nginxConfigService)
  {
    this.healthState = healthState;
    this.dbContext = dbContext;
    this.logger = logger;
    this.configuration = configuration;
    this.syncService = syncService;
    this.nginxConfigService = nginxConfigService;
  }

  /// <summary>
  /// Get application health status including database and migration state
  /// </summary>
  [HttpGet("health")]
  public async Task<IActionResult> GetHealth()
  {
    // Both flags start false, so the catch path and a null cluster status leave them false without
    // further work.
    bool redisConnected = false;
    bool clusterAvailable = false;

    // Check Redis connectivity independently (not just from health state)
    try
    {
      // A completed call is the only evidence of reachability; the returned contents decide only
      // clusterAvailable. An empty collection gives redisConnected true and clusterAvailable
      // false, and null also gives false through the ?. and == true comparison.
      var clusterStatus = await this.syncService.GetClusterStatusAsync();
      redisConnected = true;
      clusterAvailable = clusterStatus?.Any() == true;
    }
    catch
    {
      // Redis not available
      redisConnected = false;
      clusterAvailable = false;
    }

    // Same fallback as GetDatabaseInfo and RevalidateSchema, so a missing setting is reported as
    // sqlite.
    string dbProvider = this.configuration.GetValue<string>("Database:Provider") ?? "sqlite";

    // isDegraded joins the stored degradation flag with the live cache probe, so a healthy
    // database with an unreachable cache still reports degraded. Every other field is the last
    // value recorded in healthState and is not re-checked here.
    return this.Ok(new
    {
      isDegraded = this.healthState.IsDegraded || !redisConnected,
      status = this.healthState.GetStatusMessage(),
      databaseConnected = this.healthState.DatabaseConnected,
      databaseProvider = dbProvider,
      migrationsApplied = this.healthState.MigrationsApplied,
      canManageNginx = this.healthState.CanManageNginx,
      rateLimitingAvailable = this.healthState.RateLimitingAvailable,
      redisConnected = redisConnected,
      clusterAvailable = clusterAvailable,
      missingTables = this.healthState.MissingTables,
      pendingMigrations = this.healthState.PendingMigrations,
      lastError = this.healthState.LastError,
      lastChecked = this.healthState.LastChecked
    });
  }

  /// <summary>
  /// Get database migration information
  /// </summary>
  [HttpGet("migrations")]
  public async Task<IActionResult> GetMigrations()
  {
    try
    {
      // Applied comes from the migration history table; pending is the set of migrations known to
      // the context's assembly that are absent from that history.
      IEnumerable<string> appliedMigrations = await this.dbContext.Database.GetAppliedMigrationsAsync();
      IEnumerable<string> pendingMigrations = await this.dbContext.Database.GetPendingMigrationsAsync();

      return this.Ok(new
      {
        applied = appliedMigrations.ToList(),
        pending = pendingMigrations.ToList(),
        total = new
        {
          applied = appliedMigrations.Count(),
          pending = pendingMigrations.Count()
        }
      });
    }
    catch (Exception ex)
    {
      this.logger.LogError(ex, "Failed to retrieve migration information");

      // Any failure, such as an unreachable database, becomes a 500 with the exception message;
      // unlike ApplyMigrations, this path leaves the health state untouched.
      return this.StatusCode(500, new
      {
        error = "Failed to retrieve migration information",
        message = ex.Message
      });
    }
  }

  /// <summary>
  /// Manually trigger database migrations (requires admin authentication)
  /// </summary>
  [HttpPost("apply-migrations")]
  [Authorize]
  public async Task<IActionResult> ApplyMigrations()
  {
    try
    {
      this.logger.LogInformation("Manual migration requested via API");

      // The pending list is captured before migrating so the log and response can name what was
      // applied; re-reading it after MigrateAsync would return only what is still outstanding.
      IEnumerable<string> pendingBefore = await this.dbContext.Database.GetPendingMigrationsAsync();
      List<string> pendingListBefore = pendingBefore.ToList();

      // With nothing pending, the endpoint returns success without migrating, updating health or
      // revalidating the schema.
      if (!pendingBefore.Any())
      {
        return this.Ok(new
        {
          success = true,
          message = "No pending migrations to apply",
          migrationsApplied = new List<string>()
        });
      }

      this.logger.LogInformation(
        "Applying {Count} pending migrations: {Migrations}",
        pendingListBefore.Count,
        string.Join(", ", pendingListBefore));

      // Applies every pending migration. After it returns, health is marked as migrated and the
      // schema is revalidated, so MissingTables reflects the new tables before GetStatusMessage is
      // read for the response.
      await this.dbContext.Database.MigrateAsync();

      // Update health state
      this.healthState.SetMigrationsApplied();

      // Re-validate schema to check for any missing tables
      await this.RevalidateSchema();

      this.logger.LogInformation("Successfully applied {Count} migrations", pendingListBefore.Count);

      return this.Ok(new
      {
        success = true,
        message = $"Successfully applied {pendingListBefore.Count} migration(s)",
        migrationsApplied = pendingListBefore,
        currentHealth = this.healthState.GetStatusMessage()
      });
    }
    catch (Exception ex)
    {
      // Covers failures from the pending query, from MigrateAsync and from the revalidation that
      // follows it.
      this.logger.LogError(ex, "Failed to apply migrations manually");

      // Update health state with failure
      List<string> pendingListOnError = new List<string>();
      // Pending migrations are re-read so the health state records whatever the database still
      // reports as outstanding after the failure. If that query also throws, an empty list is
      // recorded instead.
      try
      {
        IEnumerable<string> pending = await this.dbContext.Database.GetPendingMigrationsAsync();
        pendingListOnError = pending.ToList();
      }
      catch { }

      this.healthState.SetMigrationsFailed(pendingListOnError, ex.Message);

      // details carries the inner exception's message when there is one and is null otherwise.
      return this.StatusCode(500, new
      {
        success = false,
        error = "Failed to apply migrations",
        message = ex.Message,
        details = ex.InnerException?.Message
      });
    }
  }

  /// <summary>
  /// Validate database schema (tables exist)
  /// </summary>
  [HttpPost("validate-schema")]
  public async Task<IActionResult> ValidateSchema()
  {
    try
    {
      // RevalidateSchema writes its result into healthState.MissingTables, and the response reads
      // it back from there.
      await this.RevalidateSchema();

      // isValid is true only when the list is empty. For example, two missing tables give isValid
      // false and the message "Schema validation found 2 missing table(s)".
      return this.Ok(new
      {
        success = true,
        missingTables = this.healthState.MissingTables,
        isValid = !this.healthState.MissingTables.Any(),
        message = this.healthState.MissingTables.Any()
          ? $"Schema validation found {this.healthState.MissingTables.Count} missing table(s)"
          : "Schema validation passed - all required tables present"
      });
    }
    catch (Exception ex)
    {
      // Connection or query errors land here. Because SetMissingTables runs only after every table
      // query succeeds, the health state keeps its previous MissingTables on this path.
      this.logger.LogError(ex, "Schema validation failed");

      return this.StatusCode(500, new
      {
        success = false,
        error = "Schema validation failed",
        message = ex.Message
      });
    }
  }

  /// <summary>
  /// Test database connection
  /// </summary>
  [HttpGet("test-connection")]
  public async Task<IActionResult> TestConnection()
  {
    try
    {
      // A false result and an exception both mark the database as failed in health state, but
      // false answers 503 and an exception answers 500.
      bool canConnect = await this.dbContext.Database.CanConnectAsync();

      if (canConnect)
      {
        // Success is recorded too, so this endpoint can clear a connection failure recorded
        // earlier.
        this.healthState.SetDatabaseConnected();
        return this.Ok(new
        {
          success = true,
          message = "Database connection successful"
        });
      }
      else
      {
        this.healthState.SetDatabaseConnectionFailed("Unable to connect to database");
        return this.StatusCode(503, new
        {
          success = false,
          message = "Unable to connect to database"
        });
      }
    }
    catch (Exception ex)
    {
      this.logger.LogError(ex, "Database connection test failed");

      this.healthState.SetDatabaseConnectionFailed(ex.Message);

      return this.StatusCode(500, new
      {
        success = false,
        error = "Database connection test failed",
        message = ex.Message
      });
    }
  }

  /// <summary>
  /// Get database configuration and type
  /// </summary>
  [HttpGet("database-info")]
  public IActionResult GetDatabaseInfo()
  {
    // Both values come from configuration; when DefaultConnection is absent, the reply describes
    // the fallback SQLite file string.
    string provider = this.configuration.GetValue<string>("Database:Provider") ?? "sqlite";
    string connectionString = this.configuration.GetConnectionString("DefaultConnection") ?? "Data Source=garvirio.db";

    // Mask password if present
    string maskedConnectionString = connectionString;
    // Masking drops password segments entirely rather than blanking their values. For example,
    // "Host=db;Username=u;Password=x" becomes "Host=db;Username=u". Strings without such a segment
    // are returned as read.
    string[] parts = connectionString.Split(';');
    if (parts.Any(IsPasswordPart))
    {
      maskedConnectionString = string.Join(";", parts.Where(p => !IsPasswordPart(p)));
    }

    // For sqlite, the file name is taken from the unmasked string after removing "Data Source=";
    // the fallback string yields "garvirio.db". Other providers report "N/A".
    return this.Ok(new
    {
      provider = provider,
      connectionString = maskedConnectionString,
      databaseName = string.Equals(provider, "sqlite", StringComparison.OrdinalIgnoreCase)
        ? Path.GetFileName(connectionString.Replace("Data Source=", string.Empty))
        : "N/A"
    });
  }

  /// <summary>
  /// Get Redis/Valkey cluster health status
  /// </summary>
  [HttpGet("redis-health")]
  public async Task<IActionResult> GetRedisHealth()
  {
    try
    {
      // The three calls run in sequence. If any of them throws, control goes to the catch, and no
      // partial results are returned.
      var clusterStatus = await this.syncService.GetClusterStatusAsync();
      var currentSerial = await this.syncService.GetCurrentSerialNumberAsync();
      var isConfigCurrent = await this.syncService.IsConfigurationCurrentAsync();

      // clusterInstances is 0 when the status collection is null.
      return this.Ok(new
      {
        connected = true,
        status = "connected",
        message = "Redis is connected and operational",
        clusterInstances = clusterStatus?.Count() ?? 0,
        currentSerialNumber = currentSerial,
        isConfigurationCurrent = isConfigCurrent
      });
    }
    catch (Exception ex)
    {
      this.logger.LogError(ex, "Redis health check failed");
      // This failure path answers 200 with connected false, so callers must read the body to
      // detect an outage.
      return this.Ok(new
      {
        connected = false,
        status = "unavailable",
        message = $"Cannot connect to Redis: {ex.Message}",
        clusterInstances = 0
      });
    }
  }

  /// <summary>
  /// Test Traffic Gate connectivity and health
  /// </summary>
  [HttpGet("traffic-gate-health")]
  public async Task<IActionResult> GetTrafficGateHealth()
  {
    try
    {
      using HttpClient httpClient = new();
      // The five-second timeout bounds the probe. When it is exceeded, HttpClient throws
      // TaskCanceledException, which is reported below as "timeout".
      httpClient.Timeout = TimeSpan.FromSeconds(5);

      // Traffic Gate runs in host network mode on port 5002
      var response = await httpClient.GetAsync("http://localhost:5002/health");

      // Any non-success status is reported as degraded together with its numeric code; the body is
      // read only on success.
      if (response.IsSuccessStatusCode)
      {
        string responseContent = await response.Content.ReadAsStringAsync();
        return this.Ok(new
        {
          connected = true,
          status = "healthy",
          port = 5002,
          response = responseContent,
          message = "Traffic Gate is running and responding"
        });
      }
      else
      {
        return this.Ok(new
        {
          connected = false,
          status = "degraded",
          port = 5002,
          statusCode = (int)response.StatusCode,
          message = $"Traffic Gate responded with status {response.StatusCode}"
        });
      }
    }
    catch (TaskCanceledException)
    {
      // No cancellation token is passed, so cancellation here comes from the client timeout.
      return this.Ok(new
      {
        connected = false,
        status = "timeout",
        port = 5002,
        message = "Traffic Gate health check timed out"
      });
    }
    catch (HttpRequestException ex)
    {
      // Covers failures such as a refused connection when nothing is listening on port 5002.
      return this.Ok(new
      {
        connected = false,
        status = "unavailable",
        port = 5002,
        message = $"Cannot connect to Traffic Gate: {ex.Message}"
      });
    }
    catch (Exception ex)
    {
      // Only errors outside the two expected kinds give a 500; every other outcome answers 200.
      this.logger.LogError(ex, "Unexpected error testing Traffic Gate health");
      return this.StatusCode(500, new
      {
        connected = false,
        status = "error",
        message = $"Error testing Traffic Gate: {ex.Message}"
      });
    }
  }

  /// <summary>
  /// Re-run schema validation check and update health state
  /// </summary>
  private async Task RevalidateSchema()
  {
    // Any provider value other than "sqlite", compared case-insensitively, uses the
    // information_schema query.
    string dbProvider = this.configuration.GetValue<string>("Database:Provider") ?? "sqlite";
    // Collects each required table whose existence query returns a count of zero.
    List<string> missingTables = new List<string>();

    // These are the core tables that must exist (excluding migration history)
    string[] requiredTables = new[]
    {
      "ProxyHosts",
      "Certificates",
      "Users",
      "Settings",
      "RateLimitSettings",
      "ProxyHostMetrics"
    };

    // Uses the context's own connection and opens it explicitly; the finally block closes it
    // again.
    System.Data.Common.DbConnection connection = this.dbContext.Database.GetDbConnection();
    await connection.OpenAsync();

    try
    {
      // Tables are queried one after another on the same open connection. A failing query aborts
      // the loop before the health state is updated.
      foreach (string tableName in requiredTables)
      {
        System.Data.Common.DbCommand command = connection.CreateCommand();

        // Different query for SQLite vs PostgreSQL
        if (string.Equals(dbProvider, "sqlite", StringComparison.OrdinalIgnoreCase))
        {
          // Filtering on type='table' keeps an index or view with the same name from being counted
          // as the table.
          command.CommandText = $"SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='{tableName}'";
        }
        else
        {
          // Matches on table_name alone, with no schema filter, so a table with that exact name in
          // any visible schema counts as present; case must match exactly.
          command.CommandText = $"SELECT COUNT(*) FROM information_schema.tables WHERE table_name = '{tableName}'";
        }

        object? result = await command.ExecuteScalarAsync();
        // ExecuteScalarAsync returns a provider-specific boxed number, and Convert.ToInt64
        // normalizes it for the zero test.
        long count = Convert.ToInt64(result);

        if (count == 0)
        {
          missingTables.Add(tableName);
        }
      }

      // Update health state
      this.healthState.SetMissingTables(missingTables);

      // The list is stored even when empty, which clears tables reported missing by an earlier
      // check; a warning is logged only when something is missing.
      if (missingTables.Any())
      {
        this.logger.LogWarning(
          "Schema validation found {Count} missing tables: {Tables}",
          missingTables.Count,
          string.Join(", ", missingTables));
      }
    }
    finally
    {
      // Closed on both success and failure so the context is not left holding an open connection.
      await connection.CloseAsync();
    }
  }

  /// <summary>
  /// Emergency repair endpoint: insert missing migration history records
  /// This fixes databases where tables exist but migration history wasn't recorded
  /// </summary>
  [HttpPost("repair-migration-history")]
  [Authorize]
  public async Task<IActionResult> RepairMigrationHistory()
  {
    try
    {
      this.logger.LogWarning("Manual migration history repair requested via API");

      // Get the expected migrations for this version
      var appliedMigrations = await this.dbContext.Database.GetAppliedMigrationsAsync();
      // Both lists are read before any change; the pending list decides which of the known
      // migrations receive history rows.
      var pendingMigrations = await this.dbContext.Database.GetPendingMigrationsAsync();

      var appliedList = appliedMigrations.ToList();
      var pendingList = pendingMigrations.ToList();

      this.logger.LogInformation(
        "Current state - Applied: {Applied}, Pending: {Pending}",
        appliedList.Count,
        pendingList.Count);

      // With nothing pending, the endpoint returns before touching the database.
      if (!pendingList.Any())
      {
        return this.Ok(new
        {
          success = true,
          message = "No repair needed - all migrations are already recorded",
          appliedMigrations = appliedList
        });
      }

      // Known migrations
      string[] expectedMigrations = new[]
      {
        "20251022120419_InitialCreate",
        "20251022124558_UpdateSeedDataWithStaticDate",
        "20251022124750_FixAdminPasswordHash",
        "20251027090000_EnsureCorrectAdminPassword",
        "20251028153154_AddRateLimiting"
      };

      // Counts only rows actually inserted. A pending migration that is absent from the known
      // array is never inserted and remains in finalPending. For example, with one known and one
      // unknown migration pending, repairedCount is 1 and the unknown one is still listed.
      int repairedCount = 0;
      // Connection handling mirrors RevalidateSchema: opened here and closed in the finally block.
      System.Data.Common.DbConnection connection = this.dbContext.Database.GetDbConnection();
      await connection.OpenAsync();

      try
      {
        // First, ensure the migration history table exists
        string createHistoryTableSql = @"
                    CREATE TABLE IF NOT EXISTS ""__EFMigrationsHistory"" (
                        ""MigrationId"" TEXT NOT NULL CONSTRAINT ""PK___EFMigrationsHistory"" PRIMARY KEY,
                        ""ProductVersion"" TEXT NOT NULL
                    )";

        // IF NOT EXISTS leaves an existing history table untouched. The table is created before
        // the inserts so they always have a target, using the MigrationId key and ProductVersion
        // columns that EF Core reads back.
        using (System.Data.Common.DbCommand createCmd = connection.CreateCommand())
        {
          createCmd.CommandText = createHistoryTableSql;
          await createCmd.ExecuteNonQueryAsync();
        }

        // Now insert missing migration records
        foreach (string migration in expectedMigrations)
        {
          // Check if this migration is pending (meaning it didn't get recorded)
          if (pendingList.Contains(migration))
          {
            // Only the history row is written and the migration itself is not executed, so the
            // endpoint assumes the tables already exist. INSERT OR IGNORE skips a MigrationId that
            // is already present, which yields zero affected rows.
            string insertSql = @"
                            INSERT OR IGNORE INTO ""__EFMigrationsHistory"" (""MigrationId"", ""ProductVersion"")
                            VALUES (@migrationId, @productVersion)";

            using (System.Data.Common.DbCommand insertCmd = connection.CreateCommand())
            {
              insertCmd.CommandText = insertSql;

              // Values are bound as parameters; the migration ID comes from the fixed array above.
              System.Data.Common.DbParameter migrationParam = insertCmd.CreateParameter();
              migrationParam.ParameterName = "@migrationId";
              migrationParam.Value = migration;
              insertCmd.Parameters.Add(migrationParam);

              System.Data.Common.DbParameter productVersionParam = insertCmd.CreateParameter();
              productVersionParam.ParameterName = "@productVersion";
              // ProductVersion is declared NOT NULL, so a value has to be supplied with every row.
              productVersionParam.Value = "9.0.0"; // EF Core 9.0.x
              insertCmd.Parameters.Add(productVersionParam);

              int rowsAffected = await insertCmd.ExecuteNonQueryAsync();
              // A zero result from a skipped duplicate is neither counted nor logged.
              if (rowsAffected > 0)
              {
                repairedCount++;
                this.logger.LogInformation("Inserted migration record: {Migration}", migration);
              }
            }
          }
        }
      }
      finally
      {
        await connection.CloseAsync();
      }

      // Update health state
      this.healthState.SetMigrationsApplied();

      // Re-check status
      var finalApplied = (await this.dbContext.Database.GetAppliedMigrationsAsync()).ToList();
      // Re-read after the connection is closed; finalPending shows any migration the repair did
      // not cover.
      var finalPending = (await this.dbContext.Database.GetPendingMigrationsAsync()).ToList();

      this.logger.LogInformation(
        "Repair complete - Repaired: {Repaired}, Final applied: {Applied}, Final pending: {Pending}",
        repairedCount,
        finalApplied.Count,
        finalPending.Count);

      return this.Ok(new
      {
        success = true,
        message = $"Successfully repaired {repairedCount} migration record(s)",
        repairedCount = repairedCount,
        appliedMigrations = finalApplied,
        pendingMigrations = finalPending,
        currentHealth = this.healthState.GetStatusMessage()
      });
    }
    catch (Exception ex)
    {
      this.logger.LogError(ex, "Failed to repair migration history");

      return this.StatusCode(500, new
      {
        success = false,
        error = "Failed to repair migration history",
        message = ex.Message,
        details = ex.InnerException?.Message
      });
    }
  }

  /// <summary>
  /// Check Nginx process and PID file status
  /// </summary>
  [HttpGet("nginx-status")]
  public async Task<IActionResult> GetNginxStatus()
  {
    try
    {
      // Either the environment variable or the /.dockerenv file is enough to set isDocker. The
      // flag is only reported and does not change the checks below.
      bool isDocker = Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true" ||
                      System.IO.File.Exists("/.dockerenv");

      // The PID file path is fixed. A missing file leaves pid null, which skips the signal check
      // entirely.
      string pidFilePath = "/run/nginx.pid";
      bool pidFileExists = System.IO.File.Exists(pidFilePath);
      string? pidContent = null;
      int? pid = null;

      if (pidFileExists)
      {
        pidContent = await System.IO.File.ReadAllTextAsync(pidFilePath);
        // The trimmed file text must parse as an integer; "1234\n" gives 1234. Otherwise pid stays
        // null while pidFileExists stays true.
        if (int.TryParse(pidContent.Trim(), out int parsedPid))
        {
          pid = parsedPid;
        }
      }

      // Check if process is actually running
      bool processRunning = false;
      if (pid.HasValue)
      {
        // kill -0 delivers no signal; an exit code of 0 means the process exists and can be
        // signalled. A failure to start kill is swallowed and leaves processRunning false.
        try
        {
          using System.Diagnostics.Process checkProcess = new()
          {
            StartInfo = new System.Diagnostics.ProcessStartInfo
            {
              FileName = "kill",
              Arguments = $"-0 {pid.Value}",
              RedirectStandardError = true,
              UseShellExecute = false,
              CreateNoWindow = true
            }
          };

          checkProcess.Start();
          await checkProcess.WaitForExitAsync();
          processRunning = checkProcess.ExitCode == 0;
        }
        catch
        {
          // Process check failed
        }
      }

      // Also try pgrep for additional verification
      int? pgrepPid = null;
      // pgrep -o prints the oldest matching process ID and exits 0 when a match is found. Standard
      // output is read to the end before WaitForExitAsync so the child cannot stall on a full
      // output pipe.
      try
      {
        using System.Diagnostics.Process pgrepProcess = new()
        {
          StartInfo = new System.Diagnostics.ProcessStartInfo
          {
            FileName = "pgrep",
            Arguments = "-o nginx",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
          }
        };

        pgrepProcess.Start();
        string? pgrepOutput = await pgrepProcess.StandardOutput.ReadToEndAsync();
        await pgrepProcess.WaitForExitAsync();

        // Both a zero exit code and a parseable PID are needed; otherwise pgrepPid stays null and
        // any error is swallowed.
        if (pgrepProcess.ExitCode == 0 && int.TryParse(pgrepOutput.Trim(), out int foundPid))
        {
          pgrepPid = foundPid;
        }
      }
      catch
      {
        // pgrep not available or failed
      }

      // Either check is enough. For example, a PID file whose process is gone still counts as
      // running if pgrep finds nginx.
      bool isRunning = processRunning || pgrepPid.HasValue;

      // detectionMethod is "signal" whenever isRunning is true and "direct" otherwise, whichever
      // check succeeded.
      return this.Ok(new
      {
        isDocker,
        isRunning,
        pidFilePath,
        pidFileExists,
        pidFileContent = pidContent?.Trim(),
        parsedPid = pid,
        processRunning,
        pgrepPid,
        detectionMethod = isRunning ? "signal" : "direct",
        message = GetNginxDiagnosticMessage(isRunning, pidFileExists, pgrepPid, pid)
      });
    }
    catch (Exception ex)
    {
      this.logger.LogError(ex, "Failed to check nginx status");
      // Reached by failures the inner try blocks do not swallow, such as an unreadable PID file.
      return this.StatusCode(500, new { error = "Failed to check nginx status", message = ex.Message });
    }
  }

  /// <summary>
  /// Manually trigger nginx reload
  /// </summary>
  [HttpPost("nginx-reload")]
  [Authorize]
  public async Task<IActionResult> TriggerNginxReload()
  {
    try
    {
      // The configuration test runs first. If it throws, the reload is skipped and a 500 is
      // returned, so a configuration that fails the test is never reloaded.
      this.logger.LogInformation("Manual nginx reload triggered via diagnostics API");

      // First test the config
      await this.nginxConfigService.TestNginxConfigAsync();

      // Then reload
      await this.nginxConfigService.ReloadNginxAsync();

      return this.Ok(new
      {
        success = true,
        message = "Nginx reload triggered successfully",
        timestamp = DateTime.UtcNow
      });
    }
    catch (Exception ex)
    {
      this.logger.LogError(ex, "Manual nginx reload failed");
      return this.StatusCode(500, new
      {
        success = false,
        error = "Nginx reload failed",
        message = ex.Message
      });
    }
  }

  /// <summary>
  /// Test nginx configuration without reloading
  /// </summary>
  [HttpPost("nginx-test")]
  public async Task<IActionResult> TestNginxConfig()
  {
    try
    {
      // Only the test runs here; a failure answers 400, whereas a failed reload answers 500.
      await this.nginxConfigService.TestNginxConfigAsync();

      return this.Ok(new
      {
        success = true,
        message = "Nginx configuration test passed"
      });
    }
    catch (Exception ex)
    {
      this.logger.LogError(ex, "Nginx configuration test failed");
      return this.StatusCode(400, new
      {
        success = false,
        error = "Nginx configuration test failed",
        message = ex.Message
      });
    }
  }

  /// <summary>
  /// Takes the key before the first '=', removes all whitespace from it, and compares it
  /// case-insensitively with password, pwd and psw. For example, " Pass word =x" and "PWD=s" match,
  /// "User=admin" does not, and a segment without '=' never matches.
  /// </summary>
  private static bool IsPasswordPart(string part)
  {
    int separator = part.IndexOf('=');
    if (separator < 0)
    {
      return false;
    }

    string key = string.Concat(part.Substring(0, separator).Where(c => !char.IsWhiteSpace(c)));
    return key.Equals("password", StringComparison.OrdinalIgnoreCase)
      || key.Equals("pwd", StringComparison.OrdinalIgnoreCase)
      || key.Equals("psw", StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Checks run in priority order: running, then PID file present, then neither. The PID shown
  /// prefers the pgrep result, so pgrepPid 50 with file pid 42 gives "Nginx is running (PID: 50)".
  /// </summary>
  private static string GetNginxDiagnosticMessage(bool isRunning, bool pidFileExists, int? pgrepPid, int? pid)
  {
    if (isRunning)
    {
      return $"Nginx is running (PID: {pgrepPid ?? pid})";
    }

    if (pidFileExists)
    {
      return "PID file exists but process not running (stale PID file?)";
    }

    return "Nginx does not appear to be running";
  }

  /// <summary>
  /// Save database configuration to settings (admin only)
  /// </summary>
  [HttpPost("database-config")]
  [Authorize(Roles = "admin")]
  public async Task<IActionResult> SaveDatabaseConfig([FromBody] SaveDatabaseConfigRequest request)
  {
    try
    {
      // The acting user's name is logged, or "system" when the identity has no name.
      this.logger.LogInformation(
        "Database configuration change requested by {User}: Provider={Provider}",
        User.Identity?.Name ?? "system",
        request.Provider);

      // Validate provider
      if (!new[] { "sqlite", "postgresql" }.Contains(request.Provider.ToLower()))
      {
        // Provider is lowercased before the check, so "PostgreSQL" is accepted. A null Provider
        // makes ToLower throw, and the catch turns that into a 500.
        return BadRequest(new { success = false, message = "Invalid database provider. Must be 'sqlite' or 'postgresql'." });
      }

      // Get current settings
      var providerSetting = await this.dbContext.Settings.FirstOrDefaultAsync(s => s.Key == "Database.Provider");
      // Each setting is looked up by a fixed key and then upserted: created with both timestamps
      // set when absent, or given a new value and ModifiedAt when present.
      var connectionStringSetting = await this.dbContext.Settings.FirstOrDefaultAsync(s => s.Key == "Database.ConnectionString");

      // Update or create provider setting
      if (providerSetting == null)
      {
        providerSetting = new GARVIRIO.NET.Core.Entities.Setting
        {
          Key = "Database.Provider",
          Value = request.Provider.ToLower(),
          Description = "Database provider (sqlite or postgresql)",
          CreatedAt = DateTime.UtcNow,
          ModifiedAt = DateTime.UtcNow
        };
        this.dbContext.Settings.Add(providerSetting);
      }
      else
      {
        // The provider is always stored lowercased, matching the value checked above.
        providerSetting.Value = request.Provider.ToLower();
        providerSetting.ModifiedAt = DateTime.UtcNow;
      }

      // Update or create connection string setting
      if (connectionStringSetting == null)
      {
        connectionStringSetting = new GARVIRIO.NET.Core.Entities.Setting
        {
          Key = "Database.ConnectionString",
          Value = request.ConnectionString,
          Description = "Database connection string",
          CreatedAt = DateTime.UtcNow,
          ModifiedAt = DateTime.UtcNow
        };
        this.dbContext.Settings.Add(connectionStringSetting);
      }
      else
      {
        // The connection string is stored exactly as sent; nothing here opens or tests it.
        connectionStringSetting.Value = request.ConnectionString;
        connectionStringSetting.ModifiedAt = DateTime.UtcNow;
      }

      // One SaveChangesAsync commits both settings together. The live context and its connection
      // are left as they are, as the response message says.
      await this.dbContext.SaveChangesAsync();

      this.logger.LogInformation(
        "Database configuration saved successfully by {User}",
        User.Identity?.Name ?? "system");

      return this.Ok(new
      {
        success = true,
        message = "Database configuration saved. Restart the application to apply changes.",
        provider = request.Provider.ToLower()
      });
    }
    catch (Exception ex)
    {
      this.logger.LogError(ex, "Failed to save database configuration");
      return this.StatusCode(500, new
      {
        success = false,
        error = "Failed to save database configuration",
        message = ex.Message
      });
    }
  }

  /// <summary>
  /// Test database connection with custom configuration (admin only)
  /// </summary>
  [HttpPost("test-database-connection")]
  [Authorize(Roles = "admin")]
  public async Task<IActionResult> TestDatabaseConnection([FromBody] TestDatabaseConnectionRequest request)
  {
    try
    {
      this.logger.LogInformation(
        "Database connection test requested by {User}: Provider={Provider}",
        User.Identity?.Name ?? "system",
        request.Provider);

      // Create temporary connection based on provider
      if (request.Provider.ToLower() == "sqlite")
      {
        // Test SQLite connection
        using Microsoft.Data.Sqlite.SqliteConnection sqliteConnection = new(request.ConnectionString);
        // Opens a separate connection from the request's string, independent of the context. Under
        // Microsoft.Data.Sqlite's default open mode, a file path that does not exist is created,
        // so success does not prove the database already existed.
        await sqliteConnection.OpenAsync();

        // Run a simple query
        Microsoft.Data.Sqlite.SqliteCommand command = sqliteConnection.CreateCommand();
        // Executing a trivial query confirms that commands run on the connection, not just that it
        // opened.
        command.CommandText = "SELECT 1";
        await command.ExecuteScalarAsync();

        await sqliteConnection.CloseAsync();

        return this.Ok(new
        {
          success = true,
          message = "SQLite connection successful!"
        });
      }
      else if (request.Provider.ToLower() == "postgresql")
      {
        // Test PostgreSQL connection
        using Npgsql.NpgsqlConnection pgConnection = new(request.ConnectionString);
        // Opening performs the network connection and authentication, so most PostgreSQL failures
        // surface here.
        await pgConnection.OpenAsync();

        // Run a simple query
        using Npgsql.NpgsqlCommand cmd = pgConnection.CreateCommand();
        cmd.CommandText = "SELECT 1";
        await cmd.ExecuteScalarAsync();

        await pgConnection.CloseAsync();

        return this.Ok(new
        {
          success = true,
          message = "PostgreSQL connection successful!"
        });
      }
      else
      {
        // An unknown provider is the only case answered with 400.
        return this.BadRequest(new
        {
          success = false,
          message = "Invalid database provider. Must be 'sqlite' or 'postgresql'."
        });
      }
    }
    catch (Exception ex)
    {
      this.logger.LogError(ex, "Database connection test failed");
      // Connection failures answer 200 with success false, so the client must read the body to
      // tell them from success.
      return this.Ok(new
      {
        success = false,
        message = $"Connection test failed: {ex.Message}"
      });
    }
  }

  /// <summary>
  /// Body of SaveDatabaseConfig; the defaults apply when the JSON omits a field.
  /// </summary>
  public class SaveDatabaseConfigRequest
  {
    public string Provider { get; set; } = "sqlite";
    public string ConnectionString { get; set; } = string.Empty;
  }

  /// <summary>
  /// Body of TestDatabaseConnection; same shape and defaults as the save request.
  /// </summary>
  public class TestDatabaseConnectionRequest
  {
    public string Provider { get; set; } = "sqlite";
    public string ConnectionString { get; set; } = string.Empty;
  }
}
