/*
 * Password entry control that keeps typed text only as UTF-8 bytes in a SecureBuffer, never in a
 * string field. Text input, paste and edits each build a new buffer, swap it in, dispose the old
 * one and refresh a masked display. The display shows one mask character per decoded rune, so the
 * rune count is updated alongside the byte buffer on every edit. Enter raises a bubbling submit
 * event, and callers take an owned copy with CopyUtf8 and then Clear the box.
 */
using System;
using System.Buffers;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Melrera.Passwords.Crypto;

namespace Melrera.Passwords.Client.App.Views;

/// <summary>
/// Password text box backed by a UTF-8 secure buffer.
/// </summary>
public sealed class SecurePasswordBox : UserControl
{
    /// <summary>
    /// Byte cap on the buffer, not a character cap: longer input is truncated or rejected.
    /// </summary>
    public const int MaxUtf8Length = 4096;

    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(SecurePasswordBox),
            new PropertyMetadata("Master password", OnPlaceholderChanged));

    public static readonly RoutedEvent PasswordSubmittedEvent =
        EventManager.RegisterRoutedEvent(nameof(PasswordSubmitted), RoutingStrategy.Bubble,
            typeof(RoutedEventHandler), typeof(SecurePasswordBox));

    private readonly Border _border;
    private readonly TextBlock _display;
    private readonly TextBlock _hint;
    /// <summary>
    /// Starts as an empty buffer so the field is never null; every edit replaces and disposes it.
    /// </summary>
    private SecureBuffer _utf8 = SecureBuffer.Allocate(0);
    /// <summary>
    /// Number of runes in the buffer, kept in step with it so the mask length needs no re-decode.
    /// </summary>
    private int _glyphCount;

    public SecurePasswordBox()
    {
        Focusable = true;
        IsTabStop = true;
        MinHeight = 32;
        // With input method editors off, typed characters arrive directly through preview text
        // input.
        InputMethod.SetIsInputMethodEnabled(this, false);

        _display = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontFamily = new FontFamily("Consolas") };
        _hint = new TextBlock { Text = Placeholder, VerticalAlignment = VerticalAlignment.Center, Opacity = 0.45, IsHitTestVisible = false };
        var grid = new Grid();
        grid.Children.Add(_display);
        grid.Children.Add(_hint);
        _border = new Border
        {
            Background = SystemColors.WindowBrush,
            BorderBrush = SystemColors.ActiveBorderBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 5, 8, 5),
            CornerRadius = new CornerRadius(2),
            Child = grid,
        };
        Content = _border;
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, (_, _) => Paste()));
        IsKeyboardFocusWithinChanged += (_, _) => UpdateChrome();
        MouseDown += (_, _) => Focus();
        // Wipes the secret when the control leaves the visual tree.
        Unloaded += (_, _) => Clear();
        UpdateChrome();
        UpdateDisplay();
    }

    public char PasswordChar { get; set; } = '●';

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public int Utf8Length => _utf8.Length;

    public event RoutedEventHandler PasswordSubmitted
    {
        add => AddHandler(PasswordSubmittedEvent, value);
        remove => RemoveHandler(PasswordSubmittedEvent, value);
    }

    /// <summary>
    /// The copy is a separate buffer that the caller must dispose; the internal buffer is disposed
    /// on the next edit.
    /// </summary>
    public SecureBuffer CopyUtf8() => SecureBuffer.CopyFrom(_utf8.ReadOnlySpan);

    public void Clear() => ReplaceUtf8(ReadOnlySpan<byte>.Empty);

    public void ReplaceUtf8(ReadOnlySpan<byte> utf8)
    {
        // Truncates to the first MaxUtf8Length bytes instead of rejecting, unlike typed or pasted
        // input.
        if (utf8.Length > MaxUtf8Length)
            utf8 = utf8[..MaxUtf8Length];
        var next = SecureBuffer.CopyFrom(utf8);
        int glyphs = CountRunes(utf8);
        var prev = _utf8;
        _utf8 = next;
        _glyphCount = glyphs;
        // The old buffer is disposed only after the new one is in place, so the field never points
        // at a disposed buffer.
        prev.Dispose();
        UpdateDisplay();
    }

    protected override void OnPreviewTextInput(TextCompositionEventArgs e)
    {
        base.OnPreviewTextInput(e);
        // Carriage return and newline are skipped because Enter is handled in key-down as submit.
        if (e.Handled || string.IsNullOrEmpty(e.Text) || e.Text == "\r" || e.Text == "\n")
            return;
        AppendText(e.Text);
        e.Handled = true;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (e.Handled)
            return;
        if (e.Key == Key.Enter)
        {
            RaiseEvent(new RoutedEventArgs(PasswordSubmittedEvent, this));
            e.Handled = true;
            return;
        }
        // Both Backspace and Delete drop the last rune; there is no caret, so edits only happen at
        // the end.
        if (e.Key == Key.Back || e.Key == Key.Delete)
        {
            RemoveLastRune();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape)
        {
            Clear();
            e.Handled = true;
            return;
        }
        var modifiers = Keyboard.Modifiers;
        if ((modifiers & ModifierKeys.Control) == ModifierKeys.Control && e.Key == Key.V)
        {
            Paste();
            e.Handled = true;
            return;
        }
        // Ctrl+A, Ctrl+C and Ctrl+X are swallowed so the secret cannot be selected, copied or cut.
        if ((modifiers & ModifierKeys.Control) == ModifierKeys.Control
            && e.Key is Key.A or Key.C or Key.X)
        {
            e.Handled = true;
        }
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        UpdateChrome();
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        UpdateChrome();
    }

    private void AppendText(string text)
    {
        int addBytes = Encoding.UTF8.GetByteCount(text);
        // The whole text is dropped when it does not fit; for example with 4090 bytes held, an
        // 8-byte paste is ignored entirely.
        if (_utf8.Length + addBytes > MaxUtf8Length)
            return;
        var next = SecureBuffer.Allocate(_utf8.Length + addBytes);
        _utf8.ReadOnlySpan.CopyTo(next.Span);
        Encoding.UTF8.GetBytes(text.AsSpan(),
            next.Span[_utf8.Length..]);
        // Only the newly appended bytes are decoded and added to the running rune count.
        int glyphs = _glyphCount + CountRunes(next.ReadOnlySpan[_utf8.Length..]);
        var prev = _utf8;
        _utf8 = next;
        _glyphCount = glyphs;
        prev.Dispose();
        UpdateDisplay();
    }

    private void RemoveLastRune()
    {
        if (_utf8.Length == 0)
            return;
        // Removes one whole UTF-8 sequence so a multi-byte character is never split.
        int removeLen = LastUtf8SequenceLength(_utf8.ReadOnlySpan);
        var next = SecureBuffer.CopyFrom(_utf8.ReadOnlySpan[..^removeLen]);
        var prev = _utf8;
        _utf8 = next;
        // Floored at zero so the count cannot go negative.
        _glyphCount = Math.Max(0, _glyphCount - 1);
        prev.Dispose();
        UpdateDisplay();
    }

    private void Paste()
    {
        try
        {
            if (!Clipboard.ContainsText())
                return;
            string text = Clipboard.GetText();
            // Goes through AppendText, so the same size cap applies to pasted text.
            if (!string.IsNullOrEmpty(text))
                AppendText(text);
        }
        catch
        {
            // Clipboard can be temporarily unavailable.
        }
    }

    private void UpdateDisplay()
    {
        // Mask length follows runes, not bytes: "aé" is three bytes but shows two mask characters.
        _display.Text = _glyphCount == 0 ? string.Empty : new string(PasswordChar, _glyphCount);
        _hint.Text = Placeholder;
        _hint.Visibility = _glyphCount == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateChrome()
    {
        // Theme brushes are optional; when they are missing, system highlight and border brushes
        // are used.
        var accent = TryFindResource("RxAccentBrush") as Brush;
        var inputBorder = TryFindResource("RxInputBorderBrush") as Brush;
        _border.BorderBrush = IsKeyboardFocusWithin
            ? accent ?? SystemColors.HighlightBrush
            : inputBorder ?? SystemColors.ActiveBorderBrush;
    }

    private static void OnPlaceholderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SecurePasswordBox box)
            box.UpdateDisplay();
    }

    private static int CountRunes(ReadOnlySpan<byte> utf8)
    {
        int count = 0;
        int offset = 0;
        while (offset < utf8.Length)
        {
            var slice = utf8[offset..];
            // Stops at the first invalid or incomplete sequence, so only the valid leading part is
            // counted.
            if (Rune.DecodeFromUtf8(slice, out _, out int len) != OperationStatus.Done || len <= 0)
                break;
            offset += len;
            count++;
        }
        return count;
    }

    private static int LastUtf8SequenceLength(ReadOnlySpan<byte> utf8)
    {
        if (utf8.Length == 0)
            return 0;
        int i = utf8.Length - 1;
        // Steps back over continuation bytes (10xxxxxx) to the lead byte; for "aé" (61 C3 A9) it
        // stops at C3 and returns 2.
        while (i > 0 && (utf8[i] & 0xC0) == 0x80)
            i--;
        return utf8.Length - i;
    }
}
