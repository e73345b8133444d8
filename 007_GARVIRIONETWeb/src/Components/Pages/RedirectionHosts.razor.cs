/*
 * Lists redirection hosts in a Radzen data grid and lets a signed-in user create, edit or delete
 * them. On initialization the page loads every host through the injected client service. It then
 * reads the cascaded authentication state to decide whether the user is viewer-only, and that flag
 * disables the create, edit and delete buttons. The render tree is built by hand: BuildRenderTree
 * lays out a header and a card whose content switches between a spinner, an empty state and the
 * grid, and one template method per column draws each cell. Create and edit only navigate to other
 * routes, while delete asks for confirmation, calls the service, shows a notification and reloads
 * the list.
 */
using GARVIRIO.NET.Web.Components.Layout;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Web.Services;
using System.Security.Claims;

namespace GARVIRIO.NET.Web.Components.Pages
{
    /// <summary>
    /// Unauthenticated requests never reach this component. The nested attribute declared at the
    /// bottom of the class gives it interactive server rendering, so button clicks run here on the
    /// server.
    /// </summary>
    [Authorize]
    [Route("/redirection-hosts")]
    [RedirectionHosts.InteractiveServerRenderModeAttribute]
    public class RedirectionHosts : ComponentBase
    {
        [Inject]
        private NotificationService NotificationService { get; set; } = default!;

        [Inject]
        private DialogService DialogService { get; set; } = default!;

        [Inject]
        private NavigationManager Navigation { get; set; } = default!;

        /// <summary>
        /// Single source of host data for this page, used by both LoadData and ConfirmDelete.
        /// </summary>
        [Inject]
        private IRedirectionHostClientService RedirectionHostService { get; set; } = default!;

        /// <summary>
        /// Starts true so that any render before the first load completes shows the spinner rather
        /// than the empty state.
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// Stays null until the first GetAllAsync returns. RenderCardContent treats null the same
        /// as an empty sequence.
        /// </summary>
        private IEnumerable<RedirectionHostDto>? redirectionHosts;
        /// <summary>
        /// Read by every button builder on each render. It stays false until CheckViewerRole has
        /// run, which happens only after the data load.
        /// </summary>
        private bool isViewer = false;

        /// <summary>
        /// Supplied by an enclosing authentication cascade. When no cascade exists it stays null
        /// and the role check leaves isViewer false.
        /// </summary>
        [CascadingParameter]
        private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

        protected override async Task OnInitializedAsync()
        {
            // The data load is awaited before the role check, so the hosts are requested first and
            // the viewer flag is set second.
            await LoadData();
            await CheckViewerRole();
        }

        private async Task CheckViewerRole()
        {
            if (AuthenticationStateTask != null)
            {
                var authState = await AuthenticationStateTask;
                var user = authState.User;
                // Viewer-only means holding "viewer" without "admin" or "user". A user with viewer
                // and user gets false, and a user with no roles also gets false.
                isViewer = user.IsInRole("viewer") && !user.IsInRole("admin") && !user.IsInRole("user");
            }
        }

        /// <summary>
        /// Used both on first load and after a delete. It replaces the whole sequence rather than
        /// removing the deleted item locally.
        /// </summary>
        private async Task LoadData()
        {
            isLoading = true;
            // Assigning a new sequence here means the grid receives fresh data on the next render.
            // When the list comes back empty, the empty state is shown.
            redirectionHosts = await RedirectionHostService.GetAllAsync();
            isLoading = false;
        }

        private void CreateNew()
        {
            Navigation.NavigateTo("/redirection-hosts/create");
        }

        private void Edit(int id)
        {
            Navigation.NavigateTo($"/redirection-hosts/edit/{id}");
        }

