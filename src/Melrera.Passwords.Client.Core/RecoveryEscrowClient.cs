using System.Net.Http.Json;
using System.Text;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Protocol;
using Melrera.Passwords.Protocol.Messages;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Client.Core;

/// <summary>
/// Uploads the recovery-escrow copy of this client's Recovery Key to the organization's server. The
/// plaintext Recovery Key is sealed to the server's escrow public key (<c>/v1/help</c>) BEFORE it
/// leaves this device, so the server stores only an opaque blob. It is <i>best-effort and never
/// throws</i>: if the server can't be reached, or doesn't supply an escrow key, nothing is uploaded.
/// </summary>
public static class RecoveryEscrowClient
{
    /// <summary>
    /// Fetches the server's escrow public key via its public <c>GET /v1/help</c> discovery document.
    /// Returns null if the key is unavailable or the server is unreachable.
    /// </summary>
    public static async Task<byte[]?> TryFetchPublicKeyAsync(
        HttpClient http, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(http);
        try
        {
            using var response = await http.GetAsync("v1/help", cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var help = await response.Content.ReadFromJsonAsync(
                ProtocolJsonContext.Default.IntegrationHelpDocument, cancellationToken).ConfigureAwait(false);
            var key = help?.EscrowPublicKey;
            // Only a 32-byte key is accepted; any other length is treated as not available.
            return key != null && key.Length == 32 ? key : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <remarks>
    /// <paramref name="handler"/> is the HTTP handler the enrolling shell uses for its server
    /// connection and is reused for the escrow upload <i>and</i> the key fetch below. Passing null
    /// falls back to the stock HttpClient handler. The public-key fetch is skipped for callers that
    /// already carry the key.
    /// </remarks>
    public static async Task TryUploadAsync(
        string origin, Guid userId, SecureBuffer recoveryKey, byte[]? escrowPublicKey,
        HttpMessageHandler? handler = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(recoveryKey);
        // An empty user id or a recovery key that is not 32 bytes returns quietly, in keeping with
        // the never-throws contract.
        if (userId == Guid.Empty || recoveryKey.Length != RecoveryKeyFormat.ByteLength) return;
        if (!OrgServerUrl.TryNormalize(origin, out var normalized, out _)) return;

        try
        {
            // disposeHandler is false so the caller's shared handler remains usable after this
            // client is disposed.
            using var http = handler is not null
                ? new HttpClient(handler, disposeHandler: false)
                {
                    BaseAddress = new Uri(normalized + "/"),
                    Timeout = TimeSpan.FromSeconds(15)
                }
                : new HttpClient { BaseAddress = new Uri(normalized + "/"), Timeout = TimeSpan.FromSeconds(15) };

            // Use the supplied escrow key when it has the right length; otherwise fetch one from the
            // server and stay silent if it doesn't supply one.
            var pub = escrowPublicKey is { Length: 32 }
                ? escrowPublicKey
                : await TryFetchPublicKeyAsync(http, cancellationToken).ConfigureAwait(false);
            if (pub is not { Length: 32 }) return;

            // The user id is passed into Seal along with the key, so the blob is produced for this
            // particular user.
            var escrow = RecoveryEscrow.Seal(recoveryKey.ReadOnlySpan, pub, userId);
            var json = ProtocolJson.SerializeToString(
                new RecoveryEscrowRequest { UserId = userId, RecoveryEscrow = escrow },
                ProtocolJsonContext.Default.RecoveryEscrowRequest);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await http.PostAsync("v1/account/escrow", content, cancellationToken)
                .ConfigureAwait(false);
            // The response status is read and ignored; a rejection is as silent as a network
            // failure.
            _ = response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            // Best-effort: offline/old server/TLS refusal - enrollment still succeeds.
        }
    }
}
