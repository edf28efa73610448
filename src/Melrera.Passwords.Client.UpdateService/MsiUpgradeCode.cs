/*
 * Reads the UpgradeCode property from an MSI package through msi.dll. It opens the database, runs
 * a query on the Property table, fetches the first row and copies field 1 into a string. Every
 * failed step, including no matching row or an empty value, returns null. The finally block closes
 * each handle it opened.
 */
using System;
using System.Runtime.InteropServices;

namespace Melrera.Passwords.Client.UpdateService;

internal static class MsiUpgradeCode
{
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiOpenDatabase(string path, IntPtr persist, out uint database);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiDatabaseOpenView(uint database, string query, out uint view);

    [DllImport("msi.dll")]
    private static extern uint MsiViewExecute(uint view, uint record);

    [DllImport("msi.dll")]
    private static extern uint MsiViewFetch(uint view, out uint record);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordGetString(uint record, uint field, char[] buffer, ref uint size);

    [DllImport("msi.dll")]
    private static extern uint MsiCloseHandle(uint handle);

    public static string Read(string msiPath)
    {
        if (MsiOpenDatabase(msiPath, IntPtr.Zero, out var database) != 0)
        {
            return null;
        }

        uint view = 0;
        uint record = 0;

        try
        {
            if (MsiDatabaseOpenView(database, "SELECT `Value` FROM `Property` WHERE `Property`='UpgradeCode'", out view) != 0)
            {
                return null;
            }

            if (MsiViewExecute(view, 0) != 0 || MsiViewFetch(view, out record) != 0)
            {
                return null;
            }

            // A braced GUID is 38 characters, so 64 leaves room. If the value plus terminator
            // doesn't fit, the call returns an error and the method returns null. On success, size
            // holds the character count without the terminator.
            var buffer = new char[64];
            uint size = (uint)buffer.Length;
            if (MsiRecordGetString(record, 1, buffer, ref size) != 0 || size == 0)
            {
                return null;
            }

            return new string(buffer, 0, (int)size);
        }
        finally
        {
            // Record and view stay 0 if they were never opened, so only real handles are closed.
            // The database is always closed because opening it succeeded.
            if (record != 0)
            {
                MsiCloseHandle(record);
            }

            if (view != 0)
            {
                MsiCloseHandle(view);
            }

            MsiCloseHandle(database);
        }
    }
}
