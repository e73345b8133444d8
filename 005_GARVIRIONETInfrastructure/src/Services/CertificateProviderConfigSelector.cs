/*
 * Picks the single active certificate provider configuration to use, or null when none is active.
 * An optional provider type narrows the choice; among the remaining entries the lowest Priority
 * wins, then non-staging over staging, then the lowest Id.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Infrastructure.Data;

namespace GARVIRIO.NET.Infrastructure.Services;

/// <summary>
/// Selector for choosing the active certificate provider configuration.
/// </summary>
public static class CertificateProviderConfigSelector
{
    public static async Task<CertificateProviderConfig?> SelectDefaultAsync(
        ApplicationDbContext context,
        string? preferredProviderType = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        var query = context.CertificateProviderConfigs.Where(c => c.IsActive);

        if (!string.IsNullOrWhiteSpace(preferredProviderType))
        {
            // Trimmed and lowercased here and compared with the lowercased stored value, so "
            // Manual " matches a stored "manual" or "MANUAL".
            var normalised = preferredProviderType.Trim().ToLowerInvariant();
            query = query.Where(c => c.ProviderType.ToLower() == normalised);
        }

        // Ascending order on the boolean UseStaging puts false before true, which is how
        // non-staging entries come first at equal priority.
        return await query
            .OrderBy(c => c.Priority)
            .ThenBy(c => c.UseStaging)
            .ThenBy(c => c.Id)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
    }
}
