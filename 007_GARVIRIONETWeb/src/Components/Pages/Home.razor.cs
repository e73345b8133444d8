/*
 * Authorized Blazor dashboard page that fills private fields, which its markup reads, from several
 * client services during initialization. It first counts proxy hosts, certificates, redirection
 * hosts, streams and users, then loads traffic metrics, rate limit metrics and Tor status, one
 * awaited call after another. Each loader catches its own exceptions and leaves defaults such as
 * zero, null or an empty list. A failure in any of the first four count calls skips every later
 * load.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Web.Services;
using Radzen;
using System.Text.Json.Nodes;

namespace GARVIRIO.NET.Web.Components.Pages
{
    [Authorize]
    public partial class Home : ComponentBase
    {
        [Inject] private IProxyHostService ProxyHostService { get; set; } = default!;
        [Inject] private ICertificateClientService CertificateService { get; set; } = default!;
        [Inject] private IRedirectionHostClientService RedirectionHostService { get; set; } = default!;
        [Inject] private IStreamClientService StreamService { get; set; } = default!;
        [Inject] private IMetricsClientService MetricsService { get; set; } = default!;
        [Inject] private IUserClientService UserService { get; set; } = default!;
        [Inject] private IRateLimitClientService RateLimitService { get; set; } = default!;

        private int proxyHostCount;
        private int certificateCount;
        private int redirectionHostCount;
        private int streamCount;
        private int userCount;

        // Metrics
        private bool metricsAvailable;
        private long totalRequests;
        private long totalBytes;
        private double requestsPerSecond;
        private double successRate;
        private long clientErrorCount;
        private long serverErrorCount;
        private double clientErrorRate;
        private double serverErrorRate;

        // Rate Limiting Metrics
        private RateLimitMetricsSummaryDto? rateLimitMetrics;

        // Tor Network Status
        private TorStatusDto? torStatus;
        private int hiddenServiceCount;
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private ITorClientService TorService { get; set; } = default!;
        private List<ErrorHostRow> topErrorHosts = new();
        private IEnumerable<TopBlockedIpDto> topBlockedIps = Array.Empty<TopBlockedIpDto>();

        /// <summary>
        /// The calls run one after another. If a count call throws, the outer catch ends the
        /// method, so counts already assigned keep their values and the remaining loaders never
        /// run.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                var proxyHosts = await ProxyHostService.GetAllAsync();
                proxyHostCount = proxyHosts.Count();

                var certificates = await CertificateService.GetAllAsync();
                certificateCount = certificates.Count();

                var redirectionHosts = await RedirectionHostService.GetAllAsync();
                redirectionHostCount = redirectionHosts.Count();

                var streams = await StreamService.GetAllAsync();
                streamCount = streams.Count();

                // This nested try means a failing user listing only zeroes the user count.
                // Metrics, rate limits and Tor status still load.
                try
                {
                    var users = await UserService.GetAllAsync();
                    userCount = users.Count();
                }
                catch
                {
                    userCount = 0;
                }

                await LoadMetricsAsync();
                await LoadRateLimitMetricsAsync();
                await LoadTorStatusAsync();
            }
            catch
            {
                // Silently fail - dashboard will show zeros
            }
        }

        /// <summary>
        /// If the hidden service call throws after the status call succeeded, the catch also clears
        /// the status, so both show as unavailable together.
        /// </summary>
        private async Task LoadTorStatusAsync()
        {
            try
            {
                torStatus = await TorService.GetStatusAsync();

                // Get hidden service count
                var services = await TorService.GetHiddenServicesAsync();
                hiddenServiceCount = services.Count;
            }
            catch
            {
                torStatus = null;
                hiddenServiceCount = 0;
            }
        }

        /// <summary>
        /// The summary window starts seven days before the current UTC time, and the end is passed
        /// as null. If the top blocked IPs call fails, a summary already fetched stays assigned.
        /// </summary>
        private async Task LoadRateLimitMetricsAsync()
        {
            try
            {
                // Get last 7 days of metrics
                var from = DateTime.UtcNow.AddDays(-7);
                rateLimitMetrics = await RateLimitService.GetMetricsSummaryAsync(from, null);

                // Get top blocked IPs
                topBlockedIps = await RateLimitService.GetTopBlockedIpsAsync(5);
            }
            catch
            {
                // Silently fail - just won't show rate limit metrics
            }
        }

        /// <summary>
        /// Reads the `last24h` object from the returned JSON. GetProperty throws on a missing key,
        /// which sets the flag to false but leaves any fields assigned before the failure. A null
        /// result leaves every field untouched.
        /// </summary>
        private async Task LoadMetricsAsync()
        {
            try
            {
                var metrics = await MetricsService.GetDashboardStatsAsync();
                if (metrics != null)
                {
                    var last24Hours = metrics.Value.GetProperty("last24h");
                    totalRequests = last24Hours.GetProperty("totalRequests").GetInt64();
                    totalBytes = last24Hours.GetProperty("totalBytes").GetInt64();
                    requestsPerSecond = last24Hours.GetProperty("avgRequestsPerDay").GetDouble();

                    var statusCodes = last24Hours.GetProperty("statusCodes");
                    var successCount = statusCodes.GetProperty("status2xx").GetInt32();
                    var clientErrors = statusCodes.GetProperty("status4xx").GetInt32();
                    var serverErrors = statusCodes.GetProperty("status5xx").GetInt32();

                    clientErrorCount = clientErrors;
                    serverErrorCount = serverErrors;

                    // The rates are percentages of all requests, so 900 successes out of 1000
                    // requests gives 90.0. With zero requests the rates keep their previous
                    // values, which start at 0, rather than becoming NaN.
                    if (totalRequests > 0)
                    {
                        successRate = (double)successCount / totalRequests * 100.0;
                        clientErrorRate = (double)clientErrors / totalRequests * 100.0;
                        serverErrorRate = (double)serverErrors / totalRequests * 100.0;
                    }

                    // Top error hosts
                    if (metrics.Value.TryGetProperty("topHostsByErrors24h", out var errHosts))
                    {
                        // Each array entry becomes one row, and a null domain name is shown as
                        // "Unknown". If the property is absent, the list keeps its previous
                        // contents.
                        topErrorHosts = errHosts.EnumerateArray()
                            .Select(h => new ErrorHostRow(
                                h.GetProperty("domainName").GetString() ?? "Unknown",
                                h.GetProperty("clientErrors").GetInt32(),
                                h.GetProperty("serverErrors").GetInt32(),
                                h.GetProperty("totalErrors").GetInt32()
                            )).ToList();
                    }

                    // This is set only after every required property has parsed.
                    metricsAvailable = true;
                }
            }
            catch
            {
                metricsAvailable = false;
            }
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or the unit reaches TB, then prints at
        /// most two decimals. For example, 1536 becomes "1.5 KB", 5 becomes "5 B", and values past
        /// TB stay in TB, such as "2048 TB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            return $"{len:0.##} {sizes[order]}";
        }

        /// <summary>
        /// One row of the top error hosts list, built from each JSON entry in LoadMetricsAsync.
        /// </summary>
        private sealed record ErrorHostRow(string DomainName, int ClientErrors, int ServerErrors, int TotalErrors);
    }
}
