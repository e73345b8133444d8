/*
 * Exposes TCP/UDP stream proxy records as MCP tools for listing, reading, creating, updating and
 * deleting them. Results are JSON strings: McpToolDefaults builds success, not-found and exception
 * results, and rule violations return literal JSON errors. Writes save to the database, then
 * regenerate or delete the stream's Nginx config, test it, reload Nginx, send a sync notice and
 * write an audit entry attributed to "mcp-client". A lookup before each create or port change
 * keeps incoming ports distinct across streams, and IsConfigValue screens the forwarding host.
 */
using System.ComponentModel;
using Microsoft.EntityFrameworkCore;
using ModelContextProtocol.Server;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;

namespace GARVIRIO.NET.Api.Mcp.Tools;

/// <summary>
/// The MCP server supplies ApplicationDbContext and the service interfaces from its services, and
/// the remaining parameters from the client call.
/// </summary>
[McpServerToolType]
public static class StreamTools
{
    /// <summary>
    /// Reads without tracking because nothing is changed. The list and the single-stream view
    /// return the same fields.
    /// </summary>
    [McpServerTool(Name = "list_streams"),
     Description("Lists all TCP/UDP stream proxies configured in SolmeRex. " +
                 "Returns id, incomingPort, forwardingHost, forwardingPort, protocol, and enabled.")]
    public static async Task<string> ListStreams(
        ApplicationDbContext db,
        CancellationToken cancellationToken)
    {
        try
        {
            var streams = await db.Streams.AsNoTracking().ToListAsync(cancellationToken);
            return McpToolDefaults.Success(streams.Select(s => new
            {
                s.Id,
                s.IncomingPort,
                s.ForwardingHost,
                s.ForwardingPort,
                s.Protocol,
                s.Enabled,
                s.CreatedAt,
                s.ModifiedAt
            }));
        }
        catch (Exception ex) { return McpToolDefaults.Error("list_streams", ex); }
    }

    /// <summary>
    /// An unknown id returns the NotFound result labelled "Stream" instead of throwing.
    /// </summary>
    [McpServerTool(Name = "get_stream"),
     Description("Gets the full details of a single stream proxy by its integer ID.")]
    public static async Task<string> GetStream(
        [Description("The numeric ID of the stream proxy to retrieve")] int id,
        ApplicationDbContext db,
        CancellationToken cancellationToken)
    {
        try
        {
            var stream = await db.Streams.AsNoTracking().FirstOrDefaultAsync(s => s.Id == id, cancellationToken);
            if (stream is null) return McpToolDefaults.NotFound("Stream", id);
            return McpToolDefaults.Success(new
            {
                stream.Id,
                stream.IncomingPort,
                stream.ForwardingHost,
                stream.ForwardingPort,
                stream.Protocol,
                stream.Enabled,
                stream.CreatedAt,
                stream.ModifiedAt
            });
        }
        catch (Exception ex) { return McpToolDefaults.Error("get_stream", ex); }
    }

