/*
 * Admin-only Blazor page code that lists certificate provider configurations and lets the user
 * add, edit, delete and test them through ICertificateProviderClientService. RefreshAsync reloads
 * both the provider list and the available provider types, and runs after every successful save,
 * delete or saved-provider test. One shared EditProviderModel backs the add/edit form: an Id of 0
 * means create and any positive Id means update. Opening the form sets editingProvider and
 * showProviderForm together, and CancelProviderForm clears both. Results and failures are reported
 * through Radzen notifications rather than thrown to the caller.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using GARVIRIO.NET.Web.Services;
using Radzen;

namespace GARVIRIO.NET.Web.Components.Pages;

[Authorize(Roles = "admin")]
public partial class CertificateProviders
{
    [Inject] private DialogService DialogService { get; set; } = null!;
    [Inject] private NotificationService NotificationService { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ICertificateProviderClientService ProviderService { get; set; } = null!;

    /// <summary>
    /// Replaced as a whole by RefreshAsync and left unchanged if loading fails.
    /// </summary>
    private List<CertificateProviderConfigDto> providers = new();
    /// <summary>
    /// Used to choose the default type for a new provider; stays empty if it has never loaded.
    /// </summary>
    private List<ProviderTypeDto> availableTypes = new();
    /// <summary>
    /// Starts true so the first render counts as loading until OnInitializedAsync finishes its
    /// first refresh.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Set only for the duration of SaveProviderAsync and cleared in its finally block, including
    /// on validation returns inside the try.
    /// </summary>
    private bool isSaving;
    private bool showProviderForm;
    /// <summary>
    /// Null whenever the form is closed; every form handler returns early or fails validation when
    /// it is null.
    /// </summary>
    private EditProviderModel? editingProvider;
    /// <summary>
    /// Holds the Ids of saved providers whose connection test is in flight, so each row can show
    /// its own busy state.
    /// </summary>
    private readonly HashSet<int> testingIds = new();

    /// <summary>
    /// Flat form model for both create and update; fields that only some provider types use stay
    /// null or default for the others.
    /// </summary>
    private sealed class EditProviderModel
    {
        /// <summary>
        /// Zero for a provider not yet saved; SaveProviderAsync picks update over create when this
        /// is greater than zero.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string ProviderType { get; set; } = "valravik";
        public bool IsActive { get; set; } = true;
        public int Priority { get; set; } = 1;
        public bool AutoInstallRootCa { get; set; } = true;
        public string? ApiBaseUrl { get; set; }
        public string? ApiKey { get; set; }
        public bool UseStaging { get; set; }
        public string? AcmeEmail { get; set; }
    }

    private void NavigateToCertificates()
    {
        Navigation.NavigateTo("/certificates");
    }

    protected override async Task OnInitializedAsync()
    {
        await RefreshAsync();
    }

    /// <summary>
    /// The two calls run one after the other: if GetAllAsync throws, the type list is not requested
    /// and both lists keep their old contents; if only the second call throws, providers is new but
    /// availableTypes is stale.
    /// </summary>
    private async Task RefreshAsync()
    {
        isLoading = true;
        try
        {
            providers = (await ProviderService.GetAllAsync()).ToList();
            availableTypes = (await ProviderService.GetAvailableTypesAsync()).ToList();
        }
        catch (Exception ex)
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = $"Failed to load provider configurations: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            // Reset in finally so a failed load does not leave the page stuck in its loading
            // state.
            isLoading = false;
        }
    }

    private void ShowAddProviderForm()
    {
        // Falls back to valravik when the type list is empty or failed to load.
        // OnProviderTypeChanged is not run here, so the defaults are set explicitly.
        editingProvider = new EditProviderModel
        {
            ProviderType = availableTypes.FirstOrDefault()?.ProviderType ?? "valravik",
            IsActive = true,
            AutoInstallRootCa = true,
            Priority = 1
        };
        // Set after the model is built, so the form never shows with a null model.
        showProviderForm = true;
    }

    private void EditProvider(CertificateProviderConfigDto provider)
    {
        // Because ApiKey starts empty, the form's Test Connection stays disabled for a valravik
        // provider until the key is typed again.
        editingProvider = new EditProviderModel
        {
            Id = provider.Id,
            Name = provider.Name,
            ProviderType = provider.ProviderType,
            ApiBaseUrl = provider.ApiBaseUrl,
            ApiKey = string.Empty, // Don't populate the actual API key for security
            IsActive = provider.IsActive,
            Priority = provider.Priority,
            AutoInstallRootCa = provider.AutoInstallRootCa,
            UseStaging = provider.UseStaging,
            AcmeEmail = provider.AcmeEmail
        };
        // The update path in SaveProviderAsync turns an empty ApiKey into null, so leaving the key
        // blank does not overwrite the stored one.
        showProviderForm = true;
    }

    private void CancelProviderForm()
    {
        showProviderForm = false;
        // Also called after a successful save, which discards the edited values.
        editingProvider = null;
    }

    private void OnProviderTypeChanged(object value)
    {
        // Guards against the event firing after the form has been cancelled.
        if (editingProvider == null) return;

        // Reset provider-specific values when the type changes
        editingProvider.ApiBaseUrl = null;
        // Cleared so a key typed for one type is not sent with another.
        editingProvider.ApiKey = null;
        editingProvider.AcmeEmail = null;
        editingProvider.UseStaging = false;
        // The value argument is not read; the flag comes from the model's ProviderType as it
        // stands when this runs, so it becomes true when that is valravik and false otherwise,
        // e.g. false after a switch to letsencrypt.
        editingProvider.AutoInstallRootCa = editingProvider.ProviderType == "valravik";
    }

    private bool CanTestConnection()
    {
        if (editingProvider == null) return false;

        if (editingProvider.ProviderType == "valravik")
        {
            // Both the URL and the key must contain non-whitespace text; a URL without a key
            // returns false.
            return !string.IsNullOrWhiteSpace(editingProvider.ApiBaseUrl) &&
                   !string.IsNullOrWhiteSpace(editingProvider.ApiKey);
        }
        else if (editingProvider.ProviderType == "letsencrypt")
        {
            // Only the email is checked for letsencrypt, and UseStaging is not considered.
            return !string.IsNullOrWhiteSpace(editingProvider.AcmeEmail);
        }

        // Types other than valravik and letsencrypt have no field checks, so testing is always
        // allowed for them.
        return true;
    }

    private async Task SaveProviderAsync()
    {
        // A null model produces the same name warning as a blank name.
        if (editingProvider == null || string.IsNullOrWhiteSpace(editingProvider.Name))
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Warning,
                Summary = "Validation",
                Detail = "Provider name is required",
                Duration = 4000
            });
            return;
        }

        isSaving = true;
        try
        {
            // The update DTO has no ProviderType, so the type of a saved provider is not changed
            // by editing.
            if (editingProvider.Id > 0)
            {
                var updateDto = new UpdateCertificateProviderConfigDto
                {
                    Name = editingProvider.Name,
                    IsActive = editingProvider.IsActive,
                    Priority = editingProvider.Priority,
                    ApiBaseUrl = editingProvider.ApiBaseUrl,
                    ApiKey = string.IsNullOrEmpty(editingProvider.ApiKey) ? null : editingProvider.ApiKey,
                    AutoInstallRootCa = editingProvider.AutoInstallRootCa,
                    UseStaging = editingProvider.UseStaging,
                    AcmeEmail = editingProvider.AcmeEmail
                };
                await ProviderService.UpdateAsync(editingProvider.Id, updateDto);

                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Updated",
                    Detail = "Certificate provider updated successfully",
                    Duration = 4000
                });
            }
            else
            {
                // Validate API key for new ValraVik providers
                if (editingProvider.ProviderType == "valravik" && string.IsNullOrWhiteSpace(editingProvider.ApiKey))
                {
                    NotificationService.Notify(new NotificationMessage
                    {
                        Severity = NotificationSeverity.Warning,
                        Summary = "Validation",
                        Detail = "API key is required for ValraVik providers",
                        Duration = 4000
                    });
                    // Returning here still runs the finally block, so isSaving is cleared and the
                    // form stays open with its values.
                    return;
                }

                var createDto = new CreateCertificateProviderConfigDto
                {
                    Name = editingProvider.Name,
                    ProviderType = editingProvider.ProviderType,
                    IsActive = editingProvider.IsActive,
                    Priority = editingProvider.Priority,
                    ApiBaseUrl = editingProvider.ApiBaseUrl,
                    ApiKey = editingProvider.ApiKey,
                    AutoInstallRootCa = editingProvider.AutoInstallRootCa,
                    UseStaging = editingProvider.UseStaging,
                    AcmeEmail = editingProvider.AcmeEmail
                };
                await ProviderService.CreateAsync(createDto);

                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Created",
                    Detail = "Certificate provider created successfully",
                    Duration = 4000
                });
            }

            // Runs only after the create or update call returns without throwing; on an exception
            // the form stays open so the user can retry.
            CancelProviderForm();
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = $"Failed to save provider: {ex.Message}",
                Duration = 5000
            });
        }
        finally
        {
            isSaving = false;
        }
    }

    private async Task DeleteProviderAsync(int id)
    {
        // The confirm text tells the user that certificates already issued are unaffected.
        var confirmed = await DialogService.Confirm(
            "Are you sure you want to delete this certificate provider? Certificates already issued by this provider will not be affected.",
            "Delete Provider",
            new ConfirmOptions { OkButtonText = "Delete", CancelButtonText = "Cancel" });

        // The dialog result is nullable; closing it without choosing gives null, which is treated
        // like Cancel.
        if (confirmed != true) return;

        try
        {
            var result = await ProviderService.DeleteAsync(id);
            // A false result is reported as an error and the list is not refreshed, so the
            // provider still shows.
            if (result)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Deleted",
                    Detail = "Certificate provider deleted successfully",
                    Duration = 4000
                });
                await RefreshAsync();
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = "Failed to delete provider. It may still have certificates linked to it.",
                    Duration = 5000
                });
            }
        }
        catch (Exception ex)
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = ex.Message,
                Duration = 5000
            });
        }
    }

    /// <summary>
    /// Tests an already saved provider from the list, unlike TestNewProviderAsync, which tests the
    /// unsaved form values.
    /// </summary>
    private async Task TestProviderAsync(CertificateProviderConfigDto provider)
    {
        testingIds.Add(provider.Id);
        // Forces a render before the first await so the busy state for this row is visible while
        // the test runs.
        StateHasChanged();

        try
        {
            // The listed key is only a mask, so the API is asked to use the saved provider's key.
            var dto = new TestProviderDto
            {
                Id = provider.Id,
                ProviderType = provider.ProviderType,
                ApiBaseUrl = provider.ApiBaseUrl,
                UseStaging = provider.UseStaging,
                AcmeEmail = provider.AcmeEmail
            };

            // A null result is handled below the same way as a failure, with a generic message.
            var result = await ProviderService.TestConnectionAsync(dto);

            if (result?.Success == true)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Connection Successful",
                    Detail = result.Message,
                    Duration = 4000
                });
                // Only a successful test triggers a reload, so the list shows the updated test
                // results; failures leave the list as it was.
                await RefreshAsync(); // Refresh to show updated test results
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Connection Failed",
                    Detail = result?.ErrorMessage ?? "Unable to connect to certificate provider",
                    Duration = 6000
                });
            }
        }
        catch (Exception ex)
        {
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = ex.Message,
                Duration = 5000
            });
        }
        finally
        {
            // Removed in finally so a thrown exception does not leave the row marked as testing.
            testingIds.Remove(provider.Id);
        }
    }

    /// <summary>
    /// Sends the unsaved form values, including the typed API key, with no Id, so nothing stored is
    /// used and nothing is refreshed afterwards.
    /// </summary>
    private async Task TestNewProviderAsync()
    {
        // Returns without notification when the form has already been closed.
        if (editingProvider == null) return;

        try
        {
            var dto = new TestProviderDto
            {
                ProviderType = editingProvider.ProviderType,
                ApiBaseUrl = editingProvider.ApiBaseUrl,
                ApiKey = editingProvider.ApiKey,
                UseStaging = editingProvider.UseStaging,
                AcmeEmail = editingProvider.AcmeEmail
            };

            // Unlike TestProviderAsync, no busy marker is set here, so nothing shows the test is
            // in progress.
            var result = await ProviderService.TestConnectionAsync(dto);

            if (result?.Success == true)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Connection Successful",
                    Detail = result.Message,
                    Duration = 4000
                });
            }
            else
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Connection Failed",
                    Detail = result?.ErrorMessage ?? "Unable to connect to certificate provider",
                    Duration = 6000
                });
            }
        }
        catch (Exception ex)
        {
            // Transport or service exceptions surface only as this notification; editingProvider
            // and the form are left as they were.
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Error,
                Summary = "Error",
                Detail = ex.Message,
                Duration = 5000
            });
        }
    }
}
