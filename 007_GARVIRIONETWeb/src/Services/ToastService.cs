/*
 * Lets any code raise a toast notification by firing the OnShow event, which a display component
 * subscribes to. Each Show method builds a ToastMessage with its type, a default title when none
 * is given, and a fixed duration. Errors stay longest at 8000, warnings at 6000, and success and
 * info at 5000. Handlers run synchronously inside the Show call, and if nothing has subscribed,
 * the message is dropped.
 */
using Radzen;

namespace GARVIRIO.NET.Web.Services;

public class ToastService
{
    public event Action<ToastMessage>? OnShow;

    public void ShowSuccess(string message, string? title = null)
    {
        // The null-conditional invoke makes a call with no subscriber a silent no-op.
        OnShow?.Invoke(new ToastMessage
        {
            Type = ToastType.Success,
            Title = title ?? "Success",
            Message = message,
            Duration = 5000
        });
    }

    public void ShowError(string message, string? title = null)
    {
        OnShow?.Invoke(new ToastMessage
        {
            Type = ToastType.Error,
            Title = title ?? "Error",
            Message = message,
            Duration = 8000
        });
    }

    public void ShowWarning(string message, string? title = null)
    {
        OnShow?.Invoke(new ToastMessage
        {
            Type = ToastType.Warning,
            Title = title ?? "Warning",
            Message = message,
            Duration = 6000
        });
    }

    public void ShowInfo(string message, string? title = null)
    {
        OnShow?.Invoke(new ToastMessage
        {
            Type = ToastType.Info,
            Title = title ?? "Info",
            Message = message,
            Duration = 5000
        });
    }
}

public class ToastMessage
{
    public ToastType Type { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// The 5000 default applies only to messages built outside the Show methods, which always set
    /// Duration explicitly.
    /// </summary>
    public int Duration { get; set; } = 5000;
    /// <summary>
    /// UTC time, fixed when the message is created.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// A fresh Guid per instance lets a subscriber tell apart two toasts with identical text, for
    /// example to remove the right one.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
}
