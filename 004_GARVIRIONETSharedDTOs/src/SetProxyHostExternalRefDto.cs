/*
 * Single-value record carrying a nullable external reference string for a proxy host.
 */
using System.ComponentModel.DataAnnotations;

namespace GARVIRIO.NET.Shared.DTOs;

public record SetProxyHostExternalRefDto(string? ExternalRef);
