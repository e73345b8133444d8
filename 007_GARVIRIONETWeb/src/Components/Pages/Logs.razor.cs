/*
 * Authorized page that fetches recent log lines from the cluster service and holds them, with the
 * instance id and an optional log-file list, for display. Initialization runs one load. Each later
 * LoadLogs call reads the current lineCount and filterText. isLoading stays set for each load and
 * is cleared in finally, even on error.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Web.Services;

namespace GARVIRIO.NET.Web.Components.Pages;

[Authorize]
public partial class Logs : ComponentBase
{
    [Inject] private ILogger<Logs> Logger { get; set; } = default!;
    [Inject] private Radzen.NotificationService NotificationService { get; set; } = default!;
    [Inject] private IClusterClientService ClusterService { get; set; } = default!;

    private bool isLoading = false;
    /// <summary>
    /// Blank or whitespace-only text is sent as null, so no filter is applied.
    /// </summary>
    private string filterText = "";
    private int lineCount = 100;
    private List<string>? logs;
    private string? instanceId;
    private List<string>? logFiles;

    /// <summary>
    /// Choices for lineCount; the default of 100 matches one entry.
    /// </summary>
    private readonly List<LineCountOption> lineCountOptions =
    [
        new(50, "50 lines"),
        new(100, "100 lines"),
        new(200, "200 lines"),
        new(500, "500 lines")
    ];

    protected override async Task OnInitializedAsync()
    {
        await LoadLogs();
    }

    private async Task LoadLogs()
    {
        isLoading = true;

        try
        {
            var result = await ClusterService.GetLogsAsync(
                lineCount,
                string.IsNullOrWhiteSpace(filterText) ? null : filterText);

            // With no value, logs, instanceId and logFiles keep what the previous load left, which
            // is null on the first load.
            if (result.HasValue)
            {
                var json = result.Value;
                // GetProperty throws if "instance" or "lines" is missing, and the catch below
                // reports that as a load error.
                instanceId = json.GetProperty("instance").GetString();
                logs = json.GetProperty("lines")
                    .EnumerateArray()
                    .Select(l => l.GetString() ?? "")
                    .ToList();

                // logFiles is replaced only when the key is present; otherwise the earlier list
                // stays.
                if (json.TryGetProperty("logFiles", out var files))
                {
                    logFiles = files.EnumerateArray()
                        .Select(f => f.GetString() ?? "")
                        .ToList();
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to load logs");
            // Each failure is logged and also shown as a five-second error notification with the
            // exception message.
            NotificationService.Notify(new Radzen.NotificationMessage
            {
                Severity = Radzen.NotificationSeverity.Error,
                Summary = "Error",
                Detail = $"Failed to load logs: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            isLoading = false;
        }
    }

    private sealed class LineCountOption
    {
        public int Value { get; set; }
        public string Label { get; set; } = "";

        public LineCountOption(int value, string label)
        {
            Value = value;
            Label = label;
        }
    }
}
