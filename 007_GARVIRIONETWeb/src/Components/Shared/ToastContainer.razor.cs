/*
 * Keeps the toasts raised through the injected ToastService and re-renders as they come and go.
 * Each shown toast is added on the renderer's context and removed by its own delayed callback once
 * its duration passes. A one-second timer also removes any toast older than its duration plus 500
 * ms and re-renders, which also refreshes the shown ages. Dispose unsubscribes and stops the
 * timer.
 */
using Microsoft.AspNetCore.Components;
using GARVIRIO.NET.Web.Services;

namespace GARVIRIO.NET.Web.Components.Shared;

public partial class ToastContainer : ComponentBase, IDisposable
{
    [Inject]
    private ToastService ToastService { get; set; } = null!;
    
    private readonly List<ToastMessage> _toasts = new();
    private System.Threading.Timer? _timer;
    
    protected override void OnInitialized()
    {
        ToastService.OnShow += HandleToastShow;
        // Timer callbacks run on a thread-pool thread, so the list change and re-render are
        // marshalled through InvokeAsync.
        _timer = new System.Threading.Timer(_ => 
        {
            InvokeAsync(() =>
            {
                CleanupExpiredToasts();
                StateHasChanged();
            });
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }
    
    private void HandleToastShow(ToastMessage toast)
    {
        // The event may fire from any thread, so the list is only changed inside InvokeAsync on
        // the renderer's context.
        InvokeAsync(() =>
        {
            _toasts.Add(toast);
            StateHasChanged();
        });
        
        // Auto-remove after duration
        _ = Task.Delay(toast.Duration).ContinueWith(_ =>
        {
            InvokeAsync(() => RemoveToast(toast.Id));
        });
    }
    
    private void RemoveToast(Guid id)
    {
        _toasts.RemoveAll(t => t.Id == id);
        InvokeAsync(StateHasChanged);
    }
    
    private void CleanupExpiredToasts()
    {
        var now = DateTime.UtcNow;
        // A toast with a 3000 ms duration is dropped on the first tick after it is 3500 ms old.
        _toasts.RemoveAll(t => (now - t.Timestamp).TotalMilliseconds > t.Duration + 500);
    }
    
    private static string GetToastClass(ToastType type)
    {
        return type switch
        {
            ToastType.Success => "toast-success",
            ToastType.Error => "toast-error",
            ToastType.Warning => "toast-warning",
            ToastType.Info => "toast-info",
            _ => ""
        };
    }
    
    private static string GetIconClass(ToastType type)
    {
        return type switch
        {
            ToastType.Success => "bi-check-circle-fill text-success",
            ToastType.Error => "bi-exclamation-circle-fill text-danger",
            ToastType.Warning => "bi-exclamation-triangle-fill text-warning",
            ToastType.Info => "bi-info-circle-fill text-info",
            _ => ""
        };
    }
    
    private static string GetTimeAgo(DateTime timestamp)
    {
        var diff = DateTime.UtcNow - timestamp;
        if (diff.TotalSeconds < 60) return "just now";
        // Ages are truncated: 90 seconds shows "1m ago" and 3700 seconds shows "1h ago".
        if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}m ago";
        return $"{(int)diff.TotalHours}h ago";
    }
    
    public void Dispose()
    {
        // Unsubscribing stops the service from keeping this component alive or calling into it
        // after removal.
        ToastService.OnShow -= HandleToastShow;
        _timer?.Dispose();
    }
}
