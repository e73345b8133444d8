namespace GARVIRIO.NET.Shared.Caddy;

/// <summary>
/// Root of a Caddy JSON configuration document, registered with <see cref="Models.SharedJsonContext"/>.
/// </summary>
public class CaddyConfig
{
}

/// <summary>
/// One app module inside a Caddy configuration document.
/// </summary>
public class CaddyApp
{
}
