/*
 * Shows and edits a folder shared by a remote host through a P2PFileClient, inside a WPF control.
 * ConnectAsync stores the client and permission flags, enables the matching buttons and menu
 * items, lists the root, and starts a five-second auto-refresh timer. Every listing goes through
 * RefreshAsync, which holds the current relative path and the last entry array; ApplySort turns
 * that array into rows for the list view. Uploads, downloads and opens all run through
 * RunBatchAsync, which moves one item at a time, reports progress through a shared total, and
 * refreshes afterwards. DisconnectAsync stops the timer, disposes the client and any edit
 * watchers, then raises Disconnected.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FolderConnect.Client.Services;
using FolderConnect.Shared;
using Microsoft.Win32;

namespace FolderConnect.Client;

/// <summary>
/// One row of the remote listing. The type name is looked up on each read, as LocalEntryRow does.
/// </summary>
public sealed class FileEntryRow
{
    /// <summary>
    /// Rows are rebuilt on every sort or refresh, so a row stays tied to one listing; ApplySort
    /// restores the selection by Name instead of by row identity.
    /// </summary>
    public P2PEntry Entry { get; }
    public string Name => Entry.Name;
    public string Type => ShellIconCache.GetTypeName(Entry.Name, Entry.IsDirectory);

    public FileEntryRow(P2PEntry entry)
    {
        Entry = entry;
    }
}

/// <summary>
/// The remote-folder browser shown while connected to a host. Talks to the host
/// directly over a P2P connection (<see cref="P2PFileClient"/>) - no central
/// server is involved in the file transfers themselves.
/// </summary>
public partial class FileBrowserControl : UserControl
{
    /// <summary>
    /// Raised once at the end of DisconnectAsync, after the client and watchers are disposed.
    /// </summary>
    public event Action? Disconnected;

    private P2PFileClient? _client;
    private FolderPermissions _permissions;
    /// <summary>
    /// Relative remote path with '/' separators and no leading slash; "" is the shared root, and
    /// "a/b" is shown as "/a/b".
    /// </summary>
    private string _currentPath = "";
    /// <summary>
    /// The last listing exactly as returned by the client; only the rows built from it are sorted.
    /// </summary>
    private P2PEntry[] _currentEntries = [];
    private readonly DispatcherTimer _autoRefreshTimer;
    private string _sortColumn = "Name";
    private bool _sortAscending = true;
    /// <summary>
    /// Set for the whole of a RunBatchAsync call so auto-refresh ticks skip listing mid-transfer.
    /// </summary>
    private bool _isTransferring;
    /// <summary>
    /// Guards RefreshAsync against overlapping listings.
    /// </summary>
    private bool _isRefreshing;
    /// <summary>
    /// Byte size of the item being transferred, used by ReportProgress as the denominator; never
    /// below 1.
    /// </summary>
    private long _transferTotal;
    /// <summary>
    /// Set on left-button down and cleared once a drag starts, so one press starts at most one
    /// drag.
    /// </summary>
    private Point? _dragStartPoint;
    /// <summary>
    /// Edit watchers for opened temp copies; they stay alive until DisconnectAsync disposes them.
    /// </summary>
    private readonly List<FileSystemWatcher> _activeWatchers = [];

    public FileBrowserControl()
    {
        InitializeComponent();

        _autoRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // Each tick checks for itself whether a listing may run, so the timer never has to be
        // paused around transfers or manual refreshes.
        _autoRefreshTimer.Tick += async (_, _) => await AutoRefreshTickAsync();
    }

    public async Task ConnectAsync(P2PFileClient client, string hostDeviceId, FolderPermissions permissions)
    {
        _client = client;
        _permissions = permissions;
        _currentPath = "";

        UploadButton.IsEnabled = permissions.HasFlag(FolderPermissions.Upload);
        DownloadButton.IsEnabled = permissions.HasFlag(FolderPermissions.Download);
        OpenButton.IsEnabled = permissions.HasFlag(FolderPermissions.OpenRemote);
        NewFolderButton.IsEnabled = permissions.HasFlag(FolderPermissions.CreateFolder);
        RenameButton.IsEnabled = permissions.HasFlag(FolderPermissions.Rename);
        DeleteButton.IsEnabled = permissions.HasFlag(FolderPermissions.Delete);

        // Keep the right-click menu in line with what the host actually allows,
        // so e.g. there's never an enabled "Delete" the host would just refuse.
        var menu = ((ContextMenu)Resources["EntryContextMenu"]).Items.OfType<MenuItem>().ToDictionary(m => (string)m.Tag);
        menu["Open"].IsEnabled = OpenButton.IsEnabled;
        menu["Download"].IsEnabled = DownloadButton.IsEnabled;
        menu["Rename"].IsEnabled = RenameButton.IsEnabled;
        menu["Delete"].IsEnabled = DeleteButton.IsEnabled;

        StatusText.Text = $"Access: {permissions}";
        OverlayText.Text = "Loading the shared folder...";
        OverlayText.Visibility = Visibility.Visible;

        // The forced refresh rebuilds the rows even when the host returns the same entries, and it
        // runs before the timer starts, so the first listing never competes with a tick.
        await RefreshAsync(force: true);
        _autoRefreshTimer.Start();
    }

    public async Task DisconnectAsync()
    {
        // Stopping the timer first keeps a tick from listing through a client that is being
        // disposed.
        _autoRefreshTimer.Stop();
        if (_client is not null)
        {
            await _client.DisposeAsync();
            _client = null;
        }
        foreach (var watcher in _activeWatchers)
            watcher.Dispose();
        _activeWatchers.Clear();

        Disconnected?.Invoke();
    }

    private async Task AutoRefreshTickAsync()
    {
        // A tick is skipped while the box is unchecked, a batch is running, or a listing is in
        // flight; it is not retried until the next tick five seconds later.
        if (AutoRefreshCheck.IsChecked != true || _isTransferring || _isRefreshing)
            return;
        await RefreshAsync(force: false);
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) =>
        await RefreshAsync(force: true);

    private async Task RefreshAsync(bool force = false)
    {
        // A call made while another listing is in flight returns at once; it is not queued. A path
        // changed meanwhile is listed when the one in flight ends, below.
        if (_isRefreshing || _client is null)
            return;
        _isRefreshing = true;
        // The path is captured so the check after the finally block can tell whether navigation
        // happened while the listing was awaited.
        var listedPath = _currentPath;

        PathText.Text = "/" + _currentPath;
        UpButton.IsEnabled = !string.IsNullOrEmpty(_currentPath);

        try
        {
            var entries = await _client.ListDirectoryAsync(_currentPath);
            // Without force, rows are rebuilt only when SequenceEqual, using P2PEntry's own
            // Equals, finds a difference, so an unchanged auto-refresh leaves the list and
            // selection untouched.
            if (force || !entries.SequenceEqual(_currentEntries))
            {
                _currentEntries = entries;
                ApplySort();
            }

            OverlayText.Text = "This folder is empty";
            // The overlay text is always reset here, replacing the "Loading" text set by
            // ConnectAsync, but it is visible only when the listing is empty.
            OverlayText.Visibility = _currentEntries.Length == 0 ? Visibility.Visible : Visibility.Hidden;
            UpdateSummary();
        }
        catch (Exception ex)
        {
            // A failed listing leaves the previous rows and _currentEntries as they were; only the
            // status line changes.
            StatusText.Text = "Could not list this folder: " + ex.Message;
        }
        finally
        {
            _isRefreshing = false;
        }
        // For example, listing "" while a double-click moves to "docs" makes this call list "docs"
        // as soon as the first listing finishes.
        if (listedPath != _currentPath)
            await RefreshAsync(force: true);
    }

    private void ApplySort()
    {
        // Track selected rows by name so sorting/refreshing doesn't lose the selection.
        var selectedNames = GetSelectedEntries().Select(r => r.Name).ToHashSet();

        var sorted = _currentEntries.OrderByDescending(e => e.IsDirectory); // folders always list first
        // Column header text picks the key; any text other than "Size", "Changed" or "Type" sorts
        // by name. For example, a folder "A" with files "b.txt" and "a.txt", sorted by name
        // ascending, gives A, a.txt, b.txt, and descending keeps A first and gives A, b.txt,
        // a.txt.
        var ordered = _sortColumn switch
        {
            "Size" => _sortAscending ? sorted.ThenBy(e => e.Size) : sorted.ThenByDescending(e => e.Size),
            "Changed" => _sortAscending ? sorted.ThenBy(e => e.ModifiedAt) : sorted.ThenByDescending(e => e.ModifiedAt),
            "Type" => _sortAscending ? sorted.ThenBy(e => Path.GetExtension(e.Name), StringComparer.OrdinalIgnoreCase) : sorted.ThenByDescending(e => Path.GetExtension(e.Name), StringComparer.OrdinalIgnoreCase),
            _ => _sortAscending ? sorted.ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase) : sorted.ThenByDescending(e => e.Name, StringComparer.OrdinalIgnoreCase),
        };

        var rows = ordered.Select(e => new FileEntryRow(e)).ToList();
        EntriesList.ItemsSource = rows;

        // Each add raises SelectionChanged, so the summary is recomputed as the selection is put
        // back.
        foreach (var row in rows.Where(r => selectedNames.Contains(r.Name)))
            EntriesList.SelectedItems.Add(row);
    }

    private void EntriesList_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        UpdateSummary();

    private void UpdateSummary()
    {
        var selected = GetSelectedEntries();
        // With a selection, the size is the sum over the selected rows, folders' Size included;
        // with none, it sums files only. Three entries give "3 items", one gives "1 item".
        SummaryText.Text = selected.Count > 0
            ? $"{selected.Count} of {_currentEntries.Length} selected · {FileSizeFormatter.Format(selected.Sum(r => r.Entry.Size))}"
            : $"{_currentEntries.Length} item{(_currentEntries.Length == 1 ? "" : "s")} · {FileSizeFormatter.Format(_currentEntries.Where(e => !e.IsDirectory).Sum(e => e.Size))}";
    }

    private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not GridViewColumnHeader header ||
            header.Column?.Header is not string column || string.IsNullOrEmpty(column))
            return;

        // Clicking the active column flips the direction; a new column always starts ascending.
        if (_sortColumn == column)
            _sortAscending = !_sortAscending;
        else
        {
            _sortColumn = column;
            _sortAscending = true;
        }
        ApplySort();
    }

    // Right-clicking a row should also select it (matching normal file-listing
    // behavior) so the context menu acts on what was right-clicked.
    private void Row_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // PreviewMouseRightButtonDown runs before the context menu opens, so the menu acts on a
        // row that is already selected.
        if (sender is ListViewItem lvi)
            lvi.IsSelected = true;
    }

    #region Drag & drop

    private void EntriesList_DragEnter(object sender, DragEventArgs e)
    {
        // Only file drops are accepted, and only with Upload permission; Copy is the only effect
        // offered.
        var canAccept = _permissions.HasFlag(FolderPermissions.Upload) && e.Data.GetDataPresent(DataFormats.FileDrop);
        e.Effects = canAccept ? DragDropEffects.Copy : DragDropEffects.None;
        if (canAccept)
            UiAnimations.FadeIn(DropHintOverlay, durationMs: 150);
        else
            UiAnimations.FadeOut(DropHintOverlay, durationMs: 150);
        // Marking the event handled keeps the effect chosen here from being overridden further
        // along the route.
        e.Handled = true;
    }

    private void EntriesList_DragLeave(object sender, DragEventArgs e) =>
        UiAnimations.FadeOut(DropHintOverlay, durationMs: 150);

    private async void EntriesList_Drop(object sender, DragEventArgs e)
    {
        UiAnimations.FadeOut(DropHintOverlay, durationMs: 150);

        if (!_permissions.HasFlag(FolderPermissions.Upload) || !e.Data.GetDataPresent(DataFormats.FileDrop))
            return;

        // Dropped folders are left out because File.Exists is false for directories, so only
        // top-level files are uploaded.
        var localPaths = ((string[])e.Data.GetData(DataFormats.FileDrop)).Where(File.Exists).ToList();
        await UploadLocalFilesAsync(localPaths);
    }

    private void EntriesList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
        _dragStartPoint = e.GetPosition(null);

    private void EntriesList_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragStartPoint is null || e.LeftButton != MouseButtonState.Pressed || !_permissions.HasFlag(FolderPermissions.Download))
            return;

        var position = e.GetPosition(null);
        // The pointer must pass the system drag threshold on at least one axis before a drag
        // starts; smaller moves stay ordinary clicks.
        if (Math.Abs(position.X - _dragStartPoint.Value.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(position.Y - _dragStartPoint.Value.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        _dragStartPoint = null;

        // Folders are left out of a drag, matching the download button.
        var selected = GetSelectedEntries().Where(r => !r.Entry.IsDirectory).ToList();
        if (selected.Count == 0)
            return;

        var dragEntries = selected.Select(r => new RemoteDragEntry(
            CombinePath(_currentPath, r.Name), r.Name, r.Entry.Size)).ToList();

        // The list is stored under a format named for its own type, so only a drop target that
        // asks for that format can read it.
        var data = new DataObject(typeof(List<RemoteDragEntry>), dragEntries);
        DragDrop.DoDragDrop(EntriesList, data, DragDropEffects.Copy);
    }

    /// <summary>Downloads the given remote files into a local folder, after confirming any overwrites.</summary>
    public async Task DownloadEntriesAsync(IReadOnlyList<RemoteDragEntry> entries, string destinationFolder)
    {
        // Collisions are checked against the local folder before anything transfers; if the user
        // declines, nothing is downloaded.
        var collisions = entries.Where(entry => File.Exists(Path.Combine(destinationFolder, entry.Name))).Select(entry => entry.Name).ToList();
        if (!OverwriteConfirmation.Confirm(Window.GetWindow(this), collisions))
            return;

        // LocalPathFor runs inside each item's delegate, so a bad name throws when that item's
        // turn comes; RunBatchAsync then reports it and stops the rest of the batch.
        var items = entries.Select(entry => (entry.Name, entry.Size, (Func<Task>)(() => _client!.DownloadFileAsync(entry.RemotePath, LocalPathFor(destinationFolder, entry.Name), new Progress<long>(ReportProgress)))))
            .ToList();
        await RunBatchAsync(items, "Downloading");
    }

    /// <summary>
    /// Remote paths always use '/', whatever the local separator; a base of "" gives the name
    /// alone.
    /// </summary>
    private static string CombinePath(string basePath, string name) =>
        string.IsNullOrEmpty(basePath) ? name : $"{basePath}/{name}";

    /// <summary>Resolves a remote entry name to a file placed directly inside the given local folder.</summary>
    private static string LocalPathFor(string folder, string name)
    {
        // For folder "C:\Dl\" and name "report.pdf": the base is "C:\Dl", the full path
        // "C:\Dl\report.pdf", its parent "C:\Dl", so it is returned. The name "..\x" resolves to
        // "C:\x" and "sub\x" to a parent of "C:\Dl\sub"; both throw.
        var basePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        var fullPath = Path.GetFullPath(Path.Combine(basePath, name));
        var parent = Path.GetDirectoryName(fullPath);
        if (parent is null || !string.Equals(Path.TrimEndingDirectorySeparator(parent), basePath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"'{name}' is not a valid file name.");
        return fullPath;
    }

    #endregion

    #region Toolbar & context-menu actions

    private List<FileEntryRow> GetSelectedEntries() =>
        EntriesList.SelectedItems.Cast<FileEntryRow>().ToList();

    private FileEntryRow? GetSelectedEntry() =>
        GetSelectedEntries() is [var single] ? single : null;

    private async void EntriesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // SelectedItem is the first selected row; with several rows selected, only that one is
        // opened or entered.
        if (EntriesList.SelectedItem is not FileEntryRow selected)
            return;

        if (selected.Entry.IsDirectory)
        {
            _currentPath = CombinePath(_currentPath, selected.Name);
            // The earlier path is not kept anywhere, so going back is done with the Up button,
            // which strips the last segment.
            await RefreshAsync(force: true);
        }
        else if (OpenButton.IsEnabled)
        {
            await OpenEntryAsync(selected);
        }
    }

    private async void UpButton_Click(object sender, RoutedEventArgs e)
    {
        var lastSlash = _currentPath.LastIndexOf('/');
        // For example, "a/b/c" becomes "a/b" and "a" becomes the root "".
        _currentPath = lastSlash < 0 ? "" : _currentPath[..lastSlash];
        await RefreshAsync(force: true);
    }

    private async void NewFolderButton_Click(object sender, RoutedEventArgs e)
    {
        var name = PromptForText("New Folder", "Folder name:");
        // The name is sent as typed, joined to the current path; any checks on the name are left
        // to the client and host.
        if (string.IsNullOrWhiteSpace(name))
            return;
        try
        {
            await _client!.CreateFolderAsync(CombinePath(_currentPath, name));
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not create the folder: " + ex.Message;
        }
    }

    private async void UploadButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Choose file(s) to upload", Multiselect = true };
        if (dialog.ShowDialog() != true)
            return;

        await UploadLocalFilesAsync(dialog.FileNames);
    }

    private async Task UploadLocalFilesAsync(IReadOnlyList<string> localPaths)
    {
        // Names are matched case-insensitively against the last listing, not a fresh one, to
        // decide which uploads would overwrite.
        var collisions = localPaths.Select(Path.GetFileName)
            .Where(name => _currentEntries.Any(existing => existing.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            .Select(name => name!)
            .ToList();
        if (!OverwriteConfirmation.Confirm(Window.GetWindow(this), collisions))
            return;

        var items = localPaths.Select(localPath =>
        {
            var remotePath = CombinePath(_currentPath, Path.GetFileName(localPath));
            // The file length is read while the list is built, before any transfer begins, and
            // becomes that item's progress total.
            return (Path.GetFileName(localPath)!, new FileInfo(localPath).Length,
                (Func<Task>)(() => _client!.UploadFileAsync(remotePath, localPath, new Progress<long>(ReportProgress))));
        }).ToList();
        await RunBatchAsync(items, "Uploading");
    }

    private async void DownloadButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = GetSelectedEntries().Where(r => !r.Entry.IsDirectory).ToList();
        if (selected.Count == 0)
        {
            StatusText.Text = "Select one or more files to download first.";
            return;
        }

        // A single file gets a Save As dialog, so it may be saved under any name; several files go
        // to one folder under their remote names, through DownloadEntriesAsync and its overwrite
        // check.
        if (selected is [var single])
        {
            var saveDialog = new SaveFileDialog { Title = "Save as", FileName = single.Name };
            if (saveDialog.ShowDialog() != true)
                return;

            var remotePath = CombinePath(_currentPath, single.Name);
            await RunBatchAsync([(single.Name, single.Entry.Size, () => _client!.DownloadFileAsync(remotePath, saveDialog.FileName, new Progress<long>(ReportProgress)))], "Downloading");
        }
        else
        {
            var folderDialog = new OpenFolderDialog { Title = $"Choose a folder to save {selected.Count} files to" };
            if (folderDialog.ShowDialog() != true)
                return;

            var entries = selected.Select(f => new RemoteDragEntry(CombinePath(_currentPath, f.Name), f.Name, f.Entry.Size)).ToList();
            await DownloadEntriesAsync(entries, folderDialog.FolderName);
        }
    }

    /// <summary>
    /// "Open" - downloads the file to a temp folder and opens it with whatever app the
    /// local OS is associated with for that file type, instead of asking a destination.
    /// If the opened file is editable (per this connection's permissions) and the local
    /// app later saves changes to it, offers to push those changes back to the host.
    /// </summary>
    private async void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = GetSelectedEntry();
        if (selected is null || selected.Entry.IsDirectory)
        {
            StatusText.Text = "Select a file to open first.";
            return;
        }

        await OpenEntryAsync(selected);
    }

    private async Task OpenEntryAsync(FileEntryRow selected)
    {
        // A new GUID folder per open keeps two opened files with the same name apart and gives the
        // watcher one file to watch.
        var tempDir = Path.Combine(Path.GetTempPath(), "FolderConnect", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        string tempPath;
        try
        {
            // The name is checked before anything downloads, so a name that would leave the temp
            // folder fails here without any transfer.
            tempPath = LocalPathFor(tempDir, selected.Name);
        }
        catch (InvalidDataException ex)
        {
            StatusText.Text = "Could not open it locally: " + ex.Message;
            return;
        }
        var remotePath = CombinePath(_currentPath, selected.Name);

        // RunBatchAsync reports a failed download itself, so the flag only keeps a partial or
        // missing file from being opened.
        var downloaded = false;
        await RunBatchAsync([(selected.Name, selected.Entry.Size, async () =>
        {
            await _client!.DownloadFileAsync(remotePath, tempPath, new Progress<long>(ReportProgress));
            downloaded = true;
        })], "Downloading");
        if (!downloaded)
            return;

        try
        {
            // UseShellExecute makes the shell choose the application from the file's extension.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempPath) { UseShellExecute = true });
            WatchForEditsAndOfferToSyncBack(tempPath, remotePath);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Downloaded, but could not open it locally: " + ex.Message;
        }
    }

    /// <summary>
    /// Watches the temp copy for local edits (size or last-modified changes). After a
    /// short debounce, if the user confirms, uploads the changed temp file back over
    /// the host's original path. Only set up when the host granted Write access.
    /// </summary>
    private void WatchForEditsAndOfferToSyncBack(string tempPath, string remotePath)
    {
        // Edits are synced back only when the Upload flag is granted; without it the temp copy is
        // opened and never watched.
        if (!_permissions.HasFlag(FolderPermissions.Upload))
            return;

        var directory = Path.GetDirectoryName(tempPath)!;
        var fileName = Path.GetFileName(tempPath);

        var watcher = new FileSystemWatcher(directory, fileName)
        {
            NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite
        };
        _activeWatchers.Add(watcher);

        var debounce = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // FileSystemWatcher raises Changed off the UI thread, so the restart is marshalled to the
        // dispatcher; each change restarts the one-second timer, so a burst of writes gives one
        // prompt about a second after the last.
        watcher.Changed += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            debounce.Stop();
            debounce.Start();
        });

        debounce.Tick += async (_, _) =>
        {
            // The timer is stopped before the prompt because the dispatcher keeps ticking timers
            // while the message box is open, which would show the question again.
            debounce.Stop();

            var answer = MessageBox.Show(
                Window.GetWindow(this),
                $"'{fileName}' was changed locally. Upload the changes back to the host?",
                "FolderConnect",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (answer != MessageBoxResult.Yes)
                return;

            try
            {
                StatusText.Text = $"Uploading your changes to '{fileName}'...";
                // The upload goes straight to the client, outside RunBatchAsync: there is no
                // progress bar, and _isTransferring stays false, so auto-refresh can run
                // meanwhile.
                await _client!.UploadFileAsync(remotePath, tempPath);
                StatusText.Text = "Uploaded your changes back to the host.";
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                StatusText.Text = "Could not upload your changes: " + ex.Message;
            }
        };

        // Events are enabled only after both handlers are attached, so no early change is missed.
        watcher.EnableRaisingEvents = true;
    }

    private async void RenameButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = GetSelectedEntry();
        if (selected is null)
        {
            StatusText.Text = "Select an item to rename first.";
            return;
        }

        var newName = PromptForText("Rename", "New name:", defaultValue: selected.Name);
        if (string.IsNullOrWhiteSpace(newName) || newName == selected.Name)
            return;

        try
        {
            // The new name goes as a bare name alongside the old full path, so a rename keeps the
            // item in the current folder as far as this call shows.
            await _client!.RenameAsync(CombinePath(_currentPath, selected.Name), newName);
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not rename: " + ex.Message;
        }
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = GetSelectedEntries();
        if (selected.Count == 0)
        {
            StatusText.Text = "Select one or more items to delete first.";
            return;
        }

        // The count is taken before deleting, so the confirmation and the final message refer to
        // the same set of rows.
        var message = selected.Count == 1
            ? $"Delete '{selected[0].Name}'? This cannot be undone."
            : $"Delete these {selected.Count} items? This cannot be undone.";

        if (MessageBox.Show(Window.GetWindow(this), message, "FolderConnect", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // Stops at the first failure so a partial deletion is visible rather than hidden,
        // and refreshes either way so the list reflects whatever did succeed.
        foreach (var entry in selected)
        {
            try
            {
                await _client!.DeleteAsync(CombinePath(_currentPath, entry.Name));
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Could not delete '{entry.Name}': " + ex.Message;
                await RefreshAsync();
                return;
            }
        }

        StatusText.Text = selected.Count == 1 ? "Deleted." : $"Deleted {selected.Count} item(s).";
        await RefreshAsync();
    }

    #endregion

    /// <summary>
    /// Items run strictly one after another, and the first failure ends the batch with its message
    /// in the status line; items after it are not attempted.
    /// </summary>
    private async Task RunBatchAsync(IReadOnlyList<(string Name, long Size, Func<Task> Transfer)> items, string verb)
    {
        // An empty batch returns before touching any state, so it does not refresh.
        if (items.Count == 0)
            return;

        _isTransferring = true;
        TransferProgress.Visibility = Visibility.Visible;
        try
        {
            for (var i = 0; i < items.Count; i++)
            {
                var (name, size, transfer) = items[i];
                // An empty file would divide by zero in ReportProgress, so its total is raised to
                // 1.
                _transferTotal = Math.Max(size, 1);
                TransferProgress.Value = 0;
                StatusText.Text = items.Count == 1 ? $"{verb} {name}..." : $"{verb} {i + 1} of {items.Count}: {name}...";

                try
                {
                    await transfer();
                }
                catch (Exception ex)
                {
                    StatusText.Text = $"{verb} failed on '{name}': {ex.Message}";
                    // This return still runs the finally block, so the progress bar is hidden and
                    // the list refreshed after a failure too.
                    return;
                }
            }

            StatusText.Text = items.Count == 1 ? "Done." : $"{verb} complete: {items.Count} item(s).";
        }
        finally
        {
            // The flag is cleared before the refresh, so RefreshAsync and later timer ticks are
            // not blocked by it.
            _isTransferring = false;
            TransferProgress.Visibility = Visibility.Hidden;
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Dispatcher.Invoke runs the update on the UI thread whichever thread the report arrives on.
    /// For example, 512 of 2048 bytes gives 25, and the value is capped at 100.
    /// </summary>
    private void ReportProgress(long transferred) =>
        Dispatcher.Invoke(() =>
            TransferProgress.Value = Math.Min(100, transferred * 100d / _transferTotal));

    /// <summary>
    /// Single-line input prompt.
    /// </summary>
    private string? PromptForText(string title, string label, string defaultValue = "")
    {
        // The dialog is built in code and shown modally over the window that holds this control.
        var prompt = new Window
        {
            Title = title,
            Width = 360,
            Height = 150,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this),
            ResizeMode = ResizeMode.NoResize
        };

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 8) });

        var textBox = new TextBox { Text = defaultValue };
        panel.Children.Add(textBox);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        // IsDefault lets Enter press OK, and IsCancel lets Escape close the dialog.
        var ok = new Button { Content = "OK", Width = 70, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        var cancel = new Button { Content = "Cancel", Width = 70, IsCancel = true };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);

        prompt.Content = panel;
        var result = false;
        // Only OK sets the result, so Cancel, Escape or closing the window all return null.
        ok.Click += (_, _) => { result = true; prompt.DialogResult = true; };

        prompt.ShowDialog();
        return result ? textBox.Text : null;
    }
}
