/*
 * Abstracts Entra token acquisition, either silent or interactive, using the given client options.
 */
namespace Melrera.Passwords.Client.Core;

public interface IEntraAuth
{
    Task<EntraAuthResult> AcquireTokenSilentAsync(EntraClientOptions options, CancellationToken ct);
    Task<EntraAuthResult> AcquireTokenInteractiveAsync(EntraClientOptions options, CancellationToken ct);
}
