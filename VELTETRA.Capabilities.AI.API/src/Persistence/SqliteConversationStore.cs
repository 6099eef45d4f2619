/*
 * Persists an agent's messages, summaries and pending confirmations in three SQLite tables created
 * on construction. Every public method opens its own connection through Execute, Scalar or Query
 * and closes it before returning. Messages leave the table only through ClearAll; reset and
 * compaction set an archived flag, and only unarchived rows count as live history and live tokens.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace VELTETRA.Capabilities.AI.API.Persistence;

/// <summary>
/// <see cref="IConversationStore"/> on one SQLite file per microagent
/// (<c>~/.veltetra/agents/&lt;agent id&gt;/conversation.db</c> by default).
/// </summary>
public sealed class SqliteConversationStore : IConversationStore
{
    private readonly string _connectionString;
    private readonly ITokenCounter _tokens;

    public SqliteConversationStore(string path, ITokenCounter? tokenCounter = null)
    {
        // Makes sure the folder exists so opening the database can create the file; GetFullPath
        // gives a bare file name a folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // With pooling off, disposing a connection closes the file instead of returning it to a
        // pool.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();
        _tokens = tokenCounter ?? new HeuristicTokenCounter();
        // IF NOT EXISTS makes this harmless on every start; tables that already exist are left as
        // they are.
        Execute("""
            CREATE TABLE IF NOT EXISTS messages(id INTEGER PRIMARY KEY AUTOINCREMENT, role TEXT NOT NULL, channel TEXT NULL,
                recipient TEXT NULL, content TEXT NOT NULL, token_count INTEGER NOT NULL, archived INTEGER NOT NULL DEFAULT 0, created_at TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS summaries(id INTEGER PRIMARY KEY AUTOINCREMENT, covers_through_message_id INTEGER NOT NULL,
                content TEXT NOT NULL, token_count INTEGER NOT NULL, created_at TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS pending_confirmations(id TEXT PRIMARY KEY, tool_name TEXT NOT NULL, arguments_json TEXT NOT NULL,
                explanation TEXT NOT NULL, created_at TEXT NOT NULL, resolved INTEGER NOT NULL DEFAULT 0, approved INTEGER NULL, resolved_at TEXT NULL);
            """);
    }

    /// <summary>The default file of an agent's store.</summary>
    public static string DefaultPath(string agentId) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".veltetra", "agents", agentId, "conversation.db");

    /// <summary>
    /// An empty channel is stored as NULL; the token count comes from the content, and
    /// last_insert_rowid in the same command returns the new id as a long.
    /// </summary>
    public long AppendMessage(string role, string channel, string? recipient, string content) =>
        (long)Scalar("INSERT INTO messages(role, channel, recipient, content, token_count, created_at) VALUES($r, $c, $to, $t, $n, $at); SELECT last_insert_rowid();",
            ("$r", role), ("$c", channel.Length == 0 ? null : channel), ("$to", recipient), ("$t", content), ("$n", _tokens.Count(content)), ("$at", Now()))!;

    /// <summary>
    /// Only unarchived rows, in id order, which is insertion order.
    /// </summary>
    public IReadOnlyList<StoredMessage> LoadLiveMessages() =>
        Query("SELECT id, role, channel, recipient, content, token_count, created_at FROM messages WHERE archived = 0 ORDER BY id",
            r => new StoredMessage(r.GetInt64(0), r.GetString(1), Str(r, 2), Str(r, 3), r.GetString(4), r.GetInt32(5), Date(r, 6)));

    /// <summary>
    /// The summary with the highest id, or null when none exists.
    /// </summary>
    public StoredSummary? LatestSummary() =>
        Query("SELECT id, covers_through_message_id, content, token_count, created_at FROM summaries ORDER BY id DESC LIMIT 1",
            r => new StoredSummary(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetInt32(3), Date(r, 4))).FirstOrDefault();

    /// <summary>
    /// COALESCE gives 0 instead of NULL when no live message exists.
    /// </summary>
    public int CountLiveTokens() => Convert.ToInt32(Scalar("SELECT COALESCE(SUM(token_count), 0) FROM messages WHERE archived = 0"));

    /// <summary>Archives every live message; returns how many were archived.</summary>
    public long ResetConversation() => Execute("UPDATE messages SET archived = 1 WHERE archived = 0");

    /// <summary>
    /// Unlike ResetConversation, this deletes rows in all three tables, summaries and confirmations
    /// included.
    /// </summary>
    public int ClearAll() => Execute("DELETE FROM messages; DELETE FROM summaries; DELETE FROM pending_confirmations;");

    /// <summary>
    /// The token count is the caller's and is not counted here.
    /// </summary>
    public long InsertSummary(long coversThroughMessageId, string content, int tokenCount) =>
        (long)Scalar("INSERT INTO summaries(covers_through_message_id, content, token_count, created_at) VALUES($id, $t, $n, $at); SELECT last_insert_rowid();",
            ("$id", coversThroughMessageId), ("$t", content), ("$n", tokenCount), ("$at", Now()))!;

    /// <summary>
    /// Archives every row with an id up to and including the given one, whether or not it was live.
    /// </summary>
    public void ArchiveMessagesUpTo(long throughMessageId) =>
        Execute("UPDATE messages SET archived = 1 WHERE id <= $id", ("$id", throughMessageId));

    public void InsertPendingConfirmation(StoredPendingConfirmation row) =>
        Execute("INSERT INTO pending_confirmations(id, tool_name, arguments_json, explanation, created_at) VALUES($id, $n, $a, $e, $at)",
            ("$id", row.Id), ("$n", row.ToolName), ("$a", row.ArgumentsJson), ("$e", row.Explanation), ("$at", row.CreatedAt.ToString("O")));

    /// <summary>
    /// Returns resolved rows too, so callers must check Resolved.
    /// </summary>
    public StoredPendingConfirmation? GetPendingConfirmation(string id) =>
        Confirmations("WHERE id = $id", ("$id", id)).FirstOrDefault();

    /// <summary>
    /// created_at is written in the fixed-width round-trip format, so text order matches time order
    /// for UTC times as AgentLoop writes them.
    /// </summary>
    public IReadOnlyList<StoredPendingConfirmation> ListUnresolvedConfirmations() => Confirmations("WHERE resolved = 0 ORDER BY created_at");

    /// <summary>
    /// The boolean is stored as 1 or 0; an unknown id updates nothing.
    /// </summary>
    public void ResolveConfirmation(string id, bool approved) =>
        Execute("UPDATE pending_confirmations SET resolved = 1, approved = $a, resolved_at = $at WHERE id = $id", ("$id", id), ("$a", approved), ("$at", Now()));

    /// <summary>
    /// where is appended to the query as SQL text, with its values passed as parameters; approved
    /// and resolved_at stay null until resolution.
    /// </summary>
    private IReadOnlyList<StoredPendingConfirmation> Confirmations(string where, params (string, object?)[] args) =>
        Query("SELECT id, tool_name, arguments_json, explanation, created_at, resolved, approved, resolved_at FROM pending_confirmations " + where,
            r => new StoredPendingConfirmation(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), Date(r, 4),
                r.GetBoolean(5), r.IsDBNull(6) ? null : r.GetBoolean(6), r.IsDBNull(7) ? null : Date(r, 7)), args);

    private static string Now() => DateTime.UtcNow.ToString("O");
    private static string? Str(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
    /// <summary>
    /// RoundtripKind keeps the UTC kind written by Now and by the "O" format.
    /// </summary>
    private static DateTime Date(SqliteDataReader r, int i) => DateTime.Parse(r.GetString(i), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    private static SqliteCommand Command(SqliteConnection conn, string sql, (string, object?)[] args)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // SQL NULL must be passed as DBNull.Value, so a null value is swapped for it.
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    private int Execute(string sql, params (string, object?)[] args)
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = Command(conn, sql, args);
        return cmd.ExecuteNonQuery();
    }

    private object? Scalar(string sql, params (string, object?)[] args)
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = Command(conn, sql, args);
        return cmd.ExecuteScalar();
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string, object?)[] args)
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = Command(conn, sql, args);
        using var r = cmd.ExecuteReader();
        // Rows are read into a list before the connection is disposed, so callers never hold an
        // open reader.
        var list = new List<T>();
        while (r.Read()) list.Add(map(r));
        return list;
    }
}
