/*
 * Holds KDF settings, defaulting to argon2id with Ops 3 and the Mem value shown.
 */
namespace Melrera.Passwords.Client.Store;

public sealed class StoreKdfParams
{
    public string Alg { get; set; } = "argon2id";

    public int Ops { get; set; } = 3;

    public int Mem { get; set; } = 134217728;
}
