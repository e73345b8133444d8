using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Exceptions;
using GARVIRIO.NET.Core.Interfaces;

namespace GARVIRIO.NET.Infrastructure.Services;

public class NginxConfigService : INginxConfigService
{
    private readonly IConfiguration configuration;
    private readonly IRateLimitService rateLimitService;
    private readonly INginxSettingsService nginxSettingsService;
    private readonly IDistributedLockService lockService;
    private readonly ILogger<NginxConfigService> logger;
    private readonly string configPath;
    private readonly string certPath;
    private readonly string accessListsPath;
    private readonly Dictionary<string, byte[]?> pendingOriginals = new(StringComparer.Ordinal);
    private readonly object journalLock = new();

    public NginxConfigService(
        IConfiguration configuration,
        IRateLimitService rateLimitService,
        INginxSettingsService nginxSettingsService,
        IDistributedLockService lockService,
        ILogger<NginxConfigService> logger)
    {
        this.configuration = configuration;
        this.rateLimitService = rateLimitService;
        this.nginxSettingsService = nginxSettingsService;
        this.lockService = lockService;
        this.logger = logger;
        configPath = configuration["Nginx:ConfigPath"] ?? "/etc/nginx/conf.d";
        certPath = configuration["Nginx:CertPath"] ?? "/etc/letsencrypt/live";
        accessListsPath = configuration["Nginx:AccessListsPath"] ?? "/etc/nginx/access-lists";
    }

    public async Task GenerateProxyHostConfigAsync(ProxyHost proxyHost)
    {
        // Refuse to (re)generate the config of a quarantined host;
        // its config stays set aside until the quarantine marker is removed.
        var quarantineMarker = Path.Combine(configPath, $"proxy-host-{proxyHost.Id}.conf.quarantined");
        if (File.Exists(quarantineMarker))
        {
            logger.LogWarning("proxy-host-{Id} is quarantined — skipping regeneration; fix the underlying host and delete the .quarantined file to re-enable (#8)", proxyHost.Id);
            return;
        }

        await using var lockHandle = await lockService.AcquireLockAsync($"nginx-config-proxy-{proxyHost.Id}", TimeSpan.FromSeconds(30));
        if (lockHandle == null || !lockHandle.IsAcquired)
        {
            logger.LogWarning("Failed to acquire lock for proxy host config generation (ID: {ProxyHostId})", proxyHost.Id);
            throw new InvalidOperationException("Unable to acquire lock for proxy host config generation");
        }

        var config = new StringBuilder();
        var configFile = Path.Combine(configPath, $"proxy-host-{proxyHost.Id}.conf");

        // A disabled host gets no config; remove a stale one
        // rather than leaving it serving traffic.
        if (!proxyHost.Enabled)
        {
            if (File.Exists(configFile))
            {
                DeleteConfigFile(configFile);
                logger.LogInformation("proxy-host-{Id} is disabled — removed its nginx config (#25)", proxyHost.Id);
            }
            return;
        }

        // HTTP server
        config.AppendLine("# HTTP Server");
        config.AppendLine("server {");
        config.AppendLine("    listen 80;");
        // Tor forwards the host's hidden service here with its onion address as Host.
        config.AppendLine($"    server_name {string.Join(" ", proxyHost.DomainNames.Append(proxyHost.TorOnionAddress).OfType<string>())};");
        config.AppendLine();
        // The ACME HTTP-01 challenge location precedes the SSL redirect so that
        // the verifier can fetch the token over plain HTTP.
        // `allow all;` and `auth_basic off;` keep an access list on
        // this host from blocking certificate issuance and renewal.
        config.AppendLine("    # Let's Encrypt ACME challenge (takes priority over SSL redirect)");
        config.AppendLine("    location ^~ /.well-known/acme-challenge/ {");
        config.AppendLine("        # garvirio-net#24: an access list on this server must not block HTTP-01 issuance");
        config.AppendLine("        allow all;");
        config.AppendLine("        auth_basic off;");
        config.AppendLine("        root /var/www/html;");
        config.AppendLine("        try_files $uri =404;");
        config.AppendLine("    }");
        config.AppendLine();

        // Force SSL redirect on HTTP (after ACME challenge location).
        // Without a certificate there is nothing to redirect to, so the
        // proxy body is served over HTTP instead.
        if (proxyHost.SslForced && proxyHost.CertificateId.HasValue)
        {
            config.AppendLine("    # Redirect HTTP to HTTPS (except ACME challenges above)");
            config.AppendLine("    location / {");
            config.AppendLine("        return 301 https://$host$request_uri;");
            config.AppendLine("    }");
        }
        else
        {
            await AppendProxyConfigurationAsync(config, proxyHost);
        }

        config.AppendLine("}");
        config.AppendLine();

        // HTTPS server - only generate if certificate is assigned
        if (proxyHost.CertificateId.HasValue)
        {
            config.AppendLine("# HTTPS Server");
            config.AppendLine("server {");

            config.AppendLine(proxyHost.Http2Support ? "    listen 443 ssl http2;" : "    listen 443 ssl;");

            config.AppendLine($"    server_name {string.Join(" ", proxyHost.DomainNames)};");
            config.AppendLine();
            config.AppendLine($"    ssl_certificate {certPath}/garvirio-{proxyHost.CertificateId}/fullchain.pem;");
            config.AppendLine($"    ssl_certificate_key {certPath}/garvirio-{proxyHost.CertificateId}/privkey.pem;");
            config.AppendLine();

            // mTLS: verify client certificates against the configured CA.
            if (proxyHost.ClientCaCertificateId.HasValue
                && !string.Equals(proxyHost.SslVerifyClient, "off", StringComparison.OrdinalIgnoreCase))
            {
                config.AppendLine($"    ssl_verify_client {proxyHost.SslVerifyClient};");
                config.AppendLine($"    ssl_client_certificate {certPath}/cacerts/ca-{proxyHost.ClientCaCertificateId.Value}.pem;");
            }

            if (proxyHost.HstsEnabled)
            {
                var hstsValue = proxyHost.HstsSubdomains
                    ? "max-age=31536000; includeSubDomains"
                    : "max-age=31536000";
                config.AppendLine($"    add_header Strict-Transport-Security \"{hstsValue}\" always;");
            }
            config.AppendLine();

            await AppendProxyConfigurationAsync(config, proxyHost);

            config.AppendLine("}");
        }

        await WriteConfigFileAsync(configFile, config.ToString());
    }

