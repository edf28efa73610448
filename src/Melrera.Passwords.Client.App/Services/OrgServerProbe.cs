/*
 * Checks whether an org server origin is reachable. It first normalizes the origin, then requests
 * the integration help document, then falls back to two health endpoints in turn. The result
 * carries reachability plus either the parsed help or an error message. A five-second limit
 * applies both per request and to the whole sequence. Cancellation by the caller propagates rather
 * than being reported.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Melrera.Passwords.Protocol;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Client.App.Services;

public sealed class OrgServerProbeResult
{
    public bool Reachable { get; init; }
    public string? Error { get; init; }
    public IntegrationHelpDocument? Help { get; init; }
}

/// <summary>
/// Reachability probe for the optional org server the user pastes on the onboarding screen. It
/// touches the network, so it is app-level (never in core). The local vault keeps working
/// regardless of the outcome.
/// </summary>
public sealed class HttpOrgServerProbe : IOrgServerProbe
{
    public static readonly HttpOrgServerProbe Instance = new();
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    public async Task<OrgServerProbeResult> ProbeAsync(string origin, CancellationToken cancellationToken = default)
    {
        // An origin that fails normalization returns before any network call and carries the
        // normalizer's error text.
        if (!OrgServerUrl.TryNormalize(origin, out var httpsOrigin, out var error))
            return new OrgServerProbeResult { Reachable = false, Error = error };

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // CancelAfter bounds all of the up to three requests together, while the HttpClient
        // Timeout bounds each request on its own.
        cts.CancelAfter(Timeout);
        using var client = new HttpClient { Timeout = Timeout };
        try
        {
            using var help = await client.GetAsync(httpsOrigin + "/v1/help", cts.Token).ConfigureAwait(false);
            if (help.IsSuccessStatusCode)
            {
                var doc = JsonSerializer.Deserialize(
                    await help.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false),
                    ProtocolJsonContext.Default.IntegrationHelpDocument);
                return new OrgServerProbeResult { Reachable = true, Help = doc };
            }

            // Server exists but doesn't speak the integration help yet — still a reachable server.
            using var health = await client.GetAsync(httpsOrigin + "/healthz", cts.Token).ConfigureAwait(false);
            if (health.IsSuccessStatusCode)
                return new OrgServerProbeResult { Reachable = true };

            using var legacyHealth = await client.GetAsync(httpsOrigin + "/health", cts.Token).ConfigureAwait(false);
            // When neither health endpoint succeeds, the message quotes the status code of the
            // first /v1/help response, not the health checks.
            return legacyHealth.IsSuccessStatusCode
                ? new OrgServerProbeResult { Reachable = true }
                : new OrgServerProbeResult { Reachable = false, Error = $"The server responded HTTP {(int)help.StatusCode}. Check the URL and TLS certificate." };
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the linked timeout fired while the caller's own token was not
            // cancelled.
            return new OrgServerProbeResult { Reachable = false, Error = "Timed out reaching the org server." };
        }
        catch (HttpRequestException ex)
        {
            // A blank exception message falls back to a generic wording.
            return new OrgServerProbeResult { Reachable = false, Error = string.IsNullOrWhiteSpace(ex.Message) ? "Could not reach the org server." : ex.Message };
        }
    }
}
