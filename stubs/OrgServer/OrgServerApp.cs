// Stand-in for the Melrera Passwords org server, which can't be had: a small ASP.NET Core app that
// serves only what the client calls, keeps what it receives in memory, and is started with
// `dotnet run --project stubs/OrgServer -- --urls http://127.0.0.1:5080`.
// Endpoints: GET /v1/help, /healthz, /health; POST /v1/auth/register, /v1/auth/refresh,
// /v1/account/escrow. Bodies are the Protocol REST DTOs in snake_case JSON (ProtocolJsonContext).
// The WebSocket /v1/ws serves sync, history, rotation and sharing (SyncSocket); with it GET
// /v1/vaults/{id}/members, /v1/directory/users and /v1/updates/client/package.
using System.Text.Json.Serialization.Metadata;
using Melrera.Passwords.Protocol;
using Melrera.Passwords.Protocol.Messages;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Stubs.OrgServer;

public static class OrgServerApp
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Builds the app over a fresh <see cref="OrgServerState"/> (registered as a singleton).
    /// Settings <c>RegistrationMode</c> (default "open"), <c>EntraTenantId</c> and
    /// <c>EntraClientId</c> come from the command line or configuration and go into /v1/help.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<OrgServerState>();
        var app = builder.Build();
        var state = app.Services.GetRequiredService<OrgServerState>();
        var json = ProtocolJsonContext.Default;
        var mode = IntegrationHelp.NormalizeMode(app.Configuration["RegistrationMode"] ?? "open");

        app.MapGet("/v1/help", () => Results.Json(
            IntegrationHelp.CreateProbe(mode, app.Configuration["EntraTenantId"], app.Configuration["EntraClientId"],
                escrowPublicKey: state.EscrowKeys.PublicKey),
            json.IntegrationHelpDocument));
        app.MapGet("/healthz", () => Results.Json(new HealthResponse { Ok = true }, json.HealthResponse));
        app.MapGet("/health", () => Results.Json(new HealthResponse { Ok = true }, json.HealthResponse));

        app.MapPost("/v1/auth/register", async (HttpRequest http) =>
        {
            if (mode == "closed") return Results.StatusCode(StatusCodes.Status403Forbidden);
            var response = state.Register(await ReadAsync(http, json.RegisterRequest));
            return response is null ? Results.Conflict() : Results.Json(response, json.RegisterResponse);
        });
        app.MapPost("/v1/auth/refresh", async (HttpRequest http) =>
        {
            var response = state.Refresh(await ReadAsync(http, json.TokenRefreshRequest));
            return response is null ? Results.Unauthorized() : Results.Json(response, json.TokenRefreshResponse);
        });
        app.MapPost("/v1/account/escrow", async (HttpRequest http) =>
        {
            var stored = state.StoreEscrow(await ReadAsync(http, json.RecoveryEscrowRequest));
            return stored ? Results.NoContent() : Results.NotFound();
        });

        // The sync socket (see SyncSocket), and the REST reads that go with it: a bearer session token
        // names the caller.
        app.UseWebSockets();
        app.Map(ProtocolConstants.WebSocketPath, async (HttpContext http) =>
        {
            if (!http.WebSockets.IsWebSocketRequest || !http.WebSockets.WebSocketRequestedProtocols.Contains(ProtocolConstants.Subprotocol))
                return Results.BadRequest();
            using var socket = await http.WebSockets.AcceptWebSocketAsync(ProtocolConstants.Subprotocol);
            await new SyncSocket(state, socket).RunAsync(http.RequestAborted);
            return Results.Empty;
        });
        app.MapGet("/v1/vaults/{vaultId:guid}/members", (HttpRequest http, Guid vaultId) =>
        {
            lock (state.Vaults)
            {
                if (Caller(http) is not { } userId || !state.Vaults.TryGetValue(vaultId, out var vault) || !vault.Members.ContainsKey(userId))
                    return Results.NotFound();
                var members = vault.Members.Select(m => new VaultMemberDto { UserId = m.Key, Username = state.Accounts[m.Key].Username, Role = m.Value.Role });
                return Results.Json(new VaultMembersResponse { Members = [.. members] }, json.VaultMembersResponse);
            }
        });
        app.MapGet("/v1/directory/users", (HttpRequest http) => Caller(http) is null
            ? Results.Unauthorized()
            : Results.Json(new DirectoryUsersResponse
            {
                Users = [.. state.Accounts.Values.Select(a => new DirectoryUserDto { Id = a.UserId, Username = a.Username, PublicKey = a.IdentityX25519PublicKey })]
            }, json.DirectoryUsersResponse));
        app.MapGet("/v1/updates/client/package", () => state.Release is null
            ? Results.NotFound()
            : Results.File(state.ReleasePackage, "application/octet-stream", state.Release.FileName));
        if (app.Configuration["ClientPackage"] is { } package)
        {
            state.PublishRelease(app.Configuration["ClientVersion"] ?? "0.0.0", File.ReadAllBytes(package));
        }

        return app;

        Guid? Caller(HttpRequest http) =>
            http.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ", StringComparison.Ordinal)
            && state.AccessTokens.TryGetValue(header["Bearer ".Length..], out var owner) ? owner.UserId : null;
    }

    /// <summary>Reads a JSON body through the protocol context; a JSON null is a bad request (400).</summary>
    private static async Task<T> ReadAsync<T>(HttpRequest http, JsonTypeInfo<T> typeInfo)
        => await http.ReadFromJsonAsync(typeInfo) ?? throw new BadHttpRequestException("Empty body.");
}
