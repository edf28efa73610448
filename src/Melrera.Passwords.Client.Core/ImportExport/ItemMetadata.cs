/*
 * Converts item metadata between an ItemMetadataFields value and a UTF-8 JSON blob, and normalises
 * the group paths used to place items in folders. Read walks the JSON once with a forward-only
 * reader and keeps only recognised top-level properties. It hands the urls array, the custom
 * object and the expiry value to private helpers, and any JsonException yields a default fields
 * value. Write caps the notes, serialises through WriteOnce, and serialises again without custom
 * labels if the blob exceeds ItemPlaintext.MaxJsonLength. NotesWithExtras works apart from the
 * JSON and folds expiry, tags and custom labels into plain note text.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Melrera.Passwords.Crypto;

namespace Melrera.Passwords.Client.Core.ImportExport;

/// <summary>
/// Builds and reads the metadata JSON stored for an item: one shared shape for
/// title, username, urls, notes, group, tags, expiry and custom labels.
/// </summary>
public static class ItemMetadata
{
    /// <summary>
    /// The item's location, normalised to canonical form ("" or "Segment/Segment"):
    /// backslashes become slashes, segments are trimmed and empty segments dropped.
    /// </summary>
    public static string NormalizeGroup(string group)
    {
        if (string.IsNullOrWhiteSpace(group))
        {
            return "";
        }

        // For example "  Work\ Banking//Cards " becomes "Work/Banking/Cards": trimming turns
        // whitespace-only segments into empty ones, and those are removed with the rest.
        var segments = group.Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Input made only of separators, such as "///", leaves no segments and maps to the root
        // "".
        return segments.Length == 0 ? "" : string.Join("/", segments);
    }

    /// <summary>
    /// Whether an item recorded at <paramref name="group"/> lies inside the folder at
    /// <paramref name="folderPath"/> - the folder itself or any descendant, compared
    /// case-insensitively after normalisation. An empty folder path matches nothing.
    /// </summary>
    public static bool GroupInFolder(string group, string folderPath)
    {
        var normalized = NormalizeGroup(folderPath);
        // The root folder is excluded on purpose here, so even an item whose group is "" does not
        // match it.
        if (normalized.Length == 0)
        {
            return false;
        }

        var candidate = NormalizeGroup(group);
        // The appended "/" limits matches to whole segments: folder "Work" matches "work/cards"
        // but not "Workshop".
        return string.Equals(candidate, normalized, StringComparison.OrdinalIgnoreCase)
               || candidate.StartsWith(normalized + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shared empty map of custom labels, keyed case-insensitively.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> EmptyCustom =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public static ItemMetadataFields Read(ReadOnlySpan<byte> json)
    {
        var title = "";
        var username = "";
        var url = "";
        var notes = "";
        var group = "";
        var tags = "";
        DateTimeOffset? expiresAt = null;
        IReadOnlyDictionary<string, string> custom = EmptyCustom;
        // Empty input and malformed JSON both return a default-constructed value rather than the
        // locals set above.
        if (json.IsEmpty)
        {
            return new ItemMetadataFields();
        }

        try
        {
            var reader = new Utf8JsonReader(json);
            while (reader.Read())
            {
                // Depth 1 means properties of the root object, so names inside "app", "custom" or
                // any other nested object are ignored.
                if (reader.TokenType != JsonTokenType.PropertyName || reader.CurrentDepth != 1)
                {
                    continue;
                }

                // Each later branch rechecks TokenType because a matched name whose value has the
                // wrong type has already been advanced by Read. The reader then sits on the value,
                // and no other branch may treat it as a name.
                if (reader.ValueTextEquals("title") && reader.Read() && reader.TokenType == JsonTokenType.String)
                {
                    title = reader.GetString() ?? "";
                }
                else if (reader.TokenType == JsonTokenType.PropertyName && reader.ValueTextEquals("username") && reader.Read() && reader.TokenType == JsonTokenType.String)
                {
                    username = reader.GetString() ?? "";
                }
                else if (reader.TokenType == JsonTokenType.PropertyName && reader.ValueTextEquals("notes") && reader.Read() && reader.TokenType == JsonTokenType.String)
                {
                    notes = reader.GetString() ?? "";
                }
                else if (reader.TokenType == JsonTokenType.PropertyName && reader.ValueTextEquals("group") && reader.Read() && reader.TokenType == JsonTokenType.String)
                {
                    // Groups are normalised on read as well as on write, so hand-edited or
                    // imported paths compare consistently.
                    group = NormalizeGroup(reader.GetString());
                }
                else if (reader.TokenType == JsonTokenType.PropertyName && reader.ValueTextEquals("tags") && reader.Read() && reader.TokenType == JsonTokenType.String)
                {
                    tags = reader.GetString() ?? "";
                }
                else if (reader.TokenType == JsonTokenType.PropertyName && reader.ValueTextEquals("expires_at") && reader.Read())
                {
                    // Any token type is passed on, and ReadExpires decides which ones give a date.
                    expiresAt = ReadExpires(ref reader);
                }
                else if (reader.TokenType == JsonTokenType.PropertyName && reader.ValueTextEquals("urls") && reader.Read() && reader.TokenType == JsonTokenType.StartArray)
                {
                    // Only the first string in the array is kept. ReadFirstString leaves the
                    // reader on EndArray so the outer loop resumes after the array.
                    url = ReadFirstString(ref reader);
                }
                else if (reader.TokenType == JsonTokenType.PropertyName && reader.ValueTextEquals("custom") && reader.Read() && reader.TokenType == JsonTokenType.StartObject)
                {
                    // The shared empty map is replaced only when a custom object is present.
                    custom = ReadCustom(ref reader);
                }
            }
        }
        catch (JsonException)
        {
            // Values read before the error are discarded, so a partial blob yields no partial
            // fields.
            return new ItemMetadataFields();
        }

        return new ItemMetadataFields
        {
            Title = title,
            Username = username,
            Url = url,
            Notes = notes,
            Group = group,
            Tags = tags,
            ExpiresAt = expiresAt,
            Custom = custom,
        };
    }

    /// <summary>
    /// Writes a fresh metadata blob. When custom keys would push the blob past the
    /// 32 KB cap, the blob is written again without them.
    /// </summary>
    public static byte[] Write(ItemMetadataFields fields, string canonical)
    {
        ArgumentNullException.ThrowIfNull(fields);
        // Notes are capped once, before either attempt, so both blobs carry the same notes.
        var notes = TruncateNotes(fields.Notes);
        var custom = fields.Custom ?? EmptyCustom;

        var written = WriteOnce(fields, notes, custom, canonical);
        // The retry drops only the custom labels, and its result is returned without another
        // length check.
        if (written.Length > ItemPlaintext.MaxJsonLength && custom.Count > 0)
        {
            written = WriteOnce(fields, notes, EmptyCustom, canonical);
        }

        return written;
    }

    /// <summary>
    /// Folds the non-canonical metadata into the notes as labelled lines (expiry,
    /// tags, custom keys) so that what an import carried stays visible in the notes.
    /// </summary>
    public static string NotesWithExtras(
        string? notes, DateTimeOffset? expiresAt, string? tags, IReadOnlyDictionary<string, string>? custom)
    {
        var sb = new StringBuilder(notes ?? "");
        if (expiresAt.HasValue)
        {
            // The "u" format gives a sortable UTC timestamp ending in "Z", independent of the
            // current culture.
            AppendLine(sb, "Expires: " + expiresAt.Value.UtcDateTime.ToString("u", CultureInfo.InvariantCulture));
        }

        if (!string.IsNullOrWhiteSpace(tags))
        {
            AppendLine(sb, "Tags: " + tags!.Trim());
        }

        if (custom is not null)
        {
            foreach (var kv in custom)
            {
                // Blank keys are skipped here as they are in WriteOnce, so notes and JSON list the
                // same labels.
                if (!string.IsNullOrWhiteSpace(kv.Key))
                {
                    AppendLine(sb, kv.Key + ": " + kv.Value);
                }
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Optional members (group, tags, expires_at, custom) are left out when empty. urls is always
    /// an array with zero or one entry, and password_changed_at is stamped with the current time on
    /// every call.
    /// </summary>
    private static byte[] WriteOnce(
        ItemMetadataFields fields,
        string notes,
        IReadOnlyDictionary<string, string> custom,
        string canonical)
    {
        using var ms = new MemoryStream();
        // The writer sits in its own using block so that disposing it flushes its buffered bytes
        // into the stream before ToArray.
        using (var writer = new Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();
            writer.WriteNumber("v", 1);
            writer.WriteString("title", fields.Title ?? "");
            writer.WriteString("username", fields.Username ?? "");
            writer.WriteStartArray("urls");
            if (!string.IsNullOrWhiteSpace(fields.Url))
            {
                writer.WriteStringValue(fields.Url.Trim());
            }

            writer.WriteEndArray();
            writer.WriteString("notes", notes);
            var group = NormalizeGroup(fields.Group);
            if (group.Length > 0)
            {
                writer.WriteString("group", group);
            }

            if (!string.IsNullOrWhiteSpace(fields.Tags))
            {
                writer.WriteString("tags", fields.Tags!.Trim());
            }

            if (fields.ExpiresAt is { } expires)
            {
                // Written in ISO 8601 round-trip form, which the TryParse in ReadExpires accepts.
                writer.WriteString("expires_at", expires.ToUniversalTime());
            }

            if (custom.Count > 0)
            {
                writer.WriteStartObject("custom");
                foreach (var kv in custom)
                {
                    if (!string.IsNullOrWhiteSpace(kv.Key))
                    {
                        // On read, ReadCustom compares keys case-insensitively, so keys here that
                        // differ only by case collapse to the last one.
                        writer.WriteString(kv.Key, kv.Value ?? "");
                    }
                }

                writer.WriteEndObject();
            }

            writer.WriteStartObject("app");
            // The canonical string decides the kind: a "web:" prefix gives "web", anything else,
            // including null, gives "win32".
            writer.WriteString("kind", (canonical ?? "").StartsWith("web:", StringComparison.Ordinal) ? "web" : "win32");
            writer.WriteString("canonical", canonical ?? "");
            writer.WriteEndObject();
            writer.WriteString("password_changed_at", DateTimeOffset.UtcNow);
            writer.WriteEndObject();
        }

        return ms.ToArray();
    }

    private static string ReadFirstString(ref Utf8JsonReader reader)
    {
        var first = "";
        // Stops at EndArray; an empty array or one holding no strings returns "".
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            if (reader.TokenType == JsonTokenType.String && first.Length == 0)
            {
                first = reader.GetString() ?? "";
            }
        }

        return first;
    }

    private static Dictionary<string, string> ReadCustom(ref Utf8JsonReader reader)
    {
        var custom = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Reads until the custom object's own EndObject; scalar values other than strings are
        // passed over by the next Read.
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            if (reader.TokenType != JsonTokenType.PropertyName)
            {
                continue;
            }

            var key = reader.GetString() ?? "";
            if (!reader.Read())
            {
                break;
            }

            // Empty keys and values that are not strings are dropped, and a repeated key
            // overwrites the earlier one case-insensitively.
            if (reader.TokenType == JsonTokenType.String && key.Length > 0)
            {
                custom[key] = reader.GetString() ?? "";
            }
            else if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
            {
                // Skipping nested containers keeps their inner EndObject from ending this loop
                // early.
                reader.Skip();
            }
        }

        return custom;
    }

    private static DateTimeOffset? ReadExpires(ref Utf8JsonReader reader)
    {
        // The first attempt parses the string with invariant culture and keeps any offset or UTC
        // marker it carries.
        if (reader.TokenType == JsonTokenType.String
            && DateTimeOffset.TryParse(reader.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
        {
            return parsed;
        }

        // Unreadable expiry: treat as no expiry, never as the start of time.
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        try
        {
            // GetDateTimeOffset throws InvalidOperationException for a token that is not a string
            // and FormatException for text not in ISO 8601 form. Both are caught, so those cases
            // fall through to null, as do booleans and containers.
            if (reader.TokenType is JsonTokenType.Number or JsonTokenType.String)
            {
                return reader.GetDateTimeOffset();
            }
        }
        catch (InvalidOperationException)
        {
        }
        catch (FormatException)
        {
        }

        return null;
    }

    private static string TruncateNotes(string? notes)
    {
        var n = notes ?? "";
        // Drops one char at a time until the UTF-8 byte count fits MaxNotesLength.
        while (Encoding.UTF8.GetByteCount(n) > ItemPlaintext.MaxNotesLength && n.Length > 0)
        {
            n = n[..^1];
        }

        // If cutting split a surrogate pair, the orphaned high half is removed too. This check
        // also runs when no cut was made.
        if (n.Length > 0 && char.IsHighSurrogate(n[^1]))
        {
            n = n[..^1];
        }

        return n;
    }

    private static void AppendLine(StringBuilder sb, string line)
    {
        // A line break is added only between text, so empty notes get no leading blank line and
        // notes already ending in '\n' get no blank line between.
        if (sb.Length > 0 && sb[^1] != '\n')
        {
            sb.AppendLine();
        }

        sb.Append(line);
    }
}
