namespace Melrera.Passwords.Protocol;

/// <summary>
/// A request body that can name its own missing or empty fields, by their wire names.
/// </summary>
public interface IIntegrationSchema
{
    /// <summary>
    /// Empty when the body is complete.
    /// </summary>
    IReadOnlyList<string> MissingOrEmptyFields { get; }
}
