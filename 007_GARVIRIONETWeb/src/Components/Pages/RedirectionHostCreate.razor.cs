/*
 * Backs an authorized page that collects a redirection host definition and creates it. On
 * initialization it loads certificates through the certificate client service, turns them into
 * select options, and sets form defaults. HandleSubmit parses the newline-separated domain text
 * and checks it and the target domain. It then builds a CreateRedirectionHostDto from the form
 * model and sends it through the redirection host client service. Success shows a three-second
 * notification and navigates to the redirection-hosts list; any exception is stored in
 * errorMessage and the user stays on the page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Web.Services;
using Radzen;

namespace GARVIRIO.NET.Web.Components.Pages
{
    [Authorize]
    public partial class RedirectionHostCreate : ComponentBase
    {
        [Inject]
        private NotificationService NotificationService { get; set; } = null!;

        [Inject]
        private NavigationManager Navigation { get; set; } = null!;

        [Inject]
        private ICertificateClientService CertificateService { get; set; } = null!;

        [Inject]
        private IRedirectionHostClientService RedirectionHostService { get; set; } = null!;

        private readonly RedirectionFormModel model = new();
        /// <summary>
        /// Raw text of the domain box, one domain per line; it is parsed only on submit.
        /// </summary>
        private string domainNamesText = "";

        private readonly List<SchemeOption> schemeOptions =
        [
            new SchemeOption("http", "http"),
            new SchemeOption("https", "https")
        ];

        private readonly List<HttpCodeOption> httpCodeOptions =
        [
            new HttpCodeOption(301, "301 - Permanent Redirect"),
            new HttpCodeOption(302, "302 - Temporary Redirect"),
            new HttpCodeOption(307, "307 - Temporary (preserve method)"),
            new HttpCodeOption(308, "308 - Permanent (preserve method)")
        ];

        /// <summary>
        /// Built once in OnInitializedAsync and stays empty if the service returns null.
        /// </summary>
        private List<CertificateOption> certificateOptions = [];

        private IEnumerable<CertificateDto>? certificates;
        private bool isSubmitting;
        private string? errorMessage;

        protected override async Task OnInitializedAsync()
        {
            certificates = await CertificateService.GetAllAsync();

            // Option values are certificate ids as strings. Labels show the name plus at most two
            // domains: a certificate named Main with domains a, b and c gives "Main (a, b...)".
            certificateOptions = certificates?.Select(c =>
                new CertificateOption(c.Id.ToString(), $"{c.Name} ({string.Join(", ", c.DomainNames.Take(2))}{(c.DomainNames.Count() > 2 ? "..." : "")})")).ToList() ?? [];

            model.ForwardScheme = "https";
            model.ForwardHttpCode = 301;
            model.PreservePath = true;
            model.BlockExploits = true;
        }

        private async Task HandleSubmit()
        {
            isSubmitting = true;
            errorMessage = null;

            // Validation failures return from inside the try, so the finally block still clears
            // isSubmitting.
            try
            {
                // Parse domain names
                var domainNames = domainNamesText
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToArray();

                // TrimEntries also strips a trailing carriage return, so "a.com\r\nb.com" yields
                // two names. Blank lines were removed, so text made only of newlines counts as no
                // domain.
                if (domainNames.Length == 0)
                {
                    errorMessage = "At least one domain name is required";
                    return;
                }

                if (string.IsNullOrWhiteSpace(model.ForwardDomainName))
                {
                    errorMessage = "Target domain name is required";
                    return;
                }

                // A null or empty CertificateId becomes a null certificate. Otherwise int.Parse
                // runs, and it throws on non-numeric text, which the catch below reports.
                var createDto = new CreateRedirectionHostDto(
                    domainNames,
                    model.ForwardScheme,
                    model.ForwardDomainName,
                    model.ForwardHttpCode,
                    model.PreservePath,
                    model.BlockExploits,
                    model.AdvancedConfig,
                    !string.IsNullOrEmpty(model.CertificateId) ? int.Parse(model.CertificateId) : (int?)null,
                    model.SslForced
                );

                // The notification and navigation run only if CreateAsync completes without
                // throwing.
                await RedirectionHostService.CreateAsync(createDto);
                NotificationService.Notify(new NotificationMessage
                {
                    Severity = NotificationSeverity.Success,
                    Summary = "Created",
                    Detail = "Redirection host created successfully",
                    Duration = 3000
                });
                Navigation.NavigateTo("/redirection-hosts");
            }
            catch (Exception ex)
            {
                // Catches every exception, including parse and service errors; no navigation
                // happens, so the form input remains for another attempt.
                errorMessage = $"Failed to create redirection host: {ex.Message}";
            }
            finally
            {
                // Re-enables submission on every path, including the early validation returns.
                isSubmitting = false;
            }
        }

        private void Cancel()
        {
            // Returns to the list without calling either service.
            Navigation.NavigateTo("/redirection-hosts");
        }

        /// <summary>
        /// Mutable form state for the page. CertificateId is a string because select values are the
        /// string ids built in OnInitializedAsync.
        /// </summary>
        private sealed class RedirectionFormModel
        {
            public string ForwardScheme { get; set; } = "https";
            public string ForwardDomainName { get; set; } = "";
            public int ForwardHttpCode { get; set; } = 301;
            public bool PreservePath { get; set; } = true;
            public bool BlockExploits { get; set; } = true;
            public string? AdvancedConfig { get; set; }
            public string? CertificateId { get; set; }
            public bool SslForced { get; set; }
        }

        private sealed class SchemeOption
        {
            public SchemeOption(string value, string label) { Value = value; Label = label; }
            public string Value { get; set; }
            public string Label { get; set; }
        }

        private sealed class HttpCodeOption
        {
            public HttpCodeOption(int value, string label) { Value = value; Label = label; }
            public int Value { get; set; }
            public string Label { get; set; }
        }

        /// <summary>
        /// Value holds the certificate id as text; HandleSubmit converts it back with int.Parse.
        /// </summary>
        private sealed class CertificateOption
        {
            public CertificateOption(string value, string label) { Value = value; Label = label; }
            public string Value { get; set; }
            public string Label { get; set; }
        }
    }
}
