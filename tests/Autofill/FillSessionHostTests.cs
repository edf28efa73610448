using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Melrera.Passwords.Client.Autofill;

namespace Melrera.Passwords.Tests.Autofill;

public class FillSessionHostTests
{
    private const string Site = "https://example.com";
    /// <summary>
    /// Snake-case names give wire keys such as "request_id" and "password_b64". Unset envelope
    /// fields are left out of the JSON instead of being sent as null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// xUnit builds a new test-class instance for each test, so each test gets its own handler item
    /// id, saved list and overlay counter.
    /// </summary>
    private readonly Handler _handler = new();
    private readonly Overlay _overlay = new();

    [Fact]
    public async Task QueryReturnsTheHandlersMatchesForTheOrigin()
    {
        var request = Request("query");
        // The host has to echo this id back, which the reply assertion checks.
        request.RequestId = "r1";
        var reply = await AskAsync(request);
        Assert.Equal("matches", reply.T);
        Assert.Equal("r1", reply.RequestId);
        var item = Assert.Single(reply.Items!);
        Assert.Equal((_handler.Item.ToString(), "Example", "ann"), (item.ItemId, item.Title, item.Username));
    }

    /// <summary>
    /// Only the Firefox id constant and this one chrome-extension id get the password. Any other
    /// extension gets an "error" reply with no password_b64.
    /// </summary>
    [Theory]
    [InlineData(ExtensionAllowlist.FirefoxId, "secret")]
    [InlineData("chrome-extension://fcpfblnfdkcbejahpgpkjenlnjbbghhd", "secret")]
    [InlineData("chrome-extension://somebodyelse/", "error")]
    public async Task SecretGoesOnlyToAnAllowedExtension(string extension, string kind)
    {
        var request = Request("fill");
        (request.ItemId, request.ExtensionId) = (_handler.Item.ToString(), extension);
        var reply = await AskAsync(request);
        Assert.Equal(kind, reply.T);
        // The password is decoded only when the reply carries one. An "error" reply must therefore
        // leave it out entirely.
        Assert.Equal(kind == "secret" ? "pw" : null, reply.PasswordB64 is { } b64 ? Encoding.UTF8.GetString(Convert.FromBase64String(b64)) : null);
    }

    [Fact]
    public async Task SaveIsLeftToTheHandlersOwnPrompt()
    {
        // The handler knows whether the login exists and asks "update" or "save" itself.
        _overlay.Decision = OverlayDecision.Decline;
        // Setting the overlay to decline shows it is never consulted: the save still succeeds and
        // the ask counter stays at 0.
        var request = Request("save");
        (request.Username, request.PasswordB64) = ("ann", Convert.ToBase64String("new"u8.ToArray()));
        var reply = await AskAsync(request);
        Assert.Equal("saved", reply.T);
        Assert.Equal(0, _overlay.Asked);
        Assert.Single(_handler.Saved);
    }

    [Fact]
    public async Task TotpFillRepliesWithTheCodeForTheItemsSeed()
    {
        // Asking for the "totp" field makes the host hand the item's seed to the handler's
        // TotpCode. That returns "123456" only for the seed "seed".
        var request = Request("fill");
        (request.ItemId, request.Field) = (_handler.Item.ToString(), "totp");
        var reply = await AskAsync(request);
        Assert.Equal(("totp", "123456"), (reply.T, reply.TotpCode));
    }

    [Fact]
    public async Task GenerateRepliesWithThePasswordTheHandlerSaved()
    {
        // The handler's CreateWebPassword both records the save and returns "fresh". The reply
        // must carry exactly those bytes, base64-encoded, without any overlay prompt.
        var request = Request("generate");
        request.Username = "ann";
        var generated = (await AskAsync(request)).PasswordB64;
        Assert.Equal(0, _overlay.Asked);
        Assert.Equal("fresh", Encoding.UTF8.GetString(Convert.FromBase64String(generated!)));
        Assert.Equal($"{Site} ann fresh", Assert.Single(_handler.Saved));
    }

    [Fact]
    public async Task MalformedJsonIsRefusedAndTheHostServesOn()
    {
        using var host = NewHost();
        await using var pipe = await ConnectAsync(host);
        // The body is a truncated JSON object but is still length-framed correctly. The host has
        // to reply "malformed" and then keep reading frames on the same pipe.
        var reply = await SendAsync(pipe, "{\"t\":\"query\","u8.ToArray());
        Assert.Equal(("error", "malformed"), (reply.T, reply.Reason));
        reply = await SendAsync(pipe, Frame(Request("query")));
        Assert.Equal("matches", reply.T);
    }

