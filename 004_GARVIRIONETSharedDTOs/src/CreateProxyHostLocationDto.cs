/*
 * Immutable positional record carrying a location's path, forward scheme, host, port and advanced
 * configuration text.
 */
using System.ComponentModel.DataAnnotations;

namespace GARVIRIO.NET.Shared.DTOs;

public record CreateProxyHostLocationDto(
    string Path,
    string ForwardScheme,
    string ForwardHost,
    int ForwardPort,
    string AdvancedConfig);
