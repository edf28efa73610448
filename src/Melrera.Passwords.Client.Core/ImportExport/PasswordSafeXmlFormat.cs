/*
 * Parse accepts a passwordsafe root in any letter case and maps each entry element to one
 * credential, turning its dotted group into a "/" path and its delimited notes into lines. Write
 * emits entries numbered from 1, escapes dots inside folder names, folds tags and custom labels
 * into the notes, and leaves out any element whose value is empty.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Melrera.Passwords.Client.Core.ImportExport;

/// <summary>
/// Password Safe XML (File → Export To → XML): one <c>entry</c> per login, its group a '.'-separated
/// path (a literal dot written "\."), its notes on one line with the root's <c>delimiter</c>
/// character standing for each line break. Tags and custom labels are written into the notes.
/// </summary>
internal static class PasswordSafeXmlFormat
{
    /// <summary>
    /// This delimiter is written into every export. Parse instead uses whatever delimiter the file
    /// itself declares.
    /// </summary>
    private const string Delimiter = "»";

    public static IReadOnlyList<ExternalCredential> Parse(string text)
    {
        var root = ExternalVaultFormat.LoadSafeXml(text).Root;
        if (!string.Equals(root?.Name.LocalName, "passwordsafe", StringComparison.OrdinalIgnoreCase))
        {
            throw new ExternalVaultFormatException("The file is not a Password Safe XML export.");
        }

        var delimiter = (string?)root!.Attribute("delimiter");
        // The group is split on dots that are not preceded by a backslash, and then "\." is turned
        // back into "." in each segment. For example, "Work.Mail\.com" becomes "Work/Mail.com".
        // With no delimiter attribute, the notes are kept as they are. The expiry is set only when
        // xtimex parses, and a time without a zone is taken as UTC.
        return root.Elements("entry").Select(entry => new ExternalCredential
        {
            Group = ItemMetadata.NormalizeGroup(string.Join("/",
                Regex.Split(Text(entry, "group"), @"(?<!\\)\.").Select(segment => segment.Replace("\\.", ".", StringComparison.Ordinal)))),
            Title = Text(entry, "title"),
            Username = Text(entry, "username"),
            Password = Text(entry, "password"),
            Url = Text(entry, "url"),
            Notes = string.IsNullOrEmpty(delimiter) ? Text(entry, "notes") : Text(entry, "notes").Replace(delimiter, "\n", StringComparison.Ordinal),
            ExpiresAt = DateTimeOffset.TryParse(Text(entry, "xtimex"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
                ? at
                : null
        }).ToList();
    }

    public static string Write(IReadOnlyList<ExternalCredential> items)
    {
        var root = new XElement("passwordsafe", new XAttribute("delimiter", Delimiter));
        var id = 0;
        foreach (var item in items)
        {
            var entry = new XElement("entry", new XAttribute("id", ++id));
            // A dot inside a folder name is escaped, so the folder "Work/Mail.com" is written as
            // "Work.Mail\.com", which Parse splits back correctly.
            var path = ItemMetadata.NormalizeGroup(item.Group).Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(segment => segment.Replace(".", "\\.", StringComparison.Ordinal));
            Add("group", string.Join(".", path));
            Add("title", item.Title);
            Add("username", item.Username);
            Add("password", item.Password);
            Add("url", item.Url);
            // Each kind of line break becomes the delimiter. Tags and custom labels come back from
            // Parse only as note text.
            Add("notes", ItemMetadata.NotesWithExtras(item.Notes, null, item.Tags, item.Custom).ReplaceLineEndings(Delimiter));
            Add("xtimex", item.ExpiresAt?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) ?? "");
            root.Add(entry);

            void Add(string name, string value)
            {
                // An empty value writes no element, and Text reads a missing element as "", so
                // empty fields survive a round trip.
                if (value.Length > 0)
                {
                    entry.Add(new XElement(name, value));
                }
            }
        }

        return root.ToString();
    }

    private static string Text(XElement entry, string name) => (string?)entry.Element(name) ?? "";
}
