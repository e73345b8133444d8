using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace GARVIRIO.NET.Core.Services;

/// <summary>
/// Posts ingested external logs to a Mattermost incoming webhook (setting Mattermost:WebhookUrl).
/// Each source host may send at most Mattermost:MaxNotificationsPerMinute (default 10)
/// notifications in any 60-second window; the rest are dropped and counted. Register as a
/// singleton so the counts are shared.
/// </summary>
public class MattermostNotificationService
{
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);

    private readonly IHttpClientFactory httpClientFactory;
    private readonly ILogger<MattermostNotificationService> logger;
    private readonly string? webhookUrl;
    private readonly int maxPerWindow;
    private readonly Dictionary<string, Queue<DateTime>> recentBySource = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> droppedBySource = new(StringComparer.OrdinalIgnoreCase);

    public MattermostNotificationService(
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        ILogger<MattermostNotificationService> logger)
    {
        this.httpClientFactory = httpClientFactory;
        this.logger = logger;
        this.webhookUrl = configuration["Mattermost:WebhookUrl"];
        this.maxPerWindow = configuration.GetValue("Mattermost:MaxNotificationsPerMinute", 10);
    }

    /// <summary>
    /// Sends one log as a webhook message. False when no webhook is configured, the source is over
    /// its limit, or Mattermost did not accept the post.
    /// </summary>
    public async Task<bool> SendLogNotificationAsync(
        string sourceHost,
        string sourceIP,
        string severity,
        string facility,
        string message,
        DateTime timestamp)
    {
        if (string.IsNullOrWhiteSpace(this.webhookUrl) || !this.TryTakeSlot(sourceHost))
        {
            return false;
        }

        var text = $"**[{severity.ToUpperInvariant()}]** `{sourceHost}` ({sourceIP}) · {facility} · {timestamp:yyyy-MM-dd HH:mm:ss} UTC\n{message}";
        try
        {
            using var client = this.httpClientFactory.CreateClient(nameof(MattermostNotificationService));
            using var response = await client.PostAsJsonAsync(this.webhookUrl, new { text });
            if (!response.IsSuccessStatusCode)
            {
                this.logger.LogWarning("Mattermost webhook returned {StatusCode}", (int)response.StatusCode);
            }

            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            this.logger.LogWarning(ex, "Failed to post log notification to Mattermost");
            return false;
        }
    }

    /// <summary>
    /// Number of notifications dropped by the rate limit, per source host.
    /// </summary>
    public Dictionary<string, int> GetRateLimitStats()
    {
        lock (this.recentBySource)
        {
            return new Dictionary<string, int>(this.droppedBySource);
        }
    }

    private bool TryTakeSlot(string sourceHost)
    {
        var now = DateTime.UtcNow;
        lock (this.recentBySource)
        {
            if (!this.recentBySource.TryGetValue(sourceHost, out var recent))
            {
                this.recentBySource[sourceHost] = recent = new Queue<DateTime>();
            }

            while (recent.Count > 0 && now - recent.Peek() >= Window)
            {
                recent.Dequeue();
            }

            if (recent.Count >= this.maxPerWindow)
            {
                this.droppedBySource[sourceHost] = this.droppedBySource.GetValueOrDefault(sourceHost) + 1;
                return false;
            }

            recent.Enqueue(now);
            return true;
        }
    }
}
