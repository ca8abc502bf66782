namespace SyroMex.Models;

/// <summary>The logged-in Odoo user: database, uid and login name used by every later call.</summary>
public sealed class OdooSession
{
    /// <param name="baseUrl">Server the session was opened on (the client keeps it).</param>
    /// <param name="db">Database name.</param>
    /// <param name="uid">User id returned by login.</param>
    /// <param name="username">Login name.</param>
    public OdooSession(string baseUrl, string db, int uid, string username)
    {
        Database = db;
        Uid = uid;
        Username = username;
    }

    /// <summary>Database name.</summary>
    public string Database { get; }

    /// <summary>User id returned by login.</summary>
    public int Uid { get; }

    /// <summary>Login name.</summary>
    public string Username { get; }
}
