/*
 * Reads and writes a comma-separated credential file and appends lines to a local audit log. Parse
 * first splits text into logical lines that keep quoted cells spanning line breaks together. It
 * then maps header names to columns or falls back to fixed positions, and parses each row into an
 * ExternalCredential, taking a group from a slash in the title when no group cell is given. Write
 * emits a fixed six-column header and folds expiry, tags and custom fields into the notes cell.
 */
using System.Globalization;
using System.Text;
using Melrera.Passwords.Client.Store;

namespace Melrera.Passwords.Client.Core.ImportExport;

internal static class ClientAuditLog
{
    /// <summary>
    /// Appends one space-separated line: UTC round-trip timestamp, hyphenated user id, action and
    /// meta. IO and permission errors are swallowed so logging cannot fail the caller; other
    /// exceptions propagate.
    /// </summary>
    public static void Write(Guid userId, string action, string meta)
    {
        try
        {
            var dir = Path.Combine(UserStoreLayout.DefaultRoot, "logs");
            Directory.CreateDirectory(dir);
            var line = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                       + " " + userId.ToString("D") + " " + action + " " + meta + Environment.NewLine;
            File.AppendAllText(Path.Combine(dir, "audit.jsonl"), line, Encoding.UTF8);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

internal static class CredentialCsvFormat
{
    public static IReadOnlyList<ExternalCredential> Parse(string text)
    {
        var lines = SplitLines(text);
        if (lines.Count == 0)
            return Array.Empty<ExternalCredential>();
        var header = ParseRow(lines[0]).Select(NormalizeHeader).ToList();
        // IndexOf returns the leftmost header cell matching any alias, so with a header of
        // Login,Name the username is column 0 and the title column 1.
        var titleCol = IndexOf(header, "title", "account", "name", "group/title");
        var userCol = IndexOf(header, "username", "user", "login name", "login");
        var passCol = IndexOf(header, "password", "pass");
        var urlCol = IndexOf(header, "url", "web site", "website", "web");
        var notesCol = IndexOf(header, "notes", "comments", "comment");
        var groupCol = IndexOf(header, "group", "folder");
        // The first line is a header when any of its cells is a known column name. Otherwise it is
        // data read by fixed positions, and that fallback has no group column.
        var hasHeader = new[] { titleCol, userCol, passCol, urlCol, notesCol, groupCol }.Any(col => col >= 0);
        if (!hasHeader)
        {
            // The fixed order is Title, Username, Password, URL, Notes; groupCol stays -1, so Cell
            // yields an empty group for every row.
            titleCol = 0;
            userCol = 1;
            passCol = 2;
            urlCol = 3;
            notesCol = 4;
        }

        var items = new List<ExternalCredential>();
        for (var i = hasHeader ? 1 : 0; i < lines.Count; i++)
        {
            var row = ParseRow(lines[i]);
            if (row.Count == 0 || row.All(string.IsNullOrWhiteSpace))
            {
                continue;
            }

            var title = Cell(row, titleCol);
            var group = ItemMetadata.NormalizeGroup(Cell(row, groupCol));
            // For example, a title of Work/Mail/Gmail with no group cell becomes group Work/Mail
            // and title Gmail.
            SplitGroupTitle(ref group, ref title);
            items.Add(new ExternalCredential
            {
                Group = ItemMetadata.NormalizeGroup(group),
                Title = title,
                Username = Cell(row, userCol),
                Password = Cell(row, passCol),
                Url = Cell(row, urlCol),
                Notes = Cell(row, notesCol),
            });
        }

        return items;
    }

    public static string Write(IReadOnlyList<ExternalCredential> items)
    {
        var sb = new StringBuilder();
        // These names lower-case to aliases Parse recognises, so all six columns read back; Totp
        // and PriorVersions are not written.
        sb.AppendLine("Title,Username,Password,URL,Notes,Group");
        foreach (var item in items)
        {
            sb.Append(Csv(item.Title)).Append(',')
                .Append(Csv(item.Username)).Append(',')
                .Append(Csv(item.Password)).Append(',')
                .Append(Csv(item.Url)).Append(',')
                .Append(Csv(ItemMetadata.NotesWithExtras(item.Notes, item.ExpiresAt, item.Tags, item.Custom))).Append(',')
                .Append(Csv(item.Group))
                .AppendLine();
        }

        return sb.ToString();
    }

    private static void SplitGroupTitle(ref string group, ref string title)
    {
        // A split happens only when no group was given and the title contains a slash; the last
        // slash is used, so earlier slashes stay in the group path.
        if (group.Length > 0 || !title.Contains('/', StringComparison.Ordinal))
        {
            return;
        }

        var slash = title.LastIndexOf('/');
        group = title[..slash].Trim();
        title = title[(slash + 1)..].Trim();
    }

    private static string NormalizeHeader(string value) => value.Trim().Trim('"').ToLowerInvariant();

    private static int IndexOf(List<string> header, params string[] names)
    {
        for (var i = 0; i < header.Count; i++)
        {
            foreach (var name in names)
            {
                // Header cells were already trimmed, unquoted and lower-cased by NormalizeHeader,
                // so the aliases must be lower-case to match.
                if (header[i] == name)
                    return i;
            }
        }

        return -1;
    }

    private static string Cell(List<string> row, int index)
    {
        if (index < 0 || index >= row.Count)
            return "";
        return row[index];
    }

    private static List<string> SplitLines(string text)
    {
        var list = new List<string>();
        using var reader = new StringReader(text);
        string? line;
        string? pending = null;
        // ReadLine splits on CR, LF or CRLF, so line breaks inside a quoted cell come back joined
        // with LF.
        while ((line = reader.ReadLine()) != null)
        {
            if (pending != null)
            {
                // A quoted cell spans several lines; keep joining until the quotes balance.
                pending += "\n" + line;
                // Escaped quotes appear doubled and add two to the count, so only unescaped
                // opening and closing quotes change the parity.
                if (pending.Count(c => c == '"') % 2 == 0)
                {
                    list.Add(pending);
                    pending = null;
                }

                continue;
            }

            // Empty lines outside a quoted cell are dropped.
            if (line.Length > 0)
            {
                if (line.Count(c => c == '"') % 2 != 0)
                    pending = line;
                else
                    list.Add(line);
            }
        }

        // An unterminated quote at end of input still yields its joined text as a final row.
        if (pending != null)
            list.Add(pending);

        return list;
    }

    private static List<string> ParseRow(string line)
    {
        var cells = new List<string>();
        var cur = new StringBuilder();
        var inQuotes = false;
        // Quotes toggle quoted mode anywhere in a cell, so a"b"c reads as abc. Cells are not
        // trimmed, and a trailing comma gives a final empty cell.
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (inQuotes)
            {
                if (ch == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        cur.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    cur.Append(ch);
                }
            }
            else if (ch == '"')
            {
                inQuotes = true;
            }
            else if (ch == ',')
            {
                cells.Add(cur.ToString());
                cur.Clear();
            }
            else
            {
                cur.Append(ch);
            }
        }

        cells.Add(cur.ToString());
        return cells;
    }

    private static string Csv(string value)
    {
        var s = value ?? "";
        if (s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            return s;
        // A value is quoted only when it contains a comma, quote, CR or LF, with inner quotes
        // doubled: say "hi" becomes "say ""hi""".
        return "\"" + s.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
