using System;
using System.Net.Security;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace FolderConnect.Client.Services;

///
/// Trust-on-first-use verification for the server's self-signed HTTPS certificate.
/// The first successful contact pins the certificate thumbprint; later connections must
/// present the same certificate or certificate validation fails.
///
public static class ServerCertificateTrust
{
    /// <summary>
    /// Returns true for a certificate whose chain validates normally. Otherwise the certificate
    /// must match the thumbprint pinned for this address, and the first one seen is pinned.
    /// </summary>
    public static bool Validate(string serverAddress, ClientSettingsStore store, X509Certificate2? certificate, SslPolicyErrors sslPolicyErrors)
    {
        if (certificate is null) return false;
        if (sslPolicyErrors == SslPolicyErrors.None) return true;  // Valid certificate chain.

        ClientSettings settings = store.Load();
        if (settings.TrustedServerCertThumbprints.TryGetValue(serverAddress, out string? expected))
        {
            // Thumbprints are hex text, so letter case is ignored when comparing them.
            return string.Equals(expected, certificate.Thumbprint, StringComparison.OrdinalIgnoreCase);
        }

        // This address has no pin yet, so the current certificate is pinned and accepted.
        settings.TrustedServerCertThumbprints[serverAddress] = certificate.Thumbprint;
        store.Save(settings);
        return true;
    }

    public static HttpClientHandler CreateHandler(string serverAddress, ClientSettingsStore store)
    {
        return new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback =
                (_, cert, _, errors) => Validate(serverAddress, store, cert, errors),
        };
    }
}
