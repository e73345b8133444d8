using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using GARVIRIO.NET.Core.Exceptions;
using GARVIRIO.NET.Core.Interfaces;

namespace GARVIRIO.NET.Api.Filters;

/// <summary>
/// Turns an <see cref="NginxConfigValidationException"/> that escaped a controller
/// action into the uniform 422 rejection contract produced by
/// <see cref="NginxRejection.Result"/>. Other exceptions are left untouched.
/// </summary>
public sealed class NginxConfigValidationExceptionFilter : IExceptionFilter
{
    private readonly ILogger<NginxConfigValidationExceptionFilter> logger;

    public NginxConfigValidationExceptionFilter(ILogger<NginxConfigValidationExceptionFilter> logger)
    {
        this.logger = logger;
    }

    public void OnException(ExceptionContext context)
    {
        // Other exceptions are left unhandled and continue through the normal pipeline.
        if (context.Exception is not NginxConfigValidationException ex)
        {
            return;
        }

        logger.LogWarning(
            "{Action} rejected by nginx -t (rolledBack={RolledBack}): {Output}",
            context.ActionDescriptor.DisplayName, ex.RolledBack, ex.NginxOutput);

        context.Result = NginxRejection.Result(ex);
        // Marking the exception handled makes the 422 result the response instead of the exception
        // propagating further.
        context.ExceptionHandled = true;
    }
}

/// <summary>
/// Shared apply → undo-on-reject → rollback-on-abort → 422 idiom for
/// config-touching callers. Rejected write: run the DB undo and return the
/// validation exception so the caller can answer with a 422 carrying nginx's output.
/// Non-validation failure: roll back pending nginx changes, then rethrow.
/// Success → null and nothing else ran.
/// </summary>
public static class NginxRejection
{
    /// <summary>
    /// On success neither undo step runs. A validation rejection runs only undoDb and hands the
    /// exception back. Any other failure rolls back pending nginx changes and rethrows the
    /// original. If undoDb or the rollback throws, that exception surfaces instead.
    /// </summary>
    public static async Task<NginxConfigValidationException?> ApplyAsync(
        INginxConfigService nginxConfig, Func<Task> apply, Func<Task> undoDb)
    {
        try
        {
            await apply();
            return null;
        }
        catch (NginxConfigValidationException ex)
        {
            await undoDb();
            return ex;
        }
        catch
        {
            await nginxConfig.RollbackPendingChangesAsync();
            throw;
        }
    }

    /// <summary>
    /// The message says the change was rolled back only when the exception reports RolledBack.
    /// nginx's output is passed through unchanged.
    /// </summary>
    public static ObjectResult Result(NginxConfigValidationException ex) =>
        new(new
        {
            error     = ex.RolledBack
                ? "nginx rejected the configuration; the change was rolled back"
                : "nginx rejected the configuration",
            nginxOutput = ex.NginxOutput,
            rolledBack  = ex.RolledBack
        })
        {
            StatusCode = StatusCodes.Status422UnprocessableEntity
        };
}
