/*
 * Logs each stage of a Blazor Server circuit's lifecycle together with its circuit id, so
 * connection drops and reconnects can be traced per circuit. Each override only writes a log entry
 * and completes synchronously, adding no behaviour to the circuit itself.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server.Circuits;

namespace GARVIRIO.NET.Web.Services;

public class AuthenticationCircuitHandler : CircuitHandler
{
    private readonly ILogger<AuthenticationCircuitHandler> logger;

    public AuthenticationCircuitHandler(
        AuthenticationStateProvider authStateProvider,
        ILogger<AuthenticationCircuitHandler> logger)
    {
        this.logger = logger;
    }

    public override Task OnCircuitOpenedAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        logger.LogInformation("Circuit {CircuitId} opened", circuit.Id);
        return Task.CompletedTask;
    }

    public override Task OnConnectionUpAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        logger.LogInformation("Circuit {CircuitId} connected", circuit.Id);
        return Task.CompletedTask;
    }

    public override Task OnConnectionDownAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        // A dropped connection is logged as a warning because the circuit stays alive and may
        // reconnect, unlike the closed event below.
        logger.LogWarning("Circuit {CircuitId} disconnected", circuit.Id);
        return Task.CompletedTask;
    }

    public override Task OnCircuitClosedAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        logger.LogInformation("Circuit {CircuitId} closed", circuit.Id);
        return Task.CompletedTask;
    }
}
