namespace GARVIRIO.NET.Shared.DTOs;

/// <summary>
/// One of the specialized application presets surfaced via GET /api/presets.
/// Presets produce a PresetConfig that the UI applies onto the host's existing advanced fields.
/// </summary>
public class PresetDto
{
    /// <summary>Machine-readable identifier (e.g. "Generic", "Blazor", "StepCaCa").</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Human-readable name used in the chip and dropdown.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Emoji-free single-word icon hint (rendered by the UI, never includes emoji).</summary>
    public string Icon { get; set; } = string.Empty;

    /// <summary>Short one-line tooltip text shown next to the chip.</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>Recommended-use blurb shown under the dropdown when this preset is selected.</summary>
    public string RecommendedUse { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty PresetConfigDto, so Config is never null on a new instance or when the
    /// JSON leaves it out. That empty config still states EnableRequestBuffering = false, the only
    /// non-nullable field. So, unlike its null fields, it is not fully unopinionated.
    /// </summary>
    public PresetConfigDto Config { get; set; } = new();
}

/// <summary>
/// Effective configuration produced by <c>PresetService</c> for a given host or stream.
/// All fields are nullable where the preset does not opinionate that dimension, so the
/// UI can layer the response on top of the host's existing values without clobbering
/// fields the user explicitly set.
/// </summary>
public class PresetConfigDto
{
    /// <summary>True for proxies that buffer large request bodies on disk before forwarding (Blazor Server). Inverse of <c>disable-request-buffering</c>.</summary>
    public bool EnableRequestBuffering { get; set; }

    /// <summary>Value of the nginx <c>client_body_buffer_size</c> directive in KiB. Null = preset does not opinionate.</summary>
    public int? ClientBodyBufferSizeKB { get; set; }

    /// <summary>Suggested <c>client_max_body_size</c> (MiB) to use when the host's current value is below the preset's safety floor.</summary>
    public int? SuggestedMaxBodySizeMB { get; set; }

    /// <summary>Suggested timeout block; null when the preset does not opinionate timeouts.</summary>
    public TimeoutConfigDto? SuggestedTimeouts { get; set; }

    /// <summary>True for proxies that require <c>Upgrade</c>/<c>Connection: Upgrade</c> hop-by-hop forwarding (Blazor Server SignalR). Forces AllowWebsocketUpgrade=true on the host.</summary>
    public bool? AllowWebsocketUpgrade { get; set; }

    /// <summary>True for the Step-CA proxy preset; used by the UI to relabel the host as a Step-CA passthrough.</summary>
    public bool? IsStepCaProxy { get; set; }

    /// <summary>Optional hint pre-filling the new host dialog's backend port (e.g. Step-CA HTTPS 8443).</summary>
    public int? StepCaBackendPort { get; set; }

    /// <summary>Hint that the user should enable the BlazorWasmOptimization toggle (joint <c>^~</c>/noise-suppression block).</summary>
    public bool? EnableBlazorWasmOptimization { get; set; }

    /// <summary>Hint that the user should leave the BlazorComponentOptimization toggle ON. Documentational only; the column does not exist in the backend.</summary>
    public bool? EnableBlazorServerOptimization { get; set; }

    /// <summary>Suggested default for the DisableResponseBuffering toggle (n8n / Codeium use this); null = unopinionated.</summary>
    public bool? DisableResponseBuffering { get; set; }
}

/// <summary>
/// Timeout block returned with each preset. Mirrors the host entity's <c>ConnectTimeout</c>/<c>SendTimeout</c>/<c>ReadTimeout</c>
/// integer fields (seconds) so the UI can map them onto the existing entity property names directly.
/// </summary>
public class TimeoutConfigDto
{
    /// <summary>
    /// Values are whole seconds. Unlike the nullable preset fields, a property missing from the
    /// JSON reads as 0 rather than null. Connect, Send and Read match the host's ConnectTimeout,
    /// SendTimeout and ReadTimeout, in that order.
    /// </summary>
    public int Connect { get; set; }
    public int Send { get; set; }
    public int Read { get; set; }
}
