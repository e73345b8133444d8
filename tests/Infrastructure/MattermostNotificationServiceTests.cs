using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using GARVIRIO.NET.Core.Services;

namespace GARVIRIO.NET.Tests.Infrastructure;

/// <summary>
/// Log notifications posted to a Mattermost incoming webhook (a local listener here).
/// </summary>
public class MattermostNotificationServiceTests
{
    [Fact]
    public async Task Notification_IsPostedToWebhook_UntilTheSourceHitsItsLimit()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/hooks/x/");
        listener.Start();
        var received = new List<string>();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                received.Add(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
                context.Response.Close();
            }
        });

        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Mattermost:WebhookUrl"] = $"http://127.0.0.1:{port}/hooks/x/",
            ["Mattermost:MaxNotificationsPerMinute"] = "1",
        }).Build();
        var factory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        var service = new MattermostNotificationService(factory, configuration, NullLogger<MattermostNotificationService>.Instance);

        Assert.True(await service.SendLogNotificationAsync("web-01", "10.0.0.1", "error", "app", "db down", DateTime.UtcNow));
        Assert.False(await service.SendLogNotificationAsync("web-01", "10.0.0.1", "error", "app", "db down again", DateTime.UtcNow));

        Assert.Contains("db down", Assert.Single(received));
        Assert.Equal(1, service.GetRateLimitStats()["web-01"]);
    }
}
