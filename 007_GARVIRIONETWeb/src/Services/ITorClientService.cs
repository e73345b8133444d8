/*
 * Declares asynchronous Tor controls: status and settings, circuit listing, lookup, creation and
 * closing by string ID, start, stop and restart, hidden services and outbound routing per proxy
 * host, diagnostics, and gateway mode; most lookups return nullable results.
 */
namespace GARVIRIO.NET.Web.Services;

public interface ITorClientService
{
    Task<TorStatusDto?> GetStatusAsync();
    Task<List<TorCircuitDto>?> GetCircuitsAsync();
    Task<TorCircuitDto?> CreateCircuitAsync();
    Task<bool> CloseCircuitAsync(string circuitId);
    Task<TorSettingsDto?> GetSettingsAsync();
    Task<TorSettingsDto?> UpdateSettingsAsync(TorSettingsUpdateDto settings);
    Task<bool> StartTorAsync();
    Task<bool> StopTorAsync();
    Task<bool> RestartTorAsync();
    Task<List<HiddenServiceDto>?> GetHiddenServicesAsync();
    /// <summary>
    /// Hidden-service and outbound-routing calls identify the proxy host by its integer ID, and the
    /// two string-returning calls may yield null.
    /// </summary>
    Task<string?> EnableHiddenServiceAsync(int proxyHostId);
    Task<bool> DisableHiddenServiceAsync(int proxyHostId);
    Task<string?> RegenerateOnionAddressAsync(int proxyHostId);
    Task<TorBondDiagnosticsDto?> GetDiagnosticsAsync();
    Task<List<OutboundRoutingHostDto>?> GetOutboundRoutingHostsAsync();
    Task<TorCircuitDto?> GetCircuitAsync(string circuitId);
    Task<bool> EnableOutboundRoutingAsync(int proxyHostId);
    Task<bool> DisableOutboundRoutingAsync(int proxyHostId);
    Task<TorGatewayStatusDto?> GetGatewayStatusAsync();
    Task<TorGatewayStatusDto?> SetGatewayModeAsync(bool enabled);
}
