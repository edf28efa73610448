/*
 * Event data for an account becoming ready: a required store layout and password buffer, plus an
 * optional Entra authentication result.
 */
using System;
using Melrera.Passwords.Client.Core;
using Melrera.Passwords.Client.Store;
using Melrera.Passwords.Crypto;

namespace Melrera.Passwords.Client.App.ViewModels;

public sealed class AccountReadyEventArgs : EventArgs
{
    public required UserStoreLayout Layout { get; init; }
    public required SecureBuffer Password { get; init; }
    public EntraAuthResult? EntraIdentity { get; init; }
}
