namespace GARVIRIO.NET.Shared.Caddy;

/// <summary>
/// Root of a Caddy JSON configuration document, registered with <see cref="Models.SharedJsonContext"/>.
/// </summary>
public class CaddyConfig
{
    /// <summary>
    /// The configured Caddy apps, keyed by app name.
    /// </summary>
    public Dictionary<string, CaddyApp> Apps { get; set; } = new();
}

/// <summary>
/// One app module inside a Caddy configuration document.
/// </summary>
public class CaddyApp
{
}
