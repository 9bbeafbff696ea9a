using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace ObbeDor;

/// <summary>Signs through PKCS#11 with a PIN in hand.</summary>
/// <remarks>
/// Keys marked CKA_ALWAYS_AUTHENTICATE get a context-specific login before each signature.
/// </remarks>
public static class Pkcs11Signer
{
    private static readonly string[] Libraries =
    [
        Path.Combine(Environment.SystemDirectory, "eTPKCS11.dll"),
    ];

    /// <summary>
    /// The first candidate that exists on disk; null when none does, which every caller reports as
    /// the library not being found.
    /// </summary>
    public static string? LibraryPath => Libraries.FirstOrDefault(File.Exists);

    /// <summary>
    /// Only these codes mark a PIN as refused. Any other failure leaves Refused false, so
    /// ForgetAfter keeps the stored PIN on the vendor route.
    /// </summary>
    private static readonly HashSet<CKR> PinRefusals =
    [
        CKR.CKR_PIN_INCORRECT,
        CKR.CKR_PIN_LOCKED,
        CKR.CKR_PIN_INVALID,
        CKR.CKR_PIN_LEN_RANGE,
        CKR.CKR_PIN_EXPIRED,
    ];

    private static readonly Pkcs11InteropFactories Factories = new();
    private static readonly object Gate = new();

