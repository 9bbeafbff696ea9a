using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ObbeDor;

// Everything the agent remembers between runs.
public sealed class Settings
{
    public const string DefaultServer = "https://app.signer-portal.example";
    // The retired address: Load moves a saved copy of it onto DefaultServer once and logs it.
    private const string LegacyServer = "https://legacy.signer-portal.example";

    public string ServerUrl { get; set; } = DefaultServer;

    // OBBEDOR_PROFILE (a-z0-9-, <=20 chars) gives the dev loop its own settings dir, so a
    // build under test never touches the installed agent. Unset, nothing changes.
    public static string? Profile { get; } = Environment.GetEnvironmentVariable("OBBEDOR_PROFILE") is { } p
        && Regex.IsMatch(p, "^[a-z0-9-]{1,20}$") ? p : null;

    public static string Dir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Profile == null ? "ObbeDor" : "ObbeDor-" + Profile);

    /// <summary>
    /// Changing this makes every saved PIN fail to unprotect; PinFor then forgets it.
    /// </summary>
    private static readonly byte[] PinEntropy = "ObbeDor.pin.v1"u8.ToArray();

    private static string FilePath => Path.Combine(Dir, "settings.json");

    public static Settings Load()
    {
        try
        {
            var text = File.Exists(FilePath) ? File.ReadAllText(FilePath) : null;
            var settings = text is null
                ? new Settings()
                : JsonSerializer.Deserialize<Settings>(text) ?? new Settings();

            // A plain "Token" left in the file by an earlier version is taken out of the open:
            // the next save writes only the DPAPI-protected form.
            if (text is not null && HasPlainToken(text))
            {
                // A failed save keeps the rest of the settings, and the removal is tried again on
                // the next load.
                try
                {
                    settings.Save();
                    Log.Write("settings: plain device token removed");
                }
                catch
                {
                }
            }

            // Move a saved copy of the retired address onto the current one (once - the save
            // rewrites the file).
            if (string.Equals(settings.ServerUrl?.TrimEnd('/'), LegacyServer,
                    StringComparison.OrdinalIgnoreCase))
            {
                settings.ServerUrl = DefaultServer;
                // A failed save leaves the address moved in memory, and the move is tried again on
                // the next load.
                try
                {
                    settings.Save();
                    Log.Write("server address moved to " + DefaultServer);
                }
                catch
                {
                }
            }

            // Covers an explicit null or blank value in the file.
            if (string.IsNullOrWhiteSpace(settings.ServerUrl))
            {
                settings.ServerUrl = DefaultServer;
            }

            return settings;
        }
        catch
        {
            // Any read or parse failure yields defaults, which means signed out with no PIN.
            return new Settings();
        }
    }

    // True when the JSON still carries a top-level "Token" property.
    public static bool HasPlainToken(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("Token", out _);
        }
        catch (JsonException)
        {
            // Malformed JSON counts as having no plain token.
            return false;
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        // Members marked JsonIgnore (Token, IsPaired, HasPin) are never written.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    // The device token is the agent's identity: in plain JSON under AppData, any process of the
    // same user could read it and enrol as the user's signer. It is stored under the same rule as
    // the cert PIN: DPAPI, CurrentUser scope, so only this user's profile can open it, and an
    // unreadable value reads as signed out instead of as a crash.
    public string? ProtectedToken { get; set; }

    [JsonIgnore]
    public string? Token
    {
        get
        {
            if (ProtectedToken == null)
            {
                return null;
            }

            try
            {
                // A blob from another user or machine, or bad base64, lands in the catch and reads
                // as not paired.
                var bytes = ProtectedData.Unprotect(Convert.FromBase64String(ProtectedToken), null, DataProtectionScope.CurrentUser);
                return System.Text.Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return null;
            }
        }
        set => ProtectedToken = value == null
            ? null
            : Convert.ToBase64String(ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
    }

    [JsonIgnore]
    public bool IsPaired => Token != null;

    public string? AccountEmail { get; set; }

    // The user's own choice of UI language; blank leaves the default.
    public string? Language { get; set; }

    // Thumbprint of the preferred certificate.
    public string? CertThumbprint { get; set; }

    public bool AlwaysAsk { get; set; }

    public string? ProtectedPin { get; set; }
    public string? PinThumbprint { get; set; }
    public DateTimeOffset? PinUntil { get; set; }

    // A PIN only ever goes back to the certificate it was given for. If that certificate is gone
    // the PIN is not guessed, not offered, and not handed to a different certificate.
    public string? PinFor(string? thumbprint)
    {
        if (ProtectedPin == null)
        {
            return null;
        }

        // Expiry is checked before the thumbprint, so an expired PIN is deleted and saved even
        // when asked about another certificate. A null PinUntil never expires.
        if (PinUntil is { } until && until < DateTimeOffset.Now)
        {
            ForgetPin();
            return null;
        }

        if (!string.Equals(thumbprint, PinThumbprint, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(ProtectedPin), PinEntropy, DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            // An unreadable blob is deleted so it is not retried on every signing.
            ForgetPin();
            return null;
        }
    }

    public void RememberPin(string pin, string? thumbprint)
    {
        // Remembering a PIN also makes its certificate the preferred one, with no expiry.
        CertThumbprint = thumbprint;
        ProtectedPin = Convert.ToBase64String(ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(pin), PinEntropy, DataProtectionScope.CurrentUser));
        PinThumbprint = thumbprint;
        PinUntil = null;
        Save();
    }

    // Which certificate the user means. A PIN remembered for another certificate is forgotten.
    // Typing the PIN re-arms the cache for whichever certificate is current. A certificate swap
    // must cost a re-prompt, never an open signing key.
    public void UseCertificate(string? thumbprint)
    {
        CertThumbprint = thumbprint;
        if (ProtectedPin != null && !string.Equals(thumbprint, PinThumbprint, StringComparison.OrdinalIgnoreCase))
        {
            Log.Write("certificate changed: remembered PIN deleted");
            // ForgetPin saves, and CertThumbprint is already set, so the new choice is persisted
            // without a second Save.
            ForgetPin();
            return;
        }

        Save();
    }

    public void ForgetPin()
    {
        ProtectedPin = null;
        PinThumbprint = null;
        PinUntil = null;
        Save();
    }

    [JsonIgnore]
    public bool HasPin => ProtectedPin is not null && (PinUntil is null || PinUntil > DateTimeOffset.Now);

    public bool HasPinFor(string? thumbprint)
        => HasPin && thumbprint is not null && string.Equals(thumbprint, PinThumbprint, StringComparison.OrdinalIgnoreCase);
}
