/*
 * Carries an export's kind, entry count and SHA-256 hex digest.
 */
namespace Melrera.Passwords.Protocol.Messages;

public sealed class ClientExportAuditRequest
{
    public string Kind { get; set; } = "";
    public int EntryCount { get; set; }
    public string Sha256Hex { get; set; }
}
