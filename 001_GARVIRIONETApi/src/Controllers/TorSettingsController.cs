/*
 * Defines the request bodies for Tor settings changes. TorSettingsUpdateRequest holds every
 * setting as a nullable value, so a body may carry any subset and omitted ones bind as null.
 * GatewayModeRequest carries a single gateway flag.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;

namespace GARVIRIO.NET.Api.Controllers
{
    /// <summary>
    /// Request to update Tor settings
    /// </summary>
    public class TorSettingsUpdateRequest
    {
        public bool? Enabled { get; set; }
        public int? DefaultCircuitCount { get; set; }
        public int? BootstrapTimeoutSeconds { get; set; }
        public int? HealthCheckIntervalSeconds { get; set; }
        public int? MaxLatencyMs { get; set; }
        public int? MaxFailures { get; set; }
        public bool? EnableDnsOverTor { get; set; }
        public bool? AutoRestartOnFailure { get; set; }
        public bool? VerboseLogging { get; set; }
        public bool? GatewayModeEnabled { get; set; }
    }
    /// <summary>
    /// Simple boolean wrapper for gateway mode updates
    /// </summary>
    public class GatewayModeRequest
    {
        /// <summary>
        /// This property is not nullable, so a body that omits Enabled binds as false rather than
        /// null.
        /// </summary>
        public bool Enabled { get; set; }
    }
}
