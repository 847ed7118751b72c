/*
 * A WPF control that lists one directory under a chosen root folder, with directories first and
 * then files, each group sorted by name ignoring case. SetRoot must be called before anything is
 * listed: it stores the root, resets navigation to the root itself and starts a recursive
 * FileSystemWatcher whose events trigger a debounced Refresh. Navigation keeps only a
 * '/'-separated path relative to the root. Selected files can be opened through the shell or
 * dragged out as a file drop. A dropped List<RemoteDragEntry> is passed on through
 * RemoteFilesDropped rather than copied here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DragEventArgs = System.Windows.DragEventArgs;
using FolderConnect.Client.Services;

namespace FolderConnect.Client;

/// <summary>
/// One listed entry, built from a FileSystemInfo. The icon and type label are looked up in
/// ShellIconCache on every read of those properties instead of being stored.
/// </summary>
public sealed class LocalEntryRow
{
    public string Name { get; }
    public bool IsDirectory { get; }
    public long Size { get; }
    public ImageSource? Icon => ShellIconCache.GetIcon(Name, IsDirectory);
    public string TypeLabel => ShellIconCache.GetTypeName(Name, IsDirectory);
    public string SizeLabel { get; }
    public string ModifiedLabel { get; }

    public LocalEntryRow(FileSystemInfo info)
    {
        Name = info.Name;
        IsDirectory = info is DirectoryInfo;
        // Directories get a size of 0, so size totals in the summary count only files.
        Size = info is FileInfo file ? file.Length : 0;
        SizeLabel = IsDirectory ? "" : FileSizeFormatter.Format(Size);
        // "g" is the culture's short date with short time.
        ModifiedLabel = info.LastWriteTime.ToString("g");
    }
}

public partial class LocalFolderBrowserControl : UserControl
{
    public event Action<IReadOnlyList<RemoteDragEntry>>? RemoteFilesDropped;
    public event Action? ChangeFolderRequested;

    private FileSystemWatcher? _watcher;
    private string _rootPath = "";
    private string _currentRelativePath = "";
    /// <summary>
    /// Restarted by each watcher event, so a burst of changes leads to one Refresh 500 ms after the
    /// last event.
    /// </summary>
    private readonly DispatcherTimer _debounce;
    private Point? _dragStartPoint;

    public LocalFolderBrowserControl()
    {
        InitializeComponent();
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _debounce.Tick += (_, _) =>
        {
            _debounce.Stop();
            Refresh();
        };
    }

    public string CurrentFullPath => Path.Combine(_rootPath, _currentRelativePath);

    /// <summary>
    /// Any earlier watcher is disposed first, so events from the old root no longer reach this
    /// control.
    /// </summary>
    public void SetRoot(string rootPath)
    {
        _rootPath = rootPath;
        _currentRelativePath = "";
        _watcher?.Dispose();
        _watcher = new FileSystemWatcher(rootPath)
        {
            IncludeSubdirectories = true,
            EnableRaisingEvents = true
        };
        _watcher.Changed += OnFileSystemEvent;
        _watcher.Created += OnFileSystemEvent;
        _watcher.Deleted += OnFileSystemEvent;
        _watcher.Renamed += OnFileSystemEvent;
        Refresh();
    }

    public void ClearRoot()
    {
        _watcher?.Dispose();
        _watcher = null;
        _rootPath = "";
        _currentRelativePath = "";
        EntriesList.ItemsSource = null;
        PathText.Text = "";
        StatusText.Text = "";
        SummaryText.Text = "";
        OverlayText.Text = "No folder selected";
        OverlayText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// FileSystemWatcher raises events off the UI thread, so the timer restart is marshalled onto
    /// the dispatcher.
    /// </summary>
    private void OnFileSystemEvent(object sender, FileSystemEventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            _debounce.Stop();
            _debounce.Start();
        });
    }

    /// <summary>
    /// Does nothing until a root is set, and again after ClearRoot. If listing throws, ItemsSource
    /// is left as it was, so the previous listing stays on screen and only the status line reports
    /// the error.
    /// </summary>
    private void Refresh()
    {
        if (string.IsNullOrEmpty(_rootPath)) return;
        PathText.Text = CurrentFullPath;
        // Up is disabled at the root, where the relative path is empty.
        UpButton.IsEnabled = !string.IsNullOrEmpty(_currentRelativePath);
        try
        {
            var dir = new DirectoryInfo(CurrentFullPath);
            var items = dir.EnumerateDirectories().Select(d => new LocalEntryRow(d))
                .Concat(dir.EnumerateFiles().Select(f => new LocalEntryRow(f)))
                .OrderByDescending(r => r.IsDirectory)
                .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            EntriesList.ItemsSource = items;
            // The text is always set, but it shows only when the list is empty.
            OverlayText.Text = "This folder is empty";
            OverlayText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // A listing error from an earlier refresh no longer holds.
            StatusText.Text = "";
            UpdateSummary();
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Could not list this folder: {ex.Message}";
        }
    }

    private void EntriesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateSummary();
    }

    /// <summary>
    /// With a selection the text reads like "2 of 5 selected · size". Otherwise it reads "1 item"
    /// or "N items" with the total size. Directories add 0 bytes to either sum.
    /// </summary>
    private void UpdateSummary()
    {
        var all = EntriesList.Items.Cast<LocalEntryRow>().ToList();
        var selected = EntriesList.SelectedItems.Cast<LocalEntryRow>().ToList();
        SummaryText.Text = selected.Count > 0
            ? $"{selected.Count} of {all.Count} selected · {FileSizeFormatter.Format(selected.Sum(r => r.Size))}"
            : $"{all.Count} item{(all.Count == 1 ? "" : "s")} · {FileSizeFormatter.Format(all.Sum(r => r.Size))}";
    }

    private void ChangeFolderButton_Click(object sender, RoutedEventArgs e) => ChangeFolderRequested?.Invoke();
    private void RefreshButton_Click(object sender, RoutedEventArgs e) => Refresh();

    private void UpButton_Click(object sender, RoutedEventArgs e)
    {
        // Drops the last segment of the relative path: "a/b" becomes "a", and "a", which has no
        // '/', becomes "" (the root).
        var index = _currentRelativePath.LastIndexOf('/');
        _currentRelativePath = index < 0 ? "" : _currentRelativePath[..index];
        Refresh();
    }

    private void OpenInExplorerButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_rootPath)) return;
        try
        {
            // The path is wrapped in quotes so that Explorer gets it as a single argument even
            // when it contains spaces.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{CurrentFullPath}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Could not open Explorer: {ex.Message}";
        }
    }

    private LocalEntryRow? GetSelectedEntry() => EntriesList.SelectedItem as LocalEntryRow;

    private void EntriesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var entry = GetSelectedEntry();
        if (entry is null) return;
        if (entry.IsDirectory)
        {
            // Segments are joined with '/'. Path.Combine in CurrentFullPath accepts this form on
            // Windows.
            _currentRelativePath = string.IsNullOrEmpty(_currentRelativePath)
                ? entry.Name
                : $"{_currentRelativePath}/{entry.Name}";
            Refresh();
        }
        else
        {
            OpenSelected(entry);
        }
    }

    private void OpenMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var entry = GetSelectedEntry();
        if (entry is not null) OpenSelected(entry);
    }

    private void OpenSelected(LocalEntryRow entry)
    {
        try
        {
            var fullPath = Path.Combine(CurrentFullPath, entry.Name);
            Process.Start(new ProcessStartInfo(fullPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Could not open '{entry.Name}': {ex.Message}";
        }
    }

    private void ShowInExplorerMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var entry = GetSelectedEntry();
        if (entry is null) return;
        try
        {
            var path = Path.Combine(CurrentFullPath, entry.Name);
            // /select makes Explorer open the parent folder with this entry highlighted.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Could not open Explorer: {ex.Message}";
        }
    }

    private void EntriesList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The position is relative to the window and is kept so PreviewMouseMove can measure how
        // far the pointer has moved.
        _dragStartPoint = e.GetPosition(null);
    }

    private void EntriesList_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragStartPoint is null || e.LeftButton != MouseButtonState.Pressed) return;
        var current = e.GetPosition(null);
        // The drag starts only when the pointer has moved past the system minimum drag distance on
        // at least one axis.
        if (Math.Abs(current.X - _dragStartPoint.Value.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(current.Y - _dragStartPoint.Value.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }
        // Cleared before the drag starts so that one press starts at most one drag. A new press
        // sets it again.
        _dragStartPoint = null;

        // Only files are offered in the drop. Selected directories are skipped, and if only
        // directories are selected no drag starts.
        var selected = EntriesList.SelectedItems.Cast<LocalEntryRow>().Where(r => !r.IsDirectory).ToList();
        if (selected.Count == 0) return;

        var paths = selected.Select(r => Path.Combine(CurrentFullPath, r.Name)).ToArray();
        var data = new DataObject(DataFormats.FileDrop, paths);
        DragDrop.DoDragDrop(EntriesList, data, DragDropEffects.Copy);
    }

    private void EntriesList_DragEnter(object sender, DragEventArgs e)
    {
        // Accepted only when a root is set and the payload holds a List<RemoteDragEntry>. Any
        // other data shows no drop hint.
        var accepts = !string.IsNullOrEmpty(_rootPath) && e.Data.GetDataPresent(typeof(List<RemoteDragEntry>));
        e.Effects = accepts ? DragDropEffects.Copy : DragDropEffects.None;
        if (accepts) UiAnimations.FadeIn(DropHintOverlay, 150);
        else UiAnimations.FadeOut(DropHintOverlay, 150);
        e.Handled = true;
    }

    private void EntriesList_DragLeave(object sender, DragEventArgs e)
    {
        UiAnimations.FadeOut(DropHintOverlay, 150);
    }

    private void EntriesList_Drop(object sender, DragEventArgs e)
    {
        UiAnimations.FadeOut(DropHintOverlay, 150);
        // Empty or missing lists are ignored. Otherwise the entries go to the RemoteFilesDropped
        // subscriber, which does the actual copy.
        if (e.Data.GetData(typeof(List<RemoteDragEntry>)) is List<RemoteDragEntry> entries && entries.Count > 0)
        {
            RemoteFilesDropped?.Invoke(entries);
        }
    }
}

/// <summary>
/// The payload format EntriesList_DragEnter and EntriesList_Drop look for: a drag source has to
/// place a List of these under that type.
/// </summary>
public sealed record RemoteDragEntry(string RemotePath, string Name, long Size);
