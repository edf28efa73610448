/*
 * Covers the integration help document. IntegrationHelp.Create normalizes a server URL and a
 * registration mode into the document, and the mode predicates decide which sign-up routes apply.
 * CreateProbe trims ids and filters the escrow key, and ToHtml renders a document with its values
 * HTML-escaped. In the last test, Create's output feeds ToHtml, so the server lines appear only
 * when Create accepted the URL.
 */
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Tests.Shared;

public class IntegrationHelpTests
{
    [Fact]
    public void CreateNormalisesServerAndModeIntoTheDocument()
    {
        // The path is dropped and the host lowercased, and the mode is trimmed and lowercased. The
        // hint comes from the normalized mode, and at least one step links to the origin's
        // /install page.
        var doc = IntegrationHelp.Create("HTTPS://Vault.Example/help", " Entra_Only ");
        Assert.Equal("https://vault.example", doc.ServerUrl);
        Assert.Equal("wss://vault.example/v1/ws", doc.WebsocketUrl);
        Assert.Equal("entra_only", doc.RegistrationMode);
        Assert.Equal(IntegrationHelp.RegistrationHint("entra_only"), doc.RegistrationHint);
        Assert.Contains(doc.Topics.SelectMany(t => t.Steps), s => s.Contains("https://vault.example/install"));

        // Plain http to vault.example is refused, so both URLs stay null, and an unknown mode
        // falls back to "invite".
        var bad = IntegrationHelp.Create("http://vault.example", "nonsense");
        Assert.Null(bad.ServerUrl);
        Assert.Null(bad.WebsocketUrl);
        Assert.Equal("invite", bad.RegistrationMode);
    }

    /// <summary>
    /// A null mode behaves like "invite". "closed" accepts no invites, and both RequiresInvite and
    /// RequiresMicrosoft are false for it.
    /// </summary>
    [Theory]
    [InlineData("invite", true, false, true)]
    [InlineData("invite_entra", false, true, true)]
    [InlineData("entra_group", false, true, true)]
    [InlineData("closed", false, false, false)]
    [InlineData(null, true, false, true)]
    public void ModeRules(string? mode, bool invite, bool microsoft, bool acceptsInvites)
    {
        Assert.Equal(invite, IntegrationHelp.RequiresInvite(mode));
        Assert.Equal(microsoft, IntegrationHelp.RequiresMicrosoft(mode));
        Assert.Equal(acceptsInvites, IntegrationHelp.AcceptsInvites(mode));
    }

    [Fact]
    public void CreateProbeKeepsOnlyA32ByteEscrowKeyAndTrimsIds()
    {
        // Blank ids become null and others are trimmed; a 32-byte escrow key is kept and a 31-byte
        // one is dropped.
        var probe = IntegrationHelp.CreateProbe("open", " tenant ", "  ", escrowPublicKey: new byte[32]);
        Assert.Equal("tenant", probe.EntraTenantId);
        Assert.Null(probe.EntraClientId);
        Assert.NotNull(probe.EscrowPublicKey);
        Assert.Null(IntegrationHelp.CreateProbe(escrowPublicKey: new byte[31]).EscrowPublicKey);
    }

    [Fact]
    public void ToHtmlEscapesDocumentValuesAndDropsBlankLines()
    {
        var doc = new IntegrationHelpDocument
        {
            Title = "<T&'>",
            Topics = [new HelpTopic { Id = "a\"b", Title = "t", Summary = "s", Steps = ["<script>"] }],
        };
        // Ampersand, angle brackets, apostrophe and double quote are escaped in the title, the
        // section id and the step text. With no ServerUrl, the "Org server:" line is left out.
        var html = IntegrationHelp.ToHtml(doc);
        Assert.Contains("<title>&lt;T&amp;&#39;&gt;</title>", html);
        Assert.Contains("<section id=\"a&quot;b\">", html);
        Assert.Contains("<li>&lt;script&gt;</li>", html);
        Assert.DoesNotContain("Org server:", html);
        Assert.DoesNotContain("<script>", html);

        var full = IntegrationHelp.ToHtml(IntegrationHelp.Create("https://vault.example"));
        Assert.Contains("Org server: <code>https://vault.example</code>", full);
        Assert.Contains("Sync WebSocket: <code>wss://vault.example/v1/ws</code>", full);
    }
}
