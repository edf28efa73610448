using System.Collections.Generic;

namespace Melrera.Passwords.Client.Autofill;

/// <summary>
/// A request whose process is ANY browser never gets a fill. Matched on executable image name
/// and/or Authenticode publisher and/or the top window's class.
///
/// <para>
/// Exposed as <see cref="IsDenied"/> (all three signals OR'd) AND as <see cref="IsBrowserWindowClass"/> on its own,
/// for callers that only know the window class.
/// </para>
/// </summary>
public static class BrowserProcessDenyList
{
    /// <summary>
    /// Case-insensitively compared executable image names. Anything in this set never
    /// receives a fill.
    /// </summary>
    public static readonly IReadOnlySet<string> ImageNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "chrome.exe",
        "msedge.exe",
        "msedgewebview2.exe",
        "firefox.exe",
        "iexplore.exe",
        "brave.exe",
        "opera.exe",
        "chromium.exe",
    };

    /// <summary>
    /// <paramref name="imageName"/> may be a bare file name, a relative
    /// path, or a full Windows path; <paramref name="publisher"/> is the Authenticode subject of the
    /// exe if already known (<see langword="null"/> = unknown → image-only checks);
    /// <paramref name="windowClass"/> is the top window of the requesting process (<see langword="null"/> =
    /// unknown). Unlike image/publisher, the window-class check needs no image at all — see
    /// <see cref="IsBrowserWindowClass"/>.
    /// </summary>
    public static bool IsDenied(string imageName, string? publisher = null, string? windowClass = null)
    {
        // The window class is checked before the image so a browser window is denied even when the
        // image name is null or blank.
        if (IsBrowserWindowClass(windowClass))
            return true;

        var image = NormalizeImage(imageName);
        // With no usable image and no browser window class, the request is not denied.
        if (image.Length == 0)
            return false;

        if (ImageNames.Contains(image))
            return true;

        if (IsMicrosoftPublisher(publisher) && MicrosoftBrowserImages.Contains(image))
            return true;

        if (IsGoogleOrMozillaPublisher(publisher) && ImageNames.Contains(image))
            return true;

        return false;
    }

    /// <summary>
    /// Whether <paramref name="windowClass"/> is a known browser-UI window
    /// class (e.g. <c>Chrome_WidgetWin_1</c>, <c>MozillaWindowClass</c>).
    /// </summary>
    public static bool IsBrowserWindowClass(string? windowClass)
    {
        if (string.IsNullOrEmpty(windowClass))
            return false;
        // Any Chrome_WidgetWin_ suffix matches, so Chrome_WidgetWin_0 and Chrome_WidgetWin_1 are
        // both denied.
        return windowClass.StartsWith("Chrome_WidgetWin_", StringComparison.OrdinalIgnoreCase)
            || windowClass.Equals("Chrome_RenderWidgetHostHWND", StringComparison.OrdinalIgnoreCase)
            || windowClass.Equals("MozillaWindowClass", StringComparison.OrdinalIgnoreCase)
            || windowClass.Equals("Internet Explorer_Server", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reduces a path or bare file name to its final component, appending
    /// <c>.exe</c> when absent. An empty or whitespace input reduces to <see cref="string.Empty"/>.
    /// </summary>
    public static string NormalizeImage(string? imageName)
    {
        // Blank input maps to an empty string here rather than throwing, and IsDenied relies on
        // that.
        if (string.IsNullOrWhiteSpace(imageName))
            return string.Empty;

        // Forward slashes become backslashes, and surrounding whitespace is trimmed, before the
        // file name is taken after the last backslash, so a Windows path splits on every system.
        var normalized = imageName.Replace('/', '\\').Trim();
        var name = normalized[(normalized.LastIndexOf('\\') + 1)..];
        // A path ending in a separator yields an empty file name, so the whole trimmed input is
        // kept instead.
        if (string.IsNullOrEmpty(name))
            name = normalized;
        // Names like "firefox" become "firefox.exe", so bare names match the set. "CHROME.EXE"
        // keeps its own casing, which still matches because the sets ignore case.
        if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            name += ".exe";
        return name;
    }

    private static readonly HashSet<string> MicrosoftBrowserImages = new(StringComparer.OrdinalIgnoreCase)
    {
        "msedge.exe",
        "msedgewebview2.exe",
        "iexplore.exe",
    };

    /// <summary>
    /// True when the publisher string mentions Microsoft.
    /// </summary>
    public static bool IsMicrosoftPublisher(string? publisher)
    {
        // A null or blank publisher counts as unknown, so only the image-name checks apply.
        if (string.IsNullOrWhiteSpace(publisher))
            return false;
        return publisher.Contains("Microsoft", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the publisher string mentions Google or Mozilla.
    /// </summary>
    public static bool IsGoogleOrMozillaPublisher(string? publisher)
    {
        if (string.IsNullOrWhiteSpace(publisher))
            return false;
        return publisher.Contains("Google", StringComparison.OrdinalIgnoreCase)
            || publisher.Contains("Mozilla", StringComparison.OrdinalIgnoreCase);
    }
}
