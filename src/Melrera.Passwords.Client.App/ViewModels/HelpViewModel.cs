/*
 * Presents an integration help document to a help view by exposing its fields as bindable
 * properties, plus commands to close the view or open the browser extension. The document comes
 * from saved client settings unless the caller supplies one, and closing is signalled through an
 * event that the hosting window must handle.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Melrera.Passwords.Client.App.Services;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Client.App.ViewModels;

public sealed class HelpViewModel : ViewModelBase
{
    public HelpViewModel(IntegrationHelpDocument? document = null, Action? openChromeExtension = null)
    {
        // Settings are loaded even when a document is passed in.
        var settings = ClientSettings.Load();
        Document = document ?? IntegrationHelp.Create(settings.ServerUrl, settings.RegistrationMode);
        CloseCommand = new DelegateCommand(RequestClose);
        OpenChromeExtensionCommand = new DelegateCommand(openChromeExtension ?? BrowserExtensionInstall.OpenFolderOnly);
    }

    public IntegrationHelpDocument Document { get; }
    public string Title => Document.Title;
    /// <summary>
    /// Product and version are joined with a single space.
    /// </summary>
    public string ProductLine => $"{Document.Product} {Document.Version}";
    public string ServerUrl => Document.ServerUrl;
    public string WebsocketUrl => Document.WebsocketUrl;
    public string RegistrationHint => Document.RegistrationHint;
    public IReadOnlyList<HelpTopic> Topics => Document.Topics;
    public ICommand CloseCommand { get; }
    public ICommand OpenChromeExtensionCommand { get; }

    public event EventHandler? CloseRequested;

    public void RequestClose()
    {
        // With no subscriber attached, closing does nothing.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
