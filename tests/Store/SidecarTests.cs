/*
 * Writes and reads the per-user sidecar files (device, AUS wrap, Hello and Entra) under a
 * UserStoreLayout in a throwaway directory. It also checks that malformed files are refused with
 * an InvalidDataException naming the problem. Each read uses a new sidecar object, so values must
 * come back from disk rather than from the writer. Dispose removes the temporary root after each
 * test.
 */
using System.Security.Cryptography;
using Melrera.Passwords.Client.Store;

namespace Melrera.Passwords.Tests.Store;

public sealed class SidecarTests : IDisposable
{
    /// <summary>
    /// Fixed GUID text used for the device_id, oid and tid fields in the JSON cases.
    /// </summary>
    private const string Device = "0f8fad5b-d9cb-469f-a165-70867728950e";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own root, which Dispose
    /// deletes.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("melrera-sidecar-").FullName;
    private readonly UserStoreLayout _layout;

    /// <summary>
    /// A random user id gives each test its own user directory under the root.
    /// </summary>
    public SidecarTests() => _layout = new UserStoreLayout(Guid.NewGuid(), _root);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void EachSidecarReadsBackWhatWasWritten()
    {
        var device = new DeviceDocument { DeviceId = Guid.NewGuid(), UserId = _layout.UserId };
        var aus = new AusWrapDocument
        {
            Kdf = new StoreKdfParams { Ops = 4 },
            Salt = RandomNumberGenerator.GetBytes(16),
            AusWrapPw = RandomNumberGenerator.GetBytes(256),
            AusWrapRk = RandomNumberGenerator.GetBytes(256),
            Keybag = RandomNumberGenerator.GetBytes(512)
        };
        var hello = new HelloSidecarDocument
        {
            CanaryPkHash = [3], DeviceId = device.DeviceId, Kdf = new StoreKdfParams(), ProtectionVersion = 2,
            Ksp = "pcp", NgcKeyName = "hello-key", WrappedCk = [1], Blob = [2]
        };
        var entra = new EntraSidecarDocument
        {
            DeviceId = device.DeviceId, Oid = Guid.NewGuid(), Tid = Guid.NewGuid(), ProtectionVersion = 1,
            Ksp = "passport", NgcKeyName = "entra-key", WrappedCk = [1], Blob = [2], ClientId = "client"
        };

        // DeviceSidecar keeps both the JSON document and a separate raw wrap blob, and each is
        // read back on its own.
        new DeviceSidecar(_layout).WriteJson(device);
        new DeviceSidecar(_layout).WriteWrap([9, 8, 7]);
        new AusWrapSidecar(_layout).Write(aus);
        new HelloSidecar(_layout).Write(hello);
        new EntraSidecar(_layout).Write(entra);

        // Assert.Equivalent compares member by member, so nested objects such as the KDF
        // parameters and the byte arrays must all survive the round trip.
        Assert.Equivalent(device, new DeviceSidecar(_layout).ReadJson());
        Assert.Equal([9, 8, 7], new DeviceSidecar(_layout).ReadWrap());
        Assert.Equivalent(aus, new AusWrapSidecar(_layout).Read());
        Assert.Equivalent(hello, new HelloSidecar(_layout).Read());
        Assert.Equivalent(entra, new EntraSidecar(_layout).Read());
    }

    /// <summary>
    /// Each document is valid up to the one field named, so reaching that check also proves the
    /// snake_case names of the fields before it.
    /// </summary>
    [Theory]
    [InlineData("device.json", "null", "deserialized to null")]
    [InlineData("device.json", $$"""{"device_id":"{{Device}}"}""", "user_id")]
    [InlineData("aus.wrap", """{"salt_b64":"AAAA"}""", "salt must be 16 bytes")]
    [InlineData("hello.ngc", """{"ksp":"pcp","ngc_key_name":"k","wrapped_ck":"AQ==","blob":"AQ=="}""", "device_id is required")]
    [InlineData("entra.wrap", $$"""{"ksp":"passport","ngc_key_name":"k","wrapped_ck":"AQ==","blob":"AQ==","device_id":"{{Device}}","oid":"{{Device}}","tid":"{{Device}}"}""", "client_id is required")]
    [InlineData("entra.wrap", """{"ksp":"Passport"}""", "ksp must be passport or pcp")]
    public void MalformedSidecarIsRefused(string file, string json, string reason)
    {
        // The file is planted straight into the user directory, so that directory must exist
        // first.
        Directory.CreateDirectory(_layout.UserDirectory);
        File.WriteAllText(Path.Combine(_layout.UserDirectory, file), json);
        // Any file name other than the first three goes to EntraSidecar, which covers both
        // "entra.wrap" rows.
        Func<object> read = file switch
        {
            "device.json" => () => new DeviceSidecar(_layout).ReadJson(),
            "aus.wrap" => () => new AusWrapSidecar(_layout).Read(),
            "hello.ngc" => () => new HelloSidecar(_layout).Read(),
            _ => () => new EntraSidecar(_layout).Read()
        };

        // Assert.Throws demands exactly InvalidDataException, not a subclass or another exception
        // type.
        Assert.Contains(reason, Assert.Throws<InvalidDataException>(read).Message);
    }
}
