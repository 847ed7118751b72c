/*
 * Runs the client's main window, acting both as a host that shares a local folder and as a guest
 * that browses other machines' folders. The constructor restores the saved layout and, unless the
 * user signed out, calls StartAsync. StartAsync registers this device once, logs in, chooses a
 * shared folder, starts a P2P file server and connects a presence client whose events are passed
 * to the UI thread. As host, incoming requests appear as rows, and approving one registers a
 * session token with the P2P server and sends it back through the API. As guest, an approval opens
 * a P2PFileClient in its own tab. Later handlers use _api, _p2pServer and _myDeviceId with "!", so
 * they rely on StartAsync having succeeded; sign-out clears all of these.
 */
using System.Diagnostics;
using System.IO;
using FolderConnect.Client.Services;
using FolderConnect.Shared;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Win32;

namespace FolderConnect.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created anew on every StartAsync and set to null on sign-out; handlers dereference it with
    /// "!", so they assume a start has succeeded.
    /// </summary>
    private FolderConnectApiClient? _api;
    private PresenceClient? _presenceClient;
    private P2PFileServer? _p2pServer;
    /// <summary>
    /// Assigned only after a successful login, then passed as this device's identity when
    /// connecting to a host's P2P server.
    /// </summary>
    private string? _myDeviceId;
    /// <summary>
    /// The folder currently offered to guests. While it is null, no invitation is created, and
    /// sign-out resets it so the next start falls back to the default folder.
    /// </summary>
    private string? _selectedFolderPath;
    private readonly DeviceStore _deviceStore = new();
    private readonly ClientSettingsStore _settingsStore = new();
    private readonly ShareStore _shareStore = new();
    private readonly P2PCertificateStore _certificateStore = new();
    /// <summary>
    /// Keyed by guest device ID, so a guest has at most one chip; AddActiveConnection ignores
    /// repeat IDs.
    /// </summary>
    private readonly Dictionary<string, Border> _activeConnectionCards = new();
    /// <summary>
    /// Ties a remote host to its browser and tab. Record equality compares these members, and that
    /// comparison is what == and List.Remove use on sessions below.
    /// </summary>
    private sealed record RemoteSession(
        string HostDeviceId,
        FileBrowserControl Browser,
        Border Tab);
    /// <summary>
    /// Open tabs in the order they were opened; when the active tab closes, RemoveRemoteSession
    /// selects the last remaining one.
    /// </summary>
    private readonly List<RemoteSession> _sessions = new();
    /// <summary>
    /// The session whose browser is shown in SessionHost, and the download source for entries
    /// dropped onto the local pane.
    /// </summary>
    private RemoteSession? _activeSession;

    public MainWindow()
    {
        InitializeComponent();
        // Settings are read once here for startup; other handlers reload from the store before
        // saving so they write over the latest values on disk.
        var settings = _settingsStore.Load();
        ServerAddressText.Text = settings.ServerAddress;
        RestoreWindowLayout(settings);
        // The layout is saved only when the window closes, not as it changes.
        Closing += (_, _) => SaveWindowLayout();
        // Runs after InitializeComponent so the checkboxes exist; the method itself returns early
        // if it is reached during XAML setup.
        UpdatePermissionsSummary();
        // Remote entries dropped onto the local pane are downloaded by the active session into the
        // folder the local browser is showing; with no open tab the drop does nothing.
        LocalBrowser.RemoteFilesDropped += async entries =>
        {
            if (_activeSession is not null)
            {
                await _activeSession.Browser.DownloadEntriesAsync(entries, LocalBrowser.CurrentFullPath);
            }
        };
        LocalBrowser.ChangeFolderRequested += async () => await ChangeSharedFolderAsync();

        // A stored sign-out skips the automatic start; only SignInButton_Click clears the flag and
        // starts again.
        if (settings.SignedOut)
        {
            ShowSignedOutState();
            return;
        }

        // Discarded task: StartAsync catches its own exceptions and reports them in the login
        // panel.
        _ = StartAsync(new Uri(settings.ServerAddress));
    }

    /// <summary>
    /// Reuses the login layout, then hides its error text and buttons so only the signed-out
    /// panel's content remains.
    /// </summary>
    private void ShowSignedOutState()
    {
        ShowLoginState(status: null, error: null);
        SignedOutPanel.Visibility = Visibility.Visible;
        LoginErrorText.Visibility = Visibility.Collapsed;
        RetryButton.Visibility = Visibility.Collapsed;
        ChangeServerButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Clears the flag before starting, so the next app launch also starts automatically.
    /// </summary>
    private async void SignInButton_Click(object sender, RoutedEventArgs e)
    {
        var settings = _settingsStore.Load();
        settings.SignedOut = false;
        _settingsStore.Save(settings);
        await StartAsync(new Uri(settings.ServerAddress));
    }

    /// <summary>
    /// Maximized takes priority. A size is applied only when both width and height were saved, and
    /// a position only together with a size.
    /// </summary>
    private void RestoreWindowLayout(ClientSettings settings)
    {
        if (settings.WindowMaximized)
        {
            WindowState = WindowState.Maximized;
        }
        else if (settings.WindowWidth is { } width && settings.WindowHeight is { } height)
        {
            Width = width;
            Height = height;
            if (settings.WindowLeft is { } left && settings.WindowTop is { } top)
            {
                Left = left;
                Top = top;
                // Manual placement makes the window use the restored Left and Top.
                WindowStartupLocation = WindowStartupLocation.Manual;
            }
        }

        // Ratios outside the open range 0.1–0.9 are ignored and the XAML widths remain. For
        // example, 0.4 gives star widths 0.4* and 0.6*, a 40/60 split.
        if (settings.PaneSplitRatio is { } ratio && ratio > 0.1 && ratio < 0.9)
        {
            LeftPaneColumn.Width = new GridLength(ratio, GridUnitType.Star);
            RightPaneColumn.Width = new GridLength(1 - ratio, GridUnitType.Star);
        }
    }

    /// <summary>
    /// Bounds are saved only in the Normal state, so closing while maximized keeps the last
    /// restored size for the next launch.
    /// </summary>
    private void SaveWindowLayout()
    {
        var settings = _settingsStore.Load();
        settings.WindowMaximized = WindowState == WindowState.Maximized;
        if (WindowState == WindowState.Normal)
        {
            settings.WindowWidth = Width;
            settings.WindowHeight = Height;
            settings.WindowLeft = Left;
            settings.WindowTop = Top;
        }

        // Only the proportion between the two values matters: widths 300 and 500 store 0.375, and
        // 0.4 and 0.6 store 0.4. The sum check prevents dividing by zero.
        var left = LeftPaneColumn.Width.Value;
        var right = RightPaneColumn.Width.Value;
        if (left + right > 0)
        {
            settings.PaneSplitRatio = left / (left + right);
        }

        _settingsStore.Save(settings);
    }

    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        // The trimmed text must parse as an absolute URI. Otherwise the error is shown and the
        // connect panel stays open.
        if (!Uri.TryCreate(ServerAddressText.Text.Trim(), UriKind.Absolute, out var serverAddress))
        {
            ConnectErrorText.Text = "Enter a valid server URL, e.g. https://192.168.1.150:7180";
            ConnectErrorText.Visibility = Visibility.Visible;
            return;
        }

        var settings = _settingsStore.Load();
        // The address is saved in the Uri's own string form, and later starts rebuild it from that
        // string.
        settings.ServerAddress = serverAddress.ToString();
        _settingsStore.Save(settings);

        ConnectPanel.Visibility = Visibility.Collapsed;
        await StartAsync(serverAddress);
    }

    /// <summary>
    /// Also called by Retry, Sign in and Connect, so it has to tolerate a P2P server and presence
    /// client left over from an earlier attempt.
    /// </summary>
    private async Task StartAsync(Uri serverAddress)
    {
        ShowLoginState("Setting up this device...", error: null);
        _api = new FolderConnectApiClient(serverAddress, _settingsStore);

        try
        {
            // A stored credential is reused. Registration, under the machine name, happens only
            // when none is stored, and the returned ID and secret are saved before logging in.
            var credential = _deviceStore.TryLoad();
            if (credential is null)
            {
                var registration = await _api.RegisterAsync(Environment.MachineName);
                credential = new StoredCredential(registration.DeviceId, registration.Secret);
                _deviceStore.Save(credential);
            }

            var login = await _api.LoginAsync(credential.DeviceId, credential.Secret);
            // A null result means the stored credential was rejected. No new registration is
            // attempted; the user gets Retry and Change server instead.
            if (login is null)
            {
                ShowLoginState(status: null, error: "Login failed with the stored credential. The server may have lost this device's registration.");
                return;
            }

            // The token is set before any further API call, such as the invitation created below.
            _api.SetAccessToken(login.AccessToken);
            _myDeviceId = credential.DeviceId;
            DeviceIdText.Text = credential.DeviceId;
            ServerInfoMenuItem.Header = "Server: " + serverAddress.Host;
            ShowDashboard();

            // Runs only when no folder is chosen yet, as on first start or after sign-out, so a
            // retry keeps the user's folder. It creates Documents\FolderConnect if needed and
            // issues an invitation for it.
            if (_selectedFolderPath is null)
            {
                var defaultFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "FolderConnect");
                Directory.CreateDirectory(defaultFolder);
                _selectedFolderPath = defaultFolder;
                LocalBrowser.SetRoot(defaultFolder);
                await RefreshInvitationAsync();
            }

            // A retry after a failed hub connect replaces the server and presence client that the
            // failed attempt started, so those are stopped first.
            _p2pServer?.Stop();
            // The certificate is loaded from or created in the store; RespondAsync sends its
            // thumbprint to approved guests.
            _p2pServer = new P2PFileServer(_certificateStore.LoadOrCreate());
            // Guest connect and disconnect events update the chips, so they are invoked on the
            // dispatcher. FileOperationCompleted is not, because ReportFileActivity only queues a
            // background task.
            _p2pServer.GuestConnected += guestId => Dispatcher.Invoke(() => AddActiveConnection(guestId));
            _p2pServer.GuestDisconnected += guestId => Dispatcher.Invoke(() => RemoveActiveConnection(guestId));
            _p2pServer.FileOperationCompleted += (_, connectionId, operationType, fileName, bytes) =>
                ReportFileActivity(connectionId, operationType, fileName, bytes);
            _p2pServer.Start();
            // Public endpoint discovery against the server host's relay port is started and not
            // awaited.
            _ = _p2pServer.DiscoverPublicEndpointAsync(serverAddress.Host, P2PRelayDefaults.Port);

            // A presence client from an earlier attempt is disposed before being replaced.
            if (_presenceClient is not null)
                await _presenceClient.DisposeAsync();
            _presenceClient = new PresenceClient(serverAddress, login.AccessToken, _settingsStore);
            _presenceClient.ConnectionStateChanged += state => Dispatcher.Invoke(() => UpdateStatus(state));
            _presenceClient.ConnectionRequested += message => Dispatcher.Invoke(() => AddIncomingRequest(message));
            _presenceClient.ConnectionDecided += message => Dispatcher.Invoke(() => ShowConnectionDecision(message));
            // Not dispatched to the UI thread: HandleRelayRequested only starts a background task.
            // The server host is captured for the relay address.
            _presenceClient.RelaySessionRequested += message => HandleRelayRequested(message, serverAddress.Host);
            await _presenceClient.ConnectAsync();
            // Sets the pill to Online once ConnectAsync returns, whether or not a state event has
            // arrived.
            UpdateStatus(HubConnectionState.Connected);
        }
        catch (Exception ex)
        {
            // Failures from registration, login, folder creation, server start or hub connect all
            // end here. ShowLoginState also hides a dashboard that was already shown.
            ShowLoginState(status: null, error: $"Could not reach the FolderConnect server: {ex.Message}");
        }
    }

    private async void SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        // Only OK proceeds; Cancel or closing the dialog leaves everything running.
        if (MessageBox.Show(this,
            "Sign out of FolderConnect?\n\nPartners using your current ID and invitation code won't be able to reach this PC. When you sign in again you'll get a new ID.",
            "Sign out",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }

        if (_presenceClient is not null)
        {
            // Disposed first so no further requests or decisions arrive during teardown.
            await _presenceClient.DisposeAsync();
            _presenceClient = null;
        }

        // Iterates over a copy because RemoveRemoteSession, which is wired to each browser's
        // Disconnected event, removes entries from _sessions.
        foreach (var session in _sessions.ToList())
        {
            await session.Browser.DisconnectAsync();
        }

        _p2pServer?.Stop();
        _p2pServer = null;
        _api = null;
        _myDeviceId = null;
        _selectedFolderPath = null;
        // With the credential cleared, the next start registers a new device, which is why the
        // dialog warns of a new ID.
        _deviceStore.Clear();

        ActiveConnectionsPanel.Children.Clear();
        _activeConnectionCards.Clear();
        IncomingRequestsPanel.Children.Clear();
        UpdateIncomingRequestsBanner();

        ConnectStatusText.Visibility = Visibility.Collapsed;

        LocalBrowser.ClearRoot();
        InvitationCodeDisplay.Text = "…";
        InvitationCodeDisplay.Foreground = (System.Windows.Media.Brush)FindResource("MutedTextBrush");
        RegenerateButton.IsEnabled = false;
        CopyInviteButton.IsEnabled = false;
        InvitationExpiryText.Text = "";
        DeviceIdText.Text = "";

        var settings = _settingsStore.Load();
        // Persisted so the next launch opens in the signed-out state instead of starting
        // automatically.
        settings.SignedOut = true;
        _settingsStore.Save(settings);

        ShowSignedOutState();
    }

    private async void PickFolderButton_Click(object sender, RoutedEventArgs e)
    {
        await ChangeSharedFolderAsync();
    }

    /// <summary>
    /// Cancelling keeps the current folder and invitation. Choosing a folder issues a new
    /// invitation tied to it.
    /// </summary>
    private async Task ChangeSharedFolderAsync()
    {
        var dialog = new OpenFolderDialog { Title = "Choose a folder to share" };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        _selectedFolderPath = dialog.FolderName;
        LocalBrowser.SetRoot(_selectedFolderPath);
        await RefreshInvitationAsync();
    }

    private void OpenSharedFolderMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedFolderPath is null)
        {
            return;
        }

        try
        {
            // The path is quoted so folders with spaces reach Explorer as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{_selectedFolderPath}\"") { UseShellExecute = true });
        }
        catch
        {
            // Nothing useful to do if Explorer can't be launched.
        }
    }

    /// <summary>Pops a toolbar button's ContextMenu open anchored below its right edge.</summary>
    private void DropdownButton_Click(object sender, RoutedEventArgs e)
    {
        // Only acts for a Button that has a ContextMenu.
        if (sender is Button button && button.ContextMenu is { } menu)
        {
            menu.PlacementTarget = button;
            menu.Placement = PlacementMode.Custom;
            // x = button width − menu width aligns the right edges, and y = button height + 2
            // opens the menu 2 px below. For example, a 32-wide button and a 180-wide menu give x
            // = −148.
            menu.CustomPopupPlacementCallback = (popupSize, targetSize, _) => new[]
            {
                new CustomPopupPlacement(new Point(targetSize.Width - popupSize.Width, targetSize.Height + 2), PopupPrimaryAxis.Horizontal)
            };
            menu.IsOpen = true;
        }
    }

    private void CopyInviteButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Copies the displayed text as is, so before any invitation exists the code part reads
            // "…".
            Clipboard.SetText($"Connect to my shared folder on FolderConnect\nID: {DeviceIdText.Text}\nInvitation code: {InvitationCodeDisplay.Text}");
            // Uses the expiry line as confirmation; the next RefreshInvitationAsync overwrites it.
            InvitationExpiryText.Text = "Copied to clipboard";
        }
        catch
        {
            // Clipboard can fail if another process is holding it; ignore, it's best-effort.
        }
    }

    private async void RegenerateButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshInvitationAsync();
    }

    /// <summary>
    /// Each permission change issues a new invitation so the code carries the current permissions;
    /// with no folder chosen, only the summary changes.
    /// </summary>
    private async void PermissionCheck_Changed(object sender, RoutedEventArgs e)
    {
        UpdatePermissionsSummary();
        if (_selectedFolderPath is not null)
        {
            await RefreshInvitationAsync();
        }
    }

    /// <summary>Compact summary of the currently-checked permissions: shows up to two of the selected
    /// names, then "+N" for the rest.</summary>
    private void UpdatePermissionsSummary()
    {
        // Permission Changed events can fire while InitializeComponent is still creating controls,
        // before the named fields are assigned.
        if (PermissionsSummaryText is null || DeleteCheck is null)
        {
            return; // XAML hasn't finished initializing yet.
        }

        // Names are collected in this fixed order, with Open before Create, whatever order the
        // boxes were ticked in.
        var selected = new List<string>();
        if (ViewCheck.IsChecked) { selected.Add("View"); }
        if (DownloadCheck.IsChecked) { selected.Add("Download"); }
        if (UploadCheck.IsChecked) { selected.Add("Upload"); }
        if (OpenRemoteCheck.IsChecked) { selected.Add("Open"); }
        if (CreateFolderCheck.IsChecked) { selected.Add("Create"); }
        if (RenameCheck.IsChecked) { selected.Add("Rename"); }
        if (DeleteCheck.IsChecked) { selected.Add("Delete"); }

        // For example, View, Download, Upload and Delete give "Access: View, Download +2"; one or
        // two names are listed in full.
        PermissionsSummaryText.Text = selected.Count switch
        {
            0 => "Access: none",
            <= 2 => "Access: " + string.Join(", ", selected),
            _ => $"Access: {selected[0]}, {selected[1]} +{selected.Count - 2}"
        };
    }

    private async Task RefreshInvitationAsync()
    {
        InvitationErrorText.Visibility = Visibility.Collapsed;
        if (_selectedFolderPath is null)
        {
            return;
        }

        var permissions = GetSelectedPermissions();

        try
        {
            // The server returns the code, its ID and expiry for the checked permissions.
            var response = await _api!.CreateInvitationAsync(permissions);
            // Records which folder and permissions this invitation ID stands for, so
            // AddIncomingRequest can resolve a later request that names it.
            _shareStore.SavePendingInvitation(new PendingInvitation(response.InvitationId, _selectedFolderPath, permissions));

            InvitationCodeDisplay.Text = response.Code;
            InvitationCodeDisplay.Foreground = (System.Windows.Media.Brush)FindResource("TextBrush");
            // The expiry is shown in local time with the short "g" date-time format.
            InvitationExpiryText.Text = $"Valid until {response.ExpiresAt.LocalDateTime:g}";
            RegenerateButton.IsEnabled = true;
            CopyInviteButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            InvitationErrorText.Text = $"Could not create invitation: {ex.Message}";
            InvitationErrorText.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Each checked box ORs in its flag; with none checked the result is FolderPermissions.None.
    /// </summary>
    private FolderPermissions GetSelectedPermissions()
    {
        var permissions = FolderPermissions.None;
        if (ViewCheck.IsChecked) permissions |= FolderPermissions.View;
        if (DownloadCheck.IsChecked) permissions |= FolderPermissions.Download;
        if (UploadCheck.IsChecked) permissions |= FolderPermissions.Upload;
        if (CreateFolderCheck.IsChecked) permissions |= FolderPermissions.CreateFolder;
        if (RenameCheck.IsChecked) permissions |= FolderPermissions.Rename;
        if (DeleteCheck.IsChecked) permissions |= FolderPermissions.Delete;
        if (OpenRemoteCheck.IsChecked) permissions |= FolderPermissions.OpenRemote;
        return permissions;
    }

    private void AddIncomingRequest(ConnectionRequestedMessage message)
    {
        // Find the matching invitation (if any) to show the folder name and to register the session on approve.
        var pending = _shareStore.TryGetPendingInvitation(message.InvitationId);
        var folderPath = pending?.FolderPath ?? "(unknown folder)";
        // Trailing separators are trimmed so "C:\Share\" shows "Share"; a root such as "C:\" has
        // no file name, so the full path is shown.
        var folderName = !string.IsNullOrEmpty(folderPath)
            ? Path.GetFileName(folderPath.TrimEnd('\\', '/')) is { Length: > 0 } n ? n : folderPath
            : folderPath;

        var row = new Border
        {
            Padding = new Thickness(0, 3, 0, 3)
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new TextBlock
        {
            Text = "\uE716",
            FontFamily = (System.Windows.Media.FontFamily)FindResource("IconFont"),
            FontSize = 15,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(169, 116, 0)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        Grid.SetColumn(icon, 0);

        var messageText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = folderPath
        };
        // The permissions shown are those carried by the request message, not the local
        // invitation.
        messageText.Inlines.Add(new Run($"Device {message.GuestDeviceId}") { FontWeight = FontWeights.SemiBold });
        messageText.Inlines.Add(new Run($" wants to connect to “{folderName}”"));
        messageText.Inlines.Add(new Run($"  ·  {message.Permissions}") { Foreground = (System.Windows.Media.Brush)FindResource("MutedTextBrush") });
        Grid.SetColumn(messageText, 1);

        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(12, 0, 0, 0) };
        var acceptButton = new Button { Content = "Approve", Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 0, 6, 0), Style = (Style)FindResource("PrimaryButtonStyle") };
        var rejectButton = new Button { Content = "Reject", Padding = new Thickness(14, 4, 14, 4), Style = (Style)FindResource("SecondaryButtonStyle") };

        // Each button captures this row and invitation so the response removes the right row and
        // uses the right folder.
        acceptButton.Click += async (_, _) => await RespondAsync(message, approve: true, row, pending);
        rejectButton.Click += async (_, _) => await RespondAsync(message, approve: false, row, pending);

        buttons.Children.Add(acceptButton);
        buttons.Children.Add(rejectButton);
        Grid.SetColumn(buttons, 2);

        grid.Children.Add(icon);
        grid.Children.Add(messageText);
        grid.Children.Add(buttons);
        row.Child = grid;

        IncomingRequestsPanel.Children.Add(row);
        UpdateIncomingRequestsBanner();
        SystemSounds.Asterisk.Play();
    }

    /// <summary>The horizontal banner only takes up space while there's actually a pending request to show.</summary>
    private void UpdateIncomingRequestsBanner()
    {
        IncomingRequestsBanner.Visibility = IncomingRequestsPanel.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>A green chip (one per connected guest) with a per-guest disconnect button.</summary>
    private void AddActiveConnection(string guestDeviceId)
    {
        // A guest already shown keeps its existing chip.
        if (_activeConnectionCards.ContainsKey(guestDeviceId))
        {
            return;
        }

        var card = new Border
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 245, 236)),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(191, 227, 204)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(8, 1, 2, 1),
            Margin = new Thickness(6, 0, 0, 0),
            ToolTip = $"Device {guestDeviceId} is browsing your shared folder"
        };

        var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        stack.Children.Add(new System.Windows.Shapes.Ellipse { Width = 6, Height = 6, Fill = (System.Windows.Media.Brush)FindResource("SuccessBrush"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        stack.Children.Add(new TextBlock { Text = guestDeviceId, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });

        var disconnectButton = new Button { Tag = "\uE711", Style = (Style)FindResource("ToolButtonStyle"), Padding = new Thickness(4, 2, 4, 2), Margin = new Thickness(2, 0, 0, 0), ToolTip = "Disconnect this guest" };
        // Only asks the server to revoke the session; the chip disappears when GuestDisconnected
        // triggers RemoveActiveConnection.
        disconnectButton.Click += (_, _) => _p2pServer?.RevokeSession(guestDeviceId);
        stack.Children.Add(disconnectButton);

        card.Child = stack;
        _activeConnectionCards[guestDeviceId] = card;
        ActiveConnectionsPanel.Children.Add(card);
    }

    private void RemoveActiveConnection(string guestDeviceId)
    {
        // Removing an unknown ID does nothing.
        if (_activeConnectionCards.Remove(guestDeviceId, out var card))
        {
            ActiveConnectionsPanel.Children.Remove(card);
        }
    }

    private async Task RespondAsync(ConnectionRequestedMessage message, bool approve, Border card, PendingInvitation? pending)
    {
        try
        {
            // An approval without a matching invitation takes the else branch and is sent to the
            // server as approve: false.
            if (approve && pending is not null)
            {
                // Sixteen random bytes become a 32-character hex token. It is registered with the
                // local server before the response is sent, so the session exists by the time the
                // guest receives the token.
                var sessionToken = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
                _p2pServer!.RegisterSession(message.GuestDeviceId, new HostedShareSession(
                    sessionToken,
                    pending.FolderPath,
                    message.Permissions,
                    message.ConnectionRequestId));

                // The guest gets the local endpoints, the token to present, and the certificate
                // thumbprint to check the host against.
                await _api!.RespondToConnectionAsync(
                    message.ConnectionRequestId,
                    approve: true,
                    hostEndpoints: _p2pServer.GetLocalEndpointsString(),
                    sessionToken: sessionToken,
                    certificateThumbprint: _p2pServer.CertificateThumbprint);

                // The grant is stored only after the server accepted the approval.
                _shareStore.SaveGuestGrant(new GuestFolderGrant(message.GuestDeviceId, pending.FolderPath, message.Permissions));
            }
            else
            {
                await _api!.RespondToConnectionAsync(message.ConnectionRequestId, approve: false);
            }

            // The row is removed only on success; after an error it stays so the user can try
            // again.
            IncomingRequestsPanel.Children.Remove(card);
            UpdateIncomingRequestsBanner();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not respond to the request: {ex.Message}", "FolderConnect", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Host side of the relay fallback: the guest couldn't be reached directly, so the server
    /// asked us to initiate the connection toward its relay.</summary>
    private void HandleRelayRequested(RelaySessionRequestedMessage message, string serverHost)
    {
        // Runs on a background task with errors discarded, so a failed relay attempt produces no
        // message.
        _ = Task.Run(async () =>
        {
            try { await _p2pServer!.ConnectViaRelayAsync(serverHost, P2PRelayDefaults.Port, message.Token); }
            catch { }
        });
    }

    /// <summary>Reports a completed transfer/delete to the server's dashboard. Best-effort, never throws.</summary>
    private void ReportFileActivity(int connectionId, string operationType, string? fileName, long? bytes)
    {
        // Background task with all errors swallowed; _api is read when the task runs, not when the
        // event fires.
        _ = Task.Run(async () =>
        {
            try { await _api!.ReportFileActivityAsync(connectionId, operationType, fileName, bytes); }
            catch { /* dashboard bookkeeping only, never worth interrupting the user over */ }
        });
    }

    private async void RequestAccessButton_Click(object sender, RoutedEventArgs e)
    {
        // Spaces are removed from the ID, so "123 456 789" becomes "123456789"; the code is only
        // trimmed.
        var hostId = HostDeviceIdText.Text.Replace(" ", "").Trim();
        var invitationCode = InvitationCodeText.Text.Trim();
        if (hostId.Length == 0 || invitationCode.Length == 0)
        {
            SetConnectStatus("Enter your partner's ID and invitation code first.", isError: true);
            return;
        }

        SetConnectStatus("Requesting access...");
        try
        {
            // Only sends the request. The host's answer arrives later through ConnectionDecided
            // and ShowConnectionDecision.
            await _api!.RequestConnectionAsync(hostId, invitationCode);
            SetConnectStatus($"Request sent. Waiting for {hostId} to approve...");
        }
        catch (Exception ex)
        {
            SetConnectStatus($"Could not request access: {ex.Message}", isError: true);
        }
    }

    /// <summary>
    /// Error takes precedence over success; with neither, the muted brush is used. The tooltip
    /// repeats text that may be cut off.
    /// </summary>
    private void SetConnectStatus(string text, bool isError = false, bool isSuccess = false)
    {
        ConnectStatusText.Visibility = Visibility.Visible;
        ConnectStatusText.Text = text;
        ConnectStatusText.ToolTip = text;
        ConnectStatusText.Foreground = isError
            ? Brushes.Crimson
            : isSuccess
                ? (System.Windows.Media.Brush)FindResource("SuccessBrush")
                : (System.Windows.Media.Brush)FindResource("MutedTextBrush");
    }

    private async void ShowConnectionDecision(ConnectionDecidedMessage message)
    {
        if (!message.Approved)
        {
            SetConnectStatus($"{message.HostDeviceId} declined your request.", isError: true);
            return;
        }

        SetConnectStatus($"{message.HostDeviceId} approved. Connecting...");
        try
        {
            // An approval is taken to carry a session token. This device's ID and the request ID
            // are passed with the host's endpoints and thumbprint.
            var p2pClient = await P2PFileClient.ConnectAsync(
                message.HostEndpoints,
                message.CertificateThumbprint,
                _myDeviceId!,
                message.SessionToken!,
                _api!,
                message.ConnectionRequestId);

            // The tab is created only after the P2P connection opened, and the request fields are
            // then cleared for the next request.
            var browser = new FileBrowserControl();
            var session = AddRemoteSession(message.HostDeviceId, browser, message.Permissions);
            SetConnectStatus($"Connected to {message.HostDeviceId}", isSuccess: true);
            HostDeviceIdText.Text = "";
            InvitationCodeText.Text = "";

            // Ownership of p2pClient passes to the browser shown in the new tab.
            await session.Browser.ConnectAsync(p2pClient, message.HostDeviceId, message.Permissions);
        }
        catch (Exception ex)
        {
            SetConnectStatus($"Approved, but could not reach {message.HostDeviceId}: {ex.Message}", isError: true);
        }
    }

    /// <summary>Adds a tab for a remote machine, wires the browser's lifecycle into the tab bar and
    /// switches to it.</summary>
    private RemoteSession AddRemoteSession(string hostDeviceId, FileBrowserControl browser, FolderPermissions permissions)
    {
        // The 2 px bottom border becomes the accent underline when SelectRemoteSession marks this
        // tab as selected.
        var tab = new Border
        {
            Padding = new Thickness(10, 0, 4, 0),
            Margin = new Thickness(0, 0, 2, 0),
            BorderThickness = new Thickness(0, 0, 0, 2),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = $"{hostDeviceId}'s shared folder · {permissions}"
        };

        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        header.Children.Add(new TextBlock { Text = "\uE7F4", FontFamily = (System.Windows.Media.FontFamily)FindResource("IconFont"), FontSize = 13, Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) });
        header.Children.Add(new TextBlock { Text = hostDeviceId, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });

        var closeButton = new Button { Tag = "\uE711", Style = (Style)FindResource("ToolButtonStyle"), Padding = new Thickness(5, 3, 5, 3), Margin = new Thickness(6, 0, 0, 0), ToolTip = "Disconnect" };
        header.Children.Add(closeButton);
        tab.Child = header;

        var session = new RemoteSession(hostDeviceId, browser, tab);

        tab.MouseLeftButtonUp += (_, _) => SelectRemoteSession(session);
        // Closing only disconnects the browser; the tab itself is removed by the Disconnected
        // handler wired below.
        closeButton.Click += async (_, args) =>
        {
            args.Handled = true;
            await browser.DisconnectAsync();
        };

        // Each way a browser can end, from a close button, a sign-out or a drop on the remote
        // side, goes through this handler to remove the tab.
        browser.Disconnected += () => RemoveRemoteSession(session);

        _sessions.Add(session);
        SessionTabsPanel.Children.Add(tab);
        // A new session always becomes the active one.
        SelectRemoteSession(session);
        return session;
    }

    /// <summary>
    /// Null clears SessionHost and returns the pane to its empty state.
    /// </summary>
    private void SelectRemoteSession(RemoteSession? session)
    {
        _activeSession = session;
        SessionHost.Content = session?.Browser;

        foreach (var other in _sessions)
        {
            // Every tab is restyled, so exactly the chosen one, or none for null, looks selected.
            var selected = other == session;
            other.Tab.Background = selected ? Brushes.White : Brushes.Transparent;
            other.Tab.BorderBrush = selected
                ? (System.Windows.Media.Brush)FindResource("AccentBrush")
                : Brushes.Transparent;
        }

        // The strip switches back to the persistent title whenever there's no live connection,
        // either because there are no tabs yet or the last one was closed.
        var hasSessions = _sessions.Count > 0;
        RemoteTitle.Visibility = hasSessions ? Visibility.Collapsed : Visibility.Visible;
        RemoteEmptyState.Visibility = hasSessions ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RemoveRemoteSession(RemoteSession session)
    {
        _sessions.Remove(session);
        SessionTabsPanel.Children.Remove(session.Tab);
        SetConnectStatus($"Disconnected from {session.HostDeviceId}");

        // Closing the active tab selects the last remaining one, and closing another tab keeps the
        // current one; with none left, null shows the empty state.
        var next = _activeSession == session ? _sessions.LastOrDefault() : _activeSession;
        SelectRemoteSession(next);
    }

    private void UpdateStatus(HubConnectionState state)
    {
        // Only Connected counts as online. Reconnecting gets its own label, and every other state
        // reads Offline.
        var connected = state == HubConnectionState.Connected;
        StatusDot.Fill = connected ? (System.Windows.Media.Brush)FindResource("SuccessBrush") : System.Windows.Media.Brushes.Gray;
        StatusPill.Background = new System.Windows.Media.SolidColorBrush(
            connected ? System.Windows.Media.Color.FromRgb(230, 245, 236) : System.Windows.Media.Color.FromRgb(238, 241, 244));
        StatusText.Text = connected
            ? "Online"
            : state == HubConnectionState.Reconnecting ? "Reconnecting..." : "Offline";
    }

    /// <summary>
    /// A non-null status shows progress and hides the error controls; a null status shows the error
    /// with Retry and Change server.
    /// </summary>
    private void ShowLoginState(string? status, string? error)
    {
        LoginPanel.Visibility = Visibility.Visible;
        DashboardPanel.Visibility = Visibility.Collapsed;
        AppBarSessionArea.Visibility = Visibility.Collapsed;
        SignedOutPanel.Visibility = Visibility.Collapsed;

        if (status is not null)
        {
            LoginStatusText.Text = status;
            LoginStatusText.Visibility = Visibility.Visible;
            LoginProgress.Visibility = Visibility.Visible;
            LoginErrorText.Visibility = Visibility.Collapsed;
            RetryButton.Visibility = Visibility.Collapsed;
            ChangeServerButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            LoginStatusText.Visibility = Visibility.Collapsed;
            LoginProgress.Visibility = Visibility.Collapsed;
            LoginErrorText.Text = error;
            LoginErrorText.Visibility = Visibility.Visible;
            RetryButton.Visibility = Visibility.Visible;
            ChangeServerButton.Visibility = Visibility.Visible;
        }
    }

    private void ChangeServerButton_Click(object sender, RoutedEventArgs e)
    {
        // Fills in the saved address rather than whatever was last typed.
        ServerAddressText.Text = _settingsStore.Load().ServerAddress;
        LoginPanel.Visibility = Visibility.Collapsed;
        ConnectPanel.Visibility = Visibility.Visible;
    }

    private void ShowDashboard()
    {
        LoginPanel.Visibility = Visibility.Collapsed;
        DashboardPanel.Visibility = Visibility.Visible;
        AppBarSessionArea.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Retries with the saved address; StartAsync keeps the stored credential and any chosen
    /// folder.
    /// </summary>
    private async void RetryButton_Click(object sender, RoutedEventArgs e)
    {
        var settings = _settingsStore.Load();
        await StartAsync(new Uri(settings.ServerAddress));
    }
}
