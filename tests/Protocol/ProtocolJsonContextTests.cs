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
        Assert.Equal("item_put", (string?)node["kind"]);
        Assert.Equal("CQk=", (string?)node["envelope"]);
        Assert.True(node.ContainsKey("app_fingerprint"));
        Assert.False(node.ContainsKey("parent_version_id")); // null left out
        var back = ProtocolJson.Deserialize(json, ProtocolJsonContext.Default.SyncOp);
        Assert.Equal(op.ItemId, back.ItemId);
        Assert.Equal(2, back.Epoch);
    }

    [Fact]
    public void FieldBasedAdminDtoIsWritten()
    {
        var stats = new AdminStatsResponse
        {
            Users = 3, Vaults = 4, Devices = 5, ActiveDevices = 2, Operators = 1,
            OrgQuantity = "10", OrgLicensedQuantity = "20", OrgActiveQuantity = "3", OrgActiveRatio = "0.15",
            ServerHelpText = "help",
        };
        var node = JsonNode.Parse(ProtocolJson.SerializeToString(stats, ProtocolJsonContext.Default.AdminStatsResponse))!;

        Assert.Equal(3, (int?)node["users"]);
        Assert.Equal("20", (string?)node["org_licensed_quantity"]);
        Assert.Equal(true, (bool?)node["can_sync_and_integrate"]);
    }

    [Fact]
    public void AuthOkWithAVaultLevelDekWrapReadsBack()
    {
        var ok = new AuthOkMessage
        {
            SessionId = Guid.NewGuid(),
            VaultCursors = [new VaultCursor { VaultId = Guid.NewGuid(), Revision = 7 }],
            DekWraps = [new DekWrap { VaultId = Guid.NewGuid(), Wrap = [1, 2], Epoch = 1, Role = "owner" }],
        };
        var back = ProtocolJson.Deserialize(
            ProtocolJson.Serialize(ok, ProtocolJsonContext.Default.AuthOkMessage), ProtocolJsonContext.Default.AuthOkMessage);

        Assert.Equal(ok.SessionId, back.SessionId);
        Assert.Equal(7ul, Assert.Single(back.VaultCursors).Revision);
        Assert.Equal(new byte[] { 1, 2 }, Assert.Single(back.DekWraps).Wrap);
    }
}
