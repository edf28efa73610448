/*
 * Returns the item list view model to show. A first call creates, wires and loads a fresh one, and
 * later calls refresh the given one in place. Any non-blank status is then posted to whichever
 * model is returned.
 */
using System;
using Melrera.Passwords.Client.App.ViewModels;
using Melrera.Passwords.Client.Core;

namespace Melrera.Passwords.Client.App.Services;

/// <summary>
/// Builds (or refreshes, on unlock reveal) the desktop app's item surface over the shared item
/// engine.
/// </summary>
internal static class ItemListSession
{
    public static ItemListViewModel Show(
        ItemListViewModel? current,
        IUnlockService unlock,
        Action<ItemListViewModel> wire,
        string status)
    {
        ArgumentNullException.ThrowIfNull(unlock);
        ArgumentNullException.ThrowIfNull(wire);

        ItemListViewModel items;
        if (current is null)
        {
            items = new ItemListViewModel(clipboard: new WpfClipboard());
            // The caller's wire callback runs before the first Reload, and only for a newly
            // created model, never on refresh.
            wire(items);
            items.Reload(unlock);
        }
        else
        {
            items = current;
            items.RefreshKeepingPlace();
        }

        if (!string.IsNullOrWhiteSpace(status))
            items.SetIoMessage(status);
        return items;
    }
}
