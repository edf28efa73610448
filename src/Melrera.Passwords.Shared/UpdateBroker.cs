/*
 * Defines the shared contract a client and a Windows service use to install a client MSI. It
 * covers fixed names and staging paths under Program Files, the request and reply messages, and a
 * helper script that TaskArguments runs through /c. Each message is a JSON body behind a 4-byte
 * little-endian length; Frame writes it and TryReadFrame reads it, both capped at MaxFrameBytes. A
 * request's MSI path is checked by TryNormalizeSource and its action by TryNormalizeAction. The
 * script writes msiexec's exit code to ResultPath; TryClearResult removes that file beforehand,
 * WaitForResult polls for it, and TryReadResultCode and IsInstallSuccess interpret it.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Melrera.Passwords.Shared;

/// <summary>
/// The fixed pipe and task contract between the signed-in client and the service. The service owns
/// the destructive MSI call; the UI can request, not choose, the action.
/// </summary>
public static class ClientUpdateBroker
{
    public const string ServiceName = "MelreraPasswordsUpdate";
    public const string ServiceExeFileName = "Melrera.Passwords.Client.UpdateService.exe";
    public const string PipeName = "MelreraPasswords.Update";
    public const string TaskName = "MelreraPasswords.ClientUpdate";
    /// <summary>
    /// UpgradeCodeMatches compares a package's upgrade code against this value. It is stored
    /// without braces.
    /// </summary>
    public const string UpgradeCode = "7e2c1a90-4b6d-4f3a-9e8c-2d5f0a1b3c47";
    public const string ActionInstall = "install";
    public const string ActionAfterExit = "after-exit";
    /// <summary>
    /// Caps a frame body in both directions. Frame refuses to build a larger body, and TryReadFrame
    /// rejects a larger announced length before allocating.
    /// </summary>
    public const int MaxFrameBytes = 2048;
    public const int MaxPathChars = 1024;
    /// <summary>
    /// 64 shifted left by 20 is 67,108,864 bytes, which is 64 MiB.
    /// </summary>
    public const long MaxMsiBytes = 64L << 20;

    /// <summary>
    /// Recomputed on every access. Every path below lives in this one directory.
    /// </summary>
    public static string UpdatesDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "MelreraPasswords", "updates");
    public static string StagedMsiPath => Path.Combine(UpdatesDirectory, "pending.msi");
    public static string PartialMsiPath => Path.Combine(UpdatesDirectory, "pending.partial.msi");
    public static string ApplyCmdPath => Path.Combine(UpdatesDirectory, "apply.cmd");
    public static string ResultPath => Path.Combine(UpdatesDirectory, "result.txt");
    public static string InstallLogPath => Path.Combine(UpdatesDirectory, "install.log");

    /// <summary>The service must own the client pipe instance.</summary>
    public static bool IsServicePipe(uint pipeServerPid, uint servicePid)
        => pipeServerPid != 0 && pipeServerPid == servicePid;

    /// <summary>Match the MSI identity rather than its channel-specific product name.</summary>
    public static bool UpgradeCodeMatches(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Braces and surrounding whitespace are removed before a case-insensitive compare, so a
        // braced, upper-case form of the code also matches.
        var code = NormalizeUpgradeCode(value);
        return string.Equals(code, UpgradeCode, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Only the release package shape is accepted, not any .msi in Downloads.</summary>
    public static bool IsClientPackageFileName(string fileName)
    {
        if (string.IsNullOrEmpty(fileName)) return false;
        const string stable = "Melrera.Passwords.Client.";
        const string prerelease = "Melrera.Passwords.Client-";
        string? version = null;
        // The two prefixes differ only in their last character ('-' versus '.'), so at most one of
        // them can match.
        if (fileName.StartsWith(prerelease, StringComparison.OrdinalIgnoreCase))
            version = fileName[prerelease.Length..];
        else if (fileName.StartsWith(stable, StringComparison.OrdinalIgnoreCase))
            version = fileName[stable.Length..];
        if (version == null || !version.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)) return false;

        // "Melrera.Passwords.Client-1.2.3.msi" passes. Each version part must be 1 to 6 ASCII
        // digits, so a suffix like "1.2.3-beta" is rejected.
        var parts = version[..^4].Split('.');
        // Requires exactly three parts, so "1.2.msi" and "1.2.3.4.msi" are both rejected.
        if (parts.Length != 3) return false;
        foreach (var p in parts)
        {
            // A seven-digit part such as 1234567 fails, as does a part with any character outside
            // '0' to '9'.
            if (p.Length is 0 or > 6 || p.Any(c => c is < '0' or > '9')) return false;
        }
        return true;
    }

    /// <summary>Validate the caller's source without assuming it is the user's own Downloads folder.</summary>
    public static bool TryNormalizeSource(string? requested, out string fullPath, out string? error)
    {
        fullPath = "";
        error = null;
        if (string.IsNullOrWhiteSpace(requested) || requested.Length > MaxPathChars)
        {
            error = "The installer path is not valid.";
            return false;
        }
        // Carriage return, line feed, double quote and NUL are refused before any path parsing
        // takes place.
        if (requested.IndexOfAny(['\r', '\n', '"', '\0']) >= 0)
        {
            error = "The installer path is not valid.";
            return false;
        }
        string full;
        // GetFullPath resolves relative segments against the current directory and can throw on
        // malformed input. Any exception it raises becomes a rejection.
        try { full = Path.GetFullPath(requested); }
        catch (Exception) { error = "The installer path is not valid."; return false; }
        // A leading double backslash marks a UNC or device path. Such paths are rejected, as is
        // any path that is not fully qualified.
        if (!Path.IsPathFullyQualified(full) || full.StartsWith(@"\\", StringComparison.Ordinal))
        {
            error = "The installer must be a local file.";
            return false;
        }
        try
        {
            var root = Path.GetPathRoot(full);
            // Removable, network and other non-fixed drives fail here. DriveInfo throwing for an
            // unusual root gives the same result through the catch.
            if (string.IsNullOrEmpty(root) || new DriveInfo(root).DriveType != DriveType.Fixed)
            {
                error = "The installer must be a local file.";
                return false;
            }
        }
        catch (Exception) { error = "The installer must be a local file."; return false; }
        // The package name check runs on the file name of the resolved full path, not on the raw
        // request.
        if (!IsClientPackageFileName(Path.GetFileName(full)))
        {
            error = "The installer is not a SecurePassword client package.";
            return false;
        }
        fullPath = full;
        return true;
    }

    /// <summary>The fixed helper script that installs the staged package and records its exit code.</summary>
    public static string ApplyCommandText()
    {
        // msiexec is referenced by its full path in the system directory, not looked up through
        // PATH.
        var msiexec = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
        // The script runs a quiet install with no restart and a verbose log. It copies ERRORLEVEL
        // into EXITCODE straight after msiexec, so the recorded code is msiexec's. It then deletes
        // the staged package and writes the code to ResultPath. Quote throws rather than emit a
        // quote or line break into the script.
        return "@echo off\r\n"
             + Quote(msiexec) + " /i " + Quote(StagedMsiPath)
             + " /qn /norestart LAUNCHAPP=0 /l*v " + Quote(InstallLogPath) + "\r\n"
             + "set EXITCODE=%ERRORLEVEL%\r\n"
             + "del /f /q " + Quote(StagedMsiPath) + "\r\n"
             + "> " + Quote(ResultPath) + " echo %EXITCODE%\r\n";
    }

    public static string TaskArguments() => "/c " + Quote(ApplyCmdPath);
    public static bool TryNormalizeAction(string? action, out string normalized, out string? error)
    {
        // Null, blank and "after-exit" all select after-exit. Matching is ordinal and
        // case-sensitive, so "Install" is rejected.
        if (string.IsNullOrWhiteSpace(action) || action == ActionAfterExit)
        {
            normalized = ActionAfterExit;
            error = null;
            return true;
        }
        if (action == ActionInstall) { normalized = ActionInstall; error = null; return true; }
        normalized = "";
        error = "The update request was not valid.";
        return false;
    }

    /// <summary>
    /// Exit code 0 counts as success, and so does 3010, Windows Installer's restart-required
    /// success code.
    /// </summary>
    public static bool IsInstallSuccess(int code)
        => code is 0 or 3010;

    public static bool TryReadResultCode(string? text, out int code)
    {
        code = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var value = text.Trim();
        // Accepts at most 10 ASCII digits after trimming, and int.TryParse fails on overflow. So
        // "3010\r\n" yields 3010, while "9999999999" returns false.
        if (value.Length is 0 or > 10 || value.Any(c => c is < '0' or > '9')) return false;
        return int.TryParse(value, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out code);
    }

    /// <summary>
    /// Frame throws InvalidOperationException if the serialised JSON exceeds 2048 bytes. A long
    /// path, particularly one with characters that JSON escapes, can trigger this.
    /// </summary>
    public static byte[] EncodeRequest(string msiPath, string? action = null)
        => Frame(JsonSerializer.SerializeToUtf8Bytes(new UpdateRequest { Msi = msiPath, Action = action }));

    public static byte[] EncodeReply(UpdateReply reply)
    {
        ArgumentNullException.ThrowIfNull(reply);
        return Frame(JsonSerializer.SerializeToUtf8Bytes(reply));
    }

    public static bool TryDecodeRequest(byte[] body, out string msi, out string? error)
        => TryDecodeRequest(body, out msi, out _, out error);

    /// <summary>
    /// Here the path is checked only for presence and the action only for length.
    /// TryNormalizeSource and TryNormalizeAction hold the remaining checks.
    /// </summary>
    public static bool TryDecodeRequest(byte[] body, out string msi, out string? action, out string? error)
    {
        msi = null!;
        action = null;
        error = null;
        try
        {
            var request = JsonSerializer.Deserialize<UpdateRequest>(body);
            // A JSON null body deserialises to a null request. A missing or blank msi value is
            // also treated as an empty request.
            if (request is null || string.IsNullOrWhiteSpace(request.Msi))
            {
                error = "The update request was empty.";
                return false;
            }
            if (request.Action is { Length: > 16 })
            {
                error = "The update request was not valid.";
                return false;
            }
            msi = request.Msi;
            action = request.Action;
            return true;
        }
        catch (JsonException)
        {
            error = "The update request was not valid.";
            return false;
        }
    }

    public static bool TryDecodeReply(byte[] body, out bool ok, out string? error)
    {
        ok = false;
        error = null;
        try
        {
            var reply = JsonSerializer.Deserialize<UpdateReply>(body);
            // A JSON null body returns false, with ok false and no error text.
            if (reply is null) return false;
            ok = reply.Ok;
            // Error text longer than 300 characters is cut to its first 300.
            error = reply.Error is { Length: > 300 } ? reply.Error[..300] : reply.Error;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Read one length-prefixed frame without indefinite allocation.</summary>
    public static bool TryReadFrame(Stream stream, out byte[] body)
    {
        ArgumentNullException.ThrowIfNull(stream);
        body = [];
        var header = new byte[4];
        if (!TryReadExact(stream, header)) return false;
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // A zero length is rejected, as is a negative value from a header with its high bit set,
        // or anything over 2048, all before the body is allocated. Example: header bytes 10 00 00
        // 00 (hex) announce a 16-byte body.
        if (length <= 0 || length > MaxFrameBytes) return false;
        body = new byte[length];
        // Returns false if the stream ends before the full body arrives.
        return TryReadExact(stream, body);
    }

    public static void WriteResult(string code)
    {
        // An empty code, a code longer than 10 characters, or one containing a non-digit is
        // replaced with 1603. The file therefore only ever holds digits.
        if (code.Length == 0 || code.Length > 10) code = "1603";
        foreach (var c in code)
        {
            if (c is < '0' or > '9') { code = "1603"; break; }
        }
        Directory.CreateDirectory(UpdatesDirectory);
        // Written as ASCII with a trailing newline, which TryReadResultCode trims away.
        File.WriteAllText(ResultPath, code + Environment.NewLine, System.Text.Encoding.ASCII);
    }

    /// <summary>Remove any earlier helper result; true when none remains.</summary>
    public static bool TryClearResult()
    {
        // Returns true when the file was absent or was deleted. Any exception, such as the file
        // being in use, returns false.
        try
        {
            if (File.Exists(ResultPath)) File.Delete(ResultPath);
            return !File.Exists(ResultPath);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static void WaitForResult(TimeSpan timeout)
    {
        // Polls once a second until ResultPath exists or the deadline passes. It returns either
        // way, so the caller must check the file itself. It can overrun the timeout by up to a
        // second.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (File.Exists(ResultPath)) return;
            Thread.Sleep(TimeSpan.FromSeconds(1));
        }
    }

    private static bool TryReadExact(Stream stream, byte[] buffer)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            // Read can return fewer bytes than requested, so the loop repeats until the buffer is
            // full. A return of 0 means the stream has ended.
            var read = stream.Read(buffer, offset, buffer.Length - offset);
            if (read == 0) return false;
            offset += read;
        }
        return true;
    }

    private static byte[] Frame(byte[] body)
    {
        // Empty bodies are refused, matching TryReadFrame's rejection of a zero length.
        if (body.Length == 0 || body.Length > MaxFrameBytes)
            throw new InvalidOperationException("Update frame is the wrong size.");
        var frame = new byte[4 + body.Length];
        // Example: a 100-byte body produces a 104-byte frame that starts with the bytes 64 00 00
        // 00 (hex).
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        return frame;
    }

    private static string Quote(string path)
    {
        // Throws instead of escaping, because a quote or line break would end the quoted argument
        // or the script line.
        if (path.Contains('"') || path.Contains('\r') || path.Contains('\n'))
            throw new InvalidOperationException("Update path is not valid.");
        return "\"" + path + "\"";
    }

    /// <summary>
    /// Strips only outer whitespace and braces. Hyphens and letter case are left for the caller's
    /// case-insensitive compare.
    /// </summary>
    private static string NormalizeUpgradeCode(string value)
        => value.Trim().Trim('{', '}').Trim();
}

/// <summary>
/// The request sent over the wire, serialised with lower-case JSON names. Both properties can be
/// null after deserialising.
/// </summary>
public sealed class UpdateRequest
{
    [JsonPropertyName("msi")]
    public string? Msi { get; set; }

    [JsonPropertyName("action")]
    public string? Action { get; set; }
}

public sealed class UpdateReply
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    /// <summary>
    /// Accept leaves Error null. Fail carries the message, which TryDecodeReply cuts to 300
    /// characters.
    /// </summary>
    public static UpdateReply Accept() => new() { Ok = true };
    public static UpdateReply Fail(string error) => new() { Ok = false, Error = error };
}
