/*
 * Exposes access lists to MCP clients as tools that list, read, create, update and delete them
 * through ApplicationDbContext, each returning a string built by McpToolDefaults. The create,
 * update and delete tools save to the database first, then rewrite nginx files through
 * GuardNginxAsync, which writes, tests and reloads but only logs failures. They then send a change
 * notification through the sync service and write an audit entry with "mcp-client" as the actor.
 * Any other exception is caught and returned as McpToolDefaults.Error tagged with the tool name.
 * Client and auth JSON arguments are parsed into the private ClientItem and AuthItem records, and
 * passwords are hashed through IAuthService before storage.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ModelContextProtocol.Server;
using GARVIRIO.NET.Core.Entities;
using GARVIRIO.NET.Core.Interfaces;
using GARVIRIO.NET.Infrastructure.Data;

namespace GARVIRIO.NET.Api.Mcp.Tools;

/// <summary>
/// MCP tools for CRUD over SolmeRex access lists (IP/basic-auth gating).
/// </summary>
[McpServerToolType]
public static class AccessListTools
{
    [McpServerTool(Name = "list_access_lists"), Description(
        "Lists all access lists configured in SolmeRex. Returns id, name, " +
        "satisfyAny, passAuth, client count, and auth count for each.")]
    public static async Task<string> ListAccessLists(
        ApplicationDbContext db,
        CancellationToken cancellationToken)
    {
        try
        {
            // Read-only query, so tracking is skipped; auth and client counts come from these
            // loaded collections rather than separate queries.
            var lists = await db.AccessLists
                .Include(a => a.Authorizations)
                .Include(a => a.Clients)
                .AsNoTracking()
                .ToListAsync(cancellationToken);

            // Select here runs in memory over the loaded lists, so ProxyHostCount issues its own
            // count query against ProxyHosts for each list when the sequence is enumerated.
            var result = lists.Select(a => new
            {
                a.Id,
                a.Name,
                a.SatisfyAny,
                a.PassAuth,
                AuthCount = a.Authorizations.Count,
                ClientCount = a.Clients.Count,
                ProxyHostCount = db.ProxyHosts.Count(p => p.AccessListId == a.Id),
                a.CreatedAt,
                a.ModifiedAt
            });

            return McpToolDefaults.Success(result);
        }
        catch (Exception ex)
        {
            // Any failure, including a database error, becomes an error result rather than an
            // exception thrown to the MCP host.
            return McpToolDefaults.Error("list_access_lists", ex);
        }
    }

    [McpServerTool(Name = "get_access_list"), Description(
        "Gets full details of an access list by ID, including all client " +
        "IP rules and basic auth usernames.")]
    public static async Task<string> GetAccessList(
        [Description("The numeric ID of the access list to retrieve")] int id,
        ApplicationDbContext db,
        CancellationToken cancellationToken)
    {
        try
        {
            // ProxyHosts is included so the response can show which hosts use this list; a missing
            // id yields null rather than an exception.
            var list = await db.AccessLists
                .Include(a => a.Authorizations)
                .Include(a => a.Clients)
                .Include(a => a.ProxyHosts)
                .AsNoTracking()
                .FirstOrDefaultAsync(a => a.Id == id, cancellationToken);

            if (list == null)
            {
                return McpToolDefaults.NotFound("AccessList", id);
            }

            // Authorizations expose only Id and Username, so stored password hashes never leave
            // the tool.
            return McpToolDefaults.Success(new
            {
                list.Id,
                list.Name,
                list.SatisfyAny,
                list.PassAuth,
                Clients = list.Clients.Select(c => new
                {
                    c.Id,
                    c.Directive,
                    c.Address
                }),
                Authorizations = list.Authorizations.Select(a => new
                {
                    a.Id,
                    a.Username
                }),
                ProxyHosts = list.ProxyHosts.Select(p => new
                {
                    p.Id,
                    p.DomainNames
                }),
                list.CreatedAt,
                list.ModifiedAt
            });
        }
        catch (Exception ex)
        {
            return McpToolDefaults.Error("get_access_list", ex);
        }
    }

    [McpServerTool(Name = "create_access_list"), Description(
        "Creates a new access list for IP filtering and/or HTTP basic auth. " +
        "clients: JSON array of {directive, address} objects — directive is " +
        "'allow' or 'deny', address is an IP or CIDR. authorizations: JSON " +
        "array of {username, password} objects for HTTP basic auth (passwords " +
        "are hashed). satisfyAny: if true, ANY condition passes; if false, ALL " +
        "conditions must pass (default false). passAuth: if true, pass " +
        "Authorization header through to upstream (default false). Example " +
        "clients: [{\"directive\":\"allow\",\"address\":\"192.168.1.0/24\"}," +
        "{\"directive\":\"deny\",\"address\":\"all\"}]")]
    public static async Task<string> CreateAccessList(
        [Description("Display name for this access list")] string name,
        ApplicationDbContext db,
        IAuthService authService,
        IAuditLogService auditLog,
        IConfigurationSyncService syncService,
        INginxConfigService nginxConfig,
        [Description("JSON array of IP rules: [{\"directive\":\"allow\"|\"deny\", \"address\":\"IP or CIDR or 'all'\"}]")] string? clients = null,
        [Description("JSON array of basic auth users: [{\"username\":\"user\", \"password\":\"pass\"}]")] string? authorizations = null,
        [Description("Satisfy ANY condition (true) or ALL conditions (false)")] bool satisfyAny = false,
        [Description("Pass Authorization header to upstream")] bool passAuth = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Both JSON arguments are parsed before anything is written, so malformed JSON throws
            // here and no list row is created; null or whitespace input gives null.
            var clientItems = string.IsNullOrWhiteSpace(clients) ? null
                : JsonSerializer.Deserialize<List<ClientItem>>(clients, McpToolDefaults.JsonOptions);
            var authItems = string.IsNullOrWhiteSpace(authorizations) ? null
                : JsonSerializer.Deserialize<List<AuthItem>>(authorizations, McpToolDefaults.JsonOptions);

            // UserId is set to 1 for every list created through this tool.
            var list = new AccessList
            {
                Name = name,
                SatisfyAny = satisfyAny,
                PassAuth = passAuth,
                UserId = 1,
                CreatedAt = DateTime.UtcNow,
                ModifiedAt = DateTime.UtcNow
            };
            db.AccessLists.Add(list);
            // This first save runs before any child rows are added, so list.Id is populated before
            // the client and auth rows reference it. If the second save throws, the list row from
            // this save remains and the error is returned.
            await db.SaveChangesAsync(cancellationToken);

            // The raw string is tested again because a JSON literal null deserializes to a null
            // list; in that case nothing is added.
            if (!string.IsNullOrWhiteSpace(clients))
            {
                var items = clientItems ?? new();
                foreach (var c in items)
                {
                    // A rule with no directive defaults to "allow", and a missing address is
                    // stored as an empty string.
                    db.Set<AccessListClient>().Add(new AccessListClient
                    {
                        AccessListId = list.Id,
                        Directive = c.Directive ?? "allow",
                        Address = c.Address ?? string.Empty,
                        CreatedAt = DateTime.UtcNow,
                        ModifiedAt = DateTime.UtcNow
                    });
                }
            }

            if (!string.IsNullOrWhiteSpace(authorizations))
            {
                var auths = authItems ?? new();
                foreach (var a in auths)
                {
                    // Each password is hashed before storage, and a missing password is hashed as
                    // an empty string rather than rejected.
                    db.Set<AccessListAuth>().Add(new AccessListAuth
                    {
                        AccessListId = list.Id,
                        Username = a.Username ?? string.Empty,
                        PasswordHash = authService.HashPassword(a.Password ?? string.Empty),
                        CreatedAt = DateTime.UtcNow,
                        ModifiedAt = DateTime.UtcNow
                    });
                }
            }

            // Persists all client and auth rows together in one save.
            await db.SaveChangesAsync(cancellationToken);

            // Nginx regeneration runs only after both saves, and its failures never turn this call
            // into an error.
            await WriteFilesAndReloadAsync(nginxConfig, list);
            // Sync notification and audit run after the nginx step; if either throws, the catch
            // returns an error even though the rows are already saved.
            await syncService.SendNotifyAsync("AccessList", list.Id, ChangeOperation.Create);
            await auditLog.LogEntityActionAsync("AccessListCreated", "AccessList", list.Id,
                name, "Created", null, null, null, "mcp-client");

            return McpToolDefaults.Success(new
            {
                success = true,
                accessListId = list.Id,
                name = list.Name
            });
        }
        catch (Exception ex)
        {
            return McpToolDefaults.Error("create_access_list", ex);
        }
    }

    [McpServerTool(Name = "update_access_list"), Description(
        "Updates an existing access list. Supplying clients or authorizations " +
        "REPLACES the existing entries entirely. Omit clients/authorizations to " +
        "leave them unchanged. clients: JSON array of {directive, address} " +
        "objects. authorizations: JSON array of {username, password} objects.")]
    public static async Task<string> UpdateAccessList(
        [Description("The numeric ID of the access list to update")] int id,
        ApplicationDbContext db,
        IAuthService authService,
        IAuditLogService auditLog,
        IConfigurationSyncService syncService,
        INginxConfigService nginxConfig,
        [Description("New display name")] string? name = null,
        [Description("JSON array of IP rules (replaces existing): [{\"directive\":\"allow\"|\"deny\", \"address\":\"...\"}]")] string? clients = null,
        [Description("JSON array of basic auth users (replaces existing): [{\"username\":\"...\", \"password\":\"...\"}]")] string? authorizations = null,
        [Description("Satisfy ANY condition (true) or ALL conditions (false)")] bool? satisfyAny = null,
        [Description("Pass Authorization header to upstream")] bool? passAuth = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Loaded with tracking so the edits below are written by SaveChangesAsync; clients and
            // authorizations are included so they can be removed when replaced.
            var list = await db.AccessLists
                .Include(a => a.Authorizations)
                .Include(a => a.Clients)
                .FirstOrDefaultAsync(a => a.Id == id, cancellationToken);

            if (list == null)
            {
                return McpToolDefaults.NotFound("AccessList", id);
            }

            // Null arguments leave the matching field unchanged, but ModifiedAt is always
            // refreshed.
            if (name != null) list.Name = name;
            if (satisfyAny.HasValue) list.SatisfyAny = satisfyAny.Value;
            if (passAuth.HasValue) list.PassAuth = passAuth.Value;
            list.ModifiedAt = DateTime.UtcNow;

            // Unlike create, only null skips replacement. An empty string reaches the deserializer
            // and throws before SaveChangesAsync, so nothing is saved. "[]" removes every client
            // rule.
            if (clients != null)
            {
                db.Set<AccessListClient>().RemoveRange(list.Clients);
                // Old rows are marked for removal before parsing, but they are deleted only if the
                // save below is reached.
                var items = JsonSerializer.Deserialize<List<ClientItem>>(clients, McpToolDefaults.JsonOptions) ?? new();
                foreach (var c in items)
                {
                    db.Set<AccessListClient>().Add(new AccessListClient
                    {
                        AccessListId = list.Id,
                        Directive = c.Directive ?? "allow",
                        Address = c.Address ?? string.Empty,
                        CreatedAt = DateTime.UtcNow,
                        ModifiedAt = DateTime.UtcNow
                    });
                }
            }

            if (authorizations != null)
            {
                // Replacing authorizations needs every password resent, because each new row gets
                // a fresh hash and the old rows are removed.
                db.Set<AccessListAuth>().RemoveRange(list.Authorizations);
                var auths = JsonSerializer.Deserialize<List<AuthItem>>(authorizations, McpToolDefaults.JsonOptions) ?? new();
                foreach (var a in auths)
                {
                    db.Set<AccessListAuth>().Add(new AccessListAuth
                    {
                        AccessListId = list.Id,
                        Username = a.Username ?? string.Empty,
                        PasswordHash = authService.HashPassword(a.Password ?? string.Empty),
                        CreatedAt = DateTime.UtcNow,
                        ModifiedAt = DateTime.UtcNow
                    });
                }
            }

            // Removals, additions and field changes are all written in this single save.
            await db.SaveChangesAsync(cancellationToken);

            await WriteFilesAndReloadAsync(nginxConfig, list);
            await syncService.SendNotifyAsync("AccessList", list.Id, ChangeOperation.Update);
            await auditLog.LogEntityActionAsync("AccessListUpdated", "AccessList", list.Id,
                list.Name, "Updated", null, null, null, "mcp-client");

            return McpToolDefaults.Success(new
            {
                success = true,
                accessListId = list.Id,
                name = list.Name
            });
        }
        catch (Exception ex)
        {
            return McpToolDefaults.Error("update_access_list", ex);
        }
    }

    [McpServerTool(Name = "delete_access_list"), Description(
        "Deletes an access list. Any proxy hosts using this access list will " +
        "have their association cleared.")]
    public static async Task<string> DeleteAccessList(
        [Description("The numeric ID of the access list to delete")] int id,
        ApplicationDbContext db,
        IAuditLogService auditLog,
        IConfigurationSyncService syncService,
        INginxConfigService nginxConfig,
        CancellationToken cancellationToken)
    {
        try
        {
            // The list is tracked with its hosts, authorizations and clients, so the hosts can be
            // detached and the list removed in one save.
            var list = await db.AccessLists
                .Include(a => a.ProxyHosts)
                .Include(a => a.Authorizations)
                .Include(a => a.Clients)
                .FirstOrDefaultAsync(a => a.Id == id, cancellationToken);

            if (list == null)
            {
                return McpToolDefaults.NotFound("AccessList", id);
            }

            // Clearing AccessListId keeps the hosts themselves and only drops their link to this
            // list.
            foreach (var host in list.ProxyHosts)
            {
                host.AccessListId = null;
                host.ModifiedAt = DateTime.UtcNow;
            }

            // Host ids are captured before removal so the hosts can be reloaded and returned in
            // the response.
            var affectedHostIds = list.ProxyHosts.Select(p => p.Id).ToList();

            db.AccessLists.Remove(list);
            await db.SaveChangesAsync(cancellationToken);

            // Regenerate the files of the hosts that used this access list so
            // they no longer include its config file; otherwise the nginx
            // config test fails on a dangling include and the reload is skipped.
            var affectedHosts = await db.ProxyHosts
                .Include(p => p.Certificate)
                .Include(p => p.Locations)
                .Include(p => p.ClientCaCertificate)
                .Where(p => affectedHostIds.Contains(p.Id))
                .ToListAsync(cancellationToken);

            // Deletes the list's own config file, then regenerates each affected host, all before
            // the single test and reload in GuardNginxAsync.
            await GuardNginxAsync(nginxConfig, async () =>
            {
                await nginxConfig.DeleteAccessListConfigAsync(id);
                foreach (var host in affectedHosts)
                {
                    await nginxConfig.GenerateProxyHostConfigAsync(host);
                }
            });

            // Uses the id argument, and list.Name is still read from the in-memory entity after
            // the row is deleted.
            await syncService.SendNotifyAsync("AccessList", id, ChangeOperation.Delete);
            await auditLog.LogEntityActionAsync("AccessListDeleted", "AccessList", id,
                list.Name, "Deleted", null, null, null, "mcp-client");

            return McpToolDefaults.Success(new
            {
                success = true,
                accessListId = id,
                affectedProxyHosts = affectedHostIds
            });
        }
        catch (Exception ex)
        {
            return McpToolDefaults.Error("delete_access_list", ex);
        }
    }

    /// <summary>
    /// Writes the access list's nginx file, then tests and reloads nginx, with failures only
    /// logged.
    /// </summary>
    private static Task WriteFilesAndReloadAsync(INginxConfigService nginxConfig, AccessList list)
        => GuardNginxAsync(nginxConfig, () => nginxConfig.GenerateAccessListConfigAsync(list));

    /// <summary>
    /// The DB write is committed by the caller. Nginx file regeneration is a
    /// secondary, best-effort step — failures are written to the error output
    /// rather than surfaced to the AI client as a failure on an operation that
    /// did succeed.
    /// </summary>
    private static async Task GuardNginxAsync(INginxConfigService nginxConfig, Func<Task> fileWork)
    {
        try
        {
            await fileWork();
            // Reload runs only if the config test does not throw; a failure in fileWork skips both
            // test and reload.
            await nginxConfig.TestNginxConfigAsync();
            await nginxConfig.ReloadNginxAsync();
        }
        catch (Exception ex)
        {
            // Only the exception message is written; the caller continues and reports success
            // because the row is already saved.
            Console.Error.WriteLine(
                $"[access-list] nginx file write/test/reload failed (row is saved): {ex.Message}");
        }
    }

    /// <summary>
    /// Properties missing from the JSON deserialize as null, and the tools replace them with
    /// defaults instead of rejecting the entry.
    /// </summary>
    private sealed record ClientItem(string? Directive, string? Address);
    private sealed record AuthItem(string? Username, string? Password);
}
