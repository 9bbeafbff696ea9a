using System.Security.Cryptography;

namespace ObbeDor;

/// <summary>
/// Decisions about the stored PIN, kept free of UI and of the card library so they are
/// checkable without either.
/// </summary>
public static class PinRules
{
    /// <summary>
    /// Null never matches, not even null against null, so a missing thumbprint never counts as the
    /// same certificate; hex case is ignored.
    /// </summary>
    private static bool Same(string? a, string? b)
        => a is not null && b is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a failed sign should drop the stored PIN: always when the vendor
    /// library was not used, otherwise only when the card refused the PIN.</summary>
    public static bool ForgetAfter(Exception e, bool vendorLibrary)
        => !vendorLibrary || e switch
        {
            PinException p => p.Refused,
            CryptographicException c => Signing.IsPinRefused(c),
            _ => false,
        };

    /// <summary>
    /// A different card now holds this reader, so the stored PIN is answering to the wrong
    /// certificate: the selected certificate is on the token and the PIN's one is not.
    /// An empty list means absence was not established and proves nothing.
    /// </summary>
    public static bool CertificateChanged(
        string? pinThumbprint,
        string? selectedThumbprint,
        IReadOnlyCollection<string>? tokenThumbprints)
        => pinThumbprint is not null
           && selectedThumbprint is not null
           && tokenThumbprints is { Count: > 0 }
           && !Same(pinThumbprint, selectedThumbprint)
           && tokenThumbprints.Any(t => Same(t, selectedThumbprint))
           && !tokenThumbprints.Any(t => Same(t, pinThumbprint));

    /// <summary>How a read goes on: sign with the certificate's stored PIN unless its token is
    /// known to be absent; decline when a PIN is stored but there is no certificate or its
    /// token is known to be absent; otherwise show the window.</summary>
    public static ReadAction ForRead(
        bool genuineRead, bool certificate, bool pinForCertificate, bool anyPin, bool? tokenPresent)
    {
        // A read that is not genuine always gets the window, whatever PINs are stored.
        if (!genuineRead) { return ReadAction.Window; }
        // An unknown token state (null) still signs; only a token known to be absent stops the
        // stored PIN from being used.
        if (certificate && pinForCertificate && tokenPresent != false) { return ReadAction.Sign; }
        // A stored PIN with nothing it can be used for is declined rather than prompting.
        if (anyPin && (!certificate || tokenPresent == false)) { return ReadAction.Decline; }
        return ReadAction.Window;
    }

    /// <summary>SHA-1 over the DER as uppercase hex, the same form as a certificate's
    /// thumbprint.</summary>
    public static string Thumbprint(byte[] der)
        => Convert.ToHexString(SHA1.HashData(der));
}

/// <summary>What becomes of a read request: the signing window, a silent signature with the
/// remembered PIN, or a decline.</summary>
public enum ReadAction { Window, Sign, Decline }
