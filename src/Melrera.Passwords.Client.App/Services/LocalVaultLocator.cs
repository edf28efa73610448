using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Melrera.Passwords.Client.Store;

namespace Melrera.Passwords.Client.App.Services;

/// <summary>
/// Discovers local vaults that already exist on this device, without writing anything. A user
/// directory only counts as existing when it holds a device sidecar for its own folder name —
/// otherwise the app would skip onboarding for a folder that can't actually unlock.
/// </summary>
public static class LocalVaultLocator
{
    /// <summary>
    /// Existing vaults under <paramref name="root"/>, most recently used first (by the sidecar
    /// file's own timestamp). Empty when <paramref name="root"/> doesn't exist.
    /// </summary>
    public static IReadOnlyList<UserStoreLayout> FindExisting(string? root = null)
    {
        // A blank root falls back to the default store root; whitespace counts as blank.
        var storeRoot = string.IsNullOrWhiteSpace(root) ? UserStoreLayout.DefaultRoot : root;
        if (!Directory.Exists(storeRoot))
            return Array.Empty<UserStoreLayout>();

        var found = new List<(UserStoreLayout Layout, DateTimeOffset LastUsedUtc)>();
        foreach (var dir in Directory.EnumerateDirectories(storeRoot))
        {
            // Only folders named as a GUID are candidates; other folders under the root are
            // ignored.
            if (!Guid.TryParse(Path.GetFileName(dir), out var userId))
                continue;
            var layout = new UserStoreLayout(userId, storeRoot);
            // Without the device sidecar the folder can't unlock, so it isn't reported as a vault.
            if (!File.Exists(layout.DeviceJsonPath))
                continue;
            try
            {
                // A folder whose sidecar names a different user can't be this user's vault.
                if (new DeviceSidecar(layout).ReadJson().UserId != userId)
                    continue;
            }
            catch (InvalidDataException) { continue; }
            catch (JsonException) { continue; }
            catch (IOException) { continue; }
            // The sidecar's write time stands in for last use, so rewriting the sidecar moves a
            // vault to the front.
            found.Add((layout, File.GetLastWriteTimeUtc(layout.DeviceJsonPath)));
        }

        // Newest first, for example a sidecar written today sorts ahead of one written last week;
        // a snapshot array is returned.
        return found.OrderByDescending(entry => entry.LastUsedUtc).Select(entry => entry.Layout).ToArray();
    }
}
