/*
 * Classifies an external password-manager export from its raw bytes and routes it to the KeePass
 * XML, Password Safe XML or CSV parser or writer. Binary KeePass and Password Safe databases are
 * recognised by signature before any decoding and are rejected with export instructions. Decoded
 * text is classified by its first character and by root element name. Write encodes the chosen
 * writer's text as UTF-8. The XML helpers give XML parsing one reader configuration, and malformed
 * XML surfaces as the same format exception this class throws elsewhere.
 */
namespace Melrera.Passwords.Client.Core.ImportExport;

public static class ExternalVaultFormat
{
    private static readonly byte[] KdbxMagic = { 0x03, 0xD9, 0xA2, 0x9A };
    private static readonly byte[] Psafe3Magic = "PWS3"u8.ToArray();

    /// <summary>
    /// Signatures are tested on the raw bytes because those databases are not text. After that, the
    /// whole input is decoded as UTF-8 with a leading BOM and whitespace trimmed, and anything not
    /// starting with '&lt;', including empty input, falls through to CSV.
    /// </summary>
    public static ExternalVaultKind Detect(ReadOnlySpan<byte> content)
    {
        if (StartsWith(content, KdbxMagic))
        {
            throw new ExternalVaultFormatException(
                "This is a KeePass .kdbx database. In KeePass use File → Export → KeePass XML (2.x), then import that XML here.");
        }

        if (StartsWith(content, Psafe3Magic))
        {
            throw new ExternalVaultFormatException(
                "This is a Password Safe .psafe3 database. In Password Safe use File → Export To → XML, then import that XML here.");
        }

        var text = System.Text.Encoding.UTF8.GetString(content).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (text.StartsWith('<'))
        {
            // Both root names are searched anywhere in the text, case-insensitively, and KeePass
            // is tested first, so a document containing both markers is read as KeePass XML.
            if (text.Contains("<KeePassFile", System.StringComparison.OrdinalIgnoreCase))
            {
                return ExternalVaultKind.KeePassXml;
            }

            if (text.Contains("<passwordsafe", System.StringComparison.OrdinalIgnoreCase))
            {
                return ExternalVaultKind.PasswordSafeXml;
            }

            throw new ExternalVaultFormatException(
                "XML was not a KeePass 2 file or a Password Safe export. Export KeePass XML (2.x) or Password Safe XML.");
        }

        return ExternalVaultKind.Csv;
    }

    public static IReadOnlyList<ExternalCredential> Parse(byte[] content)
    {
        ArgumentNullException.ThrowIfNull(content);
        var kind = Detect(content);
        return Parse(content, kind);
    }

    public static IReadOnlyList<ExternalCredential> Parse(byte[] content, ExternalVaultKind kind)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Only a BOM is trimmed here; unlike in Detect, leading whitespace is left for the format
        // parsers.
        var text = System.Text.Encoding.UTF8.GetString(content).TrimStart('\uFEFF');
        return kind switch
        {
            ExternalVaultKind.KeePassXml => KeePassXmlFormat.Parse(text),
            ExternalVaultKind.PasswordSafeXml => PasswordSafeXmlFormat.Parse(text),
            ExternalVaultKind.Csv => CredentialCsvFormat.Parse(text),
            _ => throw new ExternalVaultFormatException("Unknown vault export format."),
        };
    }

    public static byte[] Write(IReadOnlyList<ExternalCredential> items, ExternalVaultKind kind)
    {
        ArgumentNullException.ThrowIfNull(items);
        var text = kind switch
        {
            ExternalVaultKind.KeePassXml => KeePassXmlFormat.Write(items),
            ExternalVaultKind.PasswordSafeXml => PasswordSafeXmlFormat.Write(items),
            ExternalVaultKind.Csv => CredentialCsvFormat.Write(items),
            _ => throw new ExternalVaultFormatException("Unknown vault export format."),
        };
        // Encoding.UTF8.GetBytes emits no byte order mark, so the output starts directly with the
        // header or XML text.
        return System.Text.Encoding.UTF8.GetBytes(text);
    }

    /// <summary>
    /// XML reader with DTD processing prohibited, no resolver, and comments and whitespace ignored.
    /// </summary>
    public static System.Xml.XmlReader CreateSafeXmlReader(TextReader input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var settings = new System.Xml.XmlReaderSettings();
        // With Prohibit, any DOCTYPE declaration raises an XmlException, which LoadSafeXml reports
        // as a format error; with no resolver, no external resource is fetched.
        settings.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
        settings.XmlResolver = null;
        settings.IgnoreComments = true;
        settings.IgnoreWhitespace = true;
        return System.Xml.XmlReader.Create(input, settings);
    }

    /// <summary>Loads XML text through <see cref="CreateSafeXmlReader"/>; malformed XML is a format error.</summary>
    internal static System.Xml.Linq.XDocument LoadSafeXml(string text)
    {
        try
        {
            using var reader = CreateSafeXmlReader(new StringReader(text));
            return System.Xml.Linq.XDocument.Load(reader);
        }
        catch (System.Xml.XmlException ex)
        {
            // Only XmlException is translated, keeping the original as the inner exception; other
            // exceptions propagate unchanged.
            throw new ExternalVaultFormatException("The XML file could not be read: " + ex.Message, ex);
        }
    }

    private static bool StartsWith(ReadOnlySpan<byte> content, ReadOnlySpan<byte> magic)
    {
        // Content shorter than the signature returns false instead of slicing out of range.
        return content.Length >= magic.Length && content[..magic.Length].SequenceEqual(magic);
    }
}

/// <summary>
/// Holds the descriptive fields of ExternalCredential without password, TOTP or prior versions;
/// strings default to empty and Custom to a shared empty dictionary.
/// </summary>
public sealed class ItemMetadataFields
{
    public string Title { get; init; } = "";

    public string Username { get; init; } = "";

    public string Url { get; init; } = "";

    public string Notes { get; init; } = "";

    public string Group { get; init; } = "";

    public DateTimeOffset? ExpiresAt { get; init; }

    public string Tags { get; init; } = "";

    public IReadOnlyDictionary<string, string> Custom { get; init; } = ItemMetadata.EmptyCustom;
}