    private static FillEnvelope Request(string kind)
        => new() { T = kind, Origin = Site, ExtensionId = ExtensionAllowlist.FirefoxId };

    /// <summary>
    /// A new random Guid per host gives each host its own PipeName, so hosts from different tests
    /// do not collide.
    /// </summary>
    private FillSessionHost NewHost() => new(Guid.NewGuid(), _overlay, _handler, false, new NullFillClipboard());

    private async Task<FillEnvelope> AskAsync(FillEnvelope request)
    {
        using var host = NewHost();
        await using var pipe = await ConnectAsync(host);
        return await SendAsync(pipe, Frame(request));
    }

    private static byte[] Frame(FillEnvelope envelope) => JsonSerializer.SerializeToUtf8Bytes(envelope, Json);

    private static async Task<NamedPipeClientStream> ConnectAsync(FillSessionHost host)
    {
        // "." targets the local machine. Asynchronous options are required for the awaited reads
        // and writes below.
        var pipe = new NamedPipeClientStream(".", host.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Waits up to 5000 ms for the host's server end to accept the connection.
        await pipe.ConnectAsync(5000);
        return pipe;
    }

    private static async Task<FillEnvelope> SendAsync(Stream pipe, byte[] body)
    {
        var header = new byte[4];
        // The length prefix is little-endian. For example, a 30-byte body is preceded by 1E 00 00
        // 00.
        BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
        // Header and body go out in a single write, so the host never sees a header without its
        // body already sent.
        await pipe.WriteAsync(header.Concat(body).ToArray());
        // The 4-byte buffer is reused to read the reply's length prefix. ReadExactlyAsync throws
        // if the pipe closes before all bytes arrive.
        await pipe.ReadExactlyAsync(header);
        var reply = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
        await pipe.ReadExactlyAsync(reply);
        return JsonSerializer.Deserialize<FillEnvelope>(reply, Json)!;
    }

    /// <summary>
    /// Counts every ConfirmAsync call and answers with whatever Decision is currently set, which
    /// defaults to Confirm.
    /// </summary>
    private sealed class Overlay : IOverlayPresenter
    {
        public OverlayDecision Decision { get; set; } = OverlayDecision.Confirm;
        public int Asked { get; private set; }
        public bool IsVisible => false;
        public void Hide() { }

        public Task<OverlayDecision> ConfirmAsync(FillPrompt prompt, CancellationToken cancellationToken = default)
        {
            Asked++;
            return Task.FromResult(Decision);
        }
    }

    /// <summary>
    /// The vault is always unlocked and holds one web login, "ann" with password "pw", for Site.
    /// All native queries come back empty.
    /// </summary>
    private sealed class Handler : IFillHandler
    {
        public Guid Item { get; } = Guid.NewGuid();
        public List<string> Saved { get; } = new();
        public bool IsUnlocked => true;

        public IReadOnlyList<FillMatchItem> QueryWeb(string origin) => origin == Site
            ? [new FillMatchItem { ItemId = Item, Title = "Example", Username = "ann" }]
            : [];

        /// <summary>
        /// Returns the secret only when both the item id and the origin match. Otherwise it returns
        /// null, as it would for another site's item.
        /// </summary>
        public FillSecret? OpenWebSecret(Guid itemId, string origin) => itemId == Item && origin == Site
            ? new FillSecret { Username = "ann", PasswordUtf8 = "pw"u8.ToArray(), TotpSeedUtf8 = "seed"u8.ToArray() }
            : null;

        public IReadOnlyList<FillMatchItem> QueryNative(FocusSnapshot snapshot) => [];
        public FillSecret? OpenNativeSecret(Guid itemId, FocusSnapshot snapshot) => null;
        public string? TotpCode(ReadOnlySpan<byte> seedUtf8, DateTimeOffset now) => seedUtf8.SequenceEqual("seed"u8) ? "123456" : null;

        /// <summary>
        /// Records the save in the form "origin username fresh", so a test can check the host
        /// passed both the origin and the username.
        /// </summary>
        public byte[]? CreateWebPassword(string origin, string username)
        {
            Saved.Add($"{origin} {username} fresh");
            return "fresh"u8.ToArray();
        }

        public bool TrySaveWebLogin(string origin, string username, string password)
        {
            Saved.Add($"{origin} {username} {password}");
            return true;
        }
    }
}
