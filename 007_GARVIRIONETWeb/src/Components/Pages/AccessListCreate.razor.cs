/*
 * Code-behind for an authorized page at /access-lists/create that gathers an access list name, an
 * all-or-any policy flag, a pass-auth flag, and editable rows of username/password pairs and
 * allow/deny client addresses. The add and remove handlers change the row lists. HandleSubmit
 * validates the name, drops incomplete rows and builds a CreateAccessListDto. It sends the DTO
 * through the injected client service, then shows a success notification and returns to
 * /access-lists. Any failure is stored in errorMessage instead.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using GARVIRIO.NET.Shared.DTOs;
using GARVIRIO.NET.Web.Services;
using Radzen;

namespace GARVIRIO.NET.Web.Components.Pages;

[Authorize]
[Route("/access-lists/create")]
public partial class AccessListCreate
{
    [Inject] private NotificationService NotificationService { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IAccessListClientService AccessListService { get; set; } = default!;
    
    private readonly AccessListFormModel model = new();
    private bool isSubmitting;
    private string? errorMessage;
    
    private readonly List<AuthFormModel> authorizations = [];
    private readonly List<ClientFormModel> clients = [];
    
    /// <summary>
    /// A value of false sets SatisfyAny to false, meaning every requirement must be met. True means
    /// at least one is enough.
    /// </summary>
    private readonly List<PolicyOption> policyOptions =
    [
        new(false, "Satisfy All - Must meet all requirements"),
        new(true, "Satisfy Any - Must meet at least one requirement")
    ];
    
    private readonly List<DirectiveOption> directiveOptions =
    [
        new("allow", "Allow"),
        new("deny", "Deny")
    ];

    private void AddAuth() => authorizations.Add(new AuthFormModel());
    /// <summary>
    /// These row classes do not override Equals, so Remove deletes the exact row instance passed
    /// in.
    /// </summary>
    private void RemoveAuth(AuthFormModel auth) => authorizations.Remove(auth);
    private void AddClient() => clients.Add(new ClientFormModel { Directive = "allow" });
    private void RemoveClient(ClientFormModel client) => clients.Remove(client);

    private async Task HandleSubmit()
    {
        // The finally block clears isSubmitting on every path, including the early return when the
        // name is missing.
        isSubmitting = true;
        errorMessage = null;
        
        try
        {
            if (string.IsNullOrWhiteSpace(model.Name))
            {
                errorMessage = "Access list name is required";
                return;
            }

            // A row is dropped silently if either field is blank. For example, three rows where
            // one has an empty password yield two auth DTOs.
            var auths = authorizations
                .Where(a => !string.IsNullOrWhiteSpace(a.Username) && !string.IsNullOrWhiteSpace(a.Password))
                .Select(a => new CreateAccessListAuthDto(a.Username, a.Password))
                .ToList();

            var clientDtos = clients
                .Where(c => !string.IsNullOrWhiteSpace(c.Address))
                .Select(c => new CreateAccessListClientDto(c.Directive, c.Address))
                .ToList();

            // Empty auth or client collections are sent as null rather than as empty lists.
            var dto = new CreateAccessListDto(
                Name: model.Name,
                SatisfyAny: model.SatisfyAny,
                PassAuth: model.PassAuth,
                Authorizations: auths.Any() ? auths : null,
                Clients: clientDtos.Any() ? clientDtos : null
            );

            await AccessListService.CreateAsync(dto);
            
            NotificationService.Notify(new NotificationMessage
            {
                Severity = NotificationSeverity.Success,
                Summary = "Created",
                Detail = $"Access list '{model.Name}' created successfully",
                Duration = 3000
            });
            
            // Navigation happens only if CreateAsync completes without throwing.
            Navigation.NavigateTo("/access-lists");
        }
        catch (Exception ex)
        {
            // On failure the page stays put, so the entered rows and fields are kept for another
            // attempt.
            errorMessage = $"Failed to create access list: {ex.Message}";
        }
        finally
        {
            isSubmitting = false;
        }
    }

    private void Cancel() => Navigation.NavigateTo("/access-lists");

    private sealed class AccessListFormModel
    {
        public string Name { get; set; } = "";
        public bool SatisfyAny { get; set; }
        public bool PassAuth { get; set; }
    }
    
    private sealed class AuthFormModel
    {
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
    }
    
    private sealed class ClientFormModel
    {
        public string Directive { get; set; } = "allow";
        public string Address { get; set; } = "";
    }
    
    private sealed record PolicyOption(bool Value, string Label);
    private sealed record DirectiveOption(string Value, string Label);
}