        private async Task ConfirmDelete(RedirectionHostDto host)
        {
            // When a host has no domain names, the generic phrase stands in for the domain in both
            // the dialog and the success message.
            var firstDomain = host.DomainNames.FirstOrDefault() ?? "this redirection";
            
            var result = await DialogService.Confirm(
                $"Are you sure you want to delete the redirection for '{firstDomain}'?",
                "Delete Redirection Host",
                new ConfirmOptions { OkButtonText = "Delete", CancelButtonText = "Cancel", CloseDialogOnEsc = true });

            // The dialog result is nullable. Closing it with Esc or without choosing yields null,
            // and null is treated the same as Cancel because only an explicit true proceeds.
            if (result == true)
            {
                // The try also covers the notification and the reload. An exception from any of
                // the three lands in the single catch below.
                try
                {
                    await RedirectionHostService.DeleteAsync(host.Id);
                    NotificationService.Notify(new NotificationMessage
                    {
                        Severity = NotificationSeverity.Success,
                        Summary = "Deleted",
                        Detail = $"Redirection for '{firstDomain}' deleted successfully",
                        Duration = 3000
                    });
                    // The reload runs only after a successful delete, so the grid drops the
                    // removed row. On failure the current list stays on screen.
                    await LoadData();
                }
                catch (Exception ex)
                {
                    // The exception message is shown to the user for 5 seconds, which is longer
                    // than the 3-second success toast.
                    NotificationService.Notify(new NotificationMessage
                    {
                        Severity = NotificationSeverity.Error,
                        Summary = "Error",
                        Detail = $"Failed to delete: {ex.Message}",
                        Duration = 5000
                    });
                }
            }
        }

        /// <summary>
        /// Hand-written equivalent of Razor markup. Sequence numbers must stay fixed for each
        /// source position so the renderer can diff frames between renders. Helpers therefore run
        /// inside OpenRegion, which gives each helper its own numbering scope starting at 0.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // The title fragment has its own builder, so its sequence restarts at 0 without
            // clashing with the outer frames.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Redirection Hosts - SolmeRex")));
            builder.CloseComponent();

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "page-container");

            builder.OpenRegion(4);
            RenderHeader(builder);
            builder.CloseRegion();

