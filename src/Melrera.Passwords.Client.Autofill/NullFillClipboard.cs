namespace Melrera.Passwords.Client.Autofill;

/// <summary>
/// A no-op <see cref="IFillClipboard"/>.
/// </summary>
public sealed class NullFillClipboard : IFillClipboard
{
    /// <summary>
    /// Discards the copy request without storing or reading the supplied value.
    /// </summary>
    public void Copy(string text, TimeSpan clearAfter) { }
}
