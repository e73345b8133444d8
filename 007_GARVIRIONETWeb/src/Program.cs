using GARVIRIO.NET.Web.Components;
using GARVIRIO.NET.Web.Services;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.AspNetCore.Mvc;
using Radzen;

var builder = WebApplication.CreateBuilder(args);
// Serves _framework and _content (Radzen) files from their packages on a plain `dotnet run` in any environment.
builder.WebHost.UseStaticWebAssets();

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddRadzenComponents();
builder.Services.AddHttpContextAccessor();
builder.Services.AddCascadingAuthenticationState();
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options => options.LoginPath = "/login");
builder.Services.AddAuthorization();

builder.Services.AddScoped<CustomAuthenticationStateProvider>();
// Both registrations resolve to the same scoped instance, so the state set through
// CustomAuthenticationStateProvider is the state that components read.
builder.Services.AddScoped<AuthenticationStateProvider>(sp => sp.GetRequiredService<CustomAuthenticationStateProvider>());
builder.Services.AddScoped<CircuitHandler, AuthenticationCircuitHandler>();

// Every client service calls root-relative /api/... URLs on the API, with the signed-in user's token.
builder.Services.AddTransient<AuthenticationDelegatingHandler>();
builder.Services.AddHttpClient("Api", client => client.BaseAddress = new Uri(builder.Configuration["ApiBaseUrl"] ?? "http://localhost:5000"))
    .AddHttpMessageHandler<AuthenticationDelegatingHandler>();
// Components that inject a plain HttpClient get the named Api client along with its authentication
// handler.
builder.Services.AddScoped(sp => sp.GetRequiredService<IHttpClientFactory>().CreateClient("Api"));

builder.Services.AddScoped<IAuthenticationService, AuthenticationService>();
builder.Services.AddScoped<IAccessListClientService, AccessListClientService>();
builder.Services.AddScoped<IAuditLogClientService, AuditLogClientService>();
builder.Services.AddScoped<ICertificateClientService, CertificateClientService>();
builder.Services.AddScoped<ICertificateProviderClientService, CertificateProviderClientService>();
builder.Services.AddScoped<IClientCaCertificateClientService, ClientCaCertificateClientService>();
builder.Services.AddScoped<IClusterClientService, ClusterClientService>();
builder.Services.AddScoped<ICustomPageClientService, CustomPageClientService>();
builder.Services.AddScoped<IDeadHostClientService, DeadHostClientService>();
builder.Services.AddScoped<IDnsClientService, DnsClientService>();
builder.Services.AddScoped<IHaProxyClientService, HaProxyClientService>();
builder.Services.AddScoped<IMetricsClientService, MetricsClientService>();
builder.Services.AddScoped<INginxConfigFileService, NginxConfigFileService>();
builder.Services.AddScoped<INginxSettingsClientService, NginxSettingsClientService>();
builder.Services.AddScoped<IProxyHostService, ProxyHostService>();
builder.Services.AddScoped<IRateLimitClientService, RateLimitClientService>();
builder.Services.AddScoped<IRedirectionHostClientService, RedirectionHostClientService>();
builder.Services.AddScoped<IStreamClientService, StreamClientService>();
builder.Services.AddScoped<ITorClientService, TorClientService>();
builder.Services.AddScoped<IUserClientService, UserClientService>();
builder.Services.AddScoped<ToastService>();

var app = builder.Build();

app.MapStaticAssets();
// Authentication has to run before authorization so the user is known when access is checked.
app.UseAuthentication();
app.UseAuthorization();
// Form-bound minimal endpoints are checked by this middleware, which is why the login post below
// calls DisableAntiforgery.
app.UseAntiforgery();

// The login page posts a plain form here (fields email and password, no antiforgery token). The API's
// token is signed into the auth cookie by CustomAuthenticationStateProvider; failures go back to
// /login with the error code the page shows.
app.MapPost("/account/login", async ([FromForm] string? email, [FromForm] string? password, IAuthenticationService authenticationService) =>
{
    // Missing or blank fields are rejected here and never reach the API.
    if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
    {
        return Results.Redirect("/login?error=invalid");
    }

    try
    {
        var result = await authenticationService.LoginAsync(email, password);
        // A null result means the API rejected the credentials.
        return Results.Redirect(result is null ? "/login?error=credentials" : "/");
    }
    catch (Exception)
    {
        // Any exception is mapped to error=server, and its detail is not passed on to the page.
        return Results.Redirect("/login?error=server");
    }
}).DisableAntiforgery();

app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

app.Run();
