/*
 * Code-behind for a Radzen Blazor page that lists custom pages and lets the user edit, preview,
 * save, reset or regenerate them. LoadPages fills the list on init and again after each successful
 * save or reset, then re-finds the selected page by PageKey. SelectPage edits a field-by-field
 * copy, and previewing sends that copy as it stands. The isLoading and isSaving flags are set
 * around service calls and cleared in finally blocks, and outcomes are reported through
 * NotificationService.
 */
using Microsoft.AspNetCore.Components;
using Radzen;
using Radzen.Blazor;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Web.Services;

namespace GARVIRIO.NET.Web.Components.Pages;

public partial class CustomPages
{
    [Inject] private NotificationService NotificationService { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ICustomPageClientService CustomPageService { get; set; } = null!;

    /// <summary>
    /// Starts true, so the flag is already set before the first LoadPages call from
    /// OnInitializedAsync completes.
    /// </summary>
    private bool isLoading = true;
    private IEnumerable<CustomPageDto>? pages;
    private CustomPageDto? selectedPage;
    /// <summary>
    /// Holds HTML returned by PreviewPageAsync; it stays null until a preview is requested and is
    /// cleared whenever another page is selected.
    /// </summary>
    private string? previewHtml;
    private bool isSaving;

    protected override async Task OnInitializedAsync()
    {
        await LoadPages();
    }

    /// <summary>
    /// Shared by init, save and reset, so each successful save or reset reloads the whole list.
    /// </summary>
    private async Task LoadPages()
    {
        isLoading = true;
        try
        {
            pages = await CustomPageService.GetAllPagesAsync();
            
            // Re-select current page if one was selected
            if (selectedPage != null)
            {
                // Matching by PageKey is needed because the reload returns new instances. If the
                // key is gone, selection becomes null. Unlike SelectPage, this selects the list's
                // own instance rather than a copy.
                selectedPage = pages.FirstOrDefault(p => p.PageKey == selectedPage.PageKey);
            }
        }
        catch (Exception ex)
        {
            // Errors are only reported, so pages keeps its previous value (null on a failed first
            // load).
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = $"Failed to load pages: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            isLoading = false;
        }
    }

    /// <summary>
    /// Copies every field so that edits made after selection do not change the entry shown in the
    /// list until a save reloads it.
    /// </summary>
    private void SelectPage(CustomPageDto page)
    {
        // Make a copy for editing
        selectedPage = new CustomPageDto
        {
            Id = page.Id,
            PageKey = page.PageKey,
            Title = page.Title,
            Heading = page.Heading,
            Message = page.Message,
            CustomHtml = page.CustomHtml,
            CustomCss = page.CustomCss,
            UseDefaultTemplate = page.UseDefaultTemplate,
            HttpStatusCode = page.HttpStatusCode,
            Icon = page.Icon,
            AccentColor = page.AccentColor,
            IsEnabled = page.IsEnabled,
            CreatedAt = page.CreatedAt,
            ModifiedAt = page.ModifiedAt
        };
        // Drops any preview of the previously selected page.
        previewHtml = null;
    }

    private async Task SavePage()
    {
        // The checks below run in order and stop at the first empty or whitespace-only field, so
        // only one warning shows at a time.
        if (selectedPage == null) return;

        // Validate
        if (string.IsNullOrWhiteSpace(selectedPage.Title))
        {
            ShowValidationError("Title is required");
            return;
        }

        if (string.IsNullOrWhiteSpace(selectedPage.Heading))
        {
            ShowValidationError("Heading is required");
            return;
        }

        if (string.IsNullOrWhiteSpace(selectedPage.Message))
        {
            ShowValidationError("Message is required");
            return;
        }

        // There is no catch block, so an exception from UpdatePageAsync still propagates, but only
        // after finally clears isSaving.
        isSaving = true;
        try
        {
            // A null result is treated as failure; the edited copy is kept so the user can retry.
            var result = await CustomPageService.UpdatePageAsync(selectedPage.PageKey, selectedPage);
            if (result != null)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Saved",
                    Detail = $"Page '{GetPageDisplayName(selectedPage.PageKey)}' updated successfully",
                    Duration = 3000
                });
                await LoadPages();
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = "Failed to save page",
                    Duration = 5000
                });
            }
        }
        finally
        {
            isSaving = false;
        }
    }

    /// <summary>
    /// Unlike SavePage, there is no try block or busy flag here, so exceptions from ResetPageAsync
    /// propagate unhandled.
    /// </summary>
    private async Task ResetPage()
    {
        if (selectedPage == null) return;

        var result = await CustomPageService.ResetPageAsync(selectedPage.PageKey);
        if (result != null)
        {
            // Shows the returned defaults at once; LoadPages below then swaps in the matching list
            // instance.
            selectedPage = result;
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Info,
                Summary = "Reset",
                Detail = $"Page '{GetPageDisplayName(selectedPage.PageKey)}' reset to defaults",
                Duration = 3000
            });
            await LoadPages();
        }
        else
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = "Failed to reset page",
                Duration = 5000
            });
        }
    }

    /// <summary>
    /// Sends the current unsaved edits, so the preview can differ from what is stored.
    /// </summary>
    private async Task RefreshPreview()
    {
        if (selectedPage == null) return;

        try
        {
            previewHtml = await CustomPageService.PreviewPageAsync(selectedPage);
        }
        catch
        {
            // Any failure is swallowed after the notice, and previewHtml keeps its last value.
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = "Failed to generate preview",
                Duration = 3000
            });
        }
    }

    /// <summary>
    /// Reuses isLoading rather than isSaving, and has no catch, so exceptions propagate after the
    /// flag is cleared.
    /// </summary>
    private async Task RegenerateAllPages()
    {
        isLoading = true;
        try
        {
            var result = await CustomPageService.RegenerateAllPagesAsync();
            if (result)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Regenerated",
                    Detail = "All custom pages have been regenerated on disk",
                    Duration = 3000
                });
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = "Failed to regenerate pages",
                    Duration = 5000
                });
            }
        }
        finally
        {
            isLoading = false;
        }
    }

    private void ShowValidationError(string message)
    {
        NotificationService.Notify(new NotificationMessage
        {
            Severity = NotificationSeverity.Warning,
            Summary = "Validation",
            Detail = message,
            Duration = 3000
        });
    }

    /// <summary>
    /// Known keys get readable names; any other key, such as "500", is returned unchanged.
    /// </summary>
    private static string GetPageDisplayName(string pageKey) => pageKey switch
    {
        "default" => "Default Landing",
        "404" => "Not Found",
        "429" => "Rate Limited",
        "502" => "Bad Gateway",
        "503" => "Service Unavailable",
        "504" => "Gateway Timeout",
        "maintenance" => "Maintenance",
        _ => pageKey
    };
}
