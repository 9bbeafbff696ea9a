/*
 * Finds RSA signing certificates in the current user's personal store and produces RS256 JWS
 * strings with their private keys. Candidates and Find pick a certificate; SignJws and SignJwsMany
 * build the signing input, and SignRaw signs it. When a PIN is given, SignRaw hands off to
 * Pkcs11Signer if its LibraryPath is set. Otherwise SignRaw supplies the PIN silently through the
 * smart-card CSP, then the smart-card key storage provider. PIN failures surface as PinException,
 * whose flag tells a refused PIN apart from other errors.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ObbeDor;

public static class Signing
{
    /// <summary>
    /// Fixed protected header, so every token produced here is RS256.
    /// </summary>
    const string HeaderJson = """{"alg":"RS256","typ":"JWT"}""";
    const string BaseSmartCardCsp = "Microsoft Base Smart Card Crypto Provider";

    /// <summary>
    /// Base64url without padding, e.g. bytes FB FF give "+/8=" and end as "-_8".
    /// </summary>
    static string B64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static List<X509Certificate2> Candidates()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        var now = DateTime.Now;
        // A certificate is kept only if it has a private key and is valid now. It must also not be
        // self-issued, must carry a key-usage extension with NonRepudiation, and must have an RSA
        // key. Certificates whose issuer contains the given text come first, then the latest
        // expiry.
        return store.Certificates.Cast<X509Certificate2>()
            .Where(c => c.HasPrivateKey && c.NotBefore <= now && c.NotAfter >= now)
            .Where(c => !c.SubjectName.RawData.AsSpan().SequenceEqual(c.IssuerName.RawData))
            .Where(c =>
            {
                var ku = c.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
                return ku is not null && ku.KeyUsages.HasFlag(X509KeyUsageFlags.NonRepudiation);
            })
            .Where(c => c.GetRSAPublicKey() is not null)
            .OrderByDescending(c => c.Issuer.Contains("KIBS", StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(c => c.NotAfter)
            .ToList();
    }

    /// <summary>
    /// Thumbprints are matched case-insensitively; a null thumbprint or no match gives null.
    /// </summary>
    public static X509Certificate2? Find(string thumbprint) =>
        thumbprint is null
            ? null
            : Candidates().FirstOrDefault(c => string.Equals(c.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase));

    /// <summary>Compact JWS with detached payload.</summary>
    public static string SignJws(byte[] payload, X509Certificate2 cert, string? pin = null)
    {
        // The signature covers the ASCII of "header.payload", and the result is that input plus
        // "." and the base64url signature.
        var input = B64Url(Encoding.UTF8.GetBytes(HeaderJson)) + "." + B64Url(payload);
        var sig = SignRaw(Encoding.ASCII.GetBytes(input), cert, pin);
        return input + "." + B64Url(sig);
    }

    /// <summary>Multiple JWS signatures with one PIN prompt where the driver supports it.</summary>
    public static List<string> SignJwsMany(IReadOnlyList<byte[]> payloads, X509Certificate2 cert, string pin)
    {
        var inputs = payloads
            .Select(p => B64Url(Encoding.UTF8.GetBytes(HeaderJson)) + "." + B64Url(p))
            .ToList();

        // The batch path relies on Pkcs11Signer.SignMany returning one signature per input in the
        // same order, since sigs[i] is paired by index.
        if (pin is not null && Pkcs11Signer.LibraryPath is not null)
        {
            var sigs = Pkcs11Signer.SignMany(inputs.Select(i => Encoding.ASCII.GetBytes(i)).ToList(), cert, pin);
            return inputs.Select((input, i) => input + "." + B64Url(sigs[i])).ToList();
        }

        // Without that path each input goes through SignRaw separately, so any prompt or PIN use
        // repeats per payload.
        return inputs.Select(input =>
            input + "." + B64Url(SignRaw(Encoding.ASCII.GetBytes(input), cert, pin))).ToList();
    }

    /// <summary>Sign 32 random bytes to validate the PIN before a batch starts.</summary>
    public static void CheckPin(X509Certificate2 cert, string pin) =>
        SignRaw(RandomNumberGenerator.GetBytes(32), cert, pin);

    /// <summary>Smart-card codes for a wrong PIN and a blocked PIN.</summary>
    public static bool IsPinRefused(CryptographicException e) =>
        (uint)e.HResult is 0x8010006Bu or 0x8010006Cu;

    static byte[] SignRaw(byte[] data, X509Certificate2 cert, string? pin)
    {
        if (pin is not null && Pkcs11Signer.LibraryPath is not null)
            return Pkcs11Signer.Sign(data, cert, pin);
        // With no PIN, the key's own provider signs and handles any PIN entry itself.
        using var rsa = cert.GetRSAPrivateKey()
            ?? throw new InvalidOperationException(L.NoRsaKey);

        if (pin is null)
            return rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        // The container name is taken from the key's provider and used to reopen the same card key
        // with the PIN supplied silently.
        string? container = rsa switch
        {
            RSACng cng => cng.Key.KeyName,
            RSACryptoServiceProvider csp => csp.CspKeyContainerInfo.KeyContainerName,
            _ => null,
        };
        if (container is null) throw new PinException(false, "no container");
        var n = cert.GetRSAPublicKey()!.ExportParameters(false).Modulus!;
        var notes = new List<string>();

        // The modulus is compared so that the signature comes from the certificate's own key.
        foreach (var key in new[] { KeyNumber.Exchange, KeyNumber.Signature })
        {
            // A fresh SecureString holding the PIN is built for each attempt.
            var pass = new System.Security.SecureString();
            foreach (var ch in pin) pass.AppendChar(ch);
            try
            {
                var p = new CspParameters(1, BaseSmartCardCsp, container)
                {
                    KeyNumber = (int)key,
                    KeyPassword = pass,
                    Flags = CspProviderFlags.UseExistingKey | CspProviderFlags.NoPrompt,
                };
                using var r = new RSACryptoServiceProvider(p);
                if (!r.ExportParameters(false).Modulus!.AsSpan().SequenceEqual(n))
                {
                    notes.Add($"csp/{key}: other key");
                    continue;
                }
                var sig = r.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                Log.Write($"pin sign ok via csp/{key}");
                return sig;
            }
            catch (CryptographicException e)
            {
                notes.Add($"csp/{key}: 0x{e.HResult:X8} {e.Message}");
                // A refused PIN ends all attempts at once instead of trying the next slot or
                // provider.
                if (IsPinRefused(e)) throw Fail(true, notes);
            }
        }

        // Last, the smart-card key storage provider with the PIN set silently.
        try
        {
            using var key = CngKey.Open(container, new CngProvider("Microsoft Smart Card Key Storage Provider"),
                CngKeyOpenOptions.Silent);
            // The PIN is written as UTF-16 with a terminating NUL character.
            key.SetProperty(new CngProperty("SmartCardPin", Encoding.Unicode.GetBytes(pin + '\0'), CngPropertyOptions.None));
            using var r = new RSACng(key);
            if (!r.ExportParameters(false).Modulus!.AsSpan().SequenceEqual(n))
            {
                throw Fail(false, [.. notes, "cng: other key"]);
            }
            var sig = r.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            Log.Write("pin sign ok via cng");
            return sig;
        }
        catch (CryptographicException e)
        {
            notes.Add($"cng: 0x{e.HResult:X8} {e.Message}");
            // Any other failure here is final, and the refused flag comes from the error code.
            throw Fail(IsPinRefused(e), notes);
        }
    }

    /// <summary>
    /// Logs the collected notes and returns the exception for the caller to throw.
    /// </summary>
    static PinException Fail(bool refused, List<string> notes)
    {
        Log.Write($"pin sign failed (refused={refused}): {string.Join(" | ", notes)}");
        return new PinException(refused, string.Join(" | ", notes));
    }

    /// <summary>
    /// Always 64 lowercase hex characters.
    /// </summary>
    public static string Sha256Hex(byte[] data) =>
        Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// The simple name is taken from the subject, not the issuer.
    /// </summary>
    public static string ShortName(X509Certificate2 cert) =>
        cert.GetNameInfo(X509NameType.SimpleName, false);
}
