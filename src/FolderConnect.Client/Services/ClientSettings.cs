/*
 * Keeps the client's saved preferences as one JSON file named settings.json in a FolderConnect
 * folder under the user's local application data: the sign-out flag, server address, optional
 * per-host certificate thumbprints, window placement and pane ratio. ClientSettingsStore creates
 * that folder when it is constructed. Load returns a fresh default object when the file is absent,
 * is not valid JSON, or holds the JSON null, and Save rewrites the whole file from the given
 * object.
 */
using System.IO;
using System.Text.Json;

namespace FolderConnect.Client.Services;

public sealed class ClientSettings
{
    public bool SignedOut { get; set; }

    public string ServerAddress { get; set; } = "https://api.shareserver.example";

    // Optional per-server certificate pinning: host -> expected certificate thumbprint.
    public Dictionary<string, string> TrustedServerCertThumbprints { get; set; } = new();

    // Window / layout state, persisted between launches.
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public bool WindowMaximized { get; set; }

    // Pane width ratio of the file browser.
    public double? PaneSplitRatio { get; set; }
}

public sealed class ClientSettingsStore
{
    private readonly string _path;

    public ClientSettingsStore()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FolderConnect");
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, "settings.json");
    }

    public ClientSettings Load()
    {
        if (!File.Exists(_path))
        {
            return new ClientSettings();
        }

        try
        {
            var json = File.ReadAllText(_path);
            // Deserialize yields null for the literal JSON null, so the ?? keeps the result
            // non-null.
            return JsonSerializer.Deserialize<ClientSettings>(json) ?? new ClientSettings();
        }
        catch (JsonException)
        {
            return new ClientSettings();
        }
    }

    public void Save(ClientSettings settings)
    {
        File.WriteAllText(_path, JsonSerializer.Serialize(settings));
    }
}
