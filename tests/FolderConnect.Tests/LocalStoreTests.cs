/*
 * Tests the client's local stores and one formatter. Share records read back the last value saved
 * under each key. Settings fall back to defaults when the file is corrupt and keep the values
 * saved. A server certificate that fails chain checks is pinned the first time it is seen. File
 * sizes use powers of 1024. The settings and trust tests reach the real settings file in the
 * user's LocalApplicationData folder.
 */
using System.Globalization;
using System.Net.Security;
using FolderConnect.Client.Services;
using FolderConnect.Shared;
using static FolderConnect.Tests.TestSupport;

namespace FolderConnect.Tests;

/// <summary>
/// ClientSettingsStore and ServerCertificateTrust share one settings file, so these tests run in one
/// class, one after another.
/// </summary>
public sealed class LocalStoreTests
{
    [Fact]
    public void ShareStoreReadsBackWhatWasSaved()
    {
        var store = new ShareStore();
        // Invitation 7 and guest "guest" are saved once here and again below, so the later asserts
        // show that saving under an existing key replaces the earlier record.
        store.SavePendingInvitation(new PendingInvitation(7, "/share/a", FolderPermissions.View));
        store.SaveGuestGrant(new GuestFolderGrant("guest", "/share/a", FolderPermissions.View));
        Assert.Equal(new PendingInvitation(7, "/share/a", FolderPermissions.View), store.TryGetPendingInvitation(7));

        store.SavePendingInvitation(new PendingInvitation(7, "/share/b", FolderPermissions.Upload));
        store.SaveGuestGrant(new GuestFolderGrant("guest", "/share/b", FolderPermissions.Delete));

        Assert.Equal(new PendingInvitation(7, "/share/b", FolderPermissions.Upload), store.TryGetPendingInvitation(7));
        Assert.Equal(new GuestFolderGrant("guest", "/share/b", FolderPermissions.Delete), store.TryGetGuestGrant("guest"));
        // A key that was never saved gives null rather than an exception.
        Assert.Null(store.TryGetPendingInvitation(8));
        Assert.Null(store.TryGetGuestGrant("nobody"));
    }

    [Fact]
    public void SettingsFallBackToDefaultsAndKeepWhatIsSaved()
    {
        var store = new ClientSettingsStore();
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FolderConnect", "settings.json");
        // The corrupt file is written straight to the path the store reads, so Load has to give up
        // on it and return defaults; the test checks only ServerAddress against a fresh
        // ClientSettings.
        File.WriteAllText(path, "{ not json");
        Assert.Equal(new ClientSettings().ServerAddress, store.Load().ServerAddress);

        // One string, one bool and one double, so each kind of setting must come back unchanged
        // after Save and Load.
        store.Save(new ClientSettings { ServerAddress = "http://127.0.0.1:7180/", SignedOut = true, PaneSplitRatio = 0.4 });
        var loaded = store.Load();

        Assert.Equal(("http://127.0.0.1:7180/", true, 0.4), (loaded.ServerAddress, loaded.SignedOut, loaded.PaneSplitRatio));
    }

    [Fact]
    public void ServerCertificateIsPinnedOnFirstUse()
    {
        var store = new ClientSettingsStore();
        var first = NewPeerCertificate();
        var server = "https://127.0.0.1:7180/";

        // A certificate with no policy errors passes without being pinned: the next call accepts a
        // different certificate that has chain errors.
        Assert.True(ServerCertificateTrust.Validate(server, store, NewPeerCertificate(), SslPolicyErrors.None));
        // The first certificate with chain errors is accepted and pinned for this server address,
        // so the same one passes again on the next line.
        Assert.True(ServerCertificateTrust.Validate(server, store, first, SslPolicyErrors.RemoteCertificateChainErrors));
        Assert.True(ServerCertificateTrust.Validate(server, store, first, SslPolicyErrors.RemoteCertificateChainErrors));
        // A different certificate with chain errors is refused once the first one is pinned.
        Assert.False(ServerCertificateTrust.Validate(server, store, NewPeerCertificate(), SslPolicyErrors.RemoteCertificateChainErrors));
        // No certificate at all is refused, even when no policy errors are reported.
        Assert.False(ServerCertificateTrust.Validate(server, store, null, SslPolicyErrors.None));
    }

    [Fact]
    public void FileSizesUseBinaryUnits()
    {
        // Invariant culture makes the decimal separator a dot, so the expected strings hold on any
        // machine.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

        // Worked values: 1023 stays in bytes; 1536 = 1.5 × 1024; 3 << 19 = 1,572,864 = 1.5 ×
        // 1024²; 3L << 29 = 1,610,612,736 = 1.5 × 1024³.
        Assert.Equal(
            ["1023 B", "1.5 KB", "1.5 MB", "1.5 GB"],
            new[] { 1023L, 1536, 3 << 19, 3L << 29 }.Select(FileSizeFormatter.Format));
    }
}
