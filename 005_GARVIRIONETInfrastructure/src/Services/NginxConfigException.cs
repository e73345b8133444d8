using GARVIRIO.NET.Core.Exceptions;

namespace GARVIRIO.NET.Infrastructure.Services;

/// <summary>
/// Adds the id of the host whose configuration failed. rolledBack is passed on to the base type.
/// </summary>
public class NginxConfigException : NginxConfigValidationException
{
    /// <summary>
    /// The ID of the proxy host or stream host whose configuration caused the error.
    /// </summary>
    public int ProblematicHostId { get; }

    public NginxConfigException(string nginxOutput, int problematicHostId, bool rolledBack)
        : base(nginxOutput, rolledBack)
    {
        ProblematicHostId = problematicHostId;
    }
}
