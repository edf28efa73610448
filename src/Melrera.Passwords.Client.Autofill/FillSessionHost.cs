using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Melrera.Passwords.Client.Autofill;

/// <summary>
/// The app's end of the browser bridge. Serves the per-user pipe <see cref="PipeName"/>, over which the
/// native-messaging host (<see cref="ExtensionAllowlist.NativeMessagingHostName"/>) relays
/// <see cref="FillEnvelope"/> frames: a 4-byte little-endian length, then that many bytes of snake_case JSON,
/// as in native messaging. Each request gets one reply carrying its <c>request_id</c>.
///
/// <para>
/// Requests (<c>t</c>): <c>query</c> (origin) → <c>matches</c> (items, metadata only); <c>fill</c> (origin,
/// item_id) → <c>secret</c> (username, password_b64), or with field <c>totp</c> → <c>totp</c> (totp_code);
/// <c>save</c> (origin, username, password_b64) → <c>saved</c>; <c>generate</c> (origin, username) →
/// <c>generated</c> (password_b64). Failures reply <c>error</c> with a reason. Frames from an extension
/// outside <see cref="ExtensionAllowlist"/> are refused. A fill runs only after the overlay confirms; a
/// save or generate is confirmed by the handler, which knows whether the login already exists.
/// </para>
/// <para>
/// With <c>watchLoginFieldsEnabled</c> on Windows it also watches the focused native password field and,
/// once the overlay confirms, fills the matching login into it (see <see cref="NativeLoginField"/>).
/// </para>
/// </summary>
public sealed class FillSessionHost : IDisposable
{
    /// <summary>Frames above this size end the connection; the stream cannot be resynchronised.</summary>
    public const int MaxFrameBytes = 1024 * 1024;

    private static readonly TimeSpan ClipboardClearAfter = TimeSpan.FromSeconds(30);

    private readonly IOverlayPresenter _overlay;
    private readonly IFillHandler _handler;
    private readonly IFillClipboard _clipboard;
    private readonly CancellationTokenSource _cts = new();
    private NamedPipeServerStream? _listener;

