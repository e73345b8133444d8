/*
 * Forwards a certificate request of type "letsencrypt" from this node to another cluster node over
 * HTTP and returns the certificate that node reports back. The target's IP address and API port
 * are looked up in the ClusterInstances table by instance ID. The request is posted as JSON under
 * a 180-second cancellation, and the response body is deserialized into a Certificate. Every
 * failure path, whether an unknown node, a non-success status, a timeout or any other exception,
 * is logged and turned into a null result, so callers test for null rather than catching
 * exceptions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace GARVIRIO.NET.Infrastructure.Services;

public class ClusterHttpClientService : IClusterHttpClientService
{
    private readonly ApplicationDbContext _context;
    private readonly ILogger<ClusterHttpClientService> _logger;
    private readonly HttpClient _httpClient;

    public ClusterHttpClientService(
        ApplicationDbContext context,
        ILogger<ClusterHttpClientService> logger,
        IHttpClientFactory httpClientFactory)
    {
        _context = context;
        _logger = logger;
        // The named client "ClusterNode" is created once per service instance and reused for every
        // forwarded request.
        _httpClient = httpClientFactory.CreateClient("ClusterNode");
    }

    public async Task<Certificate?> ForwardCertificateRequestAsync(
        string targetNodeId,
        string certificateName,
        string[] domainNames,
        string acmeEmail,
        bool isAutoRenew,
        int userId,
        string? externalRef = null)
    {
        try
        {
            // Find the target node
            var targetNode = await _context.ClusterInstances
                .FirstOrDefaultAsync(i => i.InstanceId == targetNodeId);

            // An unknown instance ID ends here, before any network call is made.
            if (targetNode == null)
            {
                _logger.LogError("Target node {NodeId} not found in cluster", targetNodeId);
                return null;
            }

            // Build the target URL
            var targetUrl = $"http://{targetNode.IpAddress}:{targetNode.ApiPort}/api/certificates";

            // Create request payload
            var payload = new
            {
                Name = certificateName,
                Type = "letsencrypt",
                DomainNames = domainNames,
                AcmeEmail = acmeEmail,
                IsAutoRenew = isAutoRenew,
                ExternalRef = externalRef
            };

            // The anonymous-type properties serialize under their declared PascalCase names,
            // because default serializer options are used.
            var content = new StringContent(
                JsonSerializer.Serialize(payload),
                Encoding.UTF8,
                "application/json");

            _logger.LogInformation(
                "Forwarding certificate request to primary node {NodeId} at {Url}",
                targetNodeId,
                targetUrl);

            // Send request to target node with 180s timeout
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(180));
            // The token covers only this POST; the body reads below run without it.
            var response = await _httpClient.PostAsync(targetUrl, content, cts.Token);

            // On a non-success status the body is read only to put the remote error text into the
            // log.
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError(
                    "Certificate request forwarding failed with status {Status}: {Error}",
                    response.StatusCode,
                    error);
                return null;
            }

            // Parse the certificate response
            var responseContent = await response.Content.ReadAsStringAsync();
            // Case-insensitive matching lets camelCase keys from the remote node, such as "id",
            // bind to properties like Certificate.Id.
            var jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            // A JSON body of null yields a null certificate. The log line below tolerates it
            // through the null-conditional access, and it is returned as is.
            var certificate = JsonSerializer.Deserialize<Certificate>(responseContent, jsonOptions);

            _logger.LogInformation(
                "Certificate request forwarded successfully to {NodeId}, certificate ID: {CertId}",
                targetNodeId,
                certificate?.Id);

            return certificate;
        }
        catch (TaskCanceledException ex)
        {
            // Cancellation by the 180-second token surfaces as TaskCanceledException, so it is
            // reported apart from other failures.
            _logger.LogError(ex, "Certificate request forwarding timed out after 180 seconds");
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed to forward certificate request to node {NodeId}",
                targetNodeId);
            return null;
        }
    }
}
