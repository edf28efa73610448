/*
 * Holds one constant HTML fragment of three icon link tags, for ICO, SVG and Apple touch icons.
 */
namespace Melrera.Passwords.Shared;

public static class PortalFavicon
{
    public const string Links = """
<link rel="icon" href="/favicon.ico" sizes="any"><link rel="icon" href="/favicon.svg" type="image/svg+xml"><link rel="apple-touch-icon" href="/apple-touch-icon.png">
""";
}
