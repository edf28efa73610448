/*
 * Signs a user in to Microsoft Entra through MSAL and turns the token result into the ids the
 * unlock flow needs. Both public methods build a new client application from the options on each
 * call. Every build enables the shared token cache, so the silent path can reuse the account an
 * earlier interactive sign-in cached. On Windows the OS broker handles sign-in, parented to the
 * window the options supply. Parse extracts oid and tid as non-empty GUIDs plus a display name,
 * and BundleAad derives associated data binding a bundle to the user, the device and that oid/tid
 * pair.
 */
#pragma warning disable IDE0130
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;
using Melrera.Passwords.Crypto;

namespace Melrera.Passwords.Client.Core;

/// <summary>Entra unlock authenticator (MSAL + OS broker).</summary>
public sealed class EntraUnlock : IEntraAuth
{
    public async Task<EntraAuthResult> AcquireTokenSilentAsync(
        EntraClientOptions options,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(options);
        var app = Build(options);
        // Takes only the first cached account, ignoring any others, and an empty cache fails here
        // before any token request is made.
        var account = (await app.GetAccountsAsync().ConfigureAwait(false)).FirstOrDefault()
                      ?? throw new UnlockException("No cached Entra account. Interactive sign-in is required.");
        var result = await app.AcquireTokenSilent(EffectiveScopes(options), account).ExecuteAsync(ct).ConfigureAwait(false);
        return Parse(result, options.ClientId);
    }

    public async Task<EntraAuthResult> AcquireTokenInteractiveAsync(
        EntraClientOptions options,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(options);
        var app = Build(options);
        var builder = app.AcquireTokenInteractive(EffectiveScopes(options))
            .WithPrompt(Prompt.SelectAccount);
        // Only a nonzero handle is passed; on Windows, Build has also registered a callback that
        // resolves the same window.
        var parent = ResolveParent(options);
        if (parent != IntPtr.Zero)
        {
            builder = builder.WithParentActivityOrWindow(parent);
        }

        // ConfigureAwait(true) resumes on the captured context, unlike the silent path.
        var result = await builder.ExecuteAsync(ct).ConfigureAwait(true);
        return Parse(result, options.ClientId);
    }

    internal static byte[] BundleAad(Guid userId, Guid deviceId, Guid oid, Guid tid)
    {
        // 32 bytes: the oid in RFC 4122 byte order, then the tid, so swapping the two ids yields
        // different associated data.
        Span<byte> tenantBinding = stackalloc byte[32];
        Uuid.WriteRfc4122(oid, tenantBinding);
        Uuid.WriteRfc4122(tid, tenantBinding[16..]);
        return Aad.Build("entra-bundle", userId, 1, deviceId, tenantBinding);
    }

    /// <summary>
    /// Rejects a blank client id or an empty tenant id before MSAL sees them. On Windows, sign-in
    /// goes through the OS broker. The token cache is shared by every app built here, so a silent
    /// request finds the account that an earlier sign-in cached.
    /// </summary>
    private static IPublicClientApplication Build(EntraClientOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.ClientId))
        {
            throw new UnlockException("Entra client id is not configured.");
        }

        if (options.TenantId == Guid.Empty)
        {
            throw new UnlockException("Entra tenant id is not configured.");
        }

        var builder = PublicClientApplicationBuilder
            .Create(options.ClientId)
            .WithAuthority(AzureCloudInstance.AzurePublic, options.TenantId.ToString("D"))
            .WithRedirectUri("msal" + options.ClientId + "://auth");

        if (OperatingSystem.IsWindows())
        {
            builder = builder.WithBroker(new BrokerOptions(BrokerOptions.OperatingSystems.Windows)
            {
                Title = "SecurePassword"
            });
            // Passed as a callback rather than a value, so the handle is read when MSAL invokes
            // it, not at build time.
            builder = builder.WithParentActivityOrWindow(() => ResolveParent(options));
        }

        builder = builder.WithCacheOptions(CacheOptions.EnableSharedCacheOptions);
        return builder.Build();
    }

    private static IntPtr ResolveParent(EntraClientOptions options)
    {
        // A missing delegate and a zero result both map to IntPtr.Zero.
        var parent = options.ParentWindow?.Invoke() ?? 0;
        return parent != 0 ? parent : IntPtr.Zero;
    }

    private static IEnumerable<string> EffectiveScopes(EntraClientOptions options)
        => options.Scopes is { Count: > 0 } ? options.Scopes : EntraClientOptions.DefaultScopes;

    private static EntraAuthResult Parse(AuthenticationResult result, string clientId)
    {
        ArgumentNullException.ThrowIfNull(result);
        var oid = FirstGuid(result, "oid", result.UniqueId)
                  ?? throw new UnlockException("Entra token is missing oid.");
        var tid = FirstGuid(result, "tid", result.TenantId)
                  ?? throw new UnlockException("Entra token is missing tid.");
        // The first non-null of these four sources wins, and the name stays null if none has a
        // value.
        var preferred = result.ClaimsPrincipal?.FindFirst("preferred_username")?.Value
                        ?? result.Account?.Username
                        ?? result.ClaimsPrincipal?.FindFirst("email")?.Value
                        ?? result.ClaimsPrincipal?.FindFirst("upn")?.Value;
        return new EntraAuthResult
        {
            Oid = oid,
            Tid = tid,
            ClientId = clientId,
            PreferredUsername = preferred,
            IdToken = result.IdToken
        };
    }

    private static Guid? FirstGuid(AuthenticationResult result, string claim, string? fallback)
    {
        // A claim that is present but unparseable does not fall back, because ?? applies only when
        // the claim is absent, so such a token yields null. Guid.Empty is also rejected, so an
        // all-zero id counts as missing.
        var raw = result.ClaimsPrincipal?.FindFirst(claim)?.Value ?? fallback;
        return Guid.TryParse(raw, out var parsed) && parsed != Guid.Empty ? parsed : null;
    }
}
