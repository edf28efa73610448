// Stand-in for the Melrera Passwords org server, which can't be had: a small ASP.NET Core app that
// serves only what the client calls, keeps what it receives in memory, and is started with
// `dotnet run --project stubs/OrgServer -- --urls http://127.0.0.1:5080`.
// Endpoints: GET /v1/help, /healthz, /health; POST /v1/auth/register, /v1/auth/refresh,
// /v1/account/escrow. Bodies are the Protocol REST DTOs in snake_case JSON (ProtocolJsonContext).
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
        return app;
    }

    /// <summary>Reads a JSON body through the protocol context; a JSON null is a bad request (400).</summary>
    private static async Task<T> ReadAsync<T>(HttpRequest http, JsonTypeInfo<T> typeInfo)
        => await http.ReadFromJsonAsync(typeInfo) ?? throw new BadHttpRequestException("Empty body.");
}
