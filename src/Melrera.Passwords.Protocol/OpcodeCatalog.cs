namespace Melrera.Passwords.Protocol;

/// <summary>
/// The opcodes this version of the protocol knows: the values declared in <see cref="Opcode"/>.
/// </summary>
public static class OpcodeCatalog
{
    public static bool IsKnown(Opcode opcode) => Enum.IsDefined(opcode);

    public static bool IsKnown(ushort opcode) => IsKnown((Opcode)opcode);
}
