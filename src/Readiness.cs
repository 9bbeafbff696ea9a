namespace ObbeDor;

/// <summary>
/// What the agent knows how to prove about itself, carried on every request as headers.
/// The server combines this with the claims it already verified, so it can say to the
/// browser exactly what is still missing instead of inventing three different answers.
///
///   certSerial       – the serial of the certificate selected to sign
///   tokenPresent     – whether a card/token is inserted, probed cheaply; null = unknown/stale
///   pinRemembered    – a PIN is on this computer for the certificate currently selected
///   alwaysAsk        – the user's preference to be asked for the PIN every time
///
/// A probe that has not run yet, or a card that has been pulled since, is reported as
/// "unknown" rather than missing — this is a convenience summary, not a lock.
/// </summary>
public sealed record Readiness(
    string? CertSerial,
    bool? TokenPresent,
    bool PinRemembered,
    bool AlwaysAsk = false
)
{
    /// <summary>
    /// Short property names (cert, token, pin, ask) mirror the readiness headers; token stays null
    /// when no probe result is known.
    /// </summary>
    public object Presence(string version) =>
        new { version, cert = CertSerial, token = TokenPresent, pin = PinRemembered, ask = AlwaysAsk };
}

/// <summary>
/// Job is null when there is nothing to sign; PollSeconds is null when the server gave no hint or
/// the request failed.
/// </summary>
public sealed record JobsAnswer(SigningJob? Job, int? PollSeconds);

/// <summary>
/// Thrown on a 401 so callers can tell a lost pairing apart from an ordinary failure.
/// </summary>
public sealed class UnauthorizedException : Exception
{
    public UnauthorizedException()
    {
    }
}
