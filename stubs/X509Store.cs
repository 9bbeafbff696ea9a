// Stand-in for Windows' certificate store (X509Store on My / CurrentUser), compiled in only off
// Windows: Mono 6.8's store never hands back a certificate with its private key. This one gives
// the current user's certificates with their keys from the PFX files (empty password) in
// ~/.config/ObbeDor-store, which stubs/token.sh fills.
using System.Security.Cryptography.X509Certificates;

namespace ObbeDor;

public sealed class X509Store : IDisposable
{
    public static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObbeDor-store");

    public X509Store(StoreName storeName, StoreLocation storeLocation)
    {
    }

    public X509Certificate2Collection Certificates { get; } = new();

    public void Open(OpenFlags flags)
    {
        if (!Directory.Exists(Folder)) return;
        foreach (var file in Directory.GetFiles(Folder, "*.pfx"))
            Certificates.Add(new X509Certificate2(file, ""));
    }

    public void Dispose()
    {
    }
}
