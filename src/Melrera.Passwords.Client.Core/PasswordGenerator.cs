/*
 * Builds a password with RandomNumberGenerator from up to four character sets chosen by flags. A
 * length outside 8..128, or a call with no set selected, throws before any random value is drawn.
 */
namespace Melrera.Passwords.Client.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

/// <summary>
/// Password generator for a saved item. It guarantees one character from each selected class, fills the
/// rest from the union and then performs a Fisher-Yates shuffle.
/// </summary>
public static class PasswordGenerator
{
    public const int DefaultLength = 20;
    public const int MinLength = 8;
    public const int MaxLength = 128;

    internal const string Upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    internal const string Lower = "abcdefghijklmnopqrstuvwxyz";
    internal const string Digits = "0123456789";
    internal const string Symbols = "!@#$%^&*-_=+?";

    public static string Generate(int length = DefaultLength, bool upper = true, bool lower = true, bool digits = true, bool symbols = true)
    {
        if (length is < MinLength or > MaxLength)
            throw new ArgumentOutOfRangeException(nameof(length), length, $"Password length must be from {MinLength} to {MaxLength}.");

        var groups = new List<string>(4);
        if (upper) groups.Add(Upper);
        if (lower) groups.Add(Lower);
        if (digits) groups.Add(Digits);
        if (symbols) groups.Add(Symbols);
        if (groups.Count == 0) throw new ArgumentException("Choose at least one character type.", nameof(upper));

        var pool = string.Concat(groups);
        var output = new char[length];
        // Slot i takes one character from group i. MinLength 8 is larger than the at most four
        // groups, so every selected group always gets a slot.
        for (var i = 0; i < groups.Count; i++)
            output[i] = groups[i][RandomNumberGenerator.GetInt32(groups[i].Length)];
        for (var i = groups.Count; i < output.Length; i++)
            output[i] = pool[RandomNumberGenerator.GetInt32(pool.Length)];
        // The shuffle keeps the guaranteed characters out of the leading positions. j ranges over
        // 0..i inclusive, so i=19 chooses among 20 slots.
        for (var i = output.Length - 1; i > 0; i--)
        {
            var j = RandomNumberGenerator.GetInt32(i + 1);
            (output[i], output[j]) = (output[j], output[i]);
        }
        return new string(output);
    }
}
