/*
 * Code-behind for a Blazor page that creates a proxy host from a form. On initialization it loads
 * certificates, access lists and client CA certificates and turns them into id/label dropdown
 * options, sets the forward defaults and prefills the certificate email from the current user. On
 * submit, HandleSubmit reads one domain per line, optionally creates a Let's Encrypt certificate
 * first and uses its id, then builds a CreateProxyHostDto from the form model. If the API accepts
 * the host, it shows a success notification and returns to the proxy host list; otherwise it sets
 * errorMessage.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Web.Services;
using Radzen;

namespace GARVIRIO.NET.Web.Components.Pages;

[Authorize]
[Route("/proxy-hosts/create")]
public partial class ProxyHostCreate : ComponentBase
{
    [Inject]
    private NotificationService NotificationService { get; set; } = null!;
    
    [Inject]
    private IUserClientService UserService { get; set; } = null!;
    
    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private IAccessListClientService AccessListService { get; set; } = null!;

    [Inject]
    private IClientCaCertificateClientService ClientCaService { get; set; } = null!;
    
    [Inject]
    private ICertificateClientService CertificateService { get; set; } = null!;
    
    [Inject]
    private IProxyHostService ProxyHostService { get; set; } = null!;

    /// <summary>
    /// Filled by LoadCurrentUser; its Email becomes the default ACME email for a new certificate.
    /// </summary>
    private UserDto? currentUser;
    /// <summary>
    /// Starts true and is cleared at the end of OnInitializedAsync, after every lookup has
    /// finished.
    /// </summary>
    private bool isLoading = true;
    private readonly ProxyHostFormModel model = new();
    /// <summary>
    /// Raw textarea text with one domain per line; HandleSubmit splits it into the DomainNames
    /// array.
    /// </summary>
    private string domainNamesText = "";
    private IEnumerable<CertificateDto>? certificates;
    private IEnumerable<AccessListDto>? accessLists;
    private List<DropdownOption> schemeOptions = new();
    private List<DropdownOption> certificateOptions = new();
    /// <summary>
    /// Filled directly in OnInitializedAsync rather than in BuildDropdownOptions, which leaves this
    /// list untouched.
    /// </summary>
    private List<DropdownOption> clientCaOptions = new();
    private List<DropdownOption> accessListOptions = new();
    /// <summary>
    /// Candidate values for SslVerifyClient; the model's default "off" is the first entry.
    /// </summary>
    private static readonly string[] VerifyModes = ["off", "on", "optional", "optional_no_ca"];
    /// <summary>
    /// Value is the routing mode name and Label is display text; the model's default "BestLatency"
    /// matches the second entry.
    /// </summary>
    private readonly List<DropdownOption> torRoutingModes = new()
    {
        new("RoundRobin", "Round Robin"),
        new("BestLatency", "Best Latency (Recommended)"),
        new("LeastConnections", "Least Connections"),
        new("Random", "Random")
    };
    /// <summary>
    /// Set at the start of HandleSubmit and reset in its finally block, so it clears on every exit
    /// path.
    /// </summary>
    private bool isSubmitting = false;
    private bool showAdvanced = false;
    private string? errorMessage;
    /// <summary>
    /// When true, HandleSubmit creates a certificate and disregards model.CertificateId.
    /// </summary>
    private bool requestNewCertificate = false;
    private string? newCertificateName;
    private string? newCertificateEmail;
    private bool newCertificateAutoRenew = true;

    /// <summary>
    /// The certificate and access list fetches must finish before BuildDropdownOptions, which reads
    /// those fields to build the options.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        isLoading = true;

        certificates = await CertificateService.GetAllAsync();
        accessLists = await AccessListService.GetAllAsync();
        var clientCas = await ClientCaService.GetAllAsync();

        // A null result leaves clientCaOptions empty, so the dropdown shows no choices.
        if (clientCas is not null)
        {
            foreach (var ca in clientCas)
            {
                // The id is stored as a string because option values are strings; HandleSubmit
                // parses it back with int.Parse.
                clientCaOptions.Add(new DropdownOption(ca.Id.ToString(), ca.Name));
            }
        }

        BuildDropdownOptions();
        model.ForwardScheme = "http";
        model.ForwardPort = 80;
        model.BlockExploits = true;
        model.AllowWebsocketUpgrade = true;

        // Runs last; LoadCurrentUser swallows its own errors, so a failed user lookup still lets
        // isLoading clear.
        await LoadCurrentUser();

        isLoading = false;
    }

    /// <summary>
    /// Assigns new lists instead of appending, so a second call cannot duplicate entries. A
    /// certificate named Main with domains a.com and b.com gets the label "Main (a.com, b.com)".
    /// </summary>
    private void BuildDropdownOptions()
    {
        schemeOptions =
        [
            new("http", "HTTP"),
            new("https", "HTTPS")
        ];

        certificateOptions = [];
        if (certificates is not null)
        {
            foreach (var c in certificates)
            {
                certificateOptions.Add(new DropdownOption(c.Id.ToString(), $"{c.Name} ({string.Join(", ", c.DomainNames)})"));
            }
        }

        accessListOptions = [];
        if (accessLists is not null)
        {
            foreach (var a in accessLists)
            {
                accessListOptions.Add(new DropdownOption(a.Id.ToString(), a.Name));
            }
        }
    }

    /// <summary>
    /// Any exception is swallowed, so the page still loads; currentUser stays null and the
    /// certificate email stays empty for the user to fill in.
    /// </summary>
    private async Task LoadCurrentUser()
    {
        try
        {
            currentUser = await UserService.GetCurrentUserAsync();
            if (currentUser is not null)
            {
                newCertificateEmail = currentUser.Email;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clearing the chosen certificate means that switching the toggle back off leaves no existing
    /// certificate selected, rather than the earlier one.
    /// </summary>
    private void OnRequestNewCertificateChanged()
    {
        if (requestNewCertificate)
        {
            model.CertificateId = null;
        }
        StateHasChanged();
    }

    private async Task HandleSubmit()
    {
        isSubmitting = true;
        errorMessage = null;

        try
        {
            // Splitting on '\n' with TrimEntries also removes the '\r' from Windows line endings.
            // For example, "a.com\r\n\r\n b.com " gives ["a.com", "b.com"]. Duplicates are kept.
            var domainNames = domainNamesText
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToArray();

            if (domainNames.Length == 0)
            {
                errorMessage = "At least one domain name is required";
                // Returning inside the try still runs the finally block, so isSubmitting is reset.
                return;
            }

            int? certificateId = null;

            if (requestNewCertificate)
            {
                if (string.IsNullOrWhiteSpace(newCertificateEmail))
                {
                    errorMessage = "Email address is required for Let's Encrypt certificate";
                    return;
                }

                // With no name given and domains ["a.com", "b.com"], the name becomes "Certificate
                // for a.com".
                var certName = string.IsNullOrWhiteSpace(newCertificateName) 
                    ? $"Certificate for {domainNames[0]}" 
                    : newCertificateName;

                // The PEM fields are null because the provider is letsencrypt, so no certificate
                // material is uploaded.
                var createCertDto = new CreateCertificateDto(
                    Name: certName,
                    Provider: "letsencrypt",
                    DomainNames: domainNames,
                    AcmeEmail: newCertificateEmail,
                    IsAutoRenew: newCertificateAutoRenew,
                    CertificatePem: null,
                    CertificateKeyPem: null,
                    IntermediatePem: null
                );

                // The certificate is created before the proxy host exists; a later failure in this
                // method does not delete it.
                var certResult = await CertificateService.CreateAsync(createCertDto);

                if (certResult is not null)
                {
                    certificateId = certResult.Id;
                }
                else
                {
                    errorMessage = "Failed to create SSL certificate";
                    return;
                }
            }
            else if (!string.IsNullOrEmpty(model.CertificateId))
            {
                // The value comes from an option built with Id.ToString(), so it parses back to
                // the same id.
                certificateId = int.Parse(model.CertificateId);
            }

            // Null or empty means no access list was chosen, which is sent as a null id.
            var accessListId = !string.IsNullOrEmpty(model.AccessListId)
                ? int.Parse(model.AccessListId)
                : (int?)null;

            // Each custom value is sent as null unless its Use… or MaintenanceMode toggle is on.
            // Values typed before a toggle was turned off therefore don't reach the API. Tor and
            // Step CA fields are sent as they stand.
            var dto = new CreateProxyHostDto(
                DomainNames: domainNames,
                ForwardScheme: model.ForwardScheme,
                ForwardHost: model.ForwardHost,
                ForwardPort: model.ForwardPort,
                CachingEnabled: model.CachingEnabled,
                BlockExploits: model.BlockExploits,
                AllowWebsocketUpgrade: model.AllowWebsocketUpgrade,
                Http2Support: model.Http2Support,
                HstsEnabled: model.HstsEnabled,
                HstsSubdomains: model.HstsSubdomains,
                AdvancedConfig: model.AdvancedConfig,
                CertificateId: certificateId,
                SslForced: model.SslForced,
                ClientCaCertificateId: !string.IsNullOrEmpty(model.ClientCaCertificateId)
                    ? int.Parse(model.ClientCaCertificateId)
                    : (int?)null,
                SslVerifyClient: model.SslVerifyClient,
                AccessListId: accessListId,
                TrafficGateEnabled: model.TrafficGateEnabled,
                UseCustomRateLimit: model.UseCustomRateLimit,
                CustomRequestsPerMinute: model.UseCustomRateLimit ? model.CustomRequestsPerMinute : null,
                CustomWindowSizeSeconds: model.UseCustomRateLimit ? model.CustomWindowSizeSeconds : null,
                CustomWhitelistIps: model.UseCustomRateLimit ? model.CustomWhitelistIps : null,
                IsStepCaProxy: model.IsStepCaProxy,
                StepCaBackendPort: model.StepCaBackendPort,
                MaintenanceMode: model.MaintenanceMode,
                MaintenanceMessage: model.MaintenanceMode ? model.MaintenanceMessage : null,
                MaintenanceEstimatedEnd: model.MaintenanceMode ? model.MaintenanceEstimatedEnd : null,
                UseCustomMaxBodySize: model.UseCustomMaxBodySize,
                CustomMaxBodySizeMB: model.UseCustomMaxBodySize ? model.CustomMaxBodySizeMB : null,
                UseCustomTimeouts: model.UseCustomTimeouts,
                CustomConnectTimeoutSeconds: model.UseCustomTimeouts ? model.CustomConnectTimeoutSeconds : null,
                CustomSendTimeoutSeconds: model.UseCustomTimeouts ? model.CustomSendTimeoutSeconds : null,
                CustomReadTimeoutSeconds: model.UseCustomTimeouts ? model.CustomReadTimeoutSeconds : null,
                EnableBlazorWasmOptimization: model.EnableBlazorWasmOptimization,
                EnableBlazorServerOptimization: model.EnableBlazorServerOptimization,
                DisableResponseBuffering: model.DisableResponseBuffering,
                EnableFileDownloadOptimization: model.EnableFileDownloadOptimization,
                TorHiddenServiceEnabled: model.TorHiddenServiceEnabled,
                TorOnionAddress: model.TorOnionAddress,
                TorHiddenServicePort: model.TorHiddenServicePort,
                TorOutboundEnabled: model.TorOutboundEnabled,
                TorRoutingMode: model.TorRoutingMode,
                TorCircuitCount: model.TorCircuitCount
            );

            // CreateAsync answers null when the API refuses the host (a domain another host serves,
            // for example); that skips the notification and navigation, as an exception does.
            if (await ProxyHostService.CreateAsync(dto) == null)
            {
                // Setting errorMessage and returning keeps the user on the form with the entered
                // values intact.
                errorMessage = "Failed to create proxy host: the API returned an error. Check the API logs.";
                return;
            }
            
            // The detail names only the first domain; Duration is in milliseconds, so the message
            // shows for three seconds.
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Success,
                Summary = "Created",
                Detail = $"Proxy host for {domainNames[0]} created successfully",
                Duration = 3000
            });

            // Navigation happens only after a non-null result from CreateAsync.
            Navigation.NavigateTo("/proxy-hosts");
        }
        catch (Exception ex)
        {
            // Catches any exception thrown in the try, including a FormatException from int.Parse,
            // and shows its message in the form.
            errorMessage = $"Failed to create proxy host: {ex.Message}";
        }
        finally
        {
            isSubmitting = false;
        }
    }

    /// <summary>
    /// Returns to the list without saving anything, including any new-certificate input.
    /// </summary>
    private void Cancel()
    {
        Navigation.NavigateTo("/proxy-hosts");
    }

    /// <summary>
    /// Form state bound to the page. The ids are strings because dropdown option values are
    /// strings; HandleSubmit converts them to nullable ints.
    /// </summary>
    private sealed class ProxyHostFormModel
    {
        public string ForwardScheme { get; set; } = "http";
        public string ForwardHost { get; set; } = "";
        public int ForwardPort { get; set; } = 80;
        public bool CachingEnabled { get; set; }
        public bool BlockExploits { get; set; } = true;
        public bool AllowWebsocketUpgrade { get; set; } = true;
        public bool Http2Support { get; set; }
        public bool HstsEnabled { get; set; }
        public bool HstsSubdomains { get; set; }
        public string? AdvancedConfig { get; set; }
        public string? CertificateId { get; set; }
        public string? ClientCaCertificateId { get; set; }
        public bool SslForced { get; set; }
        /// <summary>
        /// Defaults to "off", the first value in VerifyModes.
        /// </summary>
        public string SslVerifyClient { get; set; } = "off";
        public string? AccessListId { get; set; }
        public bool TrafficGateEnabled { get; set; }
        public bool MaintenanceMode { get; set; }
        public string? MaintenanceMessage { get; set; }
        public DateTime? MaintenanceEstimatedEnd { get; set; }
        public bool UseCustomRateLimit { get; set; }
        /// <summary>
        /// The custom rate limit fields are only sent when UseCustomRateLimit is true.
        /// </summary>
        public int? CustomRequestsPerMinute { get; set; }
        public int? CustomWindowSizeSeconds { get; set; }
        public string? CustomWhitelistIps { get; set; }
        public bool IsStepCaProxy { get; set; }
        /// <summary>
        /// Defaults to 443 and is sent whether or not IsStepCaProxy is set.
        /// </summary>
        public int StepCaBackendPort { get; set; } = 443;
        public bool UseCustomMaxBodySize { get; set; }
        public int? CustomMaxBodySizeMB { get; set; }
        public bool UseCustomTimeouts { get; set; }
        public int? CustomConnectTimeoutSeconds { get; set; }
        public int? CustomSendTimeoutSeconds { get; set; }
        public int? CustomReadTimeoutSeconds { get; set; }
        public bool EnableBlazorWasmOptimization { get; set; }
        public bool EnableBlazorServerOptimization { get; set; }
        public bool DisableResponseBuffering { get; set; }
        public bool EnableFileDownloadOptimization { get; set; }
        public bool TorHiddenServiceEnabled { get; set; }
        /// <summary>
        /// Unlike its neighbours, this property is init-only.
        /// </summary>
        public string? TorOnionAddress { get; init; }
        public int TorHiddenServicePort { get; set; } = 80;
        public bool TorOutboundEnabled { get; set; }
        /// <summary>
        /// Must match a Value in torRoutingModes for the dropdown to show it selected.
        /// </summary>
        public string TorRoutingMode { get; set; } = "BestLatency";
        public int TorCircuitCount { get; set; } = 3;
    }

    /// <summary>
    /// Value is the string the dropdown binds to the model; Label is the text shown to the user.
    /// </summary>
    private sealed class DropdownOption
    {
        public string Value { get; set; }
        public string Label { get; set; }

        public DropdownOption(string value, string label)
        {
            Value = value;
            Label = label;
        }
    }
}
