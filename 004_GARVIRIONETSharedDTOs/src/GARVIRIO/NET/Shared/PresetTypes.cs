/*
 * Defines a fixed catalog of named reverse-proxy presets. Each PresetConfig bundles display text,
 * request and response buffering choices, suggested timeouts, a body-size limit and flags used by
 * specific entries. ProxyHostPresets.Presets is built once by its static initializer and is looked
 * up by a key that, in every entry, equals the preset's Name. Nullable members let an entry say
 * nothing about a setting, as opposed to setting it false or zero.
 */
namespace GARVIRIO.NET.Shared;

/// <summary>
/// Settings for one preset. String members start empty rather than null, so a text field that a
/// preset's object initializer never assigns still reads as "".
/// </summary>
public class PresetConfig
{
    public string Name { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    /// <summary>
    /// True in five presets of the catalog, and exactly those five give ClientBodyBufferSizeKB a
    /// value (128 or 256); every preset with buffering off leaves the size null.
    /// </summary>
    public bool EnableRequestBuffering { get; set; }
    public int? ClientBodyBufferSizeKB { get; set; }
    /// <summary>
    /// Defaults to a fresh TimeoutConfig whose three values are zero, so a preset that never
    /// assigns it still has a non-null object but only zero timeouts.
    /// </summary>
    public TimeoutConfig SuggestedTimeouts { get; set; } = new();
    /// <summary>
    /// Every catalog entry sets this, from 10 up to 100000. For instance, 100000 MB is 100000 /
    /// 1024 ≈ 97.7 GiB, and converting it to bytes (100000 × 1024 × 1024 ≈ 1.05e11) exceeds int
    /// range, so such a conversion needs a long.
    /// </summary>
    public int? SuggestedMaxBodySizeMB { get; set; }
    /// <summary>
    /// Every preset assigns this explicitly; it is true only for the WebSocket/SSE entry and both
    /// Blazor entries.
    /// </summary>
    public bool? AllowWebsocketUpgrade { get; set; }
    /// <summary>
    /// Set, to true, only on the Step-CA entry, together with StepCaBackendPort 443; every other
    /// preset leaves both null.
    /// </summary>
    public bool? IsStepCaProxy { get; set; }
    public int? StepCaBackendPort { get; set; }
    /// <summary>
    /// Each of these two optimization flags is set by one preset only, the matching Blazor entry;
    /// elsewhere they stay null rather than false.
    /// </summary>
    public bool? EnableBlazorWasmOptimization { get; set; }
    public bool? EnableBlazorServerOptimization { get; set; }
    /// <summary>
    /// True for the WebSocket/SSE and Blazor Server presets, the two that also use 3600 for both
    /// Send and Read; all others leave it null.
    /// </summary>
    public bool? DisableResponseBuffering { get; set; }
    public string RecommendedUse { get; set; } = string.Empty;
}

/// <summary>
/// Three timeout figures with no unit stated in the type. Every catalog entry uses a Connect value
/// of 60, 180 or 300 and gives Send and Read the same number.
/// </summary>
public class TimeoutConfig
{
    /// <summary>
    /// In the catalog Connect is always lower than Send, e.g. 300 against 1800 for the file-upload
    /// preset and 60 against 7200 for video streaming.
    /// </summary>
    public int Connect { get; set; }
    public int Send { get; set; }
    public int Read { get; set; }
}

/// <summary>
/// Static holder for the catalog; its only member is Presets, so all access goes through that
/// property.
/// </summary>
public static class ProxyHostPresets
{
    /// <summary>
    /// The property has no setter, but the Dictionary it returns can still be changed by callers,
    /// and any change is seen by every later reader because the instance is shared. Keys use the
    /// default case-sensitive string comparer, so "blazor wasm" does not find "Blazor WASM".
    /// Entries are added through the indexer, so a repeated key would replace the earlier entry
    /// instead of throwing. There are eleven entries. The NuGet and garvirio registry presets share
    /// both an icon and the Package Repository category, and the two Blazor presets share Web
    /// Framework.
    /// </summary>
    public static Dictionary<string, PresetConfig> Presets { get; } = new()
    {
        ["Git/Gitea"] = new PresetConfig
        {
            Name = "Git/Gitea",
            Icon = "🐙",
            Description = "Git servers (Gitea, GitLab, GitHub Enterprise, Gogs)",
            Category = "Version Control",
            EnableRequestBuffering = true,
            ClientBodyBufferSizeKB = 128,
            SuggestedTimeouts = new TimeoutConfig
            {
                Connect = 300,
                Send = 600,
                Read = 600
            },
            SuggestedMaxBodySizeMB = 10000,
            AllowWebsocketUpgrade = false,
            RecommendedUse = "Large git push/pull operations, repository hosting"
        },
        ["Docker Registry"] = new PresetConfig
        {
            Name = "Docker Registry",
            Icon = "🐳",
            Description = "Docker container registries and image repositories",
            Category = "Container Registry",
            EnableRequestBuffering = true,
            ClientBodyBufferSizeKB = 256,
            SuggestedTimeouts = new TimeoutConfig
            {
                Connect = 300,
                Send = 900,
                Read = 900
            },
            SuggestedMaxBodySizeMB = 50000,
            AllowWebsocketUpgrade = false,
            RecommendedUse = "Docker push/pull, large image layers"
        },
        ["WebSocket/SSE"] = new PresetConfig
        {
            Name = "WebSocket/SSE",
            Icon = "⚡",
            Description = "Real-time applications (WebSockets, Server-Sent Events)",
            Category = "Real-time",
            EnableRequestBuffering = false,
            DisableResponseBuffering = true,
            ClientBodyBufferSizeKB = null,
            SuggestedTimeouts = new TimeoutConfig
            {
                Connect = 60,
                Send = 3600,
                Read = 3600
            },
            SuggestedMaxBodySizeMB = 10,
            AllowWebsocketUpgrade = true,
            RecommendedUse =
                "Chat applications, live dashboards, notification systems"
        },
        ["Generic API"] = new PresetConfig
        {
            Name = "Generic API",
            Icon = "🔌",
            Description = "Standard REST APIs and web applications",
            Category = "API",
            EnableRequestBuffering = false,
            ClientBodyBufferSizeKB = null,
            SuggestedTimeouts = new TimeoutConfig
            {
                Connect = 60,
                Send = 120,
                Read = 120
            },
            SuggestedMaxBodySizeMB = 100,
            AllowWebsocketUpgrade = false,
            RecommendedUse =
                "REST APIs, web services, standard web applications"
        },
        ["File Upload Service"] = new PresetConfig
        {
            Name = "File Upload Service",
            Icon = "📤",
            Description = "Services that handle large file uploads (Nextcloud, ownCloud, file sharing)",
            Category = "File Sharing",
            EnableRequestBuffering = true,
            ClientBodyBufferSizeKB = 256,
            SuggestedTimeouts = new TimeoutConfig
            {
                Connect = 300,
                Send = 1800,
                Read = 1800
            },
            SuggestedMaxBodySizeMB = 100000,
            AllowWebsocketUpgrade = false,
            RecommendedUse =
                "Cloud storage, file sharing, backup services"
        },
        ["Video Streaming"] = new PresetConfig
        {
            Name = "Video Streaming",
            Icon = "🎬",
            Description = "Video streaming services (Plex, Jellyfin, media servers)",
            Category = "Media",
            EnableRequestBuffering = false,
            ClientBodyBufferSizeKB = null,
            SuggestedTimeouts = new TimeoutConfig
            {
                Connect = 60,
                Send = 7200,
                Read = 7200
            },
            SuggestedMaxBodySizeMB = 50000,
            AllowWebsocketUpgrade = false,
            RecommendedUse =
                "Video on demand, media streaming, transcoding services"
        },
        ["Step-CA"] = new PresetConfig
        {
            Name = "Step-CA",
            Icon = "🔐",
            Description = "Smallstep Certificate Authority (ACME, PKI, mTLS)",
            Category = "Certificate Authority",
            EnableRequestBuffering = false,
            ClientBodyBufferSizeKB = null,
            SuggestedTimeouts = new TimeoutConfig
            {
                Connect = 60,
                Send = 300,
                Read = 300
            },
            SuggestedMaxBodySizeMB = 10,
            AllowWebsocketUpgrade = false,
            IsStepCaProxy = true,
            StepCaBackendPort = 443,
            RecommendedUse =
                "Certificate Authority, ACME servers, automated certificate management"
        },
        ["NuGet Package Repository"] = new PresetConfig
        {
            Name = "NuGet Package Repository",
            Icon = "📦",
            Description = "NuGet package feeds and repositories",
            Category = "Package Repository",
            EnableRequestBuffering = true,
            ClientBodyBufferSizeKB = 256,
            SuggestedTimeouts = new TimeoutConfig
            {
                Connect = 300,
                Send = 600,
                Read = 600
            },
            SuggestedMaxBodySizeMB = 10000,
            AllowWebsocketUpgrade = false,
            RecommendedUse =
                "NuGet server, BaGet, ProGet, Artifactory"
        },
        ["garvirio Registry"] = new PresetConfig
        {
            Name = "garvirio Registry",
            Icon = "📦",
            Description = "garvirio package registries (Verdaccio, garvirio Enterprise)",
            Category = "Package Repository",
            EnableRequestBuffering = true,
            ClientBodyBufferSizeKB = 128,
            SuggestedTimeouts = new TimeoutConfig
            {
                Connect = 180,
                Send = 300,
                Read = 300
            },
            SuggestedMaxBodySizeMB = 5000,
            AllowWebsocketUpgrade = false,
            RecommendedUse =
                "Private garvirio registries, Verdaccio, garvirio Enterprise"
        },
        ["Blazor WASM"] = new PresetConfig
        {
            Name = "Blazor WASM",
            Icon = "🔷",
            Description = "Blazor WebAssembly applications (SPA/PWA)",
            Category = "Web Framework",
            EnableRequestBuffering = false,
            ClientBodyBufferSizeKB = null,
            SuggestedTimeouts = new TimeoutConfig
            {
                Connect = 60,
                Send = 120,
                Read = 120
            },
            SuggestedMaxBodySizeMB = 100,
            AllowWebsocketUpgrade = true,
            EnableBlazorWasmOptimization = true,
            RecommendedUse =
                "Blazor WebAssembly PWAs, .NET WASM applications"
        },
        ["Blazor Server"] = new PresetConfig
        {
            Name = "Blazor Server",
            Icon = "🟣",
            Description = "Blazor Server applications (SignalR WebSocket)",
            Category = "Web Framework",
            EnableRequestBuffering = false,
            DisableResponseBuffering = true,
            ClientBodyBufferSizeKB = null,
            SuggestedTimeouts = new TimeoutConfig
            {
                Connect = 60,
                Send = 3600,
                Read = 3600
            },
            SuggestedMaxBodySizeMB = 100,
            AllowWebsocketUpgrade = true,
            EnableBlazorServerOptimization = true,
            RecommendedUse =
                "Blazor Server, SignalR hubs, real-time .NET web apps"
        }
    };
}
