using System.Net.Http;
using System.Text.Json;
using Melrera.Passwords.Client.App.ViewModels;

namespace Melrera.Passwords.Client.App.Services;

/// <summary>One probe of an organization origin: reachability, product identity, supported protocols.</summary>
public interface IOrgServerProbe
{
    /// <summary>Issues one unauthenticated GET to well-known sync discovery. Any failure is an unclassified attempt.</summary>
    Task<OrgServerProbeResult> ProbeAsync(string origin, CancellationToken cancellationToken = default);
}
