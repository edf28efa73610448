namespace Melrera.Passwords.Client.Core;

/// <summary>
/// An unlock, enrolment or vault-creation step was refused; the message is meant for the user.
/// </summary>
public sealed class UnlockException : Exception
{
    public UnlockException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
