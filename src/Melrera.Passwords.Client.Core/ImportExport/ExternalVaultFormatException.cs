namespace Melrera.Passwords.Client.Core.ImportExport;

/// <summary>
/// An import or export file that cannot be read or written; the message tells the user what to do.
/// </summary>
public sealed class ExternalVaultFormatException : Exception
{
    public ExternalVaultFormatException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
