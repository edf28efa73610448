/*
 * Checks which processes the autofill deny list flags as browsers, from an image path, a publisher
 * string or a window class.
 */
using Melrera.Passwords.Client.Autofill;

namespace Melrera.Passwords.Tests.Autofill;

public class BrowserProcessDenyListTests
{
    /// <summary>
    /// Slash style and a missing ".exe" do not matter. A browser window class alone is enough to
    /// deny, but a publisher alone is not, and neither is a non-browser image with a publisher.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Program Files\Google\Chrome\Application\chrome.exe", null, null, true)]
    [InlineData("C:/Program Files/Mozilla Firefox/firefox", null, null, true)]
    [InlineData(@"C:\Windows\notepad.exe", null, null, false)]
    [InlineData("", null, "Chrome_WidgetWin_1", true)]
    [InlineData("", "CN=Google LLC", null, false)]
    [InlineData("notepad.exe", "CN=Microsoft Corporation", null, false)]
    public void DeniesBrowsersOnly(string image, string? publisher, string? windowClass, bool denied)
        => Assert.Equal(denied, BrowserProcessDenyList.IsDenied(image, publisher, windowClass));
}