    private static IPkcs11Library Load(string path)
        // Single-threaded: every use of the library goes through Gate.
        => Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, path, AppType.SingleThreaded, InitType.WithoutFunctionList);

    /// <summary>The token slot holding the certificate and the CKA_ID it was found under.</summary>
    private sealed record Match(ISlot Slot, byte[] Id);

    /// <summary>The number of slots with a token present and the thumbprints of the
    /// certificates found on them.</summary>
    public sealed record TokenScan(int Tokens, IReadOnlyList<string> Thumbprints);

    private static Match? FindCertificate(IPkcs11Library lib, X509Certificate2 cert, List<string>? report = null)
    {
        foreach (var slot in lib.GetSlotList(SlotsType.WithTokenPresent))
        {
            using var session = slot.OpenSession(SessionType.ReadOnly);
            var certs = session.FindAllObjects([Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)]);
            report?.Add($"slot {slot.SlotId}: {certs.Count} certificate(s)");
            foreach (var c in certs)
            {
                var attrs = session.GetAttributeValue(c, [CKA.CKA_ID, CKA.CKA_VALUE]);
                // An object whose ID or value cannot be read is skipped instead of failing the
                // whole search.
                if (attrs[0].CannotBeRead || attrs[1].CannotBeRead) { continue; }
                // Matched on the exact DER bytes, so only the same certificate counts, not one
                // with the same subject or key.
                var match = attrs[1].GetValueAsByteArray().AsSpan().SequenceEqual(cert.RawData);
                report?.Add($"  cert {c.ObjectId}: {(match ? "MATCH" : "other")}");
                if (match) { return new Match(slot, attrs[0].GetValueAsByteArray()); }
            }
        }
        return null;
    }

    /// <summary>The sign route's answer for how far it would get: whether the library loads
    /// and which token holds the certificate. Lets a failed sign say what actually happened.</summary>
    public static string Probe(X509Certificate2 cert)
    {
        var path = LibraryPath;
        if (path is null) { return "pkcs11: library not found"; }
        var report = new List<string> { "pkcs11: " + Path.GetFileName(path) };
        try
        {
            using var lib = Load(path);
            var match = FindCertificate(lib, cert, report);
            report.Add(match is null ? "certificate NOT found" : $"certificate FOUND in slot {match.Slot.SlotId} (CKA_ID {match.Id.Length} bytes)");
        }
        catch (Exception e)
        {
            // Probe never throws; any failure becomes one more entry in the report.
            report.Add("error: " + e.GetType().Name + " " + e.Message);
        }
        return string.Join(" | ", report);
    }

    /// <summary>Whether a token holds <paramref name="cert"/>, asked of the reader's own
    /// library. Without a certificate: false when no token is present. null when absence is
    /// not established.</summary>
    public static bool? TokenPresent(X509Certificate2? cert)
    {
        var scan = Scan();
        if (scan is null) { return null; }
        // With no certificate, a present token cannot show which card it is, so only zero tokens
        // gives a firm false.
        return cert is not null
            ? scan.Thumbprints.Any(t => string.Equals(t, cert.Thumbprint, StringComparison.OrdinalIgnoreCase))
            : scan.Tokens == 0 ? false : null;
    }

    /// <summary>The library's slots with a token present and the thumbprints of the
    /// certificates on them. Null means the library could not be asked, which is not the same
    /// as the card not answering.</summary>
    public static TokenScan? Scan()
    {
        var path = LibraryPath;
        // If a sign holds Gate, the scan gives up at once and returns null (unknown) instead of
        // waiting for the batch to finish.
        if (path is null || !Monitor.TryEnter(Gate)) { return null; }
        try
        {
            using var lib = Load(path);
            var slots = lib.GetSlotList(SlotsType.WithTokenPresent);
            var thumbprints = new List<string>();
            foreach (var slot in slots)
            {
                using var session = slot.OpenSession(SessionType.ReadOnly);
                foreach (var o in session.FindAllObjects([Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)]))
                {
                    var value = session.GetAttributeValue(o, [CKA.CKA_VALUE])[0];
                    if (!value.CannotBeRead) { thumbprints.Add(PinRules.Thumbprint(value.GetValueAsByteArray())); }
                }
            }
            // Tokens counts every slot with a token, even when none of its certificates could be
            // read.
            return new TokenScan(slots.Count, thumbprints);
        }
        catch { return null; }
        finally { Monitor.Exit(Gate); }
    }

    /// <summary>Sign with a PIN in hand, through the module's own machinery.</summary>
    /// <returns>The raw signature, not a DER blob.</returns>
    public static byte[] Sign(byte[] data, X509Certificate2 cert, string pin)
        => SignMany([data], cert, pin)[0];

    /// <summary>
    /// Sign a whole batch inside one module instance and one login, so the module's fixed
    /// cost is paid once per batch.
    /// </summary>
    public static List<byte[]> SignMany(IReadOnlyList<byte[]> data, X509Certificate2 cert, string pin)
    {
        lock (Gate)
        {
            return SignManyLocked(data, cert, pin);
        }
    }

    private static List<byte[]> SignManyLocked(IReadOnlyList<byte[]> data, X509Certificate2 cert, string pin)
    {
        // Failures that are not the card refusing the PIN use false, so the stored PIN survives
        // them.
        var path = LibraryPath ?? throw new PinException(false, "pkcs11: library not found");
        // The key is looked up under the certificate's CKA_ID; its modulus must also match the
        // certificate's public key where the card lets it be read.
        using var lib = Load(path);
        var match = FindCertificate(lib, cert) ?? throw new PinException(false, "pkcs11: certificate not found on any token");
        // Leading zeros are trimmed on both sides, so 00 C3 1F… from one encoding equals C3 1F…
        // from the other.
        var expectedModulus = Trim(cert.GetRSAPublicKey()!.ExportParameters(false).Modulus!);

        using var session = match.Slot.OpenSession(SessionType.ReadOnly);
        Run(() => session.Login(CKU.CKU_USER, pin), "login");
        try
        {
            var key = session
                .FindAllObjects([
                    Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                    Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, match.Id),
                ])
                .FirstOrDefault(k =>
                {
                    var modulus = session.GetAttributeValue(k, [CKA.CKA_MODULUS])[0];
                    // An unreadable modulus is accepted, so such a key is chosen on CKA_ID alone
                    // and the first one wins.
                    return modulus.CannotBeRead || Trim(modulus.GetValueAsByteArray()).AsSpan().SequenceEqual(expectedModulus);
                })
                ?? throw new PinException(false, "pkcs11: private key for the certificate not found");

            // Only one readable attribute whose value is true turns on the per-signature login.
            var alwaysAuth = session.GetAttributeValue(key, [CKA.CKA_ALWAYS_AUTHENTICATE]) is [{ CannotBeRead: false } a]
                             && a.GetValueAsBool();

            var signatures = new List<byte[]>(data.Count);
            if (!alwaysAuth)
            {
                // Absent, unreadable, or false: one login on this handle authorises every sign
                // on it, so the batch is exactly one prompt.
                foreach (var d in data)
                {
                    signatures.Add(Run(() => session.Sign(Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS), key, d), "sign"));
                }
                Log.Write($"pin sign ok via pkcs11 (always-authenticate=False, count={signatures.Count})");
                return signatures;
            }

            // Each signature needs a context-specific login between C_SignInit and C_Sign,
            // issued through the low-level API on the same session.
            using var lowLib = new Net.Pkcs11Interop.LowLevelAPI40.Pkcs11Library(path, false);
            // The LowLevelAPI40 interface takes 32-bit handles, so the high-level IDs are narrowed
            // to fit.
            var sessionHandle = (uint)session.SessionId;
            var pinBytes = System.Text.Encoding.UTF8.GetBytes(pin);
            foreach (var d in data)
            {
                var mechanism = Net.Pkcs11Interop.LowLevelAPI40.CkmUtils.CreateMechanism(CKM.CKM_SHA256_RSA_PKCS);
                Check(lowLib.C_SignInit(sessionHandle, ref mechanism, (uint)key.ObjectId), "C_SignInit");
                // The context login must come after C_SignInit and before C_Sign for that one
                // operation, and is repeated for every item.
                var loginRv = lowLib.C_Login(sessionHandle, CKU.CKU_CONTEXT_SPECIFIC, pinBytes, (uint)pinBytes.Length);
                if (loginRv != CKR.CKR_OK) { throw Refusal(loginRv, "context login"); }
                // C_Sign writes the real length back into length; a 2048-bit key gives 256 of the
                // 1024 bytes.
                var buffer = new byte[1024];
                var length = (uint)buffer.Length;
                Check(lowLib.C_Sign(sessionHandle, d, (uint)d.Length, buffer, ref length), "C_Sign");
                signatures.Add(buffer.AsSpan(0, (int)length).ToArray());
            }
            Log.Write($"pin sign ok via pkcs11 (always-authenticate={alwaysAuth}, count={signatures.Count})");
            return signatures;
        }
        finally
        {
            // Logout errors are swallowed so they never replace the batch's result or the
            // exception already thrown.
            try { session.Logout(); } catch { }
        }
    }

    /// <summary>
    /// Only Pkcs11Exception is turned into a PinException; any other exception passes through
    /// unchanged.
    /// </summary>
    private static T Run<T>(Func<T> action, string step)
    {
        try { return action(); }
        catch (Pkcs11Exception e) { throw Refusal(e.RV, step); }
    }

    private static void Run(Action action, string step) => Run(() => { action(); return 0; }, step);

    private static PinException Refusal(CKR rv, string step)
    {
        var refused = PinRefusals.Contains(rv);
        Log.Write($"pkcs11 {step} failed: {rv} (refused={refused})");
        return new PinException(refused, $"pkcs11: {step} {rv}");
    }

    private static void Check(CKR rv, string call)
    {
        if (rv != CKR.CKR_OK) { throw Refusal(rv, call); }
    }

    // Drops leading zero bytes so moduli from different encodings compare equal.
    private static byte[] Trim(byte[] bigEndian)
    {
        var i = 0;
        // Stops at the last byte, so 00 00 A1 becomes A1 and an all-zero input keeps one zero byte
        // instead of becoming empty.
        while (i < bigEndian.Length - 1 && bigEndian[i] == 0) { i++; }
        return bigEndian.AsSpan(i).ToArray();
    }
}
