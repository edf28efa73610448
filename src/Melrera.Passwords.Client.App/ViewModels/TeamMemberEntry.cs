namespace Melrera.Passwords.Client.App.ViewModels;

/// <summary>
/// One member row — one line of the members manager: email — role — "Remove".
/// </summary>
public sealed class TeamMemberEntry
{
    public required Guid UserId { get; init; }

    public required string Email { get; init; }

    public required string Role { get; init; }

    /// <summary>
    /// Not required; left unset it stays at default(DateTimeOffset).
    /// </summary>
    public DateTimeOffset AddedAt { get; init; }
}
