/*
 * Stores host-side pending invitations and guest folder grants in a SQLite file under the user's
 * local application data folder. The constructor creates that folder and both tables before any
 * read or write can happen. Each public method opens its own connection, runs one parameterized
 * command and disposes the connection before returning. Saves are upserts keyed by invitation id
 * or guest device id, so saving the same key twice replaces the row. Lookups return null when no
 * row matches.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;
using FolderConnect.Shared;

namespace FolderConnect.Client.Services;

/// <summary>
/// Keyed by InvitationId in the table; Permissions is written as its integer value and cast back on
/// read.
/// </summary>
public sealed record PendingInvitation(int InvitationId, string FolderPath, FolderPermissions Permissions);

/// <summary>
/// GuestDeviceId is the table's only key, so each guest device holds at most one folder grant, and
/// saving another folder replaces the first.
/// </summary>
public sealed record GuestFolderGrant(string GuestDeviceId, string FolderPath, FolderPermissions Permissions);

///
/// Host-side SQLite store for pending invitations and guest folder grants.
///
public sealed class ShareStore
{
    private readonly string _dbPath;

    public ShareStore()
    {
        // CreateDirectory does nothing when the folder already exists, so the first and later runs
        // behave alike.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FolderConnect");
        Directory.CreateDirectory(dir);
        _dbPath = Path.Combine(dir, "sharestore.sqlite");
        // The other methods assume both tables exist, so the schema is created here before any of
        // them can run.
        EnsureSchema();
    }

    /// <summary>
    /// IF NOT EXISTS makes this safe to repeat on every construction, and it leaves existing rows
    /// untouched.
    /// </summary>
    private void EnsureSchema()
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS PendingInvitation (
                InvitationId INTEGER PRIMARY KEY,
                FolderPath TEXT NOT NULL,
                Permissions INTEGER NOT NULL
            );
            CREATE TABLE IF NOT EXISTS GuestFolderGrant (
                GuestDeviceId TEXT PRIMARY KEY,
                FolderPath TEXT NOT NULL,
                Permissions INTEGER NOT NULL
            );
            """;
        cmd.ExecuteNonQuery();
    }

    public void SavePendingInvitation(PendingInvitation invitation)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // Upsert: saving an existing InvitationId overwrites FolderPath and Permissions instead of
        // failing on the primary key.
        cmd.CommandText = "INSERT INTO PendingInvitation (InvitationId, FolderPath, Permissions) VALUES ($id, $path, $permissions)\nON CONFLICT(InvitationId) DO UPDATE SET FolderPath = $path, Permissions = $permissions;";
        cmd.Parameters.AddWithValue("$id", invitation.InvitationId);
        cmd.Parameters.AddWithValue("$path", invitation.FolderPath);
        // The enum is stored as its number, so stored rows only read back correctly while each
        // FolderPermissions value keeps the same number.
        cmd.Parameters.AddWithValue("$permissions", (int)invitation.Permissions);
        cmd.ExecuteNonQuery();
    }

    public PendingInvitation? TryGetPendingInvitation(int invitationId)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT FolderPath, Permissions FROM PendingInvitation WHERE InvitationId = $id";
        cmd.Parameters.AddWithValue("$id", invitationId);

        using var reader = cmd.ExecuteReader();
        // An unknown id gives null rather than an exception.
        if (!reader.Read()) return null;
        // Column indexes follow the SELECT order: 0 is FolderPath and 1 is Permissions.
        return new PendingInvitation(invitationId, reader.GetString(0), (FolderPermissions)reader.GetInt32(1));
    }

    public void SaveGuestGrant(GuestFolderGrant grant)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // Same upsert as for invitations: giving an existing guest a new folder replaces its
        // earlier path and permissions.
        cmd.CommandText = "INSERT INTO GuestFolderGrant (GuestDeviceId, FolderPath, Permissions) VALUES ($guestId, $path, $permissions)\nON CONFLICT(GuestDeviceId) DO UPDATE SET FolderPath = $path, Permissions = $permissions;";
        cmd.Parameters.AddWithValue("$guestId", grant.GuestDeviceId);
        cmd.Parameters.AddWithValue("$path", grant.FolderPath);
        cmd.Parameters.AddWithValue("$permissions", (int)grant.Permissions);
        cmd.ExecuteNonQuery();
    }

    public GuestFolderGrant? TryGetGuestGrant(string guestDeviceId)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT FolderPath, Permissions FROM GuestFolderGrant WHERE GuestDeviceId = $guestId";
        cmd.Parameters.AddWithValue("$guestId", guestDeviceId);

        using var reader = cmd.ExecuteReader();
        // An unknown guest device id gives null.
        if (!reader.Read()) return null;
        return new GuestFolderGrant(guestDeviceId, reader.GetString(0), (FolderPermissions)reader.GetInt32(1));
    }

    /// <summary>
    /// The caller gets an already opened connection and must dispose it; the instance keeps only
    /// the file path between calls.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var conn = new SqliteConnection($"Data Source={_dbPath}");
        conn.Open();
        return conn;
    }
}
