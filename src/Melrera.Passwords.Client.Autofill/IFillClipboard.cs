namespace Melrera.Passwords.Client.Autofill;

/// <summary>
/// Clipboard port of the autofill layer. The app's implementation clears the value after
/// <c>clearAfter</c> when the clipboard still holds it.
/// </summary>
public interface IFillClipboard
{
    void Copy(string text, TimeSpan clearAfter);
}
