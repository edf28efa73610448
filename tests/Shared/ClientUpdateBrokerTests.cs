/*
 * Drives the update broker's pipe contract and its install plumbing. Requests and replies travel
 * as frames with a 4-byte little-endian length header followed by a JSON body. The round-trip test
 * makes the calls in the order a pipe reader would: TryReadFrame, then decode, then
 * TryNormalizeAction. Further cases pin the allowed actions, client package file names, source
 * paths that could break the quoted command, the upgrade-code and pipe-owner checks, the generated
 * apply script, and the result file that carries the install exit code.
 */
using System.Buffers.Binary;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Tests.Shared;

public class ClientUpdateBrokerTests
{
    [Fact]
    public void RequestFrameRoundTripsThroughThePipeContract()
    {
        // EncodeRequest emits the length header as well as the body, since TryReadFrame consumes
        // its output directly.
        using var pipe = new MemoryStream(ClientUpdateBroker.EncodeRequest(@"C:\Users\a\Melrera.Passwords.Client.1.2.3.msi", "install"));
        Assert.True(ClientUpdateBroker.TryReadFrame(pipe, out var body));
        Assert.True(ClientUpdateBroker.TryDecodeRequest(body, out var msi, out var action, out _));
        Assert.Equal(@"C:\Users\a\Melrera.Passwords.Client.1.2.3.msi", msi);
        Assert.True(ClientUpdateBroker.TryNormalizeAction(action, out var normalized, out _));
        Assert.Equal(ClientUpdateBroker.ActionInstall, normalized);

        // A 400-character error comes back as 300 characters, so the reply's error text is capped
        // somewhere between encoding and decoding.
        using var reply = new MemoryStream(ClientUpdateBroker.EncodeReply(UpdateReply.Fail(new string('x', 400))));
        Assert.True(ClientUpdateBroker.TryReadFrame(reply, out var replyBody));
        Assert.True(ClientUpdateBroker.TryDecodeReply(replyBody, out var ok, out var error));
        Assert.False(ok);
        Assert.Equal(300, error!.Length);
    }

    [Theory]
    [InlineData(ClientUpdateBroker.MaxFrameBytes + 1)]
    [InlineData(10)] // header promises 10 bytes, stream ends after 3
    public void TryReadFrameRefusesBadLengths(int length)
    {
        // Seven bytes are a 4-byte length header plus 3 body bytes. A length over MaxFrameBytes is
        // refused outright, and a length of 10 fails because the stream runs out after 3 bytes.
        var frame = new byte[7];
        BinaryPrimitives.WriteInt32LittleEndian(frame, length);
        Assert.False(ClientUpdateBroker.TryReadFrame(new MemoryStream(frame), out _));
    }

    [Theory]
    [InlineData("{\"msi\":\"  \"}")]
    [InlineData("{\"msi\":\"a.msi\",\"action\":\"after-exit-and-then-some\"}")]
    [InlineData("not json")]
    [InlineData("null")]
    public void TryDecodeRequestRefusesBadBodies(string json)
    {
        // A whitespace-only msi, an unknown action, text that isn't JSON and a JSON null each
        // return false with an error message set.
        Assert.False(ClientUpdateBroker.TryDecodeRequest(System.Text.Encoding.UTF8.GetBytes(json), out _, out _, out var error));
        Assert.NotNull(error);
    }

    [Theory]
    [InlineData(null, true, "after-exit")]
    [InlineData("install", true, "install")]
    [InlineData("Install", false, "")]
    public void TryNormalizeActionAllowsOnlyTheTwoActions(string? action, bool ok, string expected)
    {
        // A missing action defaults to "after-exit". Matching is exact, so "Install" is refused
        // and normalized is left as "".
        Assert.Equal(ok, ClientUpdateBroker.TryNormalizeAction(action, out var normalized, out _));
        Assert.Equal(expected, normalized);
    }