    public FillSessionHost(
        Guid userId,
        IOverlayPresenter overlay,
        IFillHandler handler,
        bool watchLoginFieldsEnabled,
        IFillClipboard clipboard)
    {
        _overlay = overlay ?? throw new ArgumentNullException(nameof(overlay));
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        _clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));
        PipeName = PipeNameFor(userId);
        // The first listener exists before the constructor returns, so a relay may connect at once.
        _listener = NewListener();
        _ = ServeAsync(_cts.Token);
        if (watchLoginFieldsEnabled && OperatingSystem.IsWindows())
            _ = WatchLoginFieldsAsync(_cts.Token);
    }

    /// <summary>The pipe this host serves.</summary>
    public string PipeName { get; }

    /// <summary>One pipe per vault user, named after the native-messaging host.</summary>
    public static string PipeNameFor(Guid userId) => $"{ExtensionAllowlist.NativeMessagingHostName}.{userId:N}";

    public void Dispose()
    {
        if (_cts.IsCancellationRequested)
            return;
        _cts.Cancel();
        Interlocked.Exchange(ref _listener, null)?.Dispose();
    }

    private NamedPipeServerStream NewListener() => new(PipeName, PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    private async Task ServeAsync(CancellationToken ct)
    {
        try
        {
            while (_listener is { } pipe)
            {
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                // A new listener takes the place of the connected one before it is served.
                _listener = NewListener();
                _ = ServeClientAsync(pipe, ct);
            }
        }
        catch (Exception)
        {
            // Dispose cancelled the wait; the listener left over, if any, goes with it.
            Interlocked.Exchange(ref _listener, null)?.Dispose();
        }
    }

    private async Task ServeClientAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using var _ = pipe;
        try
        {
            while (await ReadFrameAsync(pipe, ct).ConfigureAwait(false) is { } body)
            {
                FillEnvelope? request = null;
                try
                {
                    request = JsonSerializer.Deserialize(body, FillJsonContext.Default.FillEnvelope);
                }
                catch (JsonException)
                {
                }
                var reply = request == null ? Error(new FillEnvelope(), "malformed") : await AnswerAsync(request, ct).ConfigureAwait(false);
                var json = JsonSerializer.SerializeToUtf8Bytes(reply, FillJsonContext.Default.FillEnvelope);
                var frame = new byte[4 + json.Length];
                BinaryPrimitives.WriteInt32LittleEndian(frame, json.Length);
                json.CopyTo(frame, 4);
                await pipe.WriteAsync(frame, ct).ConfigureAwait(false);
                await pipe.FlushAsync(ct).ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
            // A broken or hostile connection ends only itself; the host keeps serving.
        }
    }

    /// <summary>One frame's body, or <see langword="null"/> at the end of the stream or on a bad length.</summary>
    private static async Task<byte[]?> ReadFrameAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        if (await stream.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false, ct).ConfigureAwait(false) < 4)
            return null;
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length <= 0 || length > MaxFrameBytes)
            return null;
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, ct).ConfigureAwait(false);
        return body;
    }

    private async Task<FillEnvelope> AnswerAsync(FillEnvelope request, CancellationToken ct)
    {
        if (!ExtensionAllowlist.IsAllowed(request.ExtensionId))
            return Error(request, "extension");
        if (!_handler.IsUnlocked)
            return Error(request, "locked");
        var origin = request.Origin ?? "";
        var username = request.Username ?? "";
        switch (request.T)
        {
            case "query":
                return Reply(request, "matches", r => r.Items = _handler.QueryWeb(origin).Select(m => new FillMatchDto
                {
                    ItemId = m.ItemId.ToString(),
                    Title = m.Title,
                    Username = m.Username,
                    HasTotp = m.HasTotp,
                }).ToList());

            case "fill":
                if (!Guid.TryParse(request.ItemId, out var itemId))
                    return Error(request, "malformed");
                if (!await ConfirmAsync($"Fill the saved login into {origin}?", ct).ConfigureAwait(false))
                    return Error(request, "declined");
                using (var secret = _handler.OpenWebSecret(itemId, origin))
                {
                    if (secret == null)
                        return Error(request, "not_found");
                    if (request.Field == "totp")
                    {
                        var code = _handler.TotpCode(secret.TotpSeedUtf8, DateTimeOffset.UtcNow);
                        return code == null ? Error(request, "no_totp") : Reply(request, "totp", r => r.TotpCode = code);
                    }
                    return Reply(request, "secret", r =>
                    {
                        r.Username = secret.Username;
                        r.PasswordB64 = Convert.ToBase64String(secret.PasswordUtf8);
                    });
                }

            case "save":
                string password;
                try
                {
                    password = Encoding.UTF8.GetString(Convert.FromBase64String(request.PasswordB64 ?? ""));
                }
                catch (FormatException)
                {
                    return Error(request, "malformed");
                }
                // The handler checks the vault and asks, with an update or a new-login prompt.
                return _handler.TrySaveWebLogin(origin, username, password)
                    ? Reply(request, "saved", _ => { })
                    : Error(request, "not_saved");

            case "generate":
                var generated = _handler.CreateWebPassword(origin, username);
                if (generated == null)
                    return Error(request, "not_saved");
                try
                {
                    return Reply(request, "generated", r => r.PasswordB64 = Convert.ToBase64String(generated));
                }
                finally
                {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(generated);
                }

            default:
                return Error(request, "unknown");
        }
    }

    private async Task<bool> ConfirmAsync(string message, CancellationToken ct)
        => await _overlay.ConfirmAsync(new FillPrompt(message), ct).ConfigureAwait(false) == OverlayDecision.Confirm;

    private static FillEnvelope Reply(FillEnvelope request, string kind, Action<FillEnvelope> fill)
    {
        var reply = new FillEnvelope { T = kind, RequestId = request.RequestId, TabId = request.TabId };
        fill(reply);
        return reply;
    }

    private static FillEnvelope Error(FillEnvelope request, string reason) => Reply(request, "error", r => r.Reason = reason);

    /// <summary>
    /// Polls the focused native field; each newly focused password field of a process that is not a browser
    /// and has a matching login offers one fill through the overlay. Where the field refuses the text, the
    /// password goes to the clipboard instead.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private async Task WatchLoginFieldsAsync(CancellationToken ct)
    {
        nint offered = 0;
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(300));
        while (await NextTickAsync(timer, ct).ConfigureAwait(false))
        {
            try
            {
                var field = NativeLoginField.Focused();
                if (field is not { IsPassword: true })
                    offered = 0;
                if (field is not { IsPassword: true } || field.Hwnd == offered)
                    continue;
                offered = field.Hwnd;
                if (!field.IsOtherNonBrowserApp || _overlay.IsVisible || !_handler.IsUnlocked)
                    continue;
                var match = _handler.QueryNative(field.Snapshot).FirstOrDefault();
                if (match == null)
                    continue;
                var label = match.Username.Length == 0 ? match.Title : match.Username;
                if (!await ConfirmAsync($"Fill {label} into {field.Snapshot.ImageName}?", ct).ConfigureAwait(false))
                    continue;
                using var secret = _handler.OpenNativeSecret(match.ItemId, field.Snapshot);
                if (secret == null)
                    continue;
                var password = Encoding.UTF8.GetString(secret.PasswordUtf8);
                if (NativeLoginField.UsernameFieldBefore(field.Hwnd) is var user and not 0)
                    NativeLoginField.TrySetText(user, secret.Username);
                if (!NativeLoginField.TrySetText(field.Hwnd, password))
                    _clipboard.Copy(password, ClipboardClearAfter);
            }
            catch (Exception)
            {
                // A window that went away mid-fill skips this field; after Dispose the next tick ends
                // the watch.
            }
        }
    }

    private static async Task<bool> NextTickAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try
        {
            return await timer.WaitForNextTickAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}
