namespace Melrera.Passwords.Protocol.Messages;

/// <summary>MFA method wire values; the lowercase forms are authoritative.</summary>
public static class MfaMethods
{
    /// <summary>
    /// Values compare case-sensitively against lowercase wire strings.
    /// </summary>
    public const string Totp = "totp";
    public const string BackupCode = "backup_code";
    public const string Entra = "entra";
}
