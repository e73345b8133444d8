/*
 * Shows an admin-only page that lists user accounts fetched from IUserClientService in a Radzen
 * data grid, and lets an admin add, edit, reset the password of or delete an account through
 * dialogs. The render tree is built by hand. BuildRenderTree emits the header and a card,
 * RenderCardContent picks a spinner, an empty state or the grid, and RenderGridColumns defines the
 * columns and their per-row templates. The users list and the isLoading flag are the shared state:
 * LoadUsers fills them on first load and again after each dialog that reports a successful create,
 * edit or delete.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Web.Components.Shared;
using GARVIRIO.NET.Web.Services;
using Radzen;
using Radzen.Blazor;

namespace GARVIRIO.NET.Web.Components.Pages
{
    /// <summary>
    /// Users management page.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/users")]
    [InteractiveServerRenderMode]
    public class Users : ComponentBase
    {
        /// <summary>
        /// Radzen services and the user API client are supplied by dependency injection; the
        /// null-forgiving defaults only silence nullability warnings until injection sets them.
        /// </summary>
        [Inject] private NotificationService NotificationService { get; set; } = default!;
        [Inject] private DialogService DialogService { get; set; } = default!;
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private IUserClientService UserService { get; set; } = default!;

        /// <summary>
        /// Starts as an empty list and is replaced as a whole by each successful LoadUsers call. If
        /// a load fails, it keeps its previous contents.
        /// </summary>
        private List<UserDto> users = new();
        /// <summary>
        /// Starts true so that the first render, which happens while OnInitializedAsync is still
        /// awaiting the service, shows the spinner rather than the empty state.
        /// </summary>
        private bool isLoading = true;

        /// <summary>
        /// Builds the page's outer markup. Sequence numbers are fixed literals per call site so the
        /// renderer can diff successive renders; they must stay unique within this method.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // The page title is passed as a child-content fragment, so PageTitle can place it in
            // the document head.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Users - SolmeRex")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "page-container");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "page-header");
            builder.AddMarkupContent(8, "<div class=\"page-title\"><h2>Users</h2>\r\n            <p class=\"text-muted\">Manage user accounts and permissions</p></div>\r\n        ");
            builder.OpenComponent<RadzenButton>(9);
            builder.AddComponentParameter(10, "Text", "Add User");
            builder.AddComponentParameter(11, "Icon", "person_add");
            builder.AddComponentParameter(12, "ButtonStyle", ButtonStyle.Primary);
            // Creating the callback with this as receiver makes the component re-render after the
            // handler's task finishes, which is what shows the reloaded list.
            builder.AddComponentParameter(13, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddUserDialog));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(14, "\r\n\r\n    ");

            builder.OpenComponent<RadzenCard>(15);
            builder.AddComponentParameter(16, "class", "data-card");
            // The card body is delegated to RenderCardContent, which runs each time the card
            // renders. It therefore reads the current isLoading and users values rather than those
            // at the time this method ran.
            builder.AddAttribute(17, "ChildContent", (RenderFragment)RenderCardContent);
            builder.CloseComponent();

            builder.CloseElement();
            builder.AddMarkupContent(18, "\r\n\r\n");
            // The styles are added as raw markup after the container on every render, so they
            // apply to the whole document while the page is shown.
            builder.AddMarkupContent(19, PageStyles);
        }

        /// <summary>
        /// Chooses exactly one of three views: spinner while loading, empty state when there are no
        /// users, otherwise the grid. Each branch uses its own sequence range (0–7, 10–22, 30–42),
        /// so switching branches is seen as replacing content, not editing it.
        /// </summary>
        private void RenderCardContent(RenderTreeBuilder builder)
        {
            // Returns early so that nothing else is rendered while a load is in progress.
            if (isLoading)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "loading-container");
                builder.OpenComponent<RadzenProgressBarCircular>(2);
                builder.AddComponentParameter(3, "ShowValue", false);
                builder.AddComponentParameter(4, "Mode", ProgressBarMode.Indeterminate);
                builder.AddComponentParameter(5, "Size", ProgressBarCircularSize.Medium);
                builder.CloseComponent();
                builder.AddMarkupContent(6, "\r\n                ");
                builder.AddMarkupContent(7, "<span>Loading users...</span>");
                builder.CloseElement();
                return;
            }

            // Also reached after a failed first load: users is still the initial empty list, so
            // the empty state appears alongside the error notification.
            if (users == null || !users.Any())
            {
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "empty-state");
                builder.OpenComponent<RadzenIcon>(12);
                builder.AddComponentParameter(13, "Icon", "people");
                builder.AddComponentParameter(14, "class", "empty-icon");
                builder.CloseComponent();
                builder.AddMarkupContent(15, "\r\n                ");
                builder.AddMarkupContent(16, "<h3>No Users</h3>\r\n                ");
                builder.AddMarkupContent(17, "<p>No user accounts have been created yet.</p>\r\n                ");
                builder.OpenComponent<RadzenButton>(18);
                builder.AddComponentParameter(19, "Text", "Add First User");
                builder.AddComponentParameter(20, "Icon", "person_add");
                builder.AddComponentParameter(21, "ButtonStyle", ButtonStyle.Primary);
                // Uses the same handler as the header button, so creating the first user from here
                // also reloads the list and switches to the grid.
                builder.AddComponentParameter(22, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddUserDialog));
                builder.CloseComponent();
                builder.CloseElement();
                return;
            }

            // Filtering is advanced and case-insensitive, and sorting and paging are enabled. With
            // a page size of 10, 25 users give three pages.
            builder.OpenComponent<RadzenDataGrid<UserDto>>(30);
            builder.AddComponentParameter(31, "Data", (IEnumerable<UserDto>)users);
            builder.AddComponentParameter(32, "AllowFiltering", true);
            builder.AddComponentParameter(33, "FilterMode", FilterMode.Advanced);
            builder.AddComponentParameter(34, "FilterCaseSensitivity", FilterCaseSensitivity.CaseInsensitive);
            builder.AddComponentParameter(35, "AllowSorting", true);
            builder.AddComponentParameter(36, "AllowPaging", true);
            builder.AddComponentParameter(37, "PageSize", 10);
            builder.AddComponentParameter(38, "PagerHorizontalAlign", HorizontalAlign.Center);
            builder.AddComponentParameter(39, "Density", Density.Compact);
            builder.AddComponentParameter(40, "GridLines", DataGridGridLines.None);
            builder.AddComponentParameter(41, "class", "users-grid");
            builder.AddAttribute(42, "Columns", (RenderFragment)RenderGridColumns);
            builder.CloseComponent();
        }

        /// <summary>
        /// Defines five columns in order: Email, Name, Roles, Status, Created and Actions. Each
        /// column with a Template renders its cell through a RenderFragment&lt;UserDto&gt; that
        /// receives the row's user and its own builder, so the cell sequence numbers restart at 0.
        /// </summary>
        private void RenderGridColumns(RenderTreeBuilder builder)
        {
            // Property "Email" binds the column to that field for sorting and filtering, while the
            // template only controls how the cell looks: an icon next to the address.
            builder.OpenComponent<RadzenDataGridColumn<UserDto>>(0);
            builder.AddComponentParameter(1, "Property", "Email");
            builder.AddComponentParameter(2, "Title", "Email");
            builder.AddComponentParameter(3, "Width", "220px");
            builder.AddAttribute(4, "Template", (RenderFragment<UserDto>)(user => cell =>
            {
                cell.OpenElement(0, "div");
                cell.AddAttribute(1, "class", "user-email");
                cell.OpenComponent<RadzenIcon>(2);
                cell.AddComponentParameter(3, "Icon", "person");
                cell.AddComponentParameter(4, "class", "user-icon");
                cell.CloseComponent();
                cell.AddMarkupContent(5, "\r\n                                ");
                cell.OpenElement(6, "span");
                cell.AddContent(7, user.Email);
                cell.CloseElement();
                cell.CloseElement();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(5, "\r\n\r\n                    ");

            builder.OpenComponent<RadzenDataGridColumn<UserDto>>(10);
            // This column has no template, so the grid renders the Name property's value directly.
            builder.AddComponentParameter(11, "Property", "Name");
            builder.AddComponentParameter(12, "Title", "Name");
            builder.AddComponentParameter(13, "Width", "180px");
            builder.CloseComponent();
            builder.AddMarkupContent(14, "\r\n\r\n                    ");

            builder.OpenComponent<RadzenDataGridColumn<UserDto>>(20);
            builder.AddComponentParameter(21, "Title", "Roles");
            builder.AddComponentParameter(22, "Width", "140px");
            builder.AddComponentParameter(23, "Sortable", false);
            builder.AddAttribute(24, "Template", (RenderFragment<UserDto>)(user => cell =>
            {
                cell.OpenElement(0, "div");
                cell.AddAttribute(1, "class", "roles-cell");
                // One badge per role, all sharing sequence 2, as loop bodies do. A user with no
                // roles gets an empty div.
                foreach (var role in user.Roles)
                {
                    cell.OpenComponent<RadzenBadge>(2);
                    cell.AddComponentParameter(3, "Text", role);
                    // Only the exact string "admin", the same role the page requires, gets the
                    // danger style. Every other role is secondary.
                    cell.AddComponentParameter(4, "BadgeStyle", role == "admin" ? BadgeStyle.Danger : BadgeStyle.Secondary);
                    cell.CloseComponent();
                }
                cell.CloseElement();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(25, "\r\n\r\n                    ");

            // This column has no Property, so the cell content comes only from the template below,
            // based on IsDisabled.
            builder.OpenComponent<RadzenDataGridColumn<UserDto>>(30);
            builder.AddComponentParameter(31, "Title", "Status");
            builder.AddComponentParameter(32, "Width", "100px");
            builder.AddAttribute(33, "Template", (RenderFragment<UserDto>)(user => cell =>
            {
                // The two branches use different sequence numbers (0–2 vs 3–5), so a change in
                // status is diffed as a swap of badges.
                if (user.IsDisabled)
                {
                    cell.OpenComponent<RadzenBadge>(0);
                    cell.AddComponentParameter(1, "Text", "Disabled");
                    cell.AddComponentParameter(2, "BadgeStyle", BadgeStyle.Warning);
                    cell.CloseComponent();
                }
                else
                {
                    cell.OpenComponent<RadzenBadge>(3);
                    cell.AddComponentParameter(4, "Text", "Active");
                    cell.AddComponentParameter(5, "BadgeStyle", BadgeStyle.Success);
                    cell.CloseComponent();
                }
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(34, "\r\n\r\n                    ");

            builder.OpenComponent<RadzenDataGridColumn<UserDto>>(40);
            builder.AddComponentParameter(41, "Property", "CreatedAt");
            builder.AddComponentParameter(42, "Title", "Created");
            builder.AddComponentParameter(43, "Width", "120px");
            builder.AddAttribute(44, "Template", (RenderFragment<UserDto>)(user => cell =>
            {
                cell.OpenElement(0, "span");
                cell.AddAttribute(1, "class", "date-cell");
                // ToLocalTime converts using the time zone of the process that runs this code,
                // which in interactive server mode is the server. The format gives a three-letter
                // month, a two-digit day and a four-digit year.
                cell.AddContent(2, user.CreatedAt.ToLocalTime().ToString("MMM dd, yyyy"));
                cell.CloseElement();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(45, "\r\n\r\n                    ");

            builder.OpenComponent<RadzenDataGridColumn<UserDto>>(50);
            builder.AddComponentParameter(51, "Title", "Actions");
            builder.AddComponentParameter(52, "Width", "180px");
            builder.AddComponentParameter(53, "TextAlign", TextAlign.End);
            builder.AddComponentParameter(54, "Sortable", false);
            builder.AddComponentParameter(55, "Filterable", false);
            builder.AddAttribute(56, "Template", (RenderFragment<UserDto>)(user => cell =>
            {
                // Local helper that emits one small text-style button and uses sequence through
                // sequence+6. Callers space the buttons at 10, 20 and 30 and put whitespace markup
                // at 17 and 27. Adding parameters beyond sequence+6 would collide with those
                // numbers.
                void ActionButton(int sequence, string icon, ButtonStyle style, string title, Func<Task> onClick)
                {
                    cell.OpenComponent<RadzenButton>(sequence);
                    cell.AddComponentParameter(sequence + 1, "Icon", icon);
                    cell.AddComponentParameter(sequence + 2, "ButtonStyle", style);
                    cell.AddComponentParameter(sequence + 3, "Variant", Variant.Text);
                    cell.AddComponentParameter(sequence + 4, "Size", ButtonSize.Small);
                    cell.AddComponentParameter(sequence + 5, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
                    cell.AddComponentParameter(sequence + 6, "title", title);
                    cell.CloseComponent();
                }

                cell.OpenElement(0, "div");
                cell.AddAttribute(1, "class", "action-buttons");
                // Each lambda captures this row's user, so the dialog or confirmation opened is
                // always for the row whose button was clicked.
                ActionButton(10, "edit", ButtonStyle.Info, "Edit", () => ShowEditUserDialog(user));
                cell.AddMarkupContent(17, "\r\n                                ");
                ActionButton(20, "key", ButtonStyle.Warning, "Reset Password", () => ShowResetPasswordDialog(user));
                cell.AddMarkupContent(27, "\r\n                                ");
                ActionButton(30, "delete", ButtonStyle.Danger, "Delete", () => ConfirmDeleteUser(user));
                cell.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Loads the list once when the component initializes. Later reloads happen only from the
        /// dialog and delete handlers.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadUsers();
        }

        /// <summary>
        /// Sets isLoading, fetches every user and materializes the result into a list. On any
        /// exception it shows a five-second error toast and keeps the old list. The finally block
        /// clears isLoading on both paths, so the spinner cannot remain after a failure.
        /// </summary>
        private async Task LoadUsers()
        {
            isLoading = true;
            try
            {
                var result = await UserService.GetAllAsync();
                // ToList copies the sequence so the grid is bound to a concrete list that does not
                // change until the next load.
                users = result.ToList();
            }
            catch (Exception ex)
            {
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Error,
                    Summary = "Error",
                    Detail = $"Failed to load users: {ex.Message}",
                    Duration = 5000
                });
            }
            finally
            {
                isLoading = false;
            }
        }

        /// <summary>
        /// Opens the create dialog 450px wide; Escape closes it, but clicking the overlay does not.
        /// The list reloads only when the dialog returns the boolean true. Closing with Escape, or
        /// any non-boolean result, leaves the list unchanged.
        /// </summary>
        private async Task ShowAddUserDialog()
        {
            var result = await DialogService.OpenAsync<UserCreateDialog>(
                "Add New User",
                options: new DialogOptions
                {
                    Width = "450px",
                    CloseDialogOnEsc = true,
                    CloseDialogOnOverlayClick = false
                });

            if (result is bool created && created)
            {
                await LoadUsers();
            }
        }

        /// <summary>
        /// Passes the row's user to the dialog as the parameter named "User", then reloads only if
        /// the dialog returns true, as the create flow does.
        /// </summary>
        private async Task ShowEditUserDialog(UserDto user)
        {
            var parameters = new Dictionary<string, object?>
            {
                { "User", user }
            };

            var result = await DialogService.OpenAsync<UserEditDialog>(
                "Edit User",
                parameters,
                new DialogOptions
                {
                    Width = "450px",
                    CloseDialogOnEsc = true,
                    CloseDialogOnOverlayClick = false
                });

            if (result is bool updated && updated)
            {
                await LoadUsers();
            }
        }

        /// <summary>
        /// Opens the reset dialog 400px wide for the row's user, passed as "User". The list is not
        /// reloaded when it closes.
        /// </summary>
        private async Task ShowResetPasswordDialog(UserDto user)
        {
            var parameters = new Dictionary<string, object?>
            {
                { "User", user }
            };

            var result = await DialogService.OpenAsync<UserResetPasswordDialog>(
                "Reset Password",
                parameters,
                new DialogOptions
                {
                    Width = "400px",
                    CloseDialogOnEsc = true,
                    CloseDialogOnOverlayClick = false
                });
        }

        /// <summary>
        /// Confirm returns a nullable bool. Comparing with == true treats both Cancel (false) and
        /// an Escape dismissal (null) as not confirmed, so only the Delete button leads to
        /// DeleteUser.
        /// </summary>
        private async Task ConfirmDeleteUser(UserDto user)
        {
            var confirmed = await DialogService.Confirm(
                $"Are you sure you want to delete user '{user.Email}'? This action cannot be undone.",
                "Delete User",
                new ConfirmOptions
                {
                    OkButtonText = "Delete",
                    CancelButtonText = "Cancel",
                    CloseDialogOnEsc = true
                });

            if (confirmed == true)
            {
                await DeleteUser(user);
            }
        }

        /// <summary>
        /// Handles three outcomes. If the service returns true, it shows a three-second success
        /// toast and reloads. If it returns false, it shows a generic error and the list is not
        /// reloaded. If it throws, it shows the exception message and again does not reload.
        /// </summary>
        private async Task DeleteUser(UserDto user)
        {
            try
            {
                // The user is identified to the service only by Id. The email is used only in the
                // messages shown.
                var success = await UserService.DeleteAsync(user.Id);
                if (success)
                {
                    NotificationService.Notify(new NotificationMessage
                    {
                        Severity = NotificationSeverity.Success,
                        Summary = "Deleted",
                        Detail = $"User '{user.Email}' deleted successfully",
                        Duration = 3000
                    });
                    // Reloading after the success toast refetches the full list rather than
                    // removing the row locally, so the grid reflects the server's state.
                    await LoadUsers();
                }
                else
                {
                    NotificationService.Notify(new NotificationMessage
                    {
                        Severity = NotificationSeverity.Error,
                        Summary = "Error",
                        Detail = "Failed to delete user",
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
                    Detail = $"Failed to delete user: {ex.Message}",
                    Duration = 5000
                });
            }
        }

        /// <summary>
        /// Raw string literal holding the page's CSS, emitted as markup by BuildRenderTree. The
        /// class names here match the ones assigned in the render methods, so renaming one side
        /// requires renaming the other.
        /// </summary>
        private const string PageStyles = """
            <style>
                .page-container {
                    padding: 1.5rem;
                    max-width: 1400px;
                    margin: 0 auto;
                }

                .page-header {
                    display: flex;
                    justify-content: space-between;
                    align-items: flex-start;
                    margin-bottom: 1.5rem;
                    flex-wrap: wrap;
                    gap: 1rem;
                }

                .page-title h2 {
                    margin: 0;
                    font-size: 1.75rem;
                    font-weight: 600;
                }

                .page-title .text-muted {
                    margin-top: 0.25rem;
                    opacity: 0.7;
                    font-size: 0.875rem;
                }

                .data-card {
                    padding: 0 !important;
                    border-radius: 12px !important;
                    background: var(--sg-bg-secondary, rgba(30, 30, 46, 0.5)) !important;
                    border: 1px solid var(--sg-border, rgba(255, 255, 255, 0.1)) !important;
                    overflow: hidden;
                }

                .loading-container {
                    display: flex;
                    flex-direction: column;
                    align-items: center;
                    justify-content: center;
                    padding: 3rem;
                    gap: 1rem;
                    opacity: 0.7;
                }

                .empty-state {
                    display: flex;
                    flex-direction: column;
                    align-items: center;
                    justify-content: center;
                    padding: 4rem 2rem;
                    text-align: center;
                }

                .empty-icon {
                    font-size: 4rem;
                    opacity: 0.3;
                    margin-bottom: 1rem;
                }

                .empty-state h3 {
                    margin: 0 0 0.5rem;
                    font-weight: 500;
                }

                .empty-state p {
                    opacity: 0.6;
                    margin-bottom: 1.5rem;
                }

                /* Grid styling */
                .users-grid {
                    border: none !important;
                }

                .users-grid ::deep .rz-data-row {
                    border-bottom: 1px solid rgba(255,255,255,0.05);
                }

                .users-grid ::deep .rz-data-row:hover {
                    background: rgba(255,255,255,0.03) !important;
                }

                .users-grid ::deep th {
                    background: rgba(0,0,0,0.2) !important;
                    font-weight: 500;
                    font-size: 0.75rem;
                    text-transform: uppercase;
                    letter-spacing: 0.05em;
                    opacity: 0.8;
                }

                .users-grid ::deep td {
                    padding: 0.75rem 1rem !important;
                    vertical-align: middle;
                }

                /* User email cell */
                .user-email {
                    display: flex;
                    align-items: center;
                    gap: 0.5rem;
                    font-weight: 500;
                }

                .user-icon {
                    opacity: 0.5;
                }

                /* Roles cell */
                .roles-cell {
                    display: flex;
                    gap: 0.25rem;
                }

                /* Date cell */
                .date-cell {
                    font-size: 0.85rem;
                    opacity: 0.7;
                }

                /* Action buttons */
                .action-buttons {
                    display: flex;
                    gap: 0.25rem;
                    justify-content: flex-end;
                }

                /* Mobile responsive */
                @media (max-width: 768px) {
                    .page-container {
                        padding: 1rem;
                    }

                    .page-header {
                        flex-direction: column;
                        align-items: stretch;
                    }
                }
            </style>
            """;

        /// <summary>
        /// Nested attribute that derives from RenderModeAttribute and is applied to this page. It
        /// makes the component run in interactive server mode, which the click handlers and dialogs
        /// need in order to respond.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            /// <summary>
            /// Returns the framework's InteractiveServer mode each time the attribute is read.
            /// </summary>
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
