namespace GARVIRIO.NET.Core.Exceptions;

/// <summary>
/// Thrown when <c>nginx -t</c> rejects a generated configuration. Carries nginx's output and
/// whether the pending file changes were rolled back.
/// </summary>
public class NginxConfigValidationException : Exception
{
    /// <summary>
    /// The output of the failed <c>nginx -t</c> run.
    /// </summary>
    public string NginxOutput { get; }

    /// <summary>
    /// True when the configuration files were restored to their state before the change.
    /// </summary>
    public bool RolledBack { get; }

    public NginxConfigValidationException(string nginxOutput, bool rolledBack)
        : base($"nginx configuration test failed: {nginxOutput}")
    {
        this.NginxOutput = nginxOutput;
        this.RolledBack = rolledBack;
    }
}
