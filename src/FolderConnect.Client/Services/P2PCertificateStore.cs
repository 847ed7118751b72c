/*
 * Supplies the certificate this device uses for peer-to-peer TLS. On first use it creates a
 * self-signed ECDSA P-256 certificate and keeps it on disk as a password-less PFX wrapped with
 * DPAPI for the current Windows user, so later launches load the same certificate and key.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace FolderConnect.Client.Services;

public sealed class P2PCertificateStore
{
    private readonly string _path;

    public P2PCertificateStore()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FolderConnect");
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, "p2p-cert.pfx");
    }

    public X509Certificate2 LoadOrCreate()
    {
        if (File.Exists(_path))
        {
            var stored = ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser);
            return X509CertificateLoader.LoadPkcs12(stored, null, X509KeyStorageFlags.Exportable);
        }

        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=FolderConnect-P2P", ecdsa, HashAlgorithmName.SHA256);

        // Starting validity a day back keeps the certificate valid for peers whose clocks run
        // slightly behind; it lasts five years.
        var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));

        var pfxBytes = certificate.Export(X509ContentType.Pfx);
        File.WriteAllBytes(_path, ProtectedData.Protect(pfxBytes, null, DataProtectionScope.CurrentUser));

        return X509CertificateLoader.LoadPkcs12(pfxBytes, null, X509KeyStorageFlags.Exportable);
    }
}