            builder.OpenComponent<RadzenCard>(5);
            builder.AddAttribute(6, "class", "data-card");
            // Passing the method as the fragment means the card content is rebuilt on each render,
            // reading the current isLoading and redirectionHosts values.
            builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderCardContent);
            builder.CloseComponent();

            builder.CloseElement();

            // The style block is emitted after the container on every render as raw markup, so the
            // class names used by the builders below must match the selectors in PageStyles.
            builder.AddMarkupContent(8, PageStyles);
        }

        private void RenderHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "page-header");
            // Static markup goes in as a single markup frame because it never changes between
            // renders.
            builder.AddMarkupContent(2, "<div class=\"page-title\"><h2>Redirection Hosts</h2><p class=\"text-muted\">Manage URL redirections and domain forwarding</p></div>");
            builder.OpenRegion(3);
            // The same button builder is reused in the empty state. The region keeps its sequence
            // numbers 0 to 5 separate from this header's.
            RenderCreateButton(builder, "Add Redirection Host");
            builder.CloseRegion();
            builder.CloseElement();
        }

        private void RenderCreateButton(RenderTreeBuilder builder, string text)
        {
            builder.OpenComponent<RadzenButton>(0);
            builder.AddAttribute(1, "Text", text);
            builder.AddAttribute(2, "Icon", "add");
            builder.AddAttribute(3, "ButtonStyle", ButtonStyle.Primary);
            // The factory binds the callback to this component, so after a click the component is
            // re-rendered.
            builder.AddAttribute(4, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, CreateNew));
            // Viewers see the button but cannot press it. The navigation target itself is not
            // guarded here.
            builder.AddAttribute(5, "Disabled", isViewer);
            builder.CloseComponent();
        }

        /// <summary>
        /// Exactly one of three branches renders: a spinner while loading, an empty state when
        /// there are no hosts, or the grid. Each branch uses its own sequence range (0 to 6, 10 to
        /// 17, 20), so switching branches replaces the frames instead of patching unrelated ones.
        /// </summary>
        private void RenderCardContent(RenderTreeBuilder builder)
        {
            if (isLoading)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "loading-container");
                builder.OpenComponent<RadzenProgressBarCircular>(2);
                builder.AddAttribute(3, "ShowValue", false);
                builder.AddAttribute(4, "Mode", ProgressBarMode.Indeterminate);
                builder.AddAttribute(5, "Size", ProgressBarCircularSize.Medium);
                builder.CloseComponent();
                builder.AddMarkupContent(6, "<span>Loading redirection hosts...</span>");
                builder.CloseElement();
            }
            else if (redirectionHosts == null || !redirectionHosts.Any())
            {
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "empty-state");
                builder.OpenComponent<RadzenIcon>(12);
                builder.AddAttribute(13, "Icon", "redo");
                builder.AddAttribute(14, "class", "empty-icon");
                builder.CloseComponent();
                builder.AddMarkupContent(15, "<h3>No Redirection Hosts</h3>");
                builder.AddMarkupContent(16, "<p>Create redirection hosts to forward traffic from one domain to another.</p>");
                builder.OpenRegion(17);
                RenderCreateButton(builder, "Create First Redirection");
                builder.CloseRegion();
                builder.CloseElement();
            }
            else
            {
                builder.OpenRegion(20);
                RenderGrid(builder);
                builder.CloseRegion();
            }
        }

        /// <summary>
        /// The grid handles filtering, sorting and paging on the data it is given. With 23 hosts
        /// and a page size of 10 it shows three pages of 10, 10 and 3 rows.
        /// </summary>
        private void RenderGrid(RenderTreeBuilder builder)
        {
            builder.OpenComponent<RadzenDataGrid<RedirectionHostDto>>(0);
            builder.AddAttribute(1, "Data", redirectionHosts);
            builder.AddAttribute(2, "AllowFiltering", true);
            builder.AddAttribute(3, "FilterMode", FilterMode.Advanced);
            builder.AddAttribute(4, "FilterCaseSensitivity", FilterCaseSensitivity.CaseInsensitive);
            builder.AddAttribute(5, "AllowSorting", true);
            builder.AddAttribute(6, "AllowPaging", true);
            builder.AddAttribute(7, "PageSize", 10);
            builder.AddAttribute(8, "PagerHorizontalAlign", HorizontalAlign.Center);
            builder.AddAttribute(9, "Density", Density.Compact);
            builder.AddAttribute(10, "GridLines", DataGridGridLines.Horizontal);
            builder.AddAttribute(11, "class", "redirections-grid");
            builder.AddAttribute(12, "Columns", (RenderFragment)RenderColumns);
            builder.CloseComponent();
        }

        private void RenderColumns(RenderTreeBuilder builder)
        {
            builder.OpenRegion(0);
            // Columns without a Property name get their cell content only from the template. Only
            // "HTTP Code" and "Status" bind to a DTO property, which is what makes those two
            // sortable by value.
            RenderColumn(builder, "Source Domains", "220px", null, sortable: false, filterable: true, null, DomainsTemplate);
            builder.CloseRegion();

            builder.OpenRegion(1);
            RenderColumn(builder, "Redirect To", "250px", null, sortable: false, filterable: true, null, RedirectTemplate);
            builder.CloseRegion();

            builder.OpenRegion(2);
            RenderColumn(builder, "HTTP Code", "100px", "ForwardHttpCode", sortable: true, filterable: true, null, HttpCodeTemplate);
            builder.CloseRegion();

            builder.OpenRegion(3);
            RenderColumn(builder, "SSL", "140px", null, sortable: false, filterable: true, null, SslTemplate);
            builder.CloseRegion();

            builder.OpenRegion(4);
            RenderColumn(builder, "Status", "100px", "Enabled", sortable: true, filterable: true, null, StatusTemplate);
            builder.CloseRegion();

            builder.OpenRegion(5);
            // Actions is the only column that turns off filtering and the only one that sets an
            // alignment, pushing the buttons to the right edge.
            RenderColumn(builder, "Actions", "120px", null, sortable: false, filterable: false, TextAlign.End, ActionsTemplate);
            builder.CloseRegion();
        }

        /// <summary>
        /// Static because it uses nothing from the instance. An attribute whose value would be the
        /// default is left out rather than set, so the grid's own defaults apply: no Property when
        /// null, no TextAlign when unset, and Sortable or Filterable only when false.
        /// </summary>
        private static void RenderColumn(RenderTreeBuilder builder, string title, string width, string? property,
            bool sortable, bool filterable, TextAlign? textAlign, RenderFragment<RedirectionHostDto> template)
        {
            builder.OpenComponent<RadzenDataGridColumn<RedirectionHostDto>>(0);
            // The skipped sequence numbers (1, 4, 5, 6) are allowed because sequence numbers need
            // only increase within a scope, not be contiguous.
            if (property != null)
            {
                builder.AddAttribute(1, "Property", property);
            }
            builder.AddAttribute(2, "Title", title);
            builder.AddAttribute(3, "Width", width);
            if (textAlign.HasValue)
            {
                builder.AddAttribute(4, "TextAlign", textAlign.Value);
            }
            if (!sortable)
            {
                builder.AddAttribute(5, "Sortable", false);
            }
            if (!filterable)
            {
                builder.AddAttribute(6, "Filterable", false);
            }
            builder.AddAttribute(7, "Template", template);
            builder.CloseComponent();
        }

        /// <summary>
        /// Shows at most two domain badges and an overflow count for the rest. With five domains,
        /// the first two appear as badges followed by "+3 more". With two or fewer, no count badge
        /// appears, and with none the cell is an empty div.
        /// </summary>
        private RenderFragment DomainsTemplate(RedirectionHostDto host) => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "domains-cell");
            // Every iteration reuses sequence 2. This is how loops are expected to work in a
            // render tree, since the sequence marks the source position and not the item.
            foreach (var domain in host.DomainNames.Take(2))
            {
                builder.OpenComponent<RadzenBadge>(2);
                builder.AddAttribute(3, "Text", domain);
                builder.AddAttribute(4, "BadgeStyle", BadgeStyle.Secondary);
                builder.AddAttribute(5, "class", "domain-badge");
                builder.CloseComponent();
            }
            // Count() is evaluated here and again for the label, so the domain sequence is
            // enumerated up to three times per render of this cell.
            if (host.DomainNames.Count() > 2)
            {
                builder.OpenComponent<RadzenBadge>(6);
                builder.AddAttribute(7, "Text", $"+{host.DomainNames.Count() - 2} more");
                builder.AddAttribute(8, "BadgeStyle", BadgeStyle.Light);
                builder.AddAttribute(9, "class", "more-badge");
                builder.CloseComponent();
            }
            builder.CloseElement();
        };

        private RenderFragment RedirectTemplate(RedirectionHostDto host) => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "redirect-cell");
            builder.OpenComponent<RadzenIcon>(2);
            builder.AddAttribute(3, "Icon", "arrow_forward");
            builder.AddAttribute(4, "class", "redirect-icon");
            builder.CloseComponent();
            builder.OpenElement(5, "code");
            builder.AddAttribute(6, "class", "redirect-target");
            builder.AddContent(7, host.ForwardScheme);
            builder.AddContent(8, "://");
            builder.AddContent(9, host.ForwardDomainName);
            builder.CloseElement();
            if (host.PreservePath)
            {
                builder.OpenComponent<RadzenBadge>(10);
                builder.AddAttribute(11, "Text", "Path");
                builder.AddAttribute(12, "BadgeStyle", BadgeStyle.Info);
                builder.AddAttribute(13, "class", "path-badge");
                builder.CloseComponent();
            }
            builder.CloseElement();
        };

        private RenderFragment HttpCodeTemplate(RedirectionHostDto host) => builder =>
        {
            builder.OpenComponent<RadzenBadge>(0);
            // The code is rendered as text, while sorting on this column uses the numeric
            // ForwardHttpCode property named in RenderColumns.
            builder.AddAttribute(1, "Text", host.ForwardHttpCode.ToString());
            builder.AddAttribute(2, "BadgeStyle", BadgeStyle.Primary);
            builder.CloseComponent();
        };

        /// <summary>
        /// A host counts as having SSL when CertificateId holds a value. The certificate name comes
        /// from the DTO as is, and the cert-name style truncates it with an ellipsis beyond 100px.
        /// </summary>
        private RenderFragment SslTemplate(RedirectionHostDto host) => builder =>
        {
            if (host.CertificateId.HasValue)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "ssl-cell");
                builder.OpenComponent<RadzenIcon>(2);
                builder.AddAttribute(3, "Icon", "lock");
                builder.AddAttribute(4, "class", "ssl-icon");
                builder.CloseComponent();
                builder.OpenElement(5, "span");
                builder.AddAttribute(6, "class", "cert-name");
                builder.AddContent(7, host.CertificateName);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // Sequence 8 is kept distinct from the certificate branch's 0 to 7, so switching
                // branches replaces the frames.
                builder.AddMarkupContent(8, "<span class=\"text-muted\">No SSL</span>");
            }
        };

        /// <summary>
        /// The two branches use separate sequence ranges, 0 to 2 and 3 to 5, so toggling Enabled
        /// swaps the badge component rather than updating it in place.
        /// </summary>
        private RenderFragment StatusTemplate(RedirectionHostDto host) => builder =>
        {
            if (host.Enabled)
            {
                builder.OpenComponent<RadzenBadge>(0);
                builder.AddAttribute(1, "Text", "Enabled");
                builder.AddAttribute(2, "BadgeStyle", BadgeStyle.Success);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<RadzenBadge>(3);
                builder.AddAttribute(4, "Text", "Disabled");
                builder.AddAttribute(5, "BadgeStyle", BadgeStyle.Secondary);
                builder.CloseComponent();
            }
        };

        /// <summary>
        /// Each row gets its own lambdas capturing that row's host, so Edit and ConfirmDelete
        /// always act on the row that was clicked.
        /// </summary>
        private RenderFragment ActionsTemplate(RedirectionHostDto host) => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "action-buttons");

            builder.OpenComponent<RadzenButton>(2);
            builder.AddAttribute(3, "Icon", "edit");
            builder.AddAttribute(4, "ButtonStyle", ButtonStyle.Info);
            builder.AddAttribute(5, "Variant", Variant.Text);
            builder.AddAttribute(6, "Size", ButtonSize.Small);
            builder.AddAttribute(7, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => Edit(host.Id)));
            // The tooltip changes together with the disabled state, so a viewer hovering the
            // greyed button sees why it is inactive.
            builder.AddAttribute(8, "title", isViewer ? "Viewers cannot edit" : "Edit");
            builder.AddAttribute(9, "Disabled", isViewer);
            builder.CloseComponent();

            builder.OpenComponent<RadzenButton>(10);
            builder.AddAttribute(11, "Icon", "delete");
            builder.AddAttribute(12, "ButtonStyle", ButtonStyle.Danger);
            builder.AddAttribute(13, "Variant", Variant.Text);
            builder.AddAttribute(14, "Size", ButtonSize.Small);
            // ConfirmDelete returns a Task, and the factory awaits it, so the component re-renders
            // after the dialog and delete finish.
            builder.AddAttribute(15, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmDelete(host)));
            builder.AddAttribute(16, "title", isViewer ? "Viewers cannot delete" : "Delete");
            builder.AddAttribute(17, "Disabled", isViewer);
            builder.CloseComponent();

            builder.CloseElement();
        };

        /// <summary>
        /// Raw string literal holding the page's CSS, emitted as markup in BuildRenderTree. The
        /// media query below 768px stacks the header vertically and reduces the container padding.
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

                .redirections-grid {
                    border: none !important;
                }

                .redirections-grid ::deep .rz-data-row {
                    border-bottom: 1px solid rgba(255,255,255,0.05);
                }

                .redirections-grid ::deep .rz-data-row:hover {
                    background: rgba(255,255,255,0.03) !important;
                }

                .redirections-grid ::deep th {
                    background: rgba(0,0,0,0.2) !important;
                    font-weight: 500;
                    font-size: 0.75rem;
                    text-transform: uppercase;
                    letter-spacing: 0.05em;
                    opacity: 0.8;
                }

                .redirections-grid ::deep td {
                    padding: 0.75rem 1rem !important;
                    vertical-align: middle;
                }

                .domains-cell {
                    display: flex;
                    flex-wrap: wrap;
                    gap: 0.25rem;
                }

                .domain-badge {
                    font-size: 0.75rem;
                }

                .more-badge {
                    font-size: 0.7rem;
                    opacity: 0.7;
                }

                .redirect-cell {
                    display: flex;
                    align-items: center;
                    gap: 0.5rem;
                }

                .redirect-icon {
                    opacity: 0.4;
                    font-size: 1rem;
                }

                .redirect-target {
                    font-family: 'JetBrains Mono', 'Fira Code', monospace;
                    font-size: 0.8rem;
                    background: rgba(255, 255, 255, 0.05);
                    padding: 0.2rem 0.4rem;
                    border-radius: 4px;
                }

                .path-badge {
                    font-size: 0.65rem;
                }

                .ssl-cell {
                    display: flex;
                    align-items: center;
                    gap: 0.35rem;
                }

                .ssl-icon {
                    color: #4CAF50;
                    font-size: 1rem;
                }

                .cert-name {
                    font-size: 0.8rem;
                    max-width: 100px;
                    overflow: hidden;
                    text-overflow: ellipsis;
                    white-space: nowrap;
                }

                .action-buttons {
                    display: flex;
                    gap: 0.25rem;
                    justify-content: flex-end;
                }

                .text-muted {
                    opacity: 0.5;
                }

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
        /// Supplies the render mode used by the attribute on this class. Its override always
        /// returns interactive server mode.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer;
        }
    }
}
