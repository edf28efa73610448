/*
 * Checks OrgServerUrl, which reduces a server address to a bare origin and derives the sync
 * WebSocket and admin URLs from it. Plain http and ws pass only for the loopback hosts shown, and
 * ws and wss map to http and https. A refusal returns an empty origin along with a message.
 */
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Tests.Shared;

public class OrgServerUrlTests
{
    [Theory]
    [InlineData(" HTTPS://Vault.Example:443/some/path?q=1 ", "https://vault.example")]
    [InlineData("wss://vault.example:8443/v1/ws", "https://vault.example:8443")]
    [InlineData("ws://localhost:5000", "http://localhost:5000")]
    [InlineData("http://[::1]:8080/", "http://[::1]:8080")]
    [InlineData("https://bücher.example", "https://xn--bcher-kva.example")]
    public void TryNormalizeGivesTheBareOrigin(string input, string expected)
    {
        Assert.True(OrgServerUrl.TryNormalize(input, out var origin, out var error), error);
        Assert.Equal(expected, origin);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("vault.example")]
    [InlineData("http://vault.example")]
    [InlineData("ftp://vault.example")]
    [InlineData("https://user:pw@vault.example")]
    public void TryNormalizeRefusesWithAMessage(string? input)
    {
        Assert.False(OrgServerUrl.TryNormalize(input, out var origin, out var error));
        Assert.Equal("", origin);
        Assert.NotEmpty(error);
    }

    [Fact]
    public void WebSocketAndAdminUrlsFollowTheOrigin()
    {
        // Both helpers normalize first, so mixed case, a trailing slash or a wss input all work,
        // and input that TryNormalize would refuse yields "".
        Assert.Equal("wss://vault.example/v1/ws", OrgServerUrl.ToWebSocketUrl("https://Vault.Example/"));
        Assert.Equal("ws://127.0.0.1:5000/v1/ws", OrgServerUrl.ToWebSocketUrl("http://127.0.0.1:5000"));
        Assert.Equal("https://vault.example:8443/admin", OrgServerUrl.ToAdminUrl("wss://vault.example:8443"));
        Assert.Equal("", OrgServerUrl.ToWebSocketUrl("http://vault.example"));
        Assert.Equal("", OrgServerUrl.ToAdminUrl(""));
    }
}
