/*
 * Drives the admin, settings and diagnostics endpoints of a running API host held by the shared
 * ApiFixture, sometimes through the web UI's client services so their reply parsing is covered as
 * well. xUnit builds the fixture once for the class, so rows added by one test stay visible to the
 * others; tests that sign in each use a different address, and counting asserts use at-least
 * checks where other tests' data could add to a total. Some tests start a private nginx that
 * includes the http-level config, whose access log the metrics aggregation then reads. Background
 * services are run by invoking their non-public pass methods through reflection, not by waiting
 * for their schedule.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.BackgroundServices;
using GARVIRIO.NET.Infrastructure.Data;
using GARVIRIO.NET.Infrastructure.Services;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Tests.Api;
using GARVIRIO.NET.Web.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;

namespace GARVIRIO.NET.Tests.Admin;

/// <summary>
/// Settings, admin and diagnostics jobs through the real API; where the web UI reads a reply, through its client services.
/// </summary>
public sealed class AdminTests : IClassFixture<ApiFixture>
{
    /// <summary>
    /// The single fixture instance that xUnit hands to every test of this class.
    /// </summary>
    private readonly ApiFixture api;

    public AdminTests(ApiFixture api)
    {
        this.api = api;
    }

    /// <summary>
    /// The PUT with a zero read timeout comes after the successful save and must be refused with
    /// 400, so the generated file still shows the first saved values as 77s and 123M.
    /// </summary>
    [Fact]
    public async Task Nginx_settings_reach_the_generated_config_that_the_config_files_list_and_show()
    {
        var client = await api.SignInAsync("nginx@example.test");
        var settings = (await client.GetFromJsonAsync<NginxSettingsDto>("/api/nginxsettings"))!;
        settings.DefaultConnectTimeoutSeconds = 77;
        settings.DefaultMaxBodySizeMB = 123;
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync("/api/nginxsettings", settings)).StatusCode);
        settings.DefaultReadTimeoutSeconds = 0;
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync("/api/nginxsettings", settings)).StatusCode);

        var host = await Json(client.PostAsJsonAsync("/api/proxyhosts", ApiFixture.NewProxyHost("cfg.example.test")));
        // The generated file is named after the new row's id, e.g. id 5 gives proxy-host-5.conf.
        var name = $"proxy-host-{host.GetProperty("id").GetInt32()}.conf";
        var list = (await client.GetFromJsonAsync<NginxConfigFileListResponse>("/api/nginxsettings/config-files"))!;
        Assert.Contains(list.ProxyHosts, f => f.FileName == name && f.ExistsOnDisk);
        var file = await new NginxConfigFileService(client).GetConfigFileAsync(name);
        // The client's message becomes the failure text if the file cannot be read.
        Assert.True(file.Exists, file.Message);
        Assert.Contains("proxy_connect_timeout 77s;", file.Content);
        Assert.Contains("client_max_body_size 123M;", file.Content);
    }

    /// <summary>
    /// Needs an nginx running on the test machine; on failure the config test's whole reply is
    /// shown.
    /// </summary>
    [Fact]
    public async Task Nginx_status_test_and_reload_answer_from_the_running_nginx()
    {
        var client = await api.SignInAsync("nginxctl@example.test");
        Assert.True((await client.GetFromJsonAsync<JsonElement>("/api/diagnostics/nginx-status")).GetProperty("isRunning").GetBoolean());
        var test = await Json(client.PostAsync("/api/diagnostics/nginx-test", null));
        Assert.True(test.GetProperty("success").GetBoolean(), test.ToString());
        Assert.True((await Json(client.PostAsync("/api/diagnostics/nginx-reload", null))).GetProperty("success").GetBoolean());
    }

    /// <summary>
    /// Saving through the web client writes a zone file under the fixture's conf.d folder, where 42
    /// requests per minute appears as rate=42r/m.
    /// </summary>
    [Fact]
    public async Task Rate_limit_settings_write_the_zone_and_drive_effective_limit_whitelist_and_status()
    {
        var client = await api.SignInAsync("ratelimit@example.test");
        var settings = new RateLimitSettingsDto { IsEnabled = true, DefaultRequestsPerMinute = 42, DefaultWindowSizeSeconds = 30, WhitelistIps = "10.1.2.3" };
        Assert.NotNull(await new RateLimitClientService(client).UpdateSettingsAsync(settings));

        Assert.Contains("rate=42r/m", File.ReadAllText(Path.Combine(api.Dir, "conf.d", "rate-limit-zones.conf")));
        // An arbitrary domain reports the default limit.
        Assert.Equal(42, (await client.GetFromJsonAsync<JsonElement>("/api/ratelimit/effective/any.example.test")).GetProperty("effectiveLimit").GetInt32());
        Assert.True((await client.GetFromJsonAsync<JsonElement>("/api/ratelimit/whitelist/check?ipAddress=10.1.2.3")).GetProperty("isWhitelisted").GetBoolean());
        // Only the exact listed address is whitelisted; its neighbour .4 is not.
        Assert.False((await client.GetFromJsonAsync<JsonElement>("/api/ratelimit/whitelist/check?ipAddress=10.1.2.4")).GetProperty("isWhitelisted").GetBoolean());
        Assert.True((await client.GetFromJsonAsync<JsonElement>("/api/ratelimit/status")).GetProperty("isEnabled").GetBoolean());
    }

    /// <summary>
    /// One request is allowed and one refused by nginx, one aggregation pass turns the access log
    /// into metrics, and cleanup with daysToKeep=30 removes the seeded 40-day-old row.
    /// </summary>
    [Fact]
    public async Task A_429_through_nginx_reaches_the_rate_limit_metrics_and_cleanup_drops_old_rows()
    {
        var client = await api.SignInAsync("rlmetrics@example.test");
        var domain = (await AddProxyHostAsync("rl")).DomainNames[0];
        using (var scope = api.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // Dated 40 days back so it is older than the 30 days kept by the cleanup call below.
            db.RateLimitMetrics.Add(new RateLimitMetrics { IpAddress = "192.0.2.1", Domain = "old.example.test", RequestsBlocked = 1, CreatedAt = DateTime.UtcNow.AddDays(-40) });
            await db.SaveChangesAsync();
        }

        // A private nginx with the access log deploy/nginx-setup.sh writes, limiting its second request with 429.
        var port = ApiFixture.FreePort();
        // The zone allows one request per minute per client address, so of the two requests only
        // the first gets through; with no matching file, try_files falls back to =204.
        var statuses = await api.ServeAsync(
            $"include /etc/nginx/conf.d/garvirio-http.conf; limit_req_zone $binary_remote_addr zone=rl:1m rate=1r/m; " +
            $"server {{ listen 127.0.0.1:{port}; location / {{ limit_req zone=rl; limit_req_status 429; try_files $uri =204; }} }}",
            () => ApiFixture.GetFromAsync("127.0.0.1", port, domain, 2));
        Assert.Equal([HttpStatusCode.NoContent, HttpStatusCode.TooManyRequests], statuses);
        await AggregateMetricsAsync();

        var web = new RateLimitClientService(client);
        Assert.Equal(1, (await web.GetMetricsSummaryAsync())!.TotalBlocked);
        Assert.Equal(1, Assert.Single(await web.GetTopBlockedIpsAsync(), ip => ip.IpAddress == "127.0.0.1").BlockCount);
        var byDomain = Assert.Single(await web.GetMetricsByDomainAsync(), d => d.Domain == domain);
        // The new domain shows one blocked and one allowed request, compared as a tuple.
        Assert.Equal((1, 1), (byDomain.Blocked, byDomain.Allowed));

        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync("/api/ratelimitmetrics/cleanup?daysToKeep=30")).StatusCode);
        Assert.DoesNotContain(await web.GetMetricsByDomainAsync(), d => d.Domain == "old.example.test");
    }

    /// <summary>
    /// The admin creates a user with the "user" role, edits it and resets its password; that user
    /// then gets 403 on the user list and on deleting itself, and the admin's delete succeeds.
    /// </summary>
    [Fact]
    public async Task Admin_lists_creates_edits_resets_and_deletes_users_and_a_plain_user_is_refused()
    {
        var admin = await api.SignInAsync("useradmin@example.test");
        var users = new UserClientService(admin, NullLogger<UserClientService>.Instance);
        var user = (await users.CreateAsync(new CreateUserDto("plain@example.test", "Plain", "plain-pass-1", ["user"])))!;
        Assert.Contains(await users.GetAllAsync(), u => u.Email == "plain@example.test");
        Assert.True(await users.UpdateAsync(user.Id, new UpdateUserDto("Plain Renamed", null, false, ["user"])));
        Assert.True(await users.AdminResetPasswordAsync(user.Id, new AdminChangePasswordDto("plain-pass-2")));

        // A fresh client logging in with the reset password shows the reset took effect.
        var plain = await ApiFixture.LoginAsync(api.CreateClient(), "plain@example.test", "plain-pass-2");
        Assert.Equal(HttpStatusCode.Forbidden, (await plain.GetAsync("/api/users")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await plain.DeleteAsync($"/api/users/{user.Id}")).StatusCode);
        Assert.True(await users.DeleteAsync(user.Id));
    }

    /// <summary>
    /// A wrong current password makes the change return false and leaves the password as it was;
    /// the later login with the new password shows the accepted change stuck.
    /// </summary>
    [Fact]
    public async Task Profile_reads_updates_and_changes_the_password_refusing_a_wrong_current_one()
    {
        var profile = new UserClientService(await api.SignInAsync("profile@example.test"), NullLogger<UserClientService>.Instance);
        var me = (await profile.GetCurrentUserAsync())!;
        Assert.True(await profile.UpdateAsync(me.Id, new UpdateUserDto("Renamed", null, null, null)));
        Assert.Equal("Renamed", (await profile.GetCurrentUserAsync())!.Name);

        Assert.False(await profile.ChangePasswordAsync(new ChangePasswordDto("wrong-pass", "n3w-pass-123")));
        Assert.True(await profile.ChangePasswordAsync(new ChangePasswordDto("s3cret-pass", "n3w-pass-123")));
        await ApiFixture.LoginAsync(api.CreateClient(), "profile@example.test", "n3w-pass-123");
    }

    /// <summary>
    /// Seeds one row dated 100 days back and 1000 current rows, reads one row by id, filters by
    /// event and entity type, then checks that cleanup with 90 days of retention removes the old
    /// event type.
    /// </summary>
    [Fact]
    public async Task Audit_logs_list_with_filters_per_entity_event_types_and_cleanup()
    {
        var client = await api.SignInAsync("audit@example.test");
        var longAgo = await AddAuditLogAsync("LongAgo", -100);
        await AddAuditLogAsync("Recent", 0, 1000);
        var audit = new AuditLogClientService(client);
        Assert.Equal(longAgo, (await client.GetFromJsonAsync<JsonElement>($"/api/auditlogs/{longAgo}")).GetProperty("id").GetInt32());

        // The predicate casts each row to AuditLogEntry; afterwards the row is read through
        // dynamic, so Action and EntityId are resolved at run time.
        dynamic row = Assert.Single((await audit.GetAuditLogsAsync(eventType: "UserRegistered", entityType: "User"))!, r => ((AuditLogEntry)r).EntityName == "first-admin@example.test");
        Assert.Equal("Created", (string)row.Action);
        var entity = await client.GetFromJsonAsync<JsonElement>($"/api/auditlogs/entity/User/{(int)row.EntityId}");
        Assert.Contains(entity.GetProperty("logs").EnumerateArray(), l => l.GetProperty("eventType").GetString() == "UserRegistered");
        Assert.Contains("LongAgo", await audit.GetEventTypesAsync());

        // At least the seeded 100-day-old row falls outside 90 days.
        Assert.True((await Json(client.PostAsync("/api/auditlogs/cleanup?retentionDays=90", null))).GetProperty("deletedCount").GetInt32() >= 1);
        Assert.DoesNotContain("LongAgo", await audit.GetEventTypesAsync());
    }

    /// <summary>
    /// Saves 30 days of retention on the cluster configuration page, then runs one cleanup pass:
    /// the row 40 days old goes, the row 10 days old stays.
    /// </summary>
    [Fact]
    public async Task Daily_audit_cleanup_keeps_the_retention_saved_on_the_cluster_configuration_page()
    {
        var client = await api.SignInAsync("retention@example.test");
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/cluster/configuration", new { auditLogRetentionDays = 30 })).StatusCode);
        await AddAuditLogAsync("Expired", -40);
        await AddAuditLogAsync("Kept", -10);

        var cleanup = api.Services.GetServices<IHostedService>().OfType<AuditLogCleanupService>().Single();
        // PerformCleanupAsync is non-public; reflection returns its Task as object, which is cast
        // and awaited.
        await (Task)typeof(AuditLogCleanupService).GetMethod("PerformCleanupAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(cleanup, null)!;

        var types = await new AuditLogClientService(client).GetEventTypesAsync();
        Assert.DoesNotContain("Expired", types);
        Assert.Contains("Kept", types);
    }

    /// <summary>
    /// The same error log is posted twice with at most one notification per minute allowed, so only
    /// the first is sent to the local webhook listener, and the second is counted under
    /// rate_limited_hosts.
    /// </summary>
    [Fact]
    public async Task External_logs_are_ingested_posted_to_the_webhook_listed_counted_and_purged()
    {
        var port = ApiFixture.FreePort();
        using var webhook = new HttpListener();
        webhook.Prefixes.Add($"http://127.0.0.1:{port}/hooks/x/");
        webhook.Start();
        // Reads the body of the first request only and then closes the reply.
        var posted = Task.Run(async () =>
        {
            var context = await webhook.GetContextAsync();
            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            context.Response.Close();
            return body;
        });
        // A separate host with the webhook URL and a limit of one notification per minute; it is
        // disposed when the test ends.
        using var hooked = api.WithWebHostBuilder(b => b
            .UseSetting("Mattermost:WebhookUrl", $"http://127.0.0.1:{port}/hooks/x/")
            .UseSetting("Mattermost:MaxNotificationsPerMinute", "1"));
        var client = await ApiFixture.SignInAsync(hooked.CreateClient(), "extlogs@example.test");

        var log = new { sourceHost = "backup-01", severity = "error", facility = "backup", message = "db down password=hunter2" };
        Assert.True((await Json(client.PostAsJsonAsync("/api/externallogs", log))).GetProperty("notificationSent").GetBoolean());
        // The second post falls in the same minute and is over the limit of one.
        Assert.False((await Json(client.PostAsJsonAsync("/api/externallogs", log))).GetProperty("notificationSent").GetBoolean());
        // The secret after password= must reach the webhook replaced by [REDACTED].
        Assert.Contains("password=[REDACTED]", await posted);

        Assert.Equal(2, (await client.GetFromJsonAsync<JsonElement>("/api/externallogs?sourceHost=backup-01")).GetProperty("total").GetInt32());
        var stats = await client.GetFromJsonAsync<JsonElement>("/api/externallogs/stats");
        Assert.Equal(1, stats.GetProperty("rate_limited_hosts").GetProperty("backup-01").GetInt32());
        Assert.Contains("backup-01", (await client.GetFromJsonAsync<string[]>("/api/externallogs/hosts"))!);
        // Zero days to keep purges at least the two logs posted here.
        Assert.True((await Json(client.DeleteAsync("/api/externallogs/purge?days=0"))).GetProperty("logsDeleted").GetInt32() >= 2);
    }

    /// <summary>
    /// Reads health and database details of the fixture's SQLite database, tests and saves a
    /// connection to that same file, and expects 400 for a MySQL config with no connection string.
    /// </summary>
    [Fact]
    public async Task Diagnostics_report_health_migrations_schema_connection_and_database_settings()
    {
        var client = await api.SignInAsync("diag@example.test");
        var health = await client.GetFromJsonAsync<JsonElement>("/api/diagnostics/health");
        Assert.True(health.GetProperty("databaseConnected").GetBoolean());
        Assert.Equal("sqlite", health.GetProperty("databaseProvider").GetString());
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/diagnostics/migrations")).StatusCode);
        Assert.True((await Json(client.PostAsync("/api/diagnostics/validate-schema", null))).GetProperty("isValid").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/diagnostics/test-connection")).StatusCode);
        Assert.Equal("api.db", (await client.GetFromJsonAsync<JsonElement>("/api/diagnostics/database-info")).GetProperty("databaseName").GetString());

        // Points at the fixture's own database file, so saving it leaves the API on the same
        // database.
        var sqlite = new { provider = "sqlite", connectionString = $"Data Source={api.Dir}/api.db" };
        Assert.True((await Json(client.PostAsJsonAsync("/api/diagnostics/test-database-connection", sqlite))).GetProperty("success").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/diagnostics/database-config", sqlite)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/diagnostics/database-config", new { provider = "mysql" })).StatusCode);
    }

    /// <summary>
    /// Creates a login role on the local PostgreSQL server, checks that the right password connects
    /// and a wrong one fails, and always drops the role afterwards.
    /// </summary>
    [Fact]
    public async Task A_PostgreSQL_connection_is_tested_against_debians_server()
    {
        // True only when the server was not answering and this test started it, so the finally
        // block stops only a server it started.
        var started = ApiFixture.Run("pg_isready", "-h 127.0.0.1").ExitCode != 0 && ApiFixture.Run("service", "postgresql start").ExitCode == 0;
        ApiFixture.Run("runuser", "-u postgres -- psql -qc \"CREATE ROLE garvirio_test LOGIN PASSWORD 'pg-test-pass'\"");
        try
        {
            var client = await api.SignInAsync("pg@example.test");
            // The password is appended below: once right, once wrong.
            var connection = "Host=127.0.0.1;Port=5432;Database=postgres;Username=garvirio_test;Password=";
            var ok = await Json(client.PostAsJsonAsync("/api/diagnostics/test-database-connection", new { provider = "postgresql", connectionString = connection + "pg-test-pass" }));
            Assert.True(ok.GetProperty("success").GetBoolean(), ok.ToString());
            var wrong = await Json(client.PostAsJsonAsync("/api/diagnostics/test-database-connection", new { provider = "postgresql", connectionString = connection + "wrong" }));
            Assert.False(wrong.GetProperty("success").GetBoolean());
        }
        finally
        {
            ApiFixture.Run("runuser", "-u postgres -- psql -qc \"DROP ROLE garvirio_test\"");
            if (started)
            {
                ApiFixture.Run("service", "postgresql stop");
            }
        }
    }

    /// <summary>
    /// Launches the built gate program, found by rewriting the test output path, on port 5002
    /// against the same database file, and asks the API's diagnostics whether it reaches it.
    /// </summary>
    [Fact]
    public async Task Traffic_gate_health_reaches_the_gate_on_port_5002()
    {
        // The gate program as it is started, on the port the API's diagnostics call.
        using var gate = new StandIn(
            AppContext.BaseDirectory.Replace("/tests/bin/", "/006_GARVIRIONETTrafficGate/bin/") + "GARVIRIO.NET.TrafficGate.dll",
            "http://localhost:5002",
            $"--ConnectionStrings:DefaultConnection=\"Data Source={api.Dir}/api.db\"");

        // Uses a client that has not signed in.
        var health = await api.CreateClient().GetFromJsonAsync<JsonElement>("/api/diagnostics/traffic-gate-health");
        Assert.True(health.GetProperty("connected").GetBoolean(), health.ToString());
    }

    /// <summary>
    /// One request through a private nginx produces one access-log line; after two aggregation
    /// passes the host's 2xx count must still be exactly one.
    /// </summary>
    [Fact]
    public async Task Nginx_access_log_fills_the_dashboard_per_host_and_time_series_metrics()
    {
        var host = await AddProxyHostAsync("metrics");
        var domain = host.DomainNames[0];

        // A private nginx with the http-level settings deploy/nginx-setup.sh writes, which include the access log.
        var port = ApiFixture.FreePort();
        // The Host header carries the proxy host's domain, so the log line can be matched to that
        // host.
        using var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/") { Headers = { Host = domain } };
        var answer = await api.ServeAsync($"include /etc/nginx/conf.d/garvirio-http.conf; server {{ listen 127.0.0.1:{port}; return 204; }}", request);
        Assert.Equal(HttpStatusCode.NoContent, answer.StatusCode);

        // Two passes over the same log count its line once.
        await AggregateMetricsAsync();
        // The second pass over the unchanged log must not count its line again.
        await AggregateMetricsAsync();

        var client = await api.SignInAsync("metrics@example.test");
        var perHost = await client.GetFromJsonAsync<JsonElement>($"/api/metrics/proxyhosts/{host.Id}");
        Assert.Equal(1, perHost.GetProperty("totals").GetProperty("statusCodes").GetProperty("status2xx").GetInt32());
        var dashboard = (await new MetricsClientService(client).GetDashboardStatsAsync())!.Value;
        // At least one, since other tests in the shared fixture also add requests.
        Assert.True(dashboard.GetProperty("last24h").GetProperty("totalRequests").GetInt64() >= 1);
        Assert.NotEmpty((await client.GetFromJsonAsync<JsonElement>("/api/metrics/timeseries")).GetProperty("metrics").EnumerateArray());
    }

    /// <summary>
    /// Checks that the version is not empty and that a 50-line log read names the instance, returns
    /// lines and lists only files starting with "api-".
    /// </summary>
    [Fact]
    public async Task Version_and_the_logs_page_read_the_apis_own_log()
    {
        var client = await api.SignInAsync("logs@example.test");
        Assert.False(string.IsNullOrEmpty((await client.GetFromJsonAsync<JsonElement>("/api/version")).GetProperty("version").GetString()));

        var logs = (await new ClusterClientService(client).GetLogsAsync(50))!.Value;
        Assert.NotEmpty(logs.GetProperty("instance").GetString()!);
        Assert.NotEmpty(logs.GetProperty("lines").EnumerateArray());
        Assert.All(logs.GetProperty("logFiles").EnumerateArray(), f => Assert.StartsWith("api-", f.GetString()));
    }

    /// <summary>
    /// A proxy host row for a new domain starting with the prefix.
    /// </summary>
    private async Task<ProxyHost> AddProxyHostAsync(string prefix)
    {
        // Inserts straight into the database, bypassing the API; the N-format GUID gives 32 hex
        // digits, so each domain is new, e.g. rl-<32 hex digits>.test, and SaveChangesAsync fills
        // in the returned row's Id.
        using var scope = api.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var host = new ProxyHost { DomainNames = [$"{prefix}-{Guid.NewGuid():N}.test"], ForwardScheme = "http", ForwardHost = "127.0.0.1", ForwardPort = 1, Enabled = true };
        db.ProxyHosts.Add(host);
        await db.SaveChangesAsync();
        return host;
    }

    /// <summary>
    /// One pass of the API's metrics service, under the lock its own passes take.
    /// </summary>
    private async Task AggregateMetricsAsync()
    {
        // The lock is released when the method returns; one minute is the span passed with the
        // request.
        await using var handle = await api.Services.GetRequiredService<IDistributedLockService>().AcquireLockAsync("metrics-aggregation", TimeSpan.FromMinutes(1));
        var aggregation = api.Services.GetServices<IHostedService>().OfType<MetricsAggregationBackgroundService>().Single();
        // AggregateMetricsAsync is non-public, so it is found by reflection on the registered
        // hosted service and its Task awaited.
        await (Task)typeof(MetricsAggregationBackgroundService).GetMethod("AggregateMetricsAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(aggregation, null)!;
    }

    /// <summary>
    /// Adds count rows of one event type dated days from now (-40 means 40 days back) and returns
    /// the Id that saving gave the last of them.
    /// </summary>
    private async Task<int> AddAuditLogAsync(string eventType, int days, int count = 1)
    {
        using var scope = api.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var logs = Enumerable.Range(0, count).Select(_ => new AuditLog { EventType = eventType, Action = "Updated", NodeId = "test", Timestamp = DateTime.UtcNow.AddDays(days) }).ToList();
        db.AuditLogs.AddRange(logs);
        await db.SaveChangesAsync();
        return logs[^1].Id;
    }

    /// <summary>
    /// Awaits the request and parses the body whatever the status code.
    /// </summary>
    private static async Task<JsonElement> Json(Task<HttpResponseMessage> response) =>
        await (await response).Content.ReadFromJsonAsync<JsonElement>();
}
