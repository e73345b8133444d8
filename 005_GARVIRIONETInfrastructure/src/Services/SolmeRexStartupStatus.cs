/*
 * Reads a JSON status file whose path comes from configuration and turns it into a
 * StartupStatusSnapshot. The snapshot's computed properties sort the state into wedged, booting or
 * neither for UI gating. A missing file, unreadable content or any parse error gives an "unknown"
 * snapshot instead of throwing. Fields that are absent or have an unexpected JSON type come back
 * as null or false.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace GARVIRIO.NET.Infrastructure.Services;

/// <summary>
/// Representation of the SolmeRex status snapshot used for UI gating.
/// </summary>
public sealed record StartupStatusSnapshot(
    bool IsKnown,
    string? Phase,
    bool Ready,
    string? NginxStatus,
    string? Error)
{
    /// <summary>
    /// The match is exact and case-sensitive. An unknown snapshot is never wedged, whatever its
    /// other fields hold.
    /// </summary>
    public bool IsWedged => IsKnown && NginxStatus == "failed";

    /// <summary>
    /// Wedged wins over booting. Otherwise the state is booting when a phase is present and differs
    /// from "production", or when Ready is false. For example, phase null with ready true is not
    /// booting, while phase "production" with ready false is booting.
    /// </summary>
    public bool IsBooting =>
        IsKnown
        && !IsWedged
        && ((Phase != null && Phase != "production") || !Ready);
}

/// <summary>
/// Reads the SolmeRex status snapshot from disk to determine whether
/// the nginx container is still starting, fully ready, or wedged.
/// </summary>
public sealed class SolmeRexStartupStatus
{
    private readonly string statusFilePath;

    public SolmeRexStartupStatus(IConfiguration configuration)
    {
        // The path is read once, at construction, so a configuration change after that has no
        // effect on this instance.
        statusFilePath =
            configuration["SolmeRex:StatusFilePath"]
            ?? "/tmp/solmerex-status.json";
    }

    public StartupStatusSnapshot Read()
    {
        try
        {
            // A missing file is reported as unknown, the same result the catch block gives for any
            // error.
            if (!File.Exists(statusFilePath))
            {
                return new StartupStatusSnapshot(false, null, false, null, null);
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(statusFilePath));
            var root = doc.RootElement;

            var phase = root.TryGetProperty("phase", out var phaseElement) && phaseElement.ValueKind == JsonValueKind.String
                ? phaseElement.GetString()
                : null;

            // Ready is true only for a JSON literal true. A string "true", a number or a missing
            // key all yield false rather than an exception.
            var ready = root.TryGetProperty("ready", out var readyElement)
                && (readyElement.ValueKind == JsonValueKind.True || readyElement.ValueKind == JsonValueKind.False)
                && readyElement.GetBoolean();

            var error = root.TryGetProperty("error", out var errorElement) && errorElement.ValueKind == JsonValueKind.String
                ? errorElement.GetString()
                : null;

            string? nginxStatus = null;
            // Each level of services.nginx.status is checked for the expected kind, so a partial
            // or differently shaped object leaves nginxStatus null.
            if (root.TryGetProperty("services", out var servicesElement)
                && servicesElement.ValueKind == JsonValueKind.Object
                && servicesElement.TryGetProperty("nginx", out var nginxElement)
                && nginxElement.ValueKind == JsonValueKind.Object
                && nginxElement.TryGetProperty("status", out var nginxStatusElement)
                && nginxStatusElement.ValueKind == JsonValueKind.String)
            {
                nginxStatus = nginxStatusElement.GetString();
            }

            return new StartupStatusSnapshot(true, phase, ready, nginxStatus, error);
        }
        catch
        {
            // Treat any errors as "status unknown" so the UI can decide how to fail softly.
            return new StartupStatusSnapshot(false, null, false, null, null);
        }
    }
}