    /// <summary>
    /// Accepted names ignore letter case and allow a dot or a dash before a version of exactly
    /// three numeric parts. A suffix after the version, only two parts, another extension or
    /// another product name are refused.
    /// </summary>
    [Theory]
    [InlineData("Melrera.Passwords.Client.1.2.3.msi", true)]
    [InlineData("melrera.passwords.client-10.0.123456.MSI", true)]
    [InlineData("Melrera.Passwords.Client-1.2.3-beta.msi", false)]
    [InlineData("Melrera.Passwords.Client.1.2.msi", false)]
    [InlineData("Melrera.Passwords.Client.1.2.3.exe", false)]
    [InlineData("Other.1.2.3.msi", false)]
    public void ClientPackageFileNames(string name, bool ok)
        => Assert.Equal(ok, ClientUpdateBroker.IsClientPackageFileName(name));

    [Theory]
    [InlineData("")]
    [InlineData("a\".msi")]
    [InlineData("a\n.msi")]
    public void TryNormalizeSourceRefusesPathsThatBreakTheCommand(string path)
    {
        // An empty path, a quote or a newline is refused, with full set to "" and an error given.
        Assert.False(ClientUpdateBroker.TryNormalizeSource(path, out var full, out var error));
        Assert.Equal("", full);
        Assert.NotNull(error);
    }

    [Fact]
    public void UpgradeCodeAndPipeOwner()
    {
        // Surrounding spaces, braces and letter case are ignored; the second value differs in its
        // last digit and fails.
        Assert.True(ClientUpdateBroker.UpgradeCodeMatches(" {7E2C1A90-4B6D-4F3A-9E8C-2D5F0A1B3C47} "));
        Assert.False(ClientUpdateBroker.UpgradeCodeMatches("7e2c1a90-4b6d-4f3a-9e8c-2d5f0a1b3c48"));
        // Equal values are accepted, but the pair 0 and 0 is refused even though the values agree.
        Assert.True(ClientUpdateBroker.IsServicePipe(42, 42));
        Assert.False(ClientUpdateBroker.IsServicePipe(0, 0));
    }

    [Fact]
    public void ApplyCommandInstallsTheStagedPackageAndRecordsTheExitCode()
    {
        // The script passes StagedMsiPath with /i /qn /norestart and echoes %EXITCODE% into
        // ResultPath. EXITCODE must be set before the first del, so any cleanup runs only after
        // the installer's code has been captured.
        var text = ClientUpdateBroker.ApplyCommandText();
        Assert.Contains($" /i \"{ClientUpdateBroker.StagedMsiPath}\" /qn /norestart", text);
        Assert.Contains($"> \"{ClientUpdateBroker.ResultPath}\" echo %EXITCODE%", text);
        Assert.True(text.IndexOf("set EXITCODE", StringComparison.Ordinal) < text.IndexOf("del ", StringComparison.Ordinal));
        // TaskArguments only points /c at ApplyCmdPath, so the commands themselves live in that
        // file.
        Assert.Equal($"/c \"{ClientUpdateBroker.ApplyCmdPath}\"", ClientUpdateBroker.TaskArguments());
    }

    [Theory]
    [InlineData("3010", 3010)]
    [InlineData("12x", 1603)]
    [InlineData("", 1603)]
    public void ResultFileRoundTrips(string written, int expected)
    {
        // WriteResult and TryClearResult work on the one fixed ResultPath, so each case clears the
        // file at the end. Text that isn't a plain number, including empty text, reads back as
        // 1603, and among these cases only 3010 counts as install success.
        ClientUpdateBroker.WriteResult(written);
        Assert.True(ClientUpdateBroker.TryReadResultCode(File.ReadAllText(ClientUpdateBroker.ResultPath), out var code));
        Assert.Equal(expected, code);
        Assert.Equal(expected == 3010, ClientUpdateBroker.IsInstallSuccess(code));
        Assert.True(ClientUpdateBroker.TryClearResult());
    }

    /// <summary>
    /// Blank text, a minus sign and values past int.MaxValue are refused rather than read as a
    /// code.
    /// </summary>
    [Theory]
    [InlineData("  ")]
    [InlineData("-1")]
    [InlineData("99999999999")]
    [InlineData("9999999999")] // 10 digits but above int.MaxValue
    public void TryReadResultCodeRefusesNonCodes(string text)
        => Assert.False(ClientUpdateBroker.TryReadResultCode(text, out _));
}
