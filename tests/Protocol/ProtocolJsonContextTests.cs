/*
 * Checks that SyncOp goes through the source-generated ProtocolJsonContext with snake_case names
 * and reads back intact.
 */
using System.Text.Json.Nodes;
using Melrera.Passwords.Protocol;
using Melrera.Passwords.Protocol.Messages;

namespace Melrera.Passwords.Tests.Protocol;

public class ProtocolJsonContextTests
{
    [Fact]
    public void SyncOpTravelsSnakeCaseAndReadsBack()
    {
        var op = new SyncOp
        {
            OpId = Guid.NewGuid(), VaultId = Guid.NewGuid(), Kind = SyncOpKinds.ItemPut, ItemId = Guid.NewGuid(),
            AppFingerprint = new byte[32], Epoch = 2, Envelope = [9, 9],
        };
        var json = ProtocolJson.Serialize(op, ProtocolJsonContext.Default.SyncOp);

        var node = JsonNode.Parse(json)!.AsObject();
        // Kind is written as item_put and byte arrays as base64, so [9, 9] becomes CQk=.
        Assert.Equal("item_put", (string?)node["kind"]);
        Assert.Equal("CQk=", (string?)node["envelope"]);
        Assert.True(node.ContainsKey("app_fingerprint"));
        Assert.False(node.ContainsKey("parent_version_id")); // null left out
        // Deserialize returns a SyncOp whose item id and epoch match the original.
        var back = ProtocolJson.Deserialize(json, ProtocolJsonContext.Default.SyncOp);
        Assert.Equal(op.ItemId, back.ItemId);
        Assert.Equal(2, back.Epoch);
    }
}
