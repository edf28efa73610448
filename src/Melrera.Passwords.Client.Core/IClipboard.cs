/*
 * Abstracts clipboard access so text can be set and cleared.
 */
namespace Melrera.Passwords.Client.Core;

public interface IClipboard
{
    void SetText(string text);
    void Clear();
}
