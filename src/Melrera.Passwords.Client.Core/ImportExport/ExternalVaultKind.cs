/*
 * Names the three external vault formats: two XML kinds and CSV.
 */
namespace Melrera.Passwords.Client.Core.ImportExport;
public enum ExternalVaultKind { KeePassXml, PasswordSafeXml, Csv }
