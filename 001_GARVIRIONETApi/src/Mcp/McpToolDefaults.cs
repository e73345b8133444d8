using System.Text.Json;
using GARVIRIO.NET.Core.Exceptions;

namespace GARVIRIO.NET.Api.Mcp;

/// <summary>
/// The JSON shapes every MCP tool answers with: the result itself on success, and an object with
/// an <c>error</c> member otherwise.
/// </summary>
public static class McpToolDefaults
{
    /// <summary>
    /// Web defaults: camelCase names on output, case-insensitive names on input.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Serializes a tool's result.
    /// </summary>
    public static string Success(object result) => JsonSerializer.Serialize(result, JsonOptions);

    /// <summary>
    /// Reports a failed tool call. An nginx rejection also carries nginx's output and whether the
    /// change was rolled back, as the REST API's 422 answer does.
    /// </summary>
    public static string Error(string toolName, Exception ex) => ex is NginxConfigValidationException nginx
        ? Success(new { error = $"{toolName}: nginx rejected the configuration", nginxOutput = nginx.NginxOutput, rolledBack = nginx.RolledBack })
        : Success(new { error = $"{toolName} failed: {ex.Message}" });

    /// <summary>
    /// Reports that no entity of the given kind has the given id.
    /// </summary>
    public static string NotFound(string entity, int id) => Success(new { error = $"{entity} with ID {id} not found" });
}