    private async Task AppendProxyConfigurationAsync(StringBuilder config, ProxyHost proxyHost)
    {
        // Rate Limiting
        var rateLimitSettings = await rateLimitService.GetSettingsAsync();
        if (rateLimitSettings?.IsEnabled == true || (proxyHost.UseCustomRateLimit && proxyHost.CustomRequestsPerMinute.HasValue))
        {
            var ratePerMinute = proxyHost.UseCustomRateLimit && proxyHost.CustomRequestsPerMinute.HasValue
                ? proxyHost.CustomRequestsPerMinute.Value
                : rateLimitSettings!.DefaultRequestsPerMinute;
            // Per-host zone if custom, otherwise global zone (auto-generated in rate-limit-zones.conf)
            var rateLimitZone = proxyHost.UseCustomRateLimit && proxyHost.CustomRequestsPerMinute.HasValue
                ? $"garvirio_ratelimit_host_{proxyHost.Id}"
                : "garvirio_global_ratelimit";
            
            // Burst allows short spikes above the rate limit without delay (e.g., login sequences)
            var burstSize = Math.Max(10, ratePerMinute / 5); // 20% of rate limit, minimum 10
            
            config.AppendLine("    # Rate Limiting");
            config.AppendLine($"    limit_req zone={rateLimitZone} burst={burstSize} nodelay;");
            
            // Add IP whitelist support - bypass rate limiting for whitelisted IPs
            var whitelistIps = new List<string>();
            if (!string.IsNullOrEmpty(rateLimitSettings?.WhitelistIps))
            {
                whitelistIps.AddRange(rateLimitSettings.WhitelistIps.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            }
            if (!string.IsNullOrEmpty(proxyHost.CustomWhitelistIps))
            {
                whitelistIps.AddRange(proxyHost.CustomWhitelistIps.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            }
            
            if (whitelistIps.Distinct().Any())
            {
                // geo is allowed only at http level, where nginx includes this file: it goes once above the servers.
                var geo = new StringBuilder();
                geo.AppendLine("# IP whitelist (bypass rate limiting for these IPs)");
                geo.AppendLine($"geo $ratelimit_bypass_{proxyHost.Id} {{");
                geo.AppendLine("    default 1;"); // Default: apply rate limit
                foreach (var ip in whitelistIps.Distinct())
                {
                    geo.AppendLine($"    {ip.Trim()} 0;"); // Whitelisted: bypass
                }
                geo.AppendLine("}");
                if (!config.ToString().Contains(geo.ToString())) config.Insert(0, geo.AppendLine().ToString());
                config.AppendLine();
                config.AppendLine("    # Only apply rate limit if not whitelisted (an empty zone key is never limited)");
                config.AppendLine($"    if ($ratelimit_bypass_{proxyHost.Id} = 0) {{");
                config.AppendLine("        set $ratelimit_key \"\";"); // The key the zones in rate-limit-zones.conf read
                config.AppendLine("    }");
            }
            
            config.AppendLine();
        }

        if (proxyHost.BlockExploits)
        {
            config.AppendLine("    # Block exploits");
            config.AppendLine("    include /etc/nginx/snippets/block-exploits.conf;");
            config.AppendLine();
        }

        var nginxSettings = await nginxSettingsService.GetSettingsAsync();
        var disableAutoLocations = proxyHost.DisableAutoGeneratedLocations ?? nginxSettings.DefaultDisableAutoGeneratedLocations;

        var maxBodySizeMB = proxyHost.UseCustomMaxBodySize && proxyHost.CustomMaxBodySizeMB.HasValue
            ? proxyHost.CustomMaxBodySizeMB.Value
            : nginxSettings.DefaultMaxBodySizeMB;

        config.AppendLine("    # Max Body Size");
        config.AppendLine($"    client_max_body_size {maxBodySizeMB}M;");
        config.AppendLine();

        int connectTimeout;
        int sendTimeout;
        int readTimeout;
        if (proxyHost.UseCustomTimeouts)
        {
            // Custom timeouts fall back to the global defaults where not set
            connectTimeout = proxyHost.CustomConnectTimeoutSeconds ?? nginxSettings.DefaultConnectTimeoutSeconds;
            sendTimeout = proxyHost.CustomSendTimeoutSeconds ?? nginxSettings.DefaultSendTimeoutSeconds;
            readTimeout = proxyHost.CustomReadTimeoutSeconds ?? nginxSettings.DefaultReadTimeoutSeconds;
        }
        else
        {
            connectTimeout = nginxSettings.DefaultConnectTimeoutSeconds;
            sendTimeout = nginxSettings.DefaultSendTimeoutSeconds;
            readTimeout = nginxSettings.DefaultReadTimeoutSeconds;
        }

        config.AppendLine("    # Proxy Timeouts");
        config.AppendLine($"    proxy_connect_timeout {connectTimeout}s;");
        config.AppendLine($"    proxy_send_timeout {sendTimeout}s;");
        config.AppendLine($"    proxy_read_timeout {readTimeout}s;");
        config.AppendLine($"    send_timeout {sendTimeout}s;");
        config.AppendLine();

        // Request buffering: when off, nginx forwards the request body to the
        // backend as it arrives instead of reading it fully first, which suits
        // streaming and large uploads. client_max_body_size still applies.
        config.AppendLine("    # Proxy Buffering (request)");
        if (proxyHost.EnableRequestBuffering)
        {
            // Buffered mode: nginx reads the entire request body before forwarding
            config.AppendLine("    proxy_request_buffering on;  # Buffers uploads before forwarding");
            var clientBodyBufferKB = proxyHost.ClientBodyBufferSizeKB ?? 256;
            config.AppendLine($"    client_body_buffer_size {clientBodyBufferKB}k;");
            config.AppendLine("    client_body_temp_path /var/cache/nginx/client_temp;");
        }
        else
        {
            // Streaming mode: body forwarded to upstream as it arrives
            config.AppendLine("    proxy_request_buffering off;  # Streaming uploads (WebSocket, SSE, large uploads)");
        }

        config.AppendLine();

        // File Download Optimization - Disable gzip for downloadable files (preserves Content-Length for range requests)
        if (proxyHost.EnableFileDownloadOptimization)
        {
            config.AppendLine("    # File Download Optimization (gzip disabled to preserve Content-Length for range requests)");
            config.AppendLine("    gzip off;");
            config.AppendLine();
        }

        // Error Pages - Serve custom branded pages from /etc/nginx/error-pages
        config.AppendLine("    # Custom Error Pages");
        config.AppendLine("    limit_req_status 429;  # Return 429 for rate limit (instead of default 503)");
        config.AppendLine("    error_page 429 /error-pages/429.html;");
        config.AppendLine("    error_page 502 /error-pages/502.html;");
        config.AppendLine("    error_page 503 /error-pages/503.html;");
        config.AppendLine("    error_page 504 /error-pages/504.html;");
        config.AppendLine();
        config.AppendLine("    location ^~ /error-pages/ {");
        config.AppendLine("        internal;");
        config.AppendLine($"        alias {configuration["Nginx:ErrorPagesPath"] ?? "/etc/nginx/error-pages"}/;");
        config.AppendLine("    }");
        config.AppendLine();

        if (proxyHost.CachingEnabled)
        {
            config.AppendLine("    # Caching");
            config.AppendLine("    proxy_cache garvirio_cache;");
            config.AppendLine("    proxy_cache_valid 200 30m;");
            config.AppendLine();
        }

        // Get access list configuration if assigned
        if (proxyHost.AccessListId.HasValue)
        {
            config.AppendLine($"    include {AccessListConfFile(proxyHost.AccessListId.Value)};");
            config.AppendLine();
        }

        // Step-CA proxy routes
        if (proxyHost.IsStepCaProxy)
        {
            config.AppendLine("    # Step-CA API Endpoints");
            config.AppendLine("    location ~ ^/(health|roots?|provisioners|sign|renew|revoke|ssh|federation) {");
            config.AppendLine($"        proxy_pass {proxyHost.ForwardScheme}://{proxyHost.ForwardHost}:{proxyHost.StepCaBackendPort};");
            config.AppendLine($"        proxy_ssl_verify off;");
            AppendCommonProxyHeaders(config, proxyHost);
            config.AppendLine("    }");
            config.AppendLine();
            
            config.AppendLine("    # Step-CA ACME endpoints");
            config.AppendLine("    location /acme/ {");
            config.AppendLine($"        proxy_pass {proxyHost.ForwardScheme}://{proxyHost.ForwardHost}:{proxyHost.StepCaBackendPort}/acme/;");
            config.AppendLine($"        proxy_ssl_verify off;");
            AppendCommonProxyHeaders(config, proxyHost);
            config.AppendLine("    }");
            config.AppendLine();
        }

        var hasFrameworkLocation = proxyHost.Locations.Any(l => l.Path.Equals("/_framework/", StringComparison.OrdinalIgnoreCase) || l.Path.Equals("/_framework", StringComparison.OrdinalIgnoreCase) || l.Path.StartsWith("/_framework/", StringComparison.OrdinalIgnoreCase));

        // Blazor WASM optimized location blocks (skipped when a custom location covers the path)
        if (proxyHost.EnableBlazorWasmOptimization && !proxyHost.TrafficGateEnabled && !hasFrameworkLocation && !disableAutoLocations)
        {
            config.AppendLine("    # Blazor WASM Framework Files (optimized for large .wasm downloads)");
            config.AppendLine("    location /_framework/ {");
            config.AppendLine($"        proxy_pass {proxyHost.ForwardScheme}://{proxyHost.ForwardHost}:{proxyHost.ForwardPort};");
            AppendAuthorizationStrip(config, proxyHost);
            config.AppendLine("        proxy_set_header Host $host;");
            config.AppendLine("        proxy_set_header X-Real-IP $remote_addr;");
            config.AppendLine("        proxy_set_header X-Forwarded-For $proxy_add_x_forwarded_for;");
            config.AppendLine("        proxy_set_header X-Forwarded-Proto $scheme;");
            config.AppendLine("        proxy_http_version 1.1;");
            config.AppendLine();
            config.AppendLine("        # Response buffering REQUIRED for large WASM files (prevents connection reset)");
            config.AppendLine("        proxy_buffering on;");
            config.AppendLine("        proxy_buffer_size 32k;");
            config.AppendLine("        proxy_buffers 16 32k;");
            config.AppendLine("        proxy_busy_buffers_size 64k;");
            config.AppendLine("        proxy_max_temp_file_size 1024m;");
            config.AppendLine();
            config.AppendLine("        # Long-term caching for fingerprinted WASM assets");
            config.AppendLine("        proxy_cache garvirio_cache;");
            config.AppendLine("        proxy_cache_valid 200 1y;");
            config.AppendLine("        add_header Cache-Control \"public, max-age=31536000, immutable\";");
            if (proxyHost.AllowWebsocketUpgrade)
            {
                config.AppendLine("        proxy_set_header Upgrade $http_upgrade;");
                config.AppendLine("        proxy_set_header Connection $connection_upgrade;");
            }
            config.AppendLine("    }");
            config.AppendLine();
        }

        var hasContentLocation = proxyHost.Locations.Any(l => l.Path.Equals("/_content/", StringComparison.OrdinalIgnoreCase) || l.Path.Equals("/_content", StringComparison.OrdinalIgnoreCase) || l.Path.StartsWith("/_content/", StringComparison.OrdinalIgnoreCase));

        // Blazor RCL static assets (CSS, fonts, JS from Razor Class Library packages)
        if (proxyHost.EnableBlazorWasmOptimization && !proxyHost.TrafficGateEnabled && !hasContentLocation && !disableAutoLocations)
        {
            config.AppendLine("    # Blazor RCL Static Assets (CSS, fonts, JS from Razor Class Libraries)");
            config.AppendLine("    location /_content/ {");
            config.AppendLine($"        proxy_pass {proxyHost.ForwardScheme}://{proxyHost.ForwardHost}:{proxyHost.ForwardPort};");
            AppendAuthorizationStrip(config, proxyHost);
            config.AppendLine("        proxy_set_header Host $host;");
            config.AppendLine("        proxy_set_header X-Real-IP $remote_addr;");
            config.AppendLine("        proxy_set_header X-Forwarded-For $proxy_add_x_forwarded_for;");
            config.AppendLine("        proxy_set_header X-Forwarded-Proto $scheme;");
            config.AppendLine("        proxy_http_version 1.1;");
            config.AppendLine();
            config.AppendLine("        # Response buffering REQUIRED for large static files (prevents connection reset)");
            config.AppendLine("        proxy_buffering on;");
            config.AppendLine("        proxy_buffer_size 32k;");
            config.AppendLine("        proxy_buffers 16 32k;");
            config.AppendLine("        proxy_busy_buffers_size 64k;");
            config.AppendLine("        proxy_max_temp_file_size 1024m;");
            config.AppendLine();
            config.AppendLine("        # Cache RCL static assets (CSS, fonts change only on deployment)");
            config.AppendLine("        proxy_cache garvirio_cache;");
            config.AppendLine("        proxy_cache_valid 200 1y;");
            config.AppendLine("        add_header Cache-Control \"public, max-age=86400\";");
            if (proxyHost.AllowWebsocketUpgrade)
            {
                config.AppendLine("        proxy_set_header Upgrade $http_upgrade;");
                config.AppendLine("        proxy_set_header Connection $connection_upgrade;");
            }
            config.AppendLine("    }");
            config.AppendLine();
        }

        // Blazor Server SignalR circuit - MUST be WebSocket compatible
        if (proxyHost.EnableBlazorServerOptimization && !proxyHost.TrafficGateEnabled && !disableAutoLocations)
        {
            config.AppendLine("    # Blazor Server SignalR Circuit (WebSocket required, cache disabled)");
            config.AppendLine("    location /_blazor {");
            config.AppendLine($"        proxy_pass {proxyHost.ForwardScheme}://{proxyHost.ForwardHost}:{proxyHost.ForwardPort};");
            AppendAuthorizationStrip(config, proxyHost);
            config.AppendLine("        proxy_set_header Host $host;");
            config.AppendLine("        proxy_set_header X-Real-IP $remote_addr;");
            config.AppendLine("        proxy_set_header X-Forwarded-For $proxy_add_x_forwarded_for;");
            config.AppendLine("        proxy_set_header X-Forwarded-Proto $scheme;");
            config.AppendLine("        proxy_http_version 1.1;");
            config.AppendLine("        proxy_set_header Upgrade $http_upgrade;");
            config.AppendLine("        proxy_set_header Connection $connection_upgrade;");
            config.AppendLine("        proxy_buffering off;");
            config.AppendLine("        proxy_cache off;");
            config.AppendLine("        proxy_read_timeout 3600s;");
            config.AppendLine("        proxy_send_timeout 3600s;");
            config.AppendLine("    }");
            config.AppendLine();

            // Blazor Server framework files — skip when Blazor WASM optimization is also active,
            // because its /_framework/ location already handles this path
            if (!hasFrameworkLocation && !proxyHost.EnableBlazorWasmOptimization)
            {
                config.AppendLine("    # Blazor Server Framework Files (moderate caching for non-fingerprinted assets)");
                config.AppendLine("    location /_framework/ {");
                config.AppendLine($"        proxy_pass {proxyHost.ForwardScheme}://{proxyHost.ForwardHost}:{proxyHost.ForwardPort};");
                AppendAuthorizationStrip(config, proxyHost);
                config.AppendLine("        proxy_set_header Host $host;");
                config.AppendLine("        proxy_set_header X-Real-IP $remote_addr;");
                config.AppendLine("        proxy_set_header X-Forwarded-For $proxy_add_x_forwarded_for;");
                config.AppendLine("        proxy_set_header X-Forwarded-Proto $scheme;");
                config.AppendLine("        proxy_http_version 1.1;");
                config.AppendLine();
                config.AppendLine("        # Response buffering for static file downloads");
                config.AppendLine("        proxy_buffering on;");
                config.AppendLine("        proxy_buffer_size 32k;");
                config.AppendLine("        proxy_buffers 16 32k;");
                config.AppendLine("        proxy_busy_buffers_size 64k;");
                config.AppendLine("        proxy_max_temp_file_size 1024m;");
                config.AppendLine();
                config.AppendLine("        # Moderate caching (Blazor Server assets are not content-hashed)");
                config.AppendLine("        proxy_cache garvirio_cache;");
                config.AppendLine("        proxy_cache_valid 200 7d;");
                config.AppendLine("        add_header Cache-Control \"public, max-age=86400\";");
                config.AppendLine("    }");
                config.AppendLine();
            }

            // Blazor Server RCL static assets — skip when Blazor WASM optimization is also active
            if (!hasContentLocation && !proxyHost.EnableBlazorWasmOptimization)
            {
                config.AppendLine("    # Blazor Server RCL Static Assets (CSS, fonts, JS from Razor Class Libraries)");
                config.AppendLine("    location /_content/ {");
                config.AppendLine($"        proxy_pass {proxyHost.ForwardScheme}://{proxyHost.ForwardHost}:{proxyHost.ForwardPort};");
                AppendAuthorizationStrip(config, proxyHost);
                config.AppendLine("        proxy_set_header Host $host;");
                config.AppendLine("        proxy_set_header X-Real-IP $remote_addr;");
                config.AppendLine("        proxy_set_header X-Forwarded-For $proxy_add_x_forwarded_for;");
                config.AppendLine("        proxy_set_header X-Forwarded-Proto $scheme;");
                config.AppendLine("        proxy_http_version 1.1;");
                config.AppendLine();
                config.AppendLine("        # Response buffering for static file downloads");
                config.AppendLine("        proxy_buffering on;");
                config.AppendLine("        proxy_buffer_size 32k;");
                config.AppendLine("        proxy_buffers 16 32k;");
                config.AppendLine("        proxy_busy_buffers_size 64k;");
                config.AppendLine("        proxy_max_temp_file_size 1024m;");
                config.AppendLine();
                config.AppendLine("        # Moderate caching for RCL static assets");
                config.AppendLine("        proxy_cache garvirio_cache;");
                config.AppendLine("        proxy_cache_valid 200 7d;");
                config.AppendLine("        add_header Cache-Control \"public, max-age=86400\";");
                config.AppendLine("    }");
                config.AppendLine();
            }
        }

        if (proxyHost.Locations.Any())
        {
            foreach (var location in proxyHost.Locations)
            {
                config.AppendLine($"    location {location.Path} {{");
                if (proxyHost.TrafficGateEnabled)
                {
                    config.AppendLine($"        proxy_pass http://localhost:5002;");
                }
                else
                {
                    config.AppendLine($"        proxy_pass {location.ForwardScheme}://{location.ForwardHost}:{location.ForwardPort};");
                }
                AppendCommonProxyHeaders(config, proxyHost);
                if (!string.IsNullOrWhiteSpace(location.AdvancedConfig))
                {
                    config.AppendLine($"        {location.AdvancedConfig}");
                }
                config.AppendLine("    }");
                config.AppendLine();
            }

            var hasRootLocation = proxyHost.Locations.Any(l => l.Path == "/" || l.Path == "~ /");
            if (!hasRootLocation && !disableAutoLocations)
            {
                config.AppendLine("    # Default location - routes unmatched paths to main backend");
                config.AppendLine("    location / {");
                if (proxyHost.TrafficGateEnabled)
                {
                    config.AppendLine($"        proxy_pass http://localhost:5002;");
                }
                else
                {
                    config.AppendLine($"        proxy_pass {proxyHost.ForwardScheme}://{proxyHost.ForwardHost}:{proxyHost.ForwardPort};");
                }
                AppendCommonProxyHeaders(config, proxyHost);
                config.AppendLine("    }");
                config.AppendLine();
            }
        }
        else if (!disableAutoLocations)
        {
            config.AppendLine("    location / {");
            if (proxyHost.TrafficGateEnabled)
            {
                config.AppendLine($"        proxy_pass http://localhost:5002;");
            }
            else
            {
                config.AppendLine($"        proxy_pass {proxyHost.ForwardScheme}://{proxyHost.ForwardHost}:{proxyHost.ForwardPort};");
            }
            AppendCommonProxyHeaders(config, proxyHost);
            config.AppendLine("    }");
        }

        // Add advanced configuration for this host (custom per-host config only)
        if (!string.IsNullOrWhiteSpace(proxyHost.AdvancedConfig))
        {
            config.AppendLine();
            config.AppendLine("    # Advanced Configuration");
            config.AppendLine($"    {proxyHost.AdvancedConfig}");
        }
    }

    // Strip Authorization header when PassAuth is off
    private static void AppendAuthorizationStrip(StringBuilder config, ProxyHost proxyHost)
    {
        if (proxyHost.AccessList is { PassAuth: false })
        {
            config.AppendLine("        proxy_set_header Authorization \"\";");
        }
    }

    private static void AppendCommonProxyHeaders(StringBuilder config, ProxyHost proxyHost)
    {
        AppendAuthorizationStrip(config, proxyHost);
        config.AppendLine("        proxy_set_header Host $host;");
        config.AppendLine("        proxy_set_header X-Real-IP $remote_addr;");
        config.AppendLine("        proxy_set_header X-Forwarded-For $proxy_add_x_forwarded_for;");
        config.AppendLine("        proxy_set_header X-Forwarded-Proto $scheme;");
        config.AppendLine("        proxy_set_header X-Forwarded-Host $host;");
        config.AppendLine("        proxy_set_header X-Forwarded-Port $server_port;");
        config.AppendLine("        proxy_set_header X-Client-Verify $ssl_client_verify;");
        config.AppendLine("        proxy_set_header X-Client-Cert $ssl_client_escaped_cert;");
        config.AppendLine("        proxy_set_header X-Client-DN $ssl_client_s_dn;");
        config.AppendLine("        proxy_set_header X-Client-I-DN $ssl_client_i_dn;");
        config.AppendLine("        proxy_http_version 1.1;");

        // File download optimization: large response buffers, no caching and
        // long timeouts for big downloads.
        if (proxyHost.EnableFileDownloadOptimization)
        {
            config.AppendLine("        proxy_buffering on;");
            config.AppendLine("        proxy_buffer_size 32k;");
            config.AppendLine("        proxy_buffers 16 256k;");
            config.AppendLine("        proxy_busy_buffers_size 2m;");
            config.AppendLine("        proxy_max_temp_file_size 1024m;");
            config.AppendLine("        proxy_ignore_headers X-Accel-Buffering;");
            config.AppendLine("        proxy_cache off;");
            config.AppendLine("        proxy_intercept_errors off;");
            config.AppendLine("        send_timeout 3600s;");
            // The upgrade block below sets both timeouts for websocket and traffic-gate hosts.
            if (!proxyHost.AllowWebsocketUpgrade && !proxyHost.TrafficGateEnabled)
            {
                config.AppendLine("        proxy_read_timeout 3600s;");
                config.AppendLine("        proxy_send_timeout 3600s;");
            }
        }
        else if (proxyHost.DisableResponseBuffering || proxyHost.AllowWebsocketUpgrade || proxyHost.TrafficGateEnabled)
        {
            config.AppendLine("        proxy_buffering off;");
            config.AppendLine("        proxy_ignore_headers X-Accel-Buffering;");
        }
        else
        {
            // HTTP buffering explicitly - proxy_buffers 16 256k gives 4 MB total buffer.
            // proxy_ignore_headers X-Accel-Buffering prevents the backend from bypassing the buffer.
            config.AppendLine("        proxy_buffering on;");
            config.AppendLine("        proxy_buffer_size 32k;");
            config.AppendLine("        proxy_buffers 16 256k;");
            config.AppendLine("        proxy_busy_buffers_size 2m;");
            config.AppendLine("        proxy_max_temp_file_size 1024m;");
            config.AppendLine("        proxy_ignore_headers X-Accel-Buffering;");
        }

        if (proxyHost.AllowWebsocketUpgrade || proxyHost.TrafficGateEnabled)
        {
            config.AppendLine("        proxy_set_header Upgrade $http_upgrade;");
            config.AppendLine("        proxy_set_header Connection $connection_upgrade;");
            config.AppendLine("        proxy_cache_bypass $http_upgrade;");
            var readTimeout = proxyHost.UseCustomTimeouts && proxyHost.CustomReadTimeoutSeconds.HasValue
                ? proxyHost.CustomReadTimeoutSeconds.Value
                : 3600;
            var sendTimeout = proxyHost.UseCustomTimeouts && proxyHost.CustomSendTimeoutSeconds.HasValue
                ? proxyHost.CustomSendTimeoutSeconds.Value
                : 3600;
            config.AppendLine($"        proxy_read_timeout {readTimeout}s;");
            config.AppendLine($"        proxy_send_timeout {sendTimeout}s;");
        }
    }

    public async Task GenerateRedirectionHostConfigAsync(RedirectionHost redirectionHost)
    {
        await using var lockHandle = await lockService.AcquireLockAsync($"nginx-config-redirection-{redirectionHost.Id}", TimeSpan.FromSeconds(30));
        if (lockHandle == null || !lockHandle.IsAcquired)
        {
            logger.LogWarning("Failed to acquire lock for redirection host config generation (ID: {RedirectionHostId})", redirectionHost.Id);
            throw new InvalidOperationException("Unable to acquire lock for redirection host config generation");
        }

        var config = new StringBuilder();
        var configFile = Path.Combine(configPath, $"redirection-host-{redirectionHost.Id}.conf");

        // As for a proxy host, a disabled one gets no config; a stale one is removed.
        if (!redirectionHost.Enabled)
        {
            DeleteConfigFile(configFile);
            return;
        }

        config.AppendLine("server {");
        config.AppendLine("    listen 80;");
        config.AppendLine($"    server_name {string.Join(" ", redirectionHost.DomainNames)};");
        config.AppendLine();
        config.AppendLine("    # Let's Encrypt ACME challenge");
        config.AppendLine("    location /.well-known/acme-challenge/ {");
        config.AppendLine("        root /var/www/html;");
        config.AppendLine("        try_files $uri =404;");
        config.AppendLine("    }");
        config.AppendLine();

        if (redirectionHost.BlockExploits)
        {
            config.AppendLine("    include /etc/nginx/snippets/block-exploits.conf;");
        }

        // Build destination URL
        var destination = redirectionHost.PreservePath
            ? $"$request_uri"
            : string.Empty;
        
        // Inside a location, so that the ACME challenge location above is matched first.
        config.AppendLine("    location / {");
        config.AppendLine($"        return {redirectionHost.ForwardHttpCode} {redirectionHost.ForwardScheme}://{redirectionHost.ForwardDomainName}{destination};");
        config.AppendLine("    }");

        if (!string.IsNullOrWhiteSpace(redirectionHost.AdvancedConfig))
        {
            config.AppendLine();
            config.AppendLine($"    {redirectionHost.AdvancedConfig}");
        }

        config.AppendLine("}");

        await WriteConfigFileAsync(configFile, config.ToString());
    }

    public async Task GenerateDeadHostConfigAsync(DeadHost deadHost)
    {
        await using var lockHandle = await lockService.AcquireLockAsync($"nginx-config-dead-{deadHost.Id}", TimeSpan.FromSeconds(30));
        if (lockHandle == null || !lockHandle.IsAcquired)
        {
            logger.LogWarning("Failed to acquire lock for dead host config generation (ID: {DeadHostId})", deadHost.Id);
            throw new InvalidOperationException("Unable to acquire lock for dead host config generation");
        }

        var config = new StringBuilder();
        var configFile = Path.Combine(configPath, $"dead-host-{deadHost.Id}.conf");

        // As for a proxy host, a disabled one gets no config; a stale one is removed.
        if (!deadHost.Enabled)
        {
            DeleteConfigFile(configFile);
            return;
        }

        config.AppendLine("server {");
        config.AppendLine("    listen 80;");
        if (deadHost.CertificateId.HasValue)
        {
            config.AppendLine("    listen 443 ssl;");
        }
        config.AppendLine($"    server_name {string.Join(" ", deadHost.DomainNames)};");
        config.AppendLine();
        config.AppendLine("    # Let's Encrypt ACME challenge");
        config.AppendLine("    location /.well-known/acme-challenge/ {");
        config.AppendLine("        root /var/www/html;");
        config.AppendLine("        try_files $uri =404;");
        config.AppendLine("    }");
        config.AppendLine();

        if (deadHost.CertificateId.HasValue)
        {
            config.AppendLine($"    ssl_certificate {certPath}/garvirio-{deadHost.CertificateId}/fullchain.pem;");
            config.AppendLine($"    ssl_certificate_key {certPath}/garvirio-{deadHost.CertificateId}/privkey.pem;");
            config.AppendLine();
        }

        // The custom 404 page answers, as proxy hosts answer with their custom 5xx pages.
        config.AppendLine("    error_page 404 /error-pages/404.html;");
        config.AppendLine("    location ^~ /error-pages/ {");
        config.AppendLine("        internal;");
        config.AppendLine($"        alias {configuration["Nginx:ErrorPagesPath"] ?? "/etc/nginx/error-pages"}/;");
        config.AppendLine("    }");
        config.AppendLine("    location / {");
        config.AppendLine("        return 404;");
        config.AppendLine("    }");
        config.AppendLine("}");

        await WriteConfigFileAsync(configFile, config.ToString());
    }

    public async Task GenerateStreamConfigAsync(StreamProxy stream)
    {
        await using var lockHandle = await lockService.AcquireLockAsync($"nginx-config-stream-{stream.Id}", TimeSpan.FromSeconds(30));
        if (lockHandle == null || !lockHandle.IsAcquired)
        {
            logger.LogWarning("Failed to acquire lock for stream config generation (ID: {StreamId})", stream.Id);
            throw new InvalidOperationException("Unable to acquire lock for stream config generation");
        }

        var config = new StringBuilder();
        var configFile = Path.Combine(configPath, $"stream-{stream.Id}.conf");

        // As for a proxy host, a disabled one gets no config; a stale one is removed.
        if (!stream.Enabled)
        {
            DeleteConfigFile(configFile);
            return;
        }

        config.AppendLine($"# Stream {stream.Id}");
        config.AppendLine($"upstream stream_backend_{stream.Id} {{");
        config.AppendLine($"    server {stream.ForwardingHost}:{stream.ForwardingPort};");
        config.AppendLine($"}}");
        config.AppendLine();
        config.AppendLine("server {");
        config.AppendLine($"    listen {stream.IncomingPort}{(stream.Protocol == "udp" ? " udp" : string.Empty)};");
        config.AppendLine($"    proxy_pass stream_backend_{stream.Id};");
        config.AppendLine("}");

        await WriteConfigFileAsync(configFile, config.ToString());
    }

    public async Task GenerateRateLimitZonesConfigAsync(IEnumerable<ProxyHost> proxyHosts)
    {
        var configFile = Path.Combine(configPath, "rate-limit-zones.conf");
        var rateLimitSettings = await rateLimitService.GetSettingsAsync();
        var hasCustomRateLimit = proxyHosts.Any(p => p.Enabled && p.UseCustomRateLimit && p.CustomRequestsPerMinute.HasValue);
        
        // Only generate if rate limiting is enabled
        if (rateLimitSettings?.IsEnabled != true && !hasCustomRateLimit)
        {
            DeleteConfigFile(configFile);
            return;
        }

        var config = new StringBuilder();
        config.AppendLine("# GARVIRIO.NET Rate Limiting Configuration");
        config.AppendLine("# Auto-generated - Do not edit manually");
        config.AppendLine();

        // The key of every zone: the client address, which a host's whitelist sets empty
        config.AppendLine("map $binary_remote_addr $ratelimit_key { default $binary_remote_addr; }");
        config.AppendLine();

        // Define rate limit zones (http context)
        if (rateLimitSettings?.IsEnabled == true)
        {
            var globalRate = rateLimitSettings.DefaultRequestsPerMinute;
            config.AppendLine("# Global rate limit zone");
            config.AppendLine($"limit_req_zone $ratelimit_key zone=garvirio_global_ratelimit:10m rate={globalRate}r/m;");
            config.AppendLine();
        }

        // Per-host zones for custom rate limits
        var hostsWithCustomRate = proxyHosts.Where(p => p.Enabled && p.UseCustomRateLimit && p.CustomRequestsPerMinute.HasValue).ToList();
        if (hostsWithCustomRate.Any())
        {
            config.AppendLine("# Per-domain rate limit zones (for custom limits)");
            foreach (var host in hostsWithCustomRate)
            {
                var rate = host.CustomRequestsPerMinute!.Value;
                var zoneName = $"garvirio_ratelimit_host_{host.Id}";
                config.AppendLine($"# {string.Join(", ", host.DomainNames)} - {rate}rpm");
                config.AppendLine($"limit_req_zone $ratelimit_key zone={zoneName}:10m rate={rate}r/m;");
            }
            config.AppendLine();
        }

        config.AppendLine("# Rate limit applied successfully");

        await WriteConfigFileAsync(configFile, config.ToString());
    }

    public async Task DeleteConfigAsync(string configFileName)
    {
        await using var lockHandle = await lockService.AcquireLockAsync($"nginx-config-delete-{configFileName}", TimeSpan.FromSeconds(30));
        if (lockHandle == null || !lockHandle.IsAcquired)
        {
            logger.LogWarning("Failed to acquire lock for config deletion (File: {ConfigFileName})", configFileName);
            throw new InvalidOperationException("Unable to acquire lock for config deletion");
        }

        var filePath = Path.Combine(configPath, configFileName);

        if (!IsInsideConfigPath(filePath))
        {
            logger.LogWarning("Refusing to delete config file outside {ConfigPath}: {ConfigFileName}", configPath, configFileName);
            return;
        }

        if (File.Exists(filePath))
        {
            DeleteConfigFile(filePath);
        }
    }

    private bool IsInsideConfigPath(string filePath)
    {
        var baseDir = Path.GetFullPath(string.IsNullOrEmpty(configPath) ? "." : configPath);
        var relative = Path.GetRelativePath(baseDir, Path.GetFullPath(filePath));
        return relative != "."
            && relative != ".."
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !Path.IsPathRooted(relative);
    }

    // Access list config generation.
    public async Task GenerateAccessListConfigAsync(AccessList accessList)
    {
        await using var lockHandle = await lockService.AcquireLockAsync(
            $"nginx-config-access-list-{accessList.Id}", TimeSpan.FromSeconds(30));
        if (lockHandle == null || !lockHandle.IsAcquired)
        {
            logger.LogWarning("Failed to acquire lock for access list config generation (Id: {Id})", accessList.Id);
            throw new InvalidOperationException("Unable to acquire lock for access list config generation");
        }

        Directory.CreateDirectory(accessListsPath);
        var confFile = AccessListConfFile(accessList.Id);
        var htpasswdFile = AccessListHtpasswdFile(accessList.Id);

        var config = new StringBuilder();
        config.AppendLine($"# Access list {accessList.Id}: {SanitizeName(accessList.Name)}");
        config.AppendLine("# Generated by garvirio-net — do not edit, changes are overwritten.");

        config.AppendLine(accessList.SatisfyAny ? "satisfy any;" : "satisfy all;");

        foreach (var client in accessList.Clients)
        {
            var directive = string.Equals(client.Directive, "deny", StringComparison.OrdinalIgnoreCase)
                ? "deny"
                : "allow";
            var address = SanitizeAddress(client.Address);
            if (address.Length == 0)
            {
                logger.LogWarning("Access list {Id}: skipping client rule with an unusable address {Address}", accessList.Id, client.Address);
                continue;
            }
            config.AppendLine($"{directive} {address};");
        }

        var authorizations = accessList.Authorizations
            .Where(a => !string.IsNullOrWhiteSpace(a.Username) && !string.IsNullOrEmpty(a.PasswordHash))
            .ToList();
        if (authorizations.Count > 0)
        {
            config.AppendLine($"auth_basic \"{SanitizeName(accessList.Name)}\";");
            config.AppendLine($"auth_basic_user_file {htpasswdFile};");

            var htpasswdContent = string.Join("\n",
                authorizations.Select(a => $"{a.Username.Replace(":", string.Empty).Trim()}:{a.PasswordHash.Trim()}")) + "\n";
            await WriteConfigFileAsync(htpasswdFile, htpasswdContent);
        }
        else if (File.Exists(htpasswdFile))
        {
            DeleteConfigFile(htpasswdFile);
        }

        await WriteConfigFileAsync(confFile, config.ToString());
        logger.LogInformation("Wrote access list config {File}", confFile);
    }

    public async Task DeleteAccessListConfigAsync(int accessListId)
    {
        await using var lockHandle = await lockService.AcquireLockAsync(
            $"nginx-config-access-list-{accessListId}", TimeSpan.FromSeconds(30));
        if (lockHandle == null || !lockHandle.IsAcquired)
        {
            logger.LogWarning("Failed to acquire lock for access list config deletion (Id: {Id})", accessListId);
            throw new InvalidOperationException("Unable to acquire lock for access list config deletion");
        }

        foreach (var file in new[] { AccessListConfFile(accessListId), AccessListHtpasswdFile(accessListId) })
        {
            if (File.Exists(file))
            {
                DeleteConfigFile(file);
            }
        }
    }

    private string AccessListConfFile(int accessListId) =>
        Path.Combine(accessListsPath, $"access-list-{accessListId}.conf");

    private string AccessListHtpasswdFile(int accessListId) =>
        Path.Combine(accessListsPath, $"access-list-{accessListId}.htpasswd");

    private static string SanitizeName(string name)
    {
        var sanitized = new string((name ?? string.Empty).Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_' || c == '.').ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "Restricted" : sanitized.Trim();
    }

    /// <summary>
    /// Validates an access-list client address — must be `all` or an IP/CIDR.
    /// Anything else (stray nginx directives, newlines) is refused.
    /// </summary>
    private static string SanitizeAddress(string address)
    {
        var trimmed = (address ?? string.Empty).Trim();
        if (string.Equals(trimmed, "all", StringComparison.OrdinalIgnoreCase))
        {
            return "all";
        }

        return Regex.IsMatch(trimmed, @"^[0-9a-fA-F:.]+(/[0-9]{1,3})?$") ? trimmed : string.Empty;
    }

    private static bool IsRunningInDocker()
    {
        // Set by the official .NET container images
        if (Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
        {
            return true;
        }
        
        // Fallback: check for .dockerenv file (standard Docker indicator)
        if (File.Exists("/.dockerenv"))
        {
            return true;
        }
        
        return false;
    }

    public async Task ReloadNginxAsync()
    {
        // Validate pending config changes before signalling nginx;
        // a failed test rolls them back and throws.
        if (HasPendingChanges)
        {
            await TestNginxConfigAsync();
        }

        // Outside Docker (e.g. a systemd install): reload via systemctl.
        if (!IsRunningInDocker())
        {
            await ReloadNginxSystemctlAsync();
            return;
        }

        // Warn when the proxy plane is wedged (an earlier config test
        // failed) or still booting, since the reload may not take effect.
        var controlPlaneStatus = new SolmeRexStartupStatus(configuration).Read();
        if (controlPlaneStatus.IsWedged)
        {
            logger.LogError(
                "Nginx reload requested while the proxy plane is WEDGED (phase={Phase}, nginx={NginxStatus}): "
                + "nginx has reported a failed config test and this write will NOT take effect until an operator "
                + "intervenes. See garvirio-net#8.",
                controlPlaneStatus.Phase,
                controlPlaneStatus.NginxStatus);
        }
        else if (controlPlaneStatus.IsBooting)
        {
            logger.LogDebug(
                "Nginx reload requested during boot phase (phase={Phase}, nginx={NginxStatus}) — "
                + "config takes effect at the Phase-2 swap. See garvirio-net#8.",
                controlPlaneStatus.Phase,
                controlPlaneStatus.NginxStatus);
        }

        // Inside Docker: SIGHUP the nginx master process directly, falling back
        // to `nginx -s reload` and a pgrep-discovered PID.
        var (isRunning, nginxPid, diagnostics) = await GetNginxStatusAsync();
        
        logger.LogDebug("Nginx status check: Running={IsRunning}, PID={Pid}, Diagnostics={Diagnostics}", 
            isRunning, nginxPid, diagnostics);
        
        if (!isRunning)
        {
            // Do NOT throw if not running - nginx might be restarting or starting up,
            // and PID detection can be unreliable during startup
            logger.LogWarning("Nginx may not be running (detection uncertain). Attempting reload anyway. Diagnostics: {Diagnostics}", diagnostics);
        }
        
        // Attempt reload with retry logic (handles transient timing issues during startup)
        const int maxRetries = 3;
        Exception? lastException = null;
        string lastMethod = "none";
        
        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            logger.LogDebug("Nginx reload attempt {Attempt}/{MaxRetries}", attempt, maxRetries);
            
            if (nginxPid.HasValue)
            {
                var (success, error) = await TrySignalReloadAsync(nginxPid.Value);
                if (success)
                {
                    logger.LogInformation("Nginx reloaded successfully via SIGHUP signal to PID {Pid} (attempt {Attempt})", nginxPid.Value, attempt);
                    return;
                }
                logger.LogDebug("SIGHUP reload failed: {Error}", error);
            }

            // Fallback: try direct 'nginx -s reload' command
            var (directSuccess, directError) = await TryDirectReloadAsync();
            if (directSuccess)
            {
                logger.LogInformation("Nginx reloaded successfully via 'nginx -s reload' (attempt {Attempt})", attempt);
                return;
            }
            lastMethod = "direct";
            lastException = new Exception($"nginx -s reload failed: {directError}");
            logger.LogDebug("Direct reload failed: {Error}", directError);
            
            // Try one more fallback: use pgrep to find nginx processes
            var (foundPid, pgrepDiagnostics) = await FindNginxViaPgrepAsync();
            if (foundPid.HasValue && foundPid != nginxPid)
            {
                var (pidSuccess, pidError) = await TrySignalReloadAsync(foundPid.Value);
                if (pidSuccess)
                {
                    logger.LogInformation("Nginx reloaded successfully via pgrep-discovered PID {Pid} (attempt {Attempt})", foundPid.Value, attempt);
                    return;
                }
                lastMethod = "pgrep+signal";
                lastException = new Exception($"pgrep signal failed: {pidError}");
            }
            
            // Wait before retry
            if (attempt < maxRetries)
            {
                logger.LogWarning("Nginx reload attempt {Attempt} failed, retrying in {Delay}ms...", attempt, 1000);
                await Task.Delay(1000);
            }
        }

        var errorMessage = $"Failed to reload Nginx after {maxRetries} attempts. Last method: {lastMethod}";
        logger.LogError(lastException, errorMessage);
        throw new InvalidOperationException(errorMessage, lastException);
    }

    /// <summary>
    /// Gets the Nginx process status by checking PID file and validating the process exists.
    /// </summary>
    /// <returns>Tuple with (isRunning, pid or null, diagnostics string)</returns>
    private async Task<(bool IsRunning, int? Pid, string Diagnostics)> GetNginxStatusAsync()
    {
        var diagnostics = new System.Text.StringBuilder();
        
        // Check PID file
        diagnostics.Append("PID file: ");
        if (!File.Exists("/run/nginx.pid"))
        {
            diagnostics.Append("NOT FOUND");
            // Try pgrep as last resort
            var (foundPid, _) = await FindNginxViaPgrepAsync();
            if (foundPid.HasValue)
            {
                diagnostics.Append($" (pgrep found PID {foundPid})");
                return (true, foundPid, diagnostics.ToString());
            }
            return (false, null, diagnostics.ToString());
        }

        diagnostics.Append("EXISTS, ");
        try
        {
            var pidText = await File.ReadAllTextAsync("/run/nginx.pid");
            if (!int.TryParse(pidText.Trim(), out var pid))
            {
                diagnostics.Append($"INVALID content: '{pidText.Trim()}'");
                return (false, null, diagnostics.ToString());
            }

            diagnostics.Append($"PID={pid}, ");

            // Verify the process actually exists
            if (await VerifyProcessExistsAsync(pid))
            {
                diagnostics.Append("RUNNING");
                return (true, pid, diagnostics.ToString());
            }

            diagnostics.Append("STALE (process not running)");
            
            // PID file points to non-existent process - try pgrep
            var (altPid, _) = await FindNginxViaPgrepAsync();
            if (altPid.HasValue)
            {
                diagnostics.Append($" (pgrep found PID {altPid})");
                return (true, altPid, diagnostics.ToString());
            }
            
            return (false, null, diagnostics.ToString());
        }
        catch (Exception ex)
        {
            diagnostics.Append($"ERROR: {ex.Message}");
            return (false, null, diagnostics.ToString());
        }
    }

    /// <summary>
    /// Tries to signal nginx reload via SIGHUP.
    /// </summary>
    private async Task<(bool Success, string? Error)> TrySignalReloadAsync(int pid)
    {
        try
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "kill",
                    Arguments = $"-HUP {pid}",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            process.Start();
            var stderr = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();

            if (process.ExitCode == 0)
            {
                // Give nginx a moment to process the signal
                await Task.Delay(200);
                return (true, null);
            }

            return (false, string.IsNullOrEmpty(stderr) ? $"Exit code {process.ExitCode}" : stderr);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Tries to reload nginx using the 'nginx' command directly.
    /// </summary>
    private async Task<(bool Success, string? Error)> TryDirectReloadAsync()
    {
        try
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "nginx",
                    Arguments = "-s reload",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            process.Start();
            var stdout = await process.StandardOutput.ReadToEndAsync();
            var stderr = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();

            if (process.ExitCode == 0)
            {
                await Task.Delay(200);
                return (true, null);
            }

            var error = string.IsNullOrEmpty(stderr) ? stdout : stderr;
            return (false, string.IsNullOrEmpty(error) ? $"Exit code {process.ExitCode}" : error);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Tries to find nginx process via pgrep as fallback.
    /// </summary>
    private async Task<(int? Pid, string? Diagnostics)> FindNginxViaPgrepAsync()
    {
        try
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "pgrep",
                    Arguments = "-o nginx",  // oldest nginx process
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            process.Start();
            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();

            if (process.ExitCode == 0 && int.TryParse(output.Trim(), out var pid))
            {
                return (pid, null);
            }

            return (null, $"pgrep exit code {process.ExitCode}");
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }

    /// <summary>
    /// Verifies that a process with the given PID exists.
    /// </summary>
    private async Task<bool> VerifyProcessExistsAsync(int pid)
    {
        try
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "kill",
                    Arguments = $"-0 {pid}",  // -0 just checks if process exists
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            process.Start();
            await process.WaitForExitAsync();
            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    private async Task ReloadNginxSystemctlAsync()
    {
        var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "sudo",
                Arguments = "systemctl reload garvirio-net-nginx",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };

        process.Start();
        await process.WaitForExitAsync();

        if (process.ExitCode != 0)
        {
            var error = await process.StandardError.ReadToEndAsync();
            throw new InvalidOperationException($"Failed to reload Nginx via systemctl: {error}");
        }

        logger.LogInformation("Nginx reloaded successfully via systemctl");
    }

    private static int? ExtractProblematicHostId(string errorMessage)
    {
        var match = Regex.Match(errorMessage, @"proxy-host-(\d+)\.conf");
        if (match.Success && int.TryParse(match.Groups[1].Value, out int hostId))
        {
            return hostId;
        }
        return null;
    }

    public async Task GenerateDefaultServerConfigAsync()
    {
        var configFile = Path.Combine(configPath, "00-default.conf");
        var errorPagesPath = configuration["Nginx:ErrorPagesPath"] ?? "/etc/nginx/error-pages";
        var selfSignedCertPath = configuration["Nginx:SelfSignedCertPath"] ?? "/etc/nginx/ssl/default";
        
        var config = new StringBuilder();
        config.AppendLine("# Default server configuration for unconfigured domains");
        config.AppendLine("# Auto-generated by SolmeRex - Do not edit manually");
        config.AppendLine("# This catches all requests to domains not configured in the proxy");
        config.AppendLine();
        
        // HTTP default server - catches all unconfigured HTTP requests
        config.AppendLine("# HTTP default server (catches unconfigured domains on port 80)");
        config.AppendLine("server {");
        config.AppendLine("    listen 80 default_server;");
        config.AppendLine("    listen [::]:80 default_server;");
        config.AppendLine("    server_name _;");
        config.AppendLine();
        
        // Still allow ACME challenges for Let's Encrypt validation
        config.AppendLine("    # Let's Encrypt ACME challenge (allows certificate requests for new domains)");
        config.AppendLine("    location /.well-known/acme-challenge/ {");
        config.AppendLine("        root /var/www/html;");
        config.AppendLine("        try_files $uri =404;");
        config.AppendLine("    }");
        config.AppendLine();

        // An unconfigured domain answers 404 with the
        // landing page as its body, never 200.
        config.AppendLine("    # garvirio-net#8 ask 4: an unconfigured domain must NOT answer 200 —");
        config.AppendLine("    # probes could not tell a live site from a torn-down one. Serve the");
        config.AppendLine("    # friendly landing page as the 404 body instead.");
        config.AppendLine("    error_page 404 /default.html;");
        config.AppendLine("    location = /default.html {");
        config.AppendLine($"        root {errorPagesPath};");
        config.AppendLine("        internal;");
        config.AppendLine("    }");
        config.AppendLine("    location / {");
        config.AppendLine("        return 404;");
        config.AppendLine("    }");
        config.AppendLine("}");
        config.AppendLine();
        
        // HTTPS default server - catches all unconfigured HTTPS requests
        config.AppendLine("# HTTPS default server (catches unconfigured domains on port 443)");
        config.AppendLine("server {");
        config.AppendLine("    listen 443 ssl default_server;");
        config.AppendLine("    listen [::]:443 ssl default_server;");
        config.AppendLine("    server_name _;");
        config.AppendLine();
        config.AppendLine("    # Self-signed certificate for default server");
        config.AppendLine("    # (browsers will show a warning, but at least connections won't fail)");
        config.AppendLine($"    ssl_certificate {selfSignedCertPath}/default.crt;");
        config.AppendLine($"    ssl_certificate_key {selfSignedCertPath}/default.key;");
        config.AppendLine();
        config.AppendLine("    # Basic SSL settings");
        config.AppendLine("    ssl_protocols TLSv1.2 TLSv1.3;");
        config.AppendLine("    ssl_ciphers ECDHE-ECDSA-AES128-GCM-SHA256:ECDHE-RSA-AES128-GCM-SHA256;");
        config.AppendLine("    ssl_prefer_server_ciphers off;");
        config.AppendLine();

        config.AppendLine("    # garvirio-net#8 ask 4: an unconfigured domain must NOT answer 200 —");
        config.AppendLine("    # probes could not tell a live site from a torn-down one. Serve the");
        config.AppendLine("    # friendly landing page as the 404 body instead.");
        config.AppendLine("    error_page 404 /default.html;");
        config.AppendLine("    location = /default.html {");
        config.AppendLine($"        root {errorPagesPath};");
        config.AppendLine("        internal;");
        config.AppendLine("    }");
        config.AppendLine("    location / {");
        config.AppendLine("        return 404;");
        config.AppendLine("    }");
        config.AppendLine("}");

        await WriteConfigFileAsync(configFile, config.ToString());
        logger.LogInformation("Generated default server configuration at {Path}", configFile);
    }

    public Task TestNginxConfigAsync()
        => TestAndSettlePendingChangesAsync(rollbackOnFailure: true);

    /// <summary>
    /// Quarantine-specific test that does NOT undo the journal.
    /// Rolling back here would restore the content being quarantined. The
    /// caller must call RollbackPendingChangesAsync() itself if the quarantine
    /// pass cannot finish cleanly.
    /// </summary>
    public Task TestNginxConfigKeepingPendingChangesAsync()
        => TestAndSettlePendingChangesAsync(rollbackOnFailure: false);

    /// <summary>
    /// Undo every config-file write made since the last successful
    /// TestNginxConfigAsync(), restoring each file's prior content (or its
    /// absence, for a brand-new file). The journal is cleared before restoring.
    /// A file that cannot be restored is logged and skipped; once all files
    /// have been attempted, an IOException naming every unrestored file is
    /// thrown, since the on-disk config may then be inconsistent.
    /// </summary>
    public Task RollbackPendingChangesAsync()
    {
        KeyValuePair<string, byte[]?>[] originals;
        lock (journalLock)
        {
            originals = pendingOriginals.ToArray();
            pendingOriginals.Clear();
        }

        var unrestoredPaths = new List<string>();
        foreach (var (path, originalContent) in originals)
        {
            try
            {
                if (originalContent == null)
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                else
                {
                    var dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    File.WriteAllBytes(path, originalContent);
                }
            }
            catch (Exception ex)
            {
                // Keep going through whatever is left, but record this file as unrestored.
                unrestoredPaths.Add(path);
                logger.LogError(ex, "Failed to restore nginx config file {Path} during rollback", path);
            }
        }

        if (originals.Length > 0)
        {
            logger.LogWarning(
                "Rolled back {Count} nginx config file change(s): {Files}",
                originals.Length,
                string.Join(", ", originals.Select(kv => Path.GetFileName(kv.Key))));
        }

        if (unrestoredPaths.Count > 0)
        {
            throw new IOException(
                "Failed to restore nginx config file(s) during rollback: " +
                string.Join(", ", unrestoredPaths));
        }

        return Task.CompletedTask;
    }

    private async Task TestAndSettlePendingChangesAsync(bool rollbackOnFailure)
    {
        var (isValid, output) = await RunNginxConfigTestAsync();

        if (isValid)
        {
            // The current state is now known-good; everything journalled so
            // far is settled, so a later failure's rollback must not reach
            // back past here.
            lock (journalLock)
            {
                pendingOriginals.Clear();
            }
            return;
        }

        var rolledBack = false;
        if (rollbackOnFailure)
        {
            logger.LogError("nginx -t failed; restoring the config files changed since the last good test: {Output}", output);
            try
            {
                await RollbackPendingChangesAsync();
                rolledBack = true;
            }
            // An incomplete restore may leave the on-disk config inconsistent;
            // rolledBack stays false.
            catch (IOException ioex)
            {
                logger.LogCritical(ioex, "nginx config rollback was incomplete — on-disk config may be invalid");
            }
        }

        var culpritHostId = ExtractProblematicHostId(output);
        if (culpritHostId.HasValue)
        {
            throw new NginxConfigException(
                output,
                culpritHostId.Value,
                rolledBack
            );
        }

        throw new NginxConfigValidationException(output, rolledBack);
    }

    private bool HasPendingChanges
    {
        get
        {
            lock (journalLock)
            {
                return pendingOriginals.Count > 0;
            }
        }
    }

    private void JournalBeforeChange(string path)
    {
        lock (journalLock)
        {
            if (!pendingOriginals.ContainsKey(path))
            {
                pendingOriginals[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
        }
    }

    // nginx config file writes and deletes go through these two,
    // so the pending-change journal records each file's prior content.
    private async Task WriteConfigFileAsync(string path, string content)
    {
        JournalBeforeChange(path);
        await File.WriteAllTextAsync(path, content);
    }

    private void DeleteConfigFile(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        JournalBeforeChange(path);
        File.Delete(path);
    }

    protected virtual async Task<(bool IsValid, string Output)> RunNginxConfigTestAsync(string? configPath = null)
    {
        // configPath optionally points `nginx -t` at an alternative main config.
        var startInfo = IsRunningInDocker()
            ? new ProcessStartInfo
            {
                FileName = "nginx",
                Arguments = configPath == null ? "-t" : $"-t -c {configPath}",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
            : new ProcessStartInfo
            {
                FileName = "sudo",
                Arguments = "nginx -t",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

        var process = new Process { StartInfo = startInfo };
        process.Start();
        await process.WaitForExitAsync();

        var stderr = await process.StandardError.ReadToEndAsync();
        var stdout = await process.StandardOutput.ReadToEndAsync();

        return (process.ExitCode == 0, stderr + stdout);
    }

    public Task<int> RemoveOrphanProxyHostConfigsAsync(IReadOnlyCollection<int> knownProxyHostIds)
    {
        if (!Directory.Exists(configPath))
        {
            return Task.FromResult(0);
        }

        var removed = 0;
        foreach (var file in Directory.GetFiles(configPath, "proxy-host-*.conf"))
        {
            var fileName = Path.GetFileName(file);
            var match = Regex.Match(fileName, @"^proxy-host-(\d+)\.conf$");
            if (!match.Success || !int.TryParse(match.Groups[1].Value, out var id))
            {
                continue;
            }

            if (knownProxyHostIds.Contains(id))
            {
                continue;
            }

            File.Delete(file);
            removed++;
            logger.LogWarning("orphan vhost config {File} had no DB row — removed (#8)", fileName);
        }

        return Task.FromResult(removed);
    }

    public async Task<IReadOnlyList<int>> QuarantineInvalidProxyHostConfigsAsync(int maxRounds = 5)
    {
        var quarantined = new List<int>();
        var validationConfigPath = IsRunningInDocker() ? "/etc/nginx/nginx.conf.dist" : null;

        for (var round = 0; round < maxRounds; round++)
        {
            var (isValid, output) = await RunNginxConfigTestAsync(validationConfigPath);
            if (isValid)
            {
                break;
            }

            var hostId = ExtractProblematicHostId(output);
            if (hostId is null)
            {
                logger.LogError("nginx validation failing outside any vhost config — not quarantining: {Output}", output);
                break;
            }

            var sourcePath = Path.Combine(configPath, $"proxy-host-{hostId.Value}.conf");
            var quarantinedPath = sourcePath + ".quarantined";
            if (!File.Exists(sourcePath))
            {
                logger.LogError("proxy-host-{Id}.conf not found in {ConfigPath} (already quarantined or missing) — no further progress possible (#8)", hostId.Value, configPath);
                break;
            }

            if (File.Exists(quarantinedPath))
            {
                File.Delete(quarantinedPath);
            }

            File.Move(sourcePath, quarantinedPath);
            logger.LogError("quarantined invalid vhost config proxy-host-{Id} (#8): {Output}", hostId.Value, output);
            quarantined.Add(hostId.Value);
        }

        return quarantined;
    }

    public Task ClearQuarantineMarkerAsync(int proxyHostId)
    {
        var quarantinedPath = Path.Combine(configPath, $"proxy-host-{proxyHostId}.conf.quarantined");
        if (File.Exists(quarantinedPath))
        {
            // Route through the journal so a later failing
            // `nginx -t` rolls this marker deletion back too.
            DeleteConfigFile(quarantinedPath);
            logger.LogInformation("cleared quarantine marker proxy-host-{Id}.conf.quarantined — host explicitly re-enabled, regeneration will proceed (#8)", proxyHostId);
        }

        return Task.CompletedTask;
    }

    public Task<string?> ReadProxyHostConfigAsync(int proxyHostId)
    {
        var configFile = Path.Combine(configPath, $"proxy-host-{proxyHostId}.conf");
        
        if (!File.Exists(configFile))
        {
            logger.LogWarning("Nginx config file not found for proxy host {ProxyHostId}: {ConfigFile}", proxyHostId, configFile);
            return Task.FromResult<string?>(null);
        }

        logger.LogInformation("Reading nginx config file for proxy host {ProxyHostId}: {ConfigFile}", proxyHostId, configFile);
        return Task.FromResult<string?>(File.ReadAllText(configFile));
    }

    public Task<string?> ReadConfigFileAsync(string fileName)
    {
        var isMainConfig = fileName.Equals("nginx.conf", StringComparison.OrdinalIgnoreCase);
        var filePath = isMainConfig
            ? Path.Combine(Path.GetDirectoryName(configPath) ?? "/etc/nginx", "nginx.conf")
            : Path.Combine(configPath, fileName);

        if (!isMainConfig && !IsInsideConfigPath(filePath))
        {
            logger.LogWarning("Refusing to read config file outside {ConfigPath}: {FileName}", configPath, fileName);
            return Task.FromResult<string?>(null);
        }
        
        if (!File.Exists(filePath))
        {
            logger.LogWarning("Nginx config file not found: {FilePath}", filePath);
            return Task.FromResult<string?>(null);
        }

        logger.LogInformation("Reading nginx config file: {FilePath}", filePath);
        return Task.FromResult<string?>(File.ReadAllText(filePath));
    }

    public Task<IEnumerable<string>> ListConfigFilesOnDiskAsync()
    {
        if (!Directory.Exists(configPath))
        {
            logger.LogWarning("Nginx config directory does not exist: {ConfigPath}", configPath);
            return Task.FromResult<IEnumerable<string>>(Array.Empty<string>());
        }

        var files = Directory.GetFiles(configPath, "*.conf")
            .Select(f => Path.GetFileName(f))
            .OrderBy(f => f)
            .ToList();

        return Task.FromResult<IEnumerable<string>>(files);
    }
}
