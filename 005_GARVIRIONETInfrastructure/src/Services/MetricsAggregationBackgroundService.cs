/*
 * Parses an nginx access log every fifteen minutes, counts requests, bytes and status classes per
 * proxy host and UTC hour, and adds those counts to stored hourly metric rows. ExecuteAsync runs
 * the loop and takes a distributed lock so that only the instance holding it does a pass.
 * AggregateMetricsAsync reads only the log lines written since the previous pass, maps each line's
 * host to a proxy host ID and reports every counted line to the rate-limit metrics service. It
 * then saves all buckets in one SaveChangesAsync call and deletes rows older than 90 days. The
 * read offset in logPosition is the only state kept between passes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;
using System.Text.RegularExpressions;

namespace GARVIRIO.NET.Infrastructure.Services;

/// <summary>
/// Background service that parses nginx access logs and aggregates metrics per proxy host.
/// Runs on a fixed interval and stores hourly aggregated buckets.
/// </summary>
public class MetricsAggregationBackgroundService : BackgroundService
{
    private readonly IServiceProvider serviceProvider;
    private readonly ILogger<MetricsAggregationBackgroundService> logger;
    /// <summary>
    /// The wait is measured from the end of each pass, so pass start times drift later by however
    /// long each pass takes.
    /// </summary>
    private readonly TimeSpan checkInterval = TimeSpan.FromMinutes(15);
    private readonly string nginxLogPath = "/var/log/garvirio-net/nginx-access.log";

    // Where the previous pass stopped reading the log, so that each line is counted once.
    private long logPosition;

    // Nginx extended combined log format:
    // $remote_addr - $remote_user [$time_local] "$request" $status $body_bytes_sent "$http_referer" "$http_user_agent" "$http_host"
    private static readonly Regex LogPattern = new(
        @"^(?<remoteAddr>[\S]+)\s+-\s+-\s+\[(?<timeLocal>[^\]]+)\]\s+""(?<request>[^""]*)""\s+(?<status>\d+)\s+(?<bodyBytesSent>\d+)\s+""(?<httpReferer>[^""]*)""\s+""(?<httpUserAgent>[^""]*)""(?:\s+""(?<httpHost>[^""]*)"")?",
        RegexOptions.Compiled);

    /// <summary>
    /// Keeps the root provider rather than scoped services, because each pass creates its own scope
    /// for the database context and the lock and rate-limit services.
    /// </summary>
    public MetricsAggregationBackgroundService(
        IServiceProvider serviceProvider,
        ILogger<MetricsAggregationBackgroundService> logger)
    {
        this.serviceProvider = serviceProvider;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("Metrics Aggregation Background Service starting, waiting for database initialization...");

        // Wait for database to be fully initialized before starting
        await Task.Delay(TimeSpan.FromSeconds(35), stoppingToken);

        logger.LogInformation("Metrics Aggregation Background Service started");

        // Cancellation during either Task.Delay throws OperationCanceledException out of this
        // method, so the loop usually ends that way rather than through this condition.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // This scope only serves the lock service; AggregateMetricsAsync creates a second
                // scope of its own for the database work.
                using var scope = serviceProvider.CreateScope();

                var distributedLockService = scope.ServiceProvider.GetRequiredService<IDistributedLockService>();
                var lockHandle = await distributedLockService.TryAcquireLockAsync("metrics-aggregation", stoppingToken);

                try
                {
                    // A null handle and a handle that was not acquired are both treated as another
                    // instance owning the pass.
                    if (lockHandle != null && lockHandle.IsAcquired)
                    {
                        logger.LogInformation("Acquired metrics aggregation lock, processing metrics");
                        await AggregateMetricsAsync();
                        logger.LogInformation("Metrics aggregation completed");
                    }
                    else
                    {
                        logger.LogInformation("Another instance is handling metrics aggregation, skipping this cycle");
                    }
                }
                finally
                {
                    // The finally block releases the lock even when aggregation throws, so the
                    // next cycle on any instance can take it.
                    if (lockHandle != null)
                    {
                        await lockHandle.DisposeAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in a pass, including errors from the rate-limit services, is logged
                // here and the loop continues after the usual interval.
                logger.LogError(ex, "Error occurred while aggregating metrics");
            }

            await Task.Delay(checkInterval, stoppingToken);
        }

        logger.LogInformation("Metrics Aggregation Background Service stopped");
    }

    private async Task AggregateMetricsAsync()
    {
        // Returning here also skips the 90-day cleanup for this pass.
        if (!File.Exists(nginxLogPath))
        {
            logger.LogWarning("Nginx access log not found at {LogPath}", nginxLogPath);
            return;
        }

        logger.LogInformation("Starting metrics aggregation");

        using var scope = serviceProvider.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var rateLimitService = scope.ServiceProvider.GetRequiredService<IRateLimitService>();
        var rateLimitMetrics = scope.ServiceProvider.GetRequiredService<IRateLimitMetricsService>();

        // Load hosts with their domain names as a simple projection
        var proxyHosts = await dbContext.ProxyHosts.AsNoTracking()
            .Select(p => new { p.Id, p.DomainNames })
            .ToListAsync();

        // With no hosts no line could match, so the log is not read, logPosition stays where it
        // was and the cleanup is skipped.
        if (proxyHosts.Count == 0)
        {
            logger.LogInformation("No proxy hosts configured, skipping metrics aggregation");
            return;
        }

        // Build domain -> host ID lookup (case-insensitive)
        var domainLookup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // When two hosts list the same domain, the host that comes first in the query result keeps
        // it and the later one is ignored.
        foreach (var host in proxyHosts)
        {
            foreach (var domain in host.DomainNames)
            {
                if (!domainLookup.ContainsKey(domain))
                {
                    domainLookup[domain] = host.Id;
                }
            }
        }

        // Aggregate per host per hour
        // Key: (ProxyHostId, hourTimestamp)
        var aggregated = new Dictionary<(int hostId, DateTime period), AggregatedMetric>();

        var totalLines = 0;
        var matchedLines = 0;

        try
        {
            using var stream = File.OpenRead(nginxLogPath);
            // A log shorter than where the previous pass stopped was rotated: read it from its start.
            stream.Position = stream.Length < logPosition ? 0 : logPosition;
            using var reader = new StreamReader(stream);
            string? line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                totalLines++;

                var match = LogPattern.Match(line);
                if (!match.Success)
                {
                    continue;
                }

                matchedLines++;

                // The host group is optional in the pattern, so a line without the trailing quoted
                // host gives an empty string here.
                var httpHost = match.Groups["httpHost"].Value;
                if (string.IsNullOrEmpty(httpHost) || httpHost == "-")
                {
                    // Try to extract from the request line's URL
                    var request = match.Groups["request"].Value;
                    var urlParts = request.Split(' ');
                    if (urlParts.Length >= 2)
                    {
                        var url = urlParts[1];
                        // The request target is placed after a fixed scheme and host so that it
                        // parses as an absolute URI; if parsing fails, httpHost keeps its empty or
                        // "-" value and the lookup below drops the line.
                        if (Uri.TryCreate($"http://placeholder{url}", UriKind.Absolute, out var uri))
                        {
                            httpHost = uri.Host;
                        }
                    }
                }

                // Lines whose host is not a configured domain are skipped before any metrics or
                // rate-limit calls are made.
                if (!domainLookup.TryGetValue(httpHost, out var hostId))
                {
                    continue;
                }

                // ParseExact with AdjustToUniversal turns the local time and offset into UTC. For
                // example, 13:55:36 at an offset two hours ahead of UTC becomes 11:55:36 UTC and
                // falls in the 11:00 bucket.
                if (!TryParseNginxTimestamp(match.Groups["timeLocal"].Value, out var timestamp))
                {
                    continue;
                }

                // Truncate to hour
                var periodStart = new DateTime(timestamp.Year, timestamp.Month, timestamp.Day, timestamp.Hour, 0, 0, DateTimeKind.Utc);

                // The pattern only lets digits through, so this fails only on overflow, and such
                // lines are dropped.
                if (!int.TryParse(match.Groups["status"].Value, out var status))
                {
                    continue;
                }

                // An overflowing byte count still counts the request, with 0 bytes.
                if (!long.TryParse(match.Groups["bodyBytesSent"].Value, out var bytesSent))
                {
                    bytesSent = 0;
                }

                // Rate-limit metrics: nginx answers 429 when a limit blocks the request.
                var remoteAddr = match.Groups["remoteAddr"].Value;
                // Every counted line is reported to exactly one of the three rate-limit counters.
                // A 429 is recorded as blocked and is also counted under Status4xx below.
                if (status == 429)
                {
                    await rateLimitMetrics.RecordBlockedRequestAsync(remoteAddr, httpHost);
                }
                else if (await rateLimitService.IsIpWhitelistedAsync(remoteAddr, httpHost))
                {
                    await rateLimitMetrics.RecordWhitelistedBypassAsync(remoteAddr, httpHost);
                }
                else
                {
                    await rateLimitMetrics.RecordAllowedRequestAsync(remoteAddr, httpHost);
                }

                var key = (hostId, periodStart);

                // Each (host, hour) key gets one bucket per pass, so the upsert below never adds
                // two rows for the same key.
                if (!aggregated.TryGetValue(key, out var metric))
                {
                    metric = new AggregatedMetric
                    {
                        ProxyHostId = hostId,
                        PeriodStart = periodStart
                    };
                    aggregated[key] = metric;
                }

                metric.RequestCount++;
                metric.BytesSent += bytesSent;

                // A status outside 200–599, such as 101, adds to RequestCount but to no class, so
                // the four class counts can sum to less than RequestCount.
                if (status >= 200 && status < 300)
                {
                    metric.Status2xx++;
                }
                else if (status >= 300 && status < 400)
                {
                    metric.Status3xx++;
                }
                else if (status >= 400 && status < 500)
                {
                    metric.Status4xx++;
                }
                else if (status >= 500 && status < 600)
                {
                    metric.Status5xx++;
                }
            }

            // The offset is stored only after the whole loop finishes. If reading throws, or a
            // rate-limit call throws, this pass's buckets are discarded and the next pass reads
            // the same lines again from the old position.
            logPosition = stream.Position;
        }
        catch (IOException ex)
        {
            logger.LogError(ex, "Error reading nginx access log");
            // Returning here skips both the save and the cleanup for this pass.
            return;
        }

        logger.LogInformation("Parsed {ParsedLines} log lines, matched {MatchedLines}, aggregated {MetricBuckets} metric buckets",
            totalLines, matchedLines, aggregated.Count);

        // Upsert aggregated metrics to database
        if (aggregated.Count > 0)
        {
            // One timestamp is shared by all rows inserted in this pass.
            var now = DateTime.UtcNow;

            // Use upsert: for each bucket, merge into existing row or insert new
            foreach (var metric in aggregated.Values)
            {
                // A row already stored for the same host and hour is added to, not replaced. Each
                // cycle reads only the log lines written since the previous one.
                var existing = await dbContext.ProxyHostMetrics
                    .FirstOrDefaultAsync(m =>
                        m.ProxyHostId == metric.ProxyHostId &&
                        m.PeriodStart == metric.PeriodStart);

                // The found row is tracked by the context, so these additions are written by the
                // single SaveChangesAsync below together with the new rows.
                if (existing != null)
                {
                    // Merge with existing data
                    existing.RequestCount += metric.RequestCount;
                    existing.BytesSent += metric.BytesSent;
                    existing.Status2xx += metric.Status2xx;
                    existing.Status3xx += metric.Status3xx;
                    existing.Status4xx += metric.Status4xx;
                    existing.Status5xx += metric.Status5xx;
                }
                else
                {
                    dbContext.ProxyHostMetrics.Add(new ProxyHostMetric
                    {
                        ProxyHostId = metric.ProxyHostId,
                        PeriodStart = metric.PeriodStart,
                        RequestCount = metric.RequestCount,
                        BytesSent = metric.BytesSent,
                        Status2xx = metric.Status2xx,
                        Status3xx = metric.Status3xx,
                        Status4xx = metric.Status4xx,
                        Status5xx = metric.Status5xx,
                        CreatedAt = now
                    });
                }
            }

            // All merges and inserts are written in this one call; if it throws, the read offset
            // has already advanced past these lines.
            await dbContext.SaveChangesAsync();
            logger.LogInformation("Saved {Count} metric records to database", aggregated.Count);
        }

        // Clean up old metrics (retain 90 days)
        var cutoffDate = DateTime.UtcNow.AddDays(-90);
        // ExecuteDeleteAsync runs straight against the database without loading rows. It runs on
        // every pass that gets this far, even when no new lines were counted.
        var deletedCount = await dbContext.ProxyHostMetrics
            .Where(m => m.PeriodStart < cutoffDate)
            .ExecuteDeleteAsync();

        if (deletedCount > 0)
        {
            logger.LogInformation("Deleted {Count} old metric records (older than 90 days)", deletedCount);
        }

        logger.LogInformation("Metrics aggregation completed successfully");
    }

    /// <summary>
    /// Any exception from ParseExact is caught and reported as false, so a malformed timestamp only
    /// drops its line.
    /// </summary>
    private static bool TryParseNginxTimestamp(string timestamp, out DateTime result)
    {
        // Format: "dd/MMM/yyyy:HH:mm:ss zzz"
        try
        {
            result = DateTime.ParseExact(
                timestamp,
                "dd/MMM/yyyy:HH:mm:ss zzz",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal);
            return true;
        }
        catch
        {
            result = default;
            return false;
        }
    }

    /// <summary>
    /// In-memory counters for one host and UTC hour during a single pass. They mirror the counter
    /// columns of ProxyHostMetric and are either added to an existing row or copied into a new one.
    /// </summary>
    private sealed class AggregatedMetric
    {
        public int ProxyHostId { get; set; }
        public DateTime PeriodStart { get; set; }
        public long RequestCount { get; set; }
        public long BytesSent { get; set; }
        public int Status2xx { get; set; }
        public int Status3xx { get; set; }
        public int Status4xx { get; set; }
        public int Status5xx { get; set; }
    }
}
