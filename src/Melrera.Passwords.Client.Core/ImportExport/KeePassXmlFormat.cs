/*
 * Parse checks that the root element is KeePassFile, then walks each top-level Group under Root
 * recursively, passing the folder path built so far down to the child groups. ReadEntry gathers an
 * entry's String key/value pairs into one dictionary, takes the standard fields from it and keeps
 * the rest as custom labels. It reads history entries with the same code and the same folder.
 * Write works the other way: it builds a tree of Group elements, one per folder segment, under a
 * single named root group, and adds each item as an Entry in its folder's group.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Melrera.Passwords.Client.Core.ImportExport;

/// <summary>
/// KeePass 2.x XML (File → Export → KeePass XML). The database's root group is not a folder: the
/// groups below it become "/"-joined folder paths. An entry's standard strings map to the item
/// fields, its other strings to custom labels, and its History entries (oldest first) to prior
/// versions.
/// </summary>
internal static class KeePassXmlFormat
{
    /// <summary>
    /// Keys in this list never become custom labels. Both TOTP keys are listed, so a secret stored
    /// under either key is not also copied into the custom labels.
    /// </summary>
    private static readonly string[] Standard = { "Title", "UserName", "Password", "URL", "Notes", "otp", "TimeOtp-Secret-Base32" };

    public static IReadOnlyList<ExternalCredential> Parse(string text)
    {
        var root = ExternalVaultFormat.LoadSafeXml(text).Root;
        // A document with no root element also fails this check, because the null name does not
        // equal KeePassFile.
        if (root?.Name.LocalName != "KeePassFile")
        {
            throw new ExternalVaultFormatException("The file is not a KeePass XML export.");
        }

        var items = new List<ExternalCredential>();
        // A top-level group is read with a null parent, so its own name is dropped and its entries
        // get the empty folder path.
        foreach (var top in root.Elements("Root").Elements("Group"))
        {
            ReadGroup(top, null, items);
        }

        return items;
    }

    public static string Write(IReadOnlyList<ExternalCredential> items)
    {
        // Every item is nested under this one named group, which Parse treats as the root and
        // drops, so a round trip keeps only the folder paths.
        var root = new XElement("Group", new XElement("Name", "Melrera Passwords"));
        foreach (var item in items)
        {
            var group = root;
            // Empty segments are removed, so an item whose folder has no segments is added
            // directly to the root group.
            foreach (var name in ItemMetadata.NormalizeGroup(item.Group).Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                // An existing child group with the same name is reused, compared ordinally, so
                // items that share a folder end up in one Group element.
                var child = group.Elements("Group").FirstOrDefault(g => (string?)g.Element("Name") == name);
                if (child is null)
                {
                    child = new XElement("Group", new XElement("Name", name));
                    group.Add(child);
                }

                group = child;
            }

            group.Add(WriteEntry(item));
        }

        return new XElement("KeePassFile", new XElement("Root", root)).ToString();
    }

    /// <summary>A null <paramref name="parent"/> marks the root group, whose name is not kept.</summary>
    private static void ReadGroup(XElement group, string? parent, List<ExternalCredential> items)
    {
        // The path is the parent path, a "/" and this group's Name, then normalised. For example,
        // parent "" and name "Work" give "/Work" before normalising. A missing Name adds nothing
        // after the slash.
        var path = parent is null ? "" : ItemMetadata.NormalizeGroup(parent + "/" + (string?)group.Element("Name"));
        items.AddRange(group.Elements("Entry").Select(entry => ReadEntry(entry, path)));
        foreach (var child in group.Elements("Group"))
        {
            ReadGroup(child, path, items);
        }
    }

    private static ExternalCredential ReadEntry(XElement entry, string group)
    {
        var strings = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var field in entry.Elements("String"))
        {
            // If a key appears twice, the last value wins. A String with no Key is stored under ""
            // and is later left out of the custom labels by the length check.
            strings[(string?)field.Element("Key") ?? ""] = (string?)field.Element("Value") ?? "";
        }

        var custom = strings.Where(kv => kv.Key.Length > 0 && !Standard.Contains(kv.Key))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        var times = entry.Element("Times");
        DateTimeOffset? expires = null;
        // An expiry is set only when the Expires flag reads True and ExpiryTime parses. A time
        // without a zone is taken as UTC.
        if (string.Equals((string?)times?.Element("Expires"), "True", StringComparison.OrdinalIgnoreCase)
            && DateTimeOffset.TryParse((string?)times!.Element("ExpiryTime"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at))
        {
            expires = at;
        }

        // A non-empty otp value is preferred over TimeOtp-Secret-Base32. Each History entry is
        // read recursively with this entry's folder.
        return new ExternalCredential
        {
            Group = group,
            Title = Get("Title"),
            Username = Get("UserName"),
            Password = Get("Password"),
            Url = Get("URL"),
            Notes = Get("Notes"),
            Totp = Get("otp") is { Length: > 0 } otp ? otp : Get("TimeOtp-Secret-Base32"),
            Tags = ((string?)entry.Element("Tags") ?? "").Trim(),
            ExpiresAt = expires,
            Custom = custom,
            PriorVersions = entry.Elements("History").Elements("Entry").Select(old => ReadEntry(old, group)).ToList()
        };

        string Get(string key) => strings.TryGetValue(key, out var value) ? value : "";
    }

    private static XElement WriteEntry(ExternalCredential item)
    {
        var entry = new XElement("Entry");
        // Tags and Times are written only when set, while the five standard strings are always
        // written, even when empty.
        if (item.Tags.Length > 0)
        {
            entry.Add(new XElement("Tags", item.Tags));
        }

        if (item.ExpiresAt is { } at)
        {
            // The expiry is written as UTC with a Z suffix, which Parse reads back as UTC.
            entry.Add(new XElement("Times",
                new XElement("Expires", "True"),
                new XElement("ExpiryTime", at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))));
        }

        Add("Title", item.Title);
        Add("UserName", item.Username);
        Add("Password", item.Password);
        Add("URL", item.Url);
        Add("Notes", item.Notes);
        // The secret is written only under otp, which is the key Parse checks first.
        if (item.Totp.Length > 0)
        {
            Add("otp", item.Totp);
        }

        foreach (var kv in item.Custom)
        {
            Add(kv.Key, kv.Value);
        }

        return entry;

        void Add(string key, string value) => entry.Add(new XElement("String", new XElement("Key", key), new XElement("Value", value)));
    }
}
