/*
 * Holds a provider type, API base URL and token for a connection test.
 */
namespace GARVIRIO.NET.Shared.DTOs;

public record TestDnsProviderConnectionDto(
    string ProviderType,
    string ApiBaseUrl,
    string ApiToken);