    /// <summary>
    /// The protocol and the forwarding host are checked first, then the port lookup runs. A row is
    /// added only after all of these pass. Port numbers are stored as given, and the owner is user
    /// id 1.
    /// </summary>
    [McpServerTool(Name = "create_stream"),
     Description("Creates a new TCP/UDP stream proxy and reloads Nginx. " +
                 "incomingPort: local port that accepts connections. " +
                 "forwardingHost: backend hostname or IP. " +
                 "forwardingPort: backend TCP/UDP port number. " +
                 "protocol: 'tcp' or 'udp'.")]
    public static async Task<string> CreateStream(
        [Description("Local port that accepts incoming connections")] int incomingPort,
        [Description("Backend host or IP address")] string forwardingHost,
        [Description("Backend TCP/UDP port number")] int forwardingPort,
        ApplicationDbContext db,
        INginxConfigService nginxConfig,
        IAuditLogService auditLog,
        IConfigurationSyncService syncService,
        [Description("Protocol: 'tcp' or 'udp'")] string protocol = "tcp",
        [Description("Create and enable the stream proxy")] bool enabled = true,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The match is case-sensitive, so "TCP" is rejected.
            if (protocol is not ("tcp" or "udp"))
                return "{\"error\": \"protocol must be 'tcp' or 'udp'\"}";
            if (!IsConfigValue(forwardingHost))
                return "{\"error\": \"forwardingHost is not a valid host name or IP address\"}";

            // An existing stream on the same incoming port blocks creation whether or not that
            // stream is enabled. If a stream already uses port 5000, creating another on 5000
            // returns "Incoming port 5000 is already assigned to another stream proxy". The
            // doubled braces in the interpolated string produce literal JSON braces.
            var portConflict = await db.Streams.AnyAsync(s => s.IncomingPort == incomingPort, cancellationToken);
            if (portConflict)
                return $"{{\"error\": \"Incoming port {incomingPort} is already assigned to another stream proxy\"}}";

            var stream = new StreamProxy
            {
                IncomingPort = incomingPort,
                ForwardingHost = forwardingHost,
                ForwardingPort = forwardingPort,
                Protocol = protocol,
                Enabled = enabled,
                UserId = 1,
                CreatedAt = DateTime.UtcNow,
                ModifiedAt = DateTime.UtcNow
            };
            db.Streams.Add(stream);
            // Saving first gives stream its Id, which the config generation, the sync notice, the
            // audit entry and the response read.
            await db.SaveChangesAsync(cancellationToken);

            // A throw from generation, test or reload skips the sync and audit steps and is
            // returned as an error, while the saved row remains.
            await nginxConfig.GenerateStreamConfigAsync(stream);
            await nginxConfig.TestNginxConfigAsync();
            await nginxConfig.ReloadNginxAsync();
            // The entity type is sent as "Stream", not the class name StreamProxy, matching the
            // NotFound label and the audit entries.
            await syncService.SendNotifyAsync("Stream", stream.Id, ChangeOperation.Create);
            await auditLog.LogEntityActionAsync("StreamCreated", "Stream",
                stream.Id, $"port {incomingPort}", "Created", performedBy: "mcp-client");

            return McpToolDefaults.Success(new { success = true, id = stream.Id, stream.IncomingPort, stream.ForwardingHost, stream.ForwardingPort, stream.Protocol });
        }
        catch (Exception ex) { return McpToolDefaults.Error("create_stream", ex); }
    }

    [McpServerTool(Name = "update_stream"),
     Description("Updates an existing stream proxy. Only fields you supply are changed. " +
                 "Triggers nginx reload on success.")]
    public static async Task<string> UpdateStream(
        [Description("The numeric ID of the stream proxy to update")] int id,
        ApplicationDbContext db,
        INginxConfigService nginxConfig,
        IAuditLogService auditLog,
        IConfigurationSyncService syncService,
        [Description("New local incoming port")] int? incomingPort = null,
        [Description("New backend host or IP")] string? forwardingHost = null,
        [Description("New backend port number")] int? forwardingPort = null,
        [Description("New protocol: 'tcp' or 'udp'")] string? protocol = null,
        [Description("Enable or disable this stream proxy")] bool? enabled = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var stream = await db.Streams.FirstOrDefaultAsync(s => s.Id == id, cancellationToken);
            if (stream is null) return McpToolDefaults.NotFound("Stream", id);

            // The conflict query excludes this stream, so resubmitting its own port passes. If
            // stream 3 holds port 5000, updating 3 with 5000 succeeds, while updating 4 with 5000
            // fails.
            if (incomingPort.HasValue)
            {
                var portConflict = await db.Streams.AnyAsync(
                    s => s.IncomingPort == incomingPort.Value && s.Id != id, cancellationToken);
                if (portConflict)
                    return $"{{\"error\": \"Incoming port {incomingPort.Value} is already assigned to another stream proxy\"}}";
                // This is assigned before the host and protocol checks run. If one of those then
                // fails, the early return skips SaveChangesAsync, so this call saves none of the
                // changes.
                stream.IncomingPort = incomingPort.Value;
            }
            if (forwardingHost is not null)
            {
                if (!IsConfigValue(forwardingHost))
                    return "{\"error\": \"forwardingHost is not a valid host name or IP address\"}";
                stream.ForwardingHost = forwardingHost;
            }
            if (forwardingPort.HasValue) stream.ForwardingPort = forwardingPort.Value;
            if (protocol is not null)
            {
                if (protocol is not ("tcp" or "udp"))
                    return "{\"error\": \"protocol must be 'tcp' or 'udp'\"}";
                stream.Protocol = protocol;
            }
            if (enabled.HasValue) stream.Enabled = enabled.Value;
            stream.ModifiedAt = DateTime.UtcNow;

            await db.SaveChangesAsync(cancellationToken);

            await nginxConfig.GenerateStreamConfigAsync(stream);
            await nginxConfig.TestNginxConfigAsync();
            await nginxConfig.ReloadNginxAsync();
            await syncService.SendNotifyAsync("Stream", stream.Id, ChangeOperation.Update);
            await auditLog.LogEntityActionAsync("StreamUpdated", "Stream",
                stream.Id, $"port {stream.IncomingPort}", "Updated", performedBy: "mcp-client");

            return McpToolDefaults.Success(new { success = true, id = stream.Id, stream.IncomingPort });
        }
        catch (Exception ex) { return McpToolDefaults.Error("update_stream", ex); }
    }

    [McpServerTool(Name = "delete_stream"),
     Description("Permanently deletes a stream proxy and removes its Nginx configuration.")]
    public static async Task<string> DeleteStream(
        [Description("The numeric ID of the stream proxy to delete")] int id,
        ApplicationDbContext db,
        INginxConfigService nginxConfig,
        IAuditLogService auditLog,
        IConfigurationSyncService syncService,
        CancellationToken cancellationToken)
    {
        try
        {
            // FindAsync can return an entity the context already tracks without querying the
            // database.
            var stream = await db.Streams.FindAsync([id], cancellationToken);
            if (stream is null) return McpToolDefaults.NotFound("Stream", id);

            // The port is read before removal so the audit entry can still show it.
            var port = stream.IncomingPort;
            db.Streams.Remove(stream);
            await db.SaveChangesAsync(cancellationToken);

            // The config file name comes from the id, e.g. id 12 removes "stream-12.conf".
            await nginxConfig.DeleteConfigAsync($"stream-{id}.conf");
            await nginxConfig.TestNginxConfigAsync();
            await nginxConfig.ReloadNginxAsync();
            await syncService.SendNotifyAsync("Stream", id, ChangeOperation.Delete);
            await auditLog.LogEntityActionAsync("StreamDeleted", "Stream",
                id, $"port {port}", "Deleted", performedBy: "mcp-client");

            return McpToolDefaults.Success(new { success = true, id });
        }
        catch (Exception ex) { return McpToolDefaults.Error("delete_stream", ex); }
    }

    private static bool IsConfigValue(string? value) =>
        !string.IsNullOrEmpty(value) &&
        !value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c is ';' or '{' or '}' or '"' or '\'' or '#' or '\\');
}
