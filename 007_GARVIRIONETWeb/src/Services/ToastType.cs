/*
 * Enumerates four toast categories: success, error, warning and info.
 */
namespace GARVIRIO.NET.Web.Services;

public enum ToastType
{
    Success,
    Error,
    Warning,
    Info
}
