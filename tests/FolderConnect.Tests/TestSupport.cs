using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace FolderConnect.Tests;

internal static class TestSupport
{
    /// <summary>
    /// The client's stores write under LocalApplicationData, which is XDG_DATA_HOME on Linux: each
    /// run gets its own empty folder.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());

    public static string NewFolder() =>
        Directory.CreateTempSubdirectory("folderconnect-tests-").FullName;

    /// <summary>
    /// Made as P2PCertificateStore makes it, less the DPAPI wrapping that works on Windows only.
    /// </summary>
    public static X509Certificate2 NewPeerCertificate()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=FolderConnect-P2P", ecdsa, HashAlgorithmName.SHA256);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
    }

    /// <summary>
    /// The next value that an event raises, or a timeout.
    /// </summary>
    public static Task<T> NextAsync<T>(Action<Action<T>> subscribe)
    {
        var raised = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(value => raised.TrySetResult(value));
        return raised.Task.WaitAsync(TimeSpan.FromSeconds(15));
    }
}
