/*
 * Registers an account asynchronously from a request and returns the result.
 */
namespace Melrera.Passwords.Client.Core;

public interface IAccountRegistrar
{
    Task<AccountRegistrationResult> RegisterAsync(AccountRegistrationRequest request, CancellationToken cancellationToken = default);
}
