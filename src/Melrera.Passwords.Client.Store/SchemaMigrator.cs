using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Melrera.Passwords.Client.Store;

/// <summary>
/// Creates or verifies the v1 vault schema. Fresh clients only, no provisioning migrations.
/// </summary>
internal static class SchemaMigrator
{
    public const int CurrentVersion = 1;
    private const string SchemaResourceName = "Melrera.Passwords.Client.Store.Schema.sql";

    public static void EnsureApplied(SqliteConnection connection)
    {
        var version = GetUserVersion(connection);
        // A database stamped with a later version is accepted as it is and left unchanged.
        if (version >= CurrentVersion)
        {
            return;
        }

        // Only negative values reach this point: 0 goes on to creation, and values of 1 or more
        // have already returned above.
        if (version != 0)
        {
            throw new InvalidOperationException($"Unsupported vault schema version {version}.");
        }

        // Empty user_version but meta exists: stamp in place (old .db from before user_version wiring).
        if (TableExists(connection, "meta"))
        {
            Execute(connection, $"PRAGMA user_version = {CurrentVersion};");
            return;
        }

        // The insert below depends on this script having created meta with k and v columns.
        ApplyScript(connection, ReadEmbeddedSchema());
        Execute(connection, $"PRAGMA user_version = {CurrentVersion};");
        Execute(
            connection,
            "INSERT OR REPLACE INTO meta (k, v) VALUES ($k, $v);",
            new SqliteParameter("$k", "schema_version"),
            new SqliteParameter("$v", CurrentVersion.ToString()));
    }

    /// <summary>
    /// Returns table names in name order and excludes SQLite's internal sqlite_ tables; an empty
    /// database yields an empty list.
    /// </summary>
    public static IReadOnlyList<string> ListUserTables(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name;";

        using var reader = command.ExecuteReader();
        var names = new List<string>();
        while (reader.Read())
        {
            names.Add(reader.GetString(0));
        }

        return names;
    }

    private static void ApplyScript(SqliteConnection connection, string sql)
    {
        // Every semicolon ends a statement here, so the script must not put semicolons inside
        // literals or bodies.
        foreach (var statement in sql.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Example: the chunk "-- tables\nCREATE TABLE t (x)" becomes "CREATE TABLE t (x)",
            // while a chunk made only of comments becomes empty and is skipped.
            var trimmed = StripLineComments(statement);
            if (!string.IsNullOrWhiteSpace(trimmed))
            {
                Execute(connection, trimmed);
            }
        }
    }

    private static string StripLineComments(string sql)
    {
        var builder = new StringBuilder(sql.Length);
        using var reader = new StringReader(sql);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // Only whole lines that start with -- are dropped; a comment following SQL on the same
            // line is kept.
            if (!line.TrimStart().StartsWith("--", StringComparison.Ordinal))
            {
                builder.AppendLine(line);
            }
        }

        return builder.ToString().Trim();
    }

    private static bool TableExists(SqliteConnection connection, string name)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $name LIMIT 1;";
        command.Parameters.AddWithValue("$name", name);
        return command.ExecuteScalar() is not null;
    }

    private static int GetUserVersion(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        var value = command.ExecuteScalar();
        return value is long l ? (int)l : Convert.ToInt32(value);
    }

    private static void Execute(SqliteConnection connection, string sql, params SqliteParameter[] parameters)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        if (parameters.Length != 0)
        {
            command.Parameters.AddRange(parameters);
        }

        command.ExecuteNonQuery();
    }

    private static string ReadEmbeddedSchema()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // A missing resource throws InvalidOperationException instead of running an empty schema.
        using var stream = assembly.GetManifestResourceStream(SchemaResourceName)
                           ?? throw new InvalidOperationException($"Embedded resource '{SchemaResourceName}' was not found.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
