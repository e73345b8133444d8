/*
 * Carries one proxy location's path, forwarding target and extra configuration as a value-compared
 * record.
 */
namespace GARVIRIO.NET.Shared.DTOs;

/// <summary>
/// Positional record properties are init-only, and equality compares all six values, Id included.
/// </summary>
public record ProxyHostLocationDto(int Id,
                                   string Path,
                                   string ForwardScheme,
                                   string ForwardHost,
                                   int ForwardPort,
                                   string AdvancedConfig);
