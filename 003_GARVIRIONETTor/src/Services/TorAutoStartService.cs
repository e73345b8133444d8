using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Tor.Interfaces;

namespace GARVIRIO.NET.Tor.Services;

/// <summary>
/// Starts Tor once at launch when the state repository says it was running before, so a restart
/// of the host brings Tor back in the state the user left it.
/// </summary>
public class TorAutoStartService : BackgroundService
{
    private readonly ILogger<TorAutoStartService> _logger;
    private readonly ITorService _torService;
    private readonly ITorStateRepository? _stateRepository;

    public TorAutoStartService(
        ILogger<TorAutoStartService> logger,
        ITorService torService,
        ITorStateRepository? stateRepository = null)
    {
        _logger = logger;
        _torService = torService;
        _stateRepository = stateRepository;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            if (_stateRepository != null && await _stateRepository.ShouldAutoStartAsync())
            {
                _logger.LogInformation("Tor was running before shutdown, starting it again");
                await _torService.StartAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Tor auto-start failed");
        }
    }
}
