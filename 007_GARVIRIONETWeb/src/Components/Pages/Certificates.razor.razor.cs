/*
 * Hand-written render tree for the same Certificates component. It draws a header with two
 * buttons, then a card that shows a spinner, an empty state or a Radzen data grid depending on
 * isLoading and certificates, and finally a style block. Each grid column gets a per-row
 * RenderFragment from a template method, which reads the shared isViewer and renewingIds state.
 * The cascaded authentication state read by CheckViewerRole is declared here. A nested attribute
 * sets the interactive server render mode so the click handlers work. Sequence numbers are literal
 * constants per source position, and Blazor's diffing depends on them staying stable.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Web.Services;
using Radzen;
using Radzen.Blazor;

namespace GARVIRIO.NET.Web.Components.Pages;

[InteractiveServerRenderMode]
public partial class Certificates
{
    /// <summary>
    /// Raw CSS emitted as markup at the end of every render. The colour classes are used by
    /// ExpiryTemplate, and the muted class by the N/A and Manual labels.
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

            .header-actions {
                display: flex;
                gap: 0.5rem;
                align-items: center;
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
            .cert-grid {
                border: none !important;
            }

            .cert-grid ::deep .rz-data-row {
                border-bottom: 1px solid rgba(255,255,255,0.05);
            }

            .cert-grid ::deep .rz-data-row:hover {
                background: rgba(255,255,255,0.03) !important;
            }

            .cert-grid ::deep th {
                background: rgba(0,0,0,0.2) !important;
                font-weight: 500;
                font-size: 0.75rem;
                text-transform: uppercase;
                letter-spacing: 0.05em;
                opacity: 0.8;
            }

            .cert-grid ::deep td {
                padding: 0.75rem 1rem !important;
                vertical-align: middle;
            }

            /* Certificate name */
            .cert-name {
                display: flex;
                align-items: center;
                gap: 0.5rem;
                font-weight: 500;
            }

            /* Domain badges */
            .domain-cell {
                display: flex;
                flex-wrap: wrap;
                gap: 0.25rem;
            }

            .domain-badge {
                font-family: 'Consolas', 'Monaco', monospace;
                font-size: 0.75rem;
            }

            /* Expiry cell */
            .expiry-cell {
                display: flex;
                flex-direction: column;
                gap: 0.25rem;
            }

            .expiry-days {
                font-size: 0.7rem;
                opacity: 0.7;
            }

            /* Auto-renew */
            .auto-renew-enabled {
                display: flex;
                align-items: center;
                gap: 0.25rem;
                color: #4CAF50;
                font-size: 0.8rem;
            }

            .text-success { color: #4CAF50 !important; }
            .text-info { color: #00BCD4 !important; }
            .text-warning { color: #FF9800 !important; }
            .text-danger { color: #f44336 !important; }
            .text-muted { opacity: 0.5; }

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
    /// Sequence numbers here run 0 to 25 and are unique within this method. Each nested
    /// RenderFragment starts its own numbering at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // PageTitle takes its text through a ChildContent fragment, which sets the browser tab
        // title.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "SSL Certificates - SolmeRex")));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-container");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-header");
        // Static header markup is emitted as a single markup frame because it never changes
        // between renders.
        builder.AddMarkupContent(6, "<div class=\"page-title\"><h2>SSL Certificates</h2>\n<p class=\"text-muted\">Manage your SSL/TLS certificates</p></div>");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "header-actions");

        builder.OpenComponent<RadzenButton>(9);
        builder.AddAttribute(10, "Text", "Manage Providers");
        builder.AddAttribute(11, "Icon", "shield");
        builder.AddAttribute(12, "ButtonStyle", ButtonStyle.Light);
        builder.AddAttribute(13, "Variant", Variant.Flat);
        // Creating the callback with this as receiver makes the component re-render after the
        // handler runs.
        builder.AddAttribute(14, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToProviders));
        builder.CloseComponent();

        builder.OpenComponent<RadzenButton>(15);
        builder.AddAttribute(16, "Text", "Add Certificate");
        builder.AddAttribute(17, "Icon", "add");
        builder.AddAttribute(18, "ButtonStyle", ButtonStyle.Primary);
        builder.AddAttribute(19, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, CreateNewCertificate));
        // Viewers see the add button disabled, and the tooltip explains why instead of the normal
        // label.
        builder.AddAttribute(20, "Disabled", isViewer);
        builder.AddAttribute(21, "title", isViewer ? "Viewers cannot add certificates" : "Add a new certificate");
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<RadzenCard>(22);
        builder.AddAttribute(23, "class", "data-card");
        // Passing the method as a fragment means it is re-evaluated against the current state on
        // each render.
        builder.AddAttribute(24, "ChildContent", (RenderFragment)RenderCardContent);
        builder.CloseComponent();

        builder.CloseElement();

        builder.AddMarkupContent(25, PageStyles);
    }

    private void RenderCardContent(RenderTreeBuilder builder)
    {
        // The three states are exclusive and checked in this order. During a reload isLoading is
        // true, so the spinner shows even though certificates still holds the old list.
        if (isLoading)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "loading-container");
            builder.OpenComponent<RadzenProgressBarCircular>(2);
            builder.AddAttribute(3, "ShowValue", false);
            builder.AddAttribute(4, "Mode", ProgressBarMode.Indeterminate);
            builder.AddAttribute(5, "Size", ProgressBarCircularSize.Medium);
            builder.CloseComponent();
            builder.AddMarkupContent(6, "<span>Loading certificates...</span>");
            builder.CloseElement();
        }
        else if (certificates == null || !certificates.Any())
        {
            // This branch covers both a null list and an empty list.
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "empty-state");
            builder.OpenComponent<RadzenIcon>(9);
            builder.AddAttribute(10, "Icon", "verified_user");
            builder.AddAttribute(11, "class", "empty-icon");
            builder.CloseComponent();
            builder.AddMarkupContent(12, "<h3>No Certificates</h3>\n<p>You haven't configured any SSL certificates yet.</p>");
            builder.OpenComponent<RadzenButton>(13);
            builder.AddAttribute(14, "Text", "Add Your First Certificate");
            builder.AddAttribute(15, "Icon", "add");
            builder.AddAttribute(16, "ButtonStyle", ButtonStyle.Primary);
            builder.AddAttribute(17, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, CreateNewCertificate));
            builder.AddAttribute(18, "Disabled", isViewer);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            // The grid is bound straight to the loaded list, with simple case-insensitive
            // filtering, sorting, and paging.
            builder.OpenComponent<RadzenDataGrid<CertificateDto>>(19);
            builder.AddAttribute(20, "Data", certificates);
            builder.AddAttribute(21, "AllowFiltering", true);
            builder.AddAttribute(22, "FilterMode", FilterMode.Simple);
            builder.AddAttribute(23, "FilterCaseSensitivity", FilterCaseSensitivity.CaseInsensitive);
            builder.AddAttribute(24, "AllowSorting", true);
            builder.AddAttribute(25, "AllowPaging", true);
            // For example, 23 certificates page as 10, 10 and 3.
            builder.AddAttribute(26, "PageSize", 10);
            builder.AddAttribute(27, "PagerHorizontalAlign", HorizontalAlign.Center);
            builder.AddAttribute(28, "Density", Density.Compact);
            builder.AddAttribute(29, "GridLines", DataGridGridLines.None);
            builder.AddAttribute(30, "class", "cert-grid");
            // The columns are supplied as a fragment built by RenderColumns.
            builder.AddAttribute(31, "Columns", (RenderFragment)RenderColumns);
            builder.CloseComponent();
        }
    }

    private void RenderColumns(RenderTreeBuilder builder)
    {
        // This column sets no Property. Its content comes entirely from DomainNamesTemplate.
        builder.OpenComponent<RadzenDataGridColumn<CertificateDto>>(0);
        builder.AddAttribute(1, "Title", "Domain Names");
        builder.AddAttribute(2, "Width", "320px");
        builder.AddAttribute(3, "Template", (RenderFragment<CertificateDto>)DomainNamesTemplate);
        builder.CloseComponent();

        builder.OpenComponent<RadzenDataGridColumn<CertificateDto>>(4);
        // Sorting and filtering on this column use the raw Provider string, such as letsencrypt,
        // not the badge label shown.
        builder.AddAttribute(5, "Property", "Provider");
        builder.AddAttribute(6, "Title", "Provider");
        builder.AddAttribute(7, "Width", "140px");
        builder.AddAttribute(8, "Template", (RenderFragment<CertificateDto>)ProviderTemplate);
        builder.CloseComponent();

        builder.OpenComponent<RadzenDataGridColumn<CertificateDto>>(9);
        builder.AddAttribute(10, "Title", "Expires");
        builder.AddAttribute(11, "Width", "160px");
        builder.AddAttribute(12, "Template", (RenderFragment<CertificateDto>)ExpiryTemplate);
        builder.CloseComponent();

        builder.OpenComponent<RadzenDataGridColumn<CertificateDto>>(13);
        builder.AddAttribute(14, "Title", "Renewal");
        builder.AddAttribute(15, "Width", "110px");
        builder.AddAttribute(16, "TextAlign", TextAlign.Center);
        builder.AddAttribute(17, "Template", (RenderFragment<CertificateDto>)RenewalTemplate);
        builder.CloseComponent();

        builder.OpenComponent<RadzenDataGridColumn<CertificateDto>>(18);
        builder.AddAttribute(19, "Title", "Actions");
        builder.AddAttribute(20, "Width", "160px");
        builder.AddAttribute(21, "TextAlign", TextAlign.End);
        builder.AddAttribute(22, "Sortable", false);
        builder.AddAttribute(23, "Filterable", false);
        builder.AddAttribute(24, "Template", (RenderFragment<CertificateDto>)ActionsTemplate);
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows at most three domain badges, followed by a "+N" overflow badge. For example, five
    /// domains show three badges plus "+2".
    /// </summary>
    private RenderFragment DomainNamesTemplate(CertificateDto cert) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "domain-cell");
        foreach (var domain in cert.DomainNames.Take(3))
        {
            // The loop reuses sequence numbers 2 to 5 on each pass, which Blazor allows for
            // repeated content inside loops.
            builder.OpenComponent<RadzenBadge>(2);
            builder.AddAttribute(3, "Text", domain);
            builder.AddAttribute(4, "BadgeStyle", BadgeStyle.Secondary);
            builder.AddAttribute(5, "class", "domain-badge");
            builder.CloseComponent();
        }

        // DomainNames is enumerated a second time here to get the full count. With three or fewer
        // domains, no overflow badge is added.
        var domainCount = cert.DomainNames.Count();
        if (domainCount > 3)
        {
            builder.OpenComponent<RadzenBadge>(6);
            builder.AddAttribute(7, "Text", $"+{domainCount - 3}");
            builder.AddAttribute(8, "BadgeStyle", BadgeStyle.Light);
            builder.CloseComponent();
        }
        builder.CloseElement();
    };

    private RenderFragment ProviderTemplate(CertificateDto cert) => builder =>
    {
        // The comparison is an exact, case-sensitive string match. Any other value, including null
        // or different casing, falls through to the Custom badge.
        if (cert.Provider == "letsencrypt")
        {
            builder.OpenComponent<RadzenBadge>(0);
            builder.AddAttribute(1, "Text", "Let's Encrypt");
            builder.AddAttribute(2, "BadgeStyle", BadgeStyle.Success);
            builder.CloseComponent();
        }
        else if (cert.Provider == "valravik")
        {
            builder.OpenComponent<RadzenBadge>(3);
            builder.AddAttribute(4, "Text", "ValraVik");
            builder.AddAttribute(5, "BadgeStyle", BadgeStyle.Warning);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<RadzenBadge>(6);
            builder.AddAttribute(7, "Text", "Custom");
            builder.AddAttribute(8, "BadgeStyle", BadgeStyle.Info);
            builder.CloseComponent();
        }
    };

    private RenderFragment ExpiryTemplate(CertificateDto cert) => builder =>
    {
        if (cert.ExpiresAt.HasValue)
        {
            // DateTime subtraction ignores Kind, so ExpiresAt is treated as UTC. TimeSpan.Days
            // truncates toward zero, so 6 days 23 hours gives 6. Expired by 12 hours gives 0, and
            // expired by 3 days gives -3.
            var daysLeft = (cert.ExpiresAt.Value - DateTime.UtcNow).Days;
            BadgeStyle badgeStyle;
            string daysClass;
            // Thresholds: under 7 days is danger, 7 to 29 is warning, 30 or more is success. For
            // example, 30 gives success and 29 gives warning. Zero and negative values land in
            // danger.
            if (daysLeft < 7)
            {
                badgeStyle = BadgeStyle.Danger;
                daysClass = "text-danger";
            }
            else if (daysLeft < 30)
            {
                badgeStyle = BadgeStyle.Warning;
                daysClass = "text-warning";
            }
            else
            {
                badgeStyle = BadgeStyle.Success;
                // No extra class for healthy certificates, so the day count keeps only the
                // expiry-days styling.
                daysClass = string.Empty;
            }

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "expiry-cell");
            builder.OpenComponent<RadzenBadge>(2);
            // The MMM pattern gives the month name in the current culture, for example "Mar 05,
            // 2030" under an English culture.
            builder.AddAttribute(3, "Text", cert.ExpiresAt.Value.ToString("MMM dd, yyyy"));
            builder.AddAttribute(4, "BadgeStyle", badgeStyle);
            builder.CloseComponent();
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "expiry-days " + daysClass);
            // The integer is rendered as text, so an expired certificate shows a negative count
            // such as "-3 days".
            builder.AddContent(7, daysLeft);
            builder.AddMarkupContent(8, " days");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // A certificate with no ExpiresAt value shows N/A and no day count.
            builder.AddMarkupContent(9, "<span class=\"text-muted\">N/A</span>");
        }
    };

    private RenderFragment RenewalTemplate(CertificateDto cert) => builder =>
    {
        // The Auto label is shown only when IsAutoRenew is true. Everything else reads Manual.
        if (cert.IsAutoRenew)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "auto-renew-enabled");
            builder.OpenComponent<RadzenIcon>(2);
            builder.AddAttribute(3, "Icon", "autorenew");
            builder.CloseComponent();
            builder.AddMarkupContent(4, "<span>Auto</span>");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(5, "<span class=\"text-muted\">Manual</span>");
        }
    };

    private RenderFragment ActionsTemplate(CertificateDto cert) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "action-buttons");

        // The renew button appears only for the letsencrypt and valravik providers. Every other
        // provider, shown as Custom, gets only edit and delete.
        if (cert.Provider == "letsencrypt" || cert.Provider == "valravik")
        {
            builder.OpenComponent<RadzenButton>(2);
            builder.AddAttribute(3, "Icon", "refresh");
            builder.AddAttribute(4, "ButtonStyle", ButtonStyle.Success);
            builder.AddAttribute(5, "Variant", Variant.Text);
            builder.AddAttribute(6, "Size", ButtonSize.Small);
            // The lambda captures this row's cert, so each row's button renews its own
            // certificate.
            builder.AddAttribute(7, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => RenewCertificate(cert)));
            builder.AddAttribute(8, "title", isViewer ? "Viewers cannot renew" : "Renew");
            // Disabled while this certificate's renewal is in flight or for viewers.
            // RenewCertificate re-renders right after adding the id, so the button greys out at
            // once.
            builder.AddAttribute(9, "Disabled", renewingIds.Contains(cert.Id) || isViewer);
            builder.CloseComponent();
        }

        builder.OpenComponent<RadzenButton>(10);
        builder.AddAttribute(11, "Icon", "edit");
        builder.AddAttribute(12, "ButtonStyle", ButtonStyle.Info);
        builder.AddAttribute(13, "Variant", Variant.Text);
        builder.AddAttribute(14, "Size", ButtonSize.Small);
        // Edit only navigates to the edit route with this row's id.
        builder.AddAttribute(15, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditCertificate(cert.Id)));
        builder.AddAttribute(16, "title", isViewer ? "Viewers cannot edit" : "Edit");
        builder.AddAttribute(17, "Disabled", isViewer);
        builder.CloseComponent();

        builder.OpenComponent<RadzenButton>(18);
        builder.AddAttribute(19, "Icon", "delete");
        builder.AddAttribute(20, "ButtonStyle", ButtonStyle.Danger);
        builder.AddAttribute(21, "Variant", Variant.Text);
        builder.AddAttribute(22, "Size", ButtonSize.Small);
        // Delete goes through the confirmation dialog first. The actual delete happens only after
        // the user confirms.
        builder.AddAttribute(23, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmDelete(cert)));
        builder.AddAttribute(24, "title", isViewer ? "Viewers cannot delete" : "Delete");
        builder.AddAttribute(25, "Disabled", isViewer);
        builder.CloseComponent();

        builder.CloseElement();
    };

    private void NavigateToProviders()
    {
        // Navigates to the providers management route; this is the header's Manage Providers
        // button handler.
        Navigation.NavigateTo("/certificates/providers");
    }

    /// <summary>
    /// Supplied by an ancestor that cascades authentication state. It is null when none does, and
    /// is read only by CheckViewerRole.
    /// </summary>
    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    /// <summary>
    /// Subclass of RenderModeAttribute applied to this class. It returns InteractiveServer, so the
    /// page runs over a server circuit and its click callbacks fire.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer;
    }
}
