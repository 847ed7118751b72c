/*
 * Asks the user whether to overwrite files that already exist at a copy destination, using a modal
 * Yes/No warning box owned by the given window. The prompt is skipped entirely when nothing
 * conflicts.
 */
using System.Windows;

namespace FolderConnect.Client.Services;

public static class OverwriteConfirmation
{
    // Returns true when there are no conflicts, or when the user confirms overwriting them.
    public static bool Confirm(Window owner, IReadOnlyList<string> conflictingNames)
    {
        if (conflictingNames.Count == 0)
        {
            return true;
        }

        string message;
        if (conflictingNames.Count == 1)
        {
            message = $"'{conflictingNames[0]}' already exists at the destination. Overwrite it?";
        }
        else
        {
            var preview = string.Join(", ", conflictingNames.Take(5));
            // The message lists at most five names; with seven conflicts it shows the first five
            // followed by ", and 2 more".
            var more = conflictingNames.Count > 5 ? $", and {conflictingNames.Count - 5} more" : "";
            message = $"{conflictingNames.Count} files already exist at the destination ({preview}{more}). Overwrite them?";
        }

        return MessageBox.Show(owner, message, "FolderConnect", MessageBoxButton.YesNo, MessageBoxImage.Warning)
               == MessageBoxResult.Yes;
    }
}
