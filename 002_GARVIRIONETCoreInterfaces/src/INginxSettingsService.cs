/*
 * Contract for reading and updating NginxSettings. An update returns the resulting settings.
 */
using GARVIRIO.NET.Core.Entities;

namespace GARVIRIO.NET.Core.Interfaces;

public interface INginxSettingsService
{
    Task<NginxSettings> GetSettingsAsync();
    Task<NginxSettings> UpdateSettingsAsync(NginxSettings settings);
}
