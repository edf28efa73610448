using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Melrera.Passwords.Client.Autofill;

/// <summary>
/// The focused native field, read through user32. The managed UI Automation API ships with the Windows
/// desktop runtime only, out of reach of this net10.0 library, so fields are found as Win32 edit controls
/// (classic, WinForms and rich edits); a password field is one with <c>ES_PASSWORD</c>.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed record NativeLoginField(nint Hwnd, bool IsPassword, int ProcessId, FocusSnapshot Snapshot,
    string WindowTitle, string WindowClass)
{
    private const int GwlStyle = -16;
    private const int EsPassword = 0x20;
    private const uint GwHwndPrev = 3;
    private const uint WmSetText = 0x000C;
    private const uint WmGetText = 0x000D;
    private const uint SmtoAbortIfHung = 0x0002;
    private const uint ProcessQueryLimitedInformation = 0x1000;

    /// <summary>The focused edit control of the foreground window, or <see langword="null"/> for none.</summary>
    public static NativeLoginField? Focused()
    {
        var top = GetForegroundWindow();
        if (top == 0)
            return null;
        var thread = GetWindowThreadProcessId(top, out var pid);
        var info = new GuiThreadInfo { Size = Marshal.SizeOf<GuiThreadInfo>() };
        if (!GetGUIThreadInfo(thread, ref info) || info.Focus == 0 || !IsEdit(info.Focus))
            return null;
        var exe = ExePath(pid);
        return new NativeLoginField(info.Focus, IsPasswordEdit(info.Focus), (int)pid,
            new FocusSnapshot { ExePath = exe, ImageName = Path.GetFileName(exe) },
            WindowText(top), ClassName(top));
    }

    /// <summary>A field of another program that is not a browser: the only kind filled or captured.</summary>
    public bool IsOtherNonBrowserApp => ProcessId != Environment.ProcessId
        && !BrowserProcessDenyList.IsDenied(Snapshot.ImageName, null, WindowClass);

    /// <summary>The control's text; empty for another process's password field, which Windows withholds.</summary>
    public string ReadText()
    {
        var text = new StringBuilder(1024);
        SendMessageTimeout(Hwnd, WmGetText, text.Capacity, text, SmtoAbortIfHung, 1000, out _);
        return text.ToString();
    }

    public static bool TrySetText(nint hwnd, string text)
        => SendMessageTimeout(hwnd, WmSetText, 0, text, SmtoAbortIfHung, 1000, out var done) != 0 && done != 0;

    /// <summary>The nearest earlier plain edit beside <paramref name="passwordField"/> (tab order), or 0.</summary>
    public static nint UsernameFieldBefore(nint passwordField)
    {
        for (var (h, i) = (GetWindow(passwordField, GwHwndPrev), 0); h != 0 && i < 20; h = GetWindow(h, GwHwndPrev), i++)
        {
            if (IsEdit(h) && !IsPasswordEdit(h))
                return h;
        }
        return 0;
    }

    private static bool IsEdit(nint hwnd) => ClassName(hwnd).Contains("EDIT", StringComparison.OrdinalIgnoreCase);

    private static bool IsPasswordEdit(nint hwnd) => (GetWindowLongW(hwnd, GwlStyle) & EsPassword) != 0;

    private static string ClassName(nint hwnd)
    {
        var name = new StringBuilder(256);
        return GetClassNameW(hwnd, name, name.Capacity) > 0 ? name.ToString() : "";
    }

    private static string WindowText(nint hwnd)
    {
        var text = new StringBuilder(512);
        return GetWindowTextW(hwnd, text, text.Capacity) > 0 ? text.ToString() : "";
    }

    private static string ExePath(uint pid)
    {
        var process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (process == 0)
            return "";
        try
        {
            var path = new StringBuilder(1024);
            var size = (uint)path.Capacity;
            return QueryFullProcessImageNameW(process, 0, path, ref size) ? path.ToString() : "";
        }
        finally
        {
            CloseHandle(process);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct GuiThreadInfo
    {
        public int Size;
        public int Flags;
        public nint Active;
        public nint Focus;
        public nint Capture;
        public nint MenuOwner;
        public nint MoveSize;
        public nint Caret;
        public int CaretLeft, CaretTop, CaretRight, CaretBottom;
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetGUIThreadInfo(uint threadId, ref GuiThreadInfo info);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint hwnd, uint command);

    [DllImport("user32.dll")]
    private static extern int GetWindowLongW(nint hwnd, int index);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassNameW(nint hwnd, StringBuilder name, int max);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(nint hwnd, StringBuilder text, int max);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessageTimeoutW")]
    private static extern nint SendMessageTimeout(nint hwnd, uint msg, nint wParam, StringBuilder lParam,
        uint flags, uint timeoutMs, out nint result);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessageTimeoutW")]
    private static extern nint SendMessageTimeout(nint hwnd, uint msg, nint wParam, string lParam,
        uint flags, uint timeoutMs, out nint result);

    [DllImport("kernel32.dll")]
    private static extern nint OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryFullProcessImageNameW(nint process, uint flags, StringBuilder path, ref uint size);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(nint handle);
}
