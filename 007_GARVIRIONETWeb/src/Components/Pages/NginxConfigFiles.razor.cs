/*
 * Code-behind for a page, open only to authorized users, that lists nginx config files in five
 * categories, filters them by category and shows the content of one chosen file. On init the list
 * comes from ConfigFileService, is flattened into allFileEntries and counted into the totals.
 * After the first render that follows the finished load, a "file" query parameter is read once to
 * preselect a file. Choosing a file fetches its content with a loading flag around the call. A
 * failed list load raises a notification, while a failed file load is turned into a message inside
 * configResponse.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Web.Components.Shared;
using GARVIRIO.NET.Web.Services;
using Radzen;
using Radzen.Blazor;

namespace GARVIRIO.NET.Web.Components.Pages
{
    [Authorize]
    public partial class NginxConfigFiles
    {
        [Inject] private NotificationService NotificationService { get; set; } = default!;
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private INginxConfigFileService ConfigFileService { get; set; } = default!;

        // State
        private NginxConfigFileListResponse? fileList;
        private string? selectedFileName;
        private NginxConfigFileEntry? selectedEntry;
        private NginxConfigResponse? configResponse;
        private bool isLoadingFile;
        private string? activeCategory;
        private int totalFiles;
        private int existingFiles;
        private int missingFiles;
        private List<NginxConfigFileEntry> allFileEntries = new();
        private bool isLoadingList = true;
        private bool queryApplied;

        protected override async Task OnInitializedAsync()
        {
            await LoadFileList();
        }

        /// <summary>
        /// Runs after every render, but queryApplied limits the query check to one pass, made only
        /// once isLoadingList is false so that allFileEntries is filled; firstRender is not used.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!isLoadingList && !queryApplied)
            {
                queryApplied = true;
                var uri = new Uri(Navigation.Uri);
                var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
                var fileParam = query["file"];

                // The name must match a listed entry, so an unknown or empty file parameter leaves
                // nothing selected.
                if (!string.IsNullOrEmpty(fileParam) && allFileEntries.Any(e => e.FileName == fileParam))
                {
                    selectedFileName = fileParam;
                    selectedEntry = allFileEntries.FirstOrDefault(e => e.FileName == fileParam);
                    // Re-renders so the selection shows before the content request finishes.
                    StateHasChanged();
                    await LoadSelectedFile();
                }
            }
        }

        // ====================================================================
        // DATA LOADING
        // ====================================================================

        private async Task LoadFileList()
        {
            // The finally block always clears this flag, even after an error, so the query check
            // in OnAfterRenderAsync still runs, against an empty list.
            isLoadingList = true;
            try
            {
                fileList = await ConfigFileService.ListConfigFilesAsync();

                // A null result leaves the entries and counts as they were: empty and zero on
                // first load.
                if (fileList != null)
                {
                    BuildFileEntryList();
                    CalculateStats();
                }
            }
            catch (Exception ex)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = $"Failed to load config file list: {ex.Message}",
                    Duration = 5000
                });
            }
            finally
            {
                isLoadingList = false;
            }
        }

        /// <summary>
        /// Joins the five category lists in a fixed order, then keeps only entries whose Category
        /// equals activeCategory; a null category keeps them all. The result replaces
        /// allFileEntries.
        /// </summary>
        private void BuildFileEntryList()
        {
            if (fileList == null) return;

            var allEntries = new List<NginxConfigFileEntry>();
            allEntries.AddRange(fileList.GlobalFiles);
            allEntries.AddRange(fileList.ProxyHosts);
            allEntries.AddRange(fileList.RedirectionHosts);
            allEntries.AddRange(fileList.DeadHosts);
            allEntries.AddRange(fileList.Streams);

            if (activeCategory != null)
            {
                allEntries = allEntries.Where(e => e.Category == activeCategory).ToList();
            }

            allFileEntries = allEntries;
        }

        /// <summary>
        /// Counts over every category regardless of activeCategory, so the totals stay fixed while
        /// filtering. For 10 entries with 8 on disk: total 10, existing 8, missing 2.
        /// </summary>
        private void CalculateStats()
        {
            if (fileList == null) return;

            var allEntries = new List<NginxConfigFileEntry>();
            allEntries.AddRange(fileList.GlobalFiles);
            allEntries.AddRange(fileList.ProxyHosts);
            allEntries.AddRange(fileList.RedirectionHosts);
            allEntries.AddRange(fileList.DeadHosts);
            allEntries.AddRange(fileList.Streams);

            totalFiles = allEntries.Count;
            existingFiles = allEntries.Count(e => e.ExistsOnDisk);
            missingFiles = allEntries.Count(e => !e.ExistsOnDisk);
        }

        // ====================================================================
        // FILE SELECTION
        // ====================================================================

        private async Task OnFileSelected()
        {
            // An empty selection clears both the entry and the shown content instead of loading.
            if (!string.IsNullOrEmpty(selectedFileName))
            {
                selectedEntry = allFileEntries.FirstOrDefault(e => e.FileName == selectedFileName);
                await LoadSelectedFile();
            }
            else
            {
                configResponse = null;
                selectedEntry = null;
            }
        }

        private async Task LoadSelectedFile()
        {
            if (string.IsNullOrEmpty(selectedFileName)) return;

            isLoadingFile = true;
            // Re-renders before the await so the loading state shows while the request runs.
            StateHasChanged();

            try
            {
                configResponse = await ConfigFileService.GetConfigFileAsync(selectedFileName);
            }
            catch (Exception ex)
            {
                // The error becomes a response carrying only a Message, so it is shown where the
                // content would be.
                configResponse = new NginxConfigResponse { Message = $"Failed to load: {ex.Message}" };
            }
            finally
            {
                isLoadingFile = false;
                StateHasChanged();
            }
        }

        private void FilterByCategory(string? category)
        {
            activeCategory = category;
            BuildFileEntryList();

            // After filtering, a selected file that is no longer listed is deselected and its
            // content cleared.
            if (selectedFileName != null && !allFileEntries.Any(e => e.FileName == selectedFileName))
            {
                selectedFileName = null;
                selectedEntry = null;
                configResponse = null;
            }
        }

        // ====================================================================
        // HELPERS
        // ====================================================================

        private static string FormatTimestamp(DateTime utcTime)
        {
            // Under a week the result is a truncated relative age; e.g. 90 minutes fails the first
            // test, and 1.5 hours gives "1h ago". Older times show the date in the local time zone
            // of the running process.
            var localTime = utcTime.ToLocalTime();
            var age = DateTime.UtcNow - utcTime;

            if (age.TotalMinutes < 60)
                return $"{(int)age.TotalMinutes}m ago";
            if (age.TotalHours < 24)
                return $"{(int)age.TotalHours}h ago";
            if (age.TotalDays < 7)
                return $"{(int)age.TotalDays}d ago";

            return localTime.ToString("yyyy-MM-dd");
        }

        private static string FormatAge(DateTime utcTime)
        {
            // Finer steps than FormatTimestamp; months are counted as 30 days, so 75 days gives 75
            // / 30 = 2.5, truncated to "2 months ago".
            var age = DateTime.UtcNow - utcTime;

            if (age.TotalSeconds < 60)
                return $"{(int)age.TotalSeconds} seconds ago";
            if (age.TotalMinutes < 60)
                return $"{(int)age.TotalMinutes} minutes ago";
            if (age.TotalHours < 24)
                return $"{(int)age.TotalHours} hours ago";
            if (age.TotalDays < 30)
                return $"{(int)age.TotalDays} days ago";

            return $"{(int)(age.TotalDays / 30)} months ago";
        }
    }
}
