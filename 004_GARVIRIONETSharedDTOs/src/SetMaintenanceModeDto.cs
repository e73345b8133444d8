/*
 * Record setting maintenance mode on or off; message and estimated end may be omitted as null.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace GARVIRIO.NET.Shared.DTOs;

public record SetMaintenanceModeDto(
    bool MaintenanceMode,
    string? MaintenanceMessage = null,
    DateTime? MaintenanceEstimatedEnd = null);
