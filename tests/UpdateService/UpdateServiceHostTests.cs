/*
 * Runs an UpdateServiceHost for each test, started in the constructor and disposed afterwards, and
 * talks to it over the ClientUpdateBroker.PipeName named pipe. Ask opens a fresh connection for
 * each call, writes one length-prefixed frame and decodes one reply into an ok flag and an error
 * message. The tests check refusals for a bad installer name, a bad action, malformed frames and a
 * second connection.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using Melrera.Passwords.Client.UpdateService;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Tests.UpdateService;

public sealed class UpdateServiceHostTests : IDisposable
{
    private readonly UpdateServiceHost _host = new();

    public UpdateServiceHostTests() => _host.Start();

    public void Dispose() => _host.Dispose();

    [Theory]
    [InlineData("/tmp/setup.msi", null, "The installer is not a SecurePassword client package.")]
    [InlineData("/tmp/Melrera.Passwords.Client-1.2.3.msi", "Install", "The update request was not valid.")]
    public void InvalidRequestIsRefusedWithBrokerMessage(string msi, string? action, string message)
        => Assert.Equal((false, message), Ask(ClientUpdateBroker.EncodeRequest(msi, action)));

    /// <summary>
    /// The first case declares one byte more than the allowed frame size and sends no body; the
    /// second declares one byte whose body does not decode.
    /// </summary>
    [Theory]
    [InlineData(ClientUpdateBroker.MaxFrameBytes + 1, "")]
    [InlineData(1, "{")]
    public void BadFrameIsRefusedAndHostGoesOnServing(int length, string body)
    {
        // Four bytes hold the little-endian body length, followed by the ASCII body.
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, length);
        System.Text.Encoding.ASCII.GetBytes(body).CopyTo(frame, 4);
        Assert.False(Ask(frame).Ok);
        // A normal request afterwards still gets its usual refusal, which shows the host kept
        // serving after the bad frame.
        Assert.Equal((false, "The installer is not a SecurePassword client package."),
            Ask(ClientUpdateBroker.EncodeRequest("/tmp/setup.msi")));
    }

    [Fact]
    public void SecondRequestWhileOneRunsIsRefused()
    {
        // Holding this connection open keeps a request in progress, so the second connection that
        // Ask makes is refused.
        using var first = Connect();
        Assert.Equal((false, "An update is already in progress."), Ask(ClientUpdateBroker.EncodeRequest("/tmp/setup.msi")));
    }

    private static NamedPipeClientStream Connect()
    {
        var pipe = new NamedPipeClientStream(".", ClientUpdateBroker.PipeName, PipeDirection.InOut);
        pipe.Connect(5000);
        return pipe;
    }

    private static (bool Ok, string? Error) Ask(byte[] frame)
    {
        using var pipe = Connect();
        pipe.Write(frame);
        pipe.Flush();
        Assert.True(ClientUpdateBroker.TryReadFrame(pipe, out var reply));
        Assert.True(ClientUpdateBroker.TryDecodeReply(reply, out var ok, out var error));
        return (ok, error);
    }
}
