/*
 * Checks that MissingOrEmptyFields on request messages lists each required field left unset or
 * empty, by wire name and in a fixed order.
 */
using Melrera.Passwords.Protocol;
using Melrera.Passwords.Protocol.Messages;

namespace Melrera.Passwords.Tests.Protocol;

public class IntegrationSchemaTests
{
    /// <summary>
    /// Empty byte arrays count as missing, names carry a _b64 suffix, and a nonce of a single space
    /// counts as empty. A fully filled request yields an empty list.
    /// </summary>
    public static TheoryData<IIntegrationSchema, string[]> Bodies => new()
    {
        { new LoginBeginRequest { Ke1Blob = [], DeviceBindingProof = [] }, ["body", "ke1_blob_b64", "device_binding_proof_b64"] },
        { new LoginBeginRequest { ClientVersion = "1.0.0", Ke1Blob = [1], DeviceBindingProof = [] }, ["device_binding_proof_b64"] },
        { new VerifyEmailRequest { ClientVersion = "1.0.0", Token = "t", Nonce = " " }, ["nonce"] },
        { new TotpResetRequest { ClientVersion = "1.0.0", Username = "u", RecoveryKey = "k", DeviceBindingProof = [1] }, [] },
        {
            new RegisterRequest
            {
                Username = "", OpaqueRegistrationRecord = [1], DevicePublicKey = [1], AccountMetaCiphertext = [1],
                DekGroupsWrappedDek = [1], KdfOptions = [],
            },
            ["username", "user_salt_b64", "device_name", "device_model", "kdf_options"]
        },
    };

    [Theory]
    [MemberData(nameof(Bodies))]
    public void MissingOrEmptyFieldsNamesTheGaps(IIntegrationSchema body, string[] expected)
        => Assert.Equal(expected, body.MissingOrEmptyFields);
}
