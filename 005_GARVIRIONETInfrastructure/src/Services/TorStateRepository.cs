using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;

namespace GARVIRIO.NET.Infrastructure.Services;

/// <summary>
/// Keeps Tor's desired state in the Settings table as "true"/"false" values under the Tor.* keys.
/// Each call opens its own scope and DbContext, so the repository can be a singleton like TorService.
/// </summary>
public class TorStateRepository : ITorStateRepository
{
    private const string RunningKey = "Tor.DesiredRunning";
    private const string GatewayModeKey = "Tor.GatewayModeEnabled";
    private const string EnabledKey = "Tor.Enabled";

    private readonly IServiceScopeFactory scopeFactory;

    public TorStateRepository(IServiceScopeFactory scopeFactory)
    {
        this.scopeFactory = scopeFactory;
    }

    /// <summary>
    /// True only when a start was the last thing saved.
    /// </summary>
    public async Task<bool> ShouldAutoStartAsync() => await this.TryGetBoolAsync(RunningKey) ?? false;

    public Task SaveRunningStateAsync(bool isRunning) => this.SaveSettingAsync(RunningKey, isRunning.ToString());

    public async Task<bool> GetGatewayModeEnabledAsync() => await this.TryGetGatewayModeEnabledAsync() ?? false;

    public Task<bool?> TryGetGatewayModeEnabledAsync() => this.TryGetBoolAsync(GatewayModeKey);

    public Task SaveGatewayModeAsync(bool enabled) => this.SaveSettingAsync(GatewayModeKey, enabled.ToString());

    public async Task<string?> GetSettingAsync(string key, string? defaultValue = null)
    {
        using var scope = this.scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var setting = await dbContext.Settings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == key);
        return setting?.Value ?? defaultValue;
    }

    public async Task SaveSettingAsync(string key, string value)
    {
        using var scope = this.scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var setting = await dbContext.Settings.FirstOrDefaultAsync(s => s.Key == key);
        if (setting == null)
        {
            dbContext.Settings.Add(new Setting { Key = key, Value = value, Description = "Tor state" });
        }
        else
        {
            setting.Value = value;
        }

        await dbContext.SaveChangesAsync();
    }

    public async Task<bool> GetTorEnabledAsync() => await this.TryGetTorEnabledAsync() ?? false;

    public Task<bool?> TryGetTorEnabledAsync() => this.TryGetBoolAsync(EnabledKey);

    public Task SaveTorEnabledAsync(bool enabled) => this.SaveSettingAsync(EnabledKey, enabled.ToString());

    /// <summary>
    /// Null when the key is missing or its value does not parse as a bool.
    /// </summary>
    private async Task<bool?> TryGetBoolAsync(string key)
    {
        return bool.TryParse(await this.GetSettingAsync(key), out var value) ? value : null;
    }
}
