using System.Reflection;

namespace GARVIRIO.NET.Api.Controllers;

/// <summary>
/// Holds the build version that <see cref="VersionController"/> reports. No route leads here.
/// </summary>
public static class HealthController
{
    /// <summary>
    /// The API assembly's informational version (with the source revision when the build has one).
    /// </summary>
    public static string GetVersion() =>
        typeof(HealthController).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";
}
