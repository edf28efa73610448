namespace Melrera.Passwords.Protocol.Messages;

/// <summary>AUTH 2026-07: WebAuthn MFA flow. Client sends Begin with an MfaEnrollmentToken (issued by TotpConfirmRequest) and receives options the platform-mediated authenticator works against; Finish returns a token of the same shape as Totp/token-refresh so AuthChallengeMessage.Metadata works interchangeably.</summary>
public sealed class MfaWebAuthnBeginMessage
{
    /// <summary>
    /// Both fields are required; the enrolment token is the one handed back by the TOTP confirm
    /// step.
    /// </summary>
    public required Guid UserId { get; init; }
    public required string EnrollmentToken { get; init; }
}

public sealed class MfaWebAuthnFinishMessage
{
    public required Guid UserId { get; init; }
    public required string EnrollmentToken { get; init; }
    /// <summary>
    /// Carried as a string, not a nested object, so the assertion JSON reaches the handler
    /// unchanged by this context's snake_case policy.
    /// </summary>
    public required string AssertionJson { get; init; } // raw JSON for the .NET WebAuthn library
}

/// <summary>
/// Ceremony defaults to "UserVerification" when the JSON omits it.
/// </summary>
public sealed class MfaWebAuthnOkMessage { public string Ceremony { get; init; } = "UserVerification"; }
public sealed class MfaWebAuthnFailMessage { public required string Reason { get; init; } }
