/*
 * Persists this device's identity, an id and a secret, in a local SQLite file, encrypting the
 * secret with Windows DPAPI for the current user before it is written. The constructor creates the
 * folder and the table. Each method opens and disposes its own connection, so no connection is
 * shared between calls. The table holds at most one row: Save upserts it, TryLoad returns null
 * when it is absent, and Clear removes it.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace FolderConnect.Client.Services;

public sealed record StoredCredential(string DeviceId, string Secret);

public sealed class DeviceStore
{
    private readonly string _dbPath;

    public DeviceStore()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FolderConnect");
        Directory.CreateDirectory(folder);
        _dbPath = Path.Combine(folder, "devicestore.sqlite");
        EnsureSchema();
    }

    private void EnsureSchema()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // The CHECK pins the key to 1, so the table can never hold more than one credential.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS Credential (
                Id INTEGER PRIMARY KEY CHECK (Id = 1),
                DeviceId TEXT NOT NULL,
                ProtectedSecret BLOB NOT NULL
            );
            """;
        command.ExecuteNonQuery();
    }

    public StoredCredential? TryLoad()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT DeviceId, ProtectedSecret FROM Credential WHERE Id = 1";
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        var deviceId = reader.GetString(0);
        var protectedSecret = (byte[])reader[1];
        // Decryption only works for the same Windows user that saved the secret; otherwise
        // ProtectedData throws and the exception leaves TryLoad.
        var secretBytes = ProtectedData.Unprotect(protectedSecret, null, DataProtectionScope.CurrentUser);
        return new StoredCredential(deviceId, Encoding.UTF8.GetString(secretBytes));
    }

    public void Save(StoredCredential credential)
    {
        var protectedSecret = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(credential.Secret),
            null,
            DataProtectionScope.CurrentUser);

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // Upsert on the fixed Id 1: the first Save inserts the row, and later ones replace both
        // columns in place.
        command.CommandText = """
            INSERT INTO Credential (Id, DeviceId, ProtectedSecret) VALUES (1, $deviceId, $secret)
            ON CONFLICT(Id) DO UPDATE SET DeviceId = $deviceId, ProtectedSecret = $secret;
            """;
        command.Parameters.AddWithValue("$deviceId", credential.DeviceId);
        command.Parameters.AddWithValue("$secret", protectedSecret);
        command.ExecuteNonQuery();
    }

    public void Clear()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM Credential WHERE Id = 1";
        command.ExecuteNonQuery();
    }

    private SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection($"Data Source={_dbPath}");
        connection.Open();
        return connection;
    }
}
