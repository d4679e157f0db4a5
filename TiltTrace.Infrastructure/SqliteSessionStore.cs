/*
 * Persists recording sessions to one SQLite file. A sessions row is inserted when a session
 * begins, and event, heart-rate and controller rows are appended as JSON while it records. When
 * the session is finalized, its row is updated with the end time, outcome and summary JSON. Every
 * public call runs through RunAsync, which holds a one-slot gate and opens a fresh connection for
 * that call alone, so calls never overlap. InitializeAsync has to run first so the tables exist.
 * Rows whose end was never written are picked up by RecoverIncompleteAsync, which reloads each
 * one, rebuilds its summary and finalizes it on the same connection.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TiltTrace.Core;

namespace TiltTrace.Infrastructure;

/// <summary>
/// Local session storage in one SQLite file beside the logs' folder. Appends arrive from socket
/// threads while the UI thread writes, so a gate serialises every call, as in LocalDiagnostics.
/// Events, samples and buckets are kept as JSON rows keyed by session and elapsed time.
/// </summary>
public sealed class SqliteSessionStore
{
    private readonly LocalDiagnostics _log;
    private readonly string _connectionString;
    /// <summary>
    /// One slot, so only one RunAsync body runs at a time. The slot is not reentrant, so work
    /// passed to RunAsync calls the static helpers that take a connection. Calling a public method
    /// there would make its own RunAsync wait on this gate forever.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SqliteSessionStore(LocalDiagnostics log, string? path = null)
    {
        _log = log;
        // With no path given, the file goes in a fixed folder under the user's application-data
        // folder.
        path ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Northwind Studio", "TiltTrace", "tilttrace.db");
        // GetFullPath comes first because a bare file name has no directory part, and
        // CreateDirectory would fail on the empty result. A folder that already exists is left as
        // it is.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
    }

    /// <summary>
    /// Tables are created only when absent, so calling this on every start keeps existing rows. The
    /// three child tables have no key or index and link to sessions only through the session_id
    /// text.
    /// </summary>
    public Task InitializeAsync() => RunAsync(connection => ExecuteAsync(connection, """
        CREATE TABLE IF NOT EXISTS sessions (
            id TEXT PRIMARY KEY, match_guid TEXT NOT NULL, started_at TEXT NOT NULL, ended_at TEXT,
            outcome TEXT NOT NULL, score_local INTEGER NOT NULL, score_opponent INTEGER NOT NULL,
            is_overtime INTEGER NOT NULL, summary_json TEXT);
        CREATE TABLE IF NOT EXISTS game_events (session_id TEXT NOT NULL, elapsed REAL NOT NULL, json TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS heart_rate_samples (session_id TEXT NOT NULL, elapsed REAL NOT NULL, json TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS controller_buckets (session_id TEXT NOT NULL, elapsed REAL NOT NULL, json TEXT NOT NULL);
        """));

    /// <summary>
    /// Leaves ended_at and summary_json null. That null end marks the session as unfinished for
    /// RecoverIncompleteAsync and keeps it out of GetRecentAsync.
    /// </summary>
    public Task BeginSessionAsync(SessionData session) => RunAsync(connection => ExecuteAsync(connection,
        "INSERT INTO sessions (id, match_guid, started_at, outcome, score_local, score_opponent, is_overtime) VALUES ($id, $guid, $started, $outcome, $local, $opponent, $overtime)",
        ("$id", session.SessionId.ToString()), ("$guid", session.MatchGuid), ("$started", Time(session.StartedAtUtc)), ("$outcome", session.Outcome.ToString()),
        ("$local", session.FinalScoreLocal), ("$opponent", session.FinalScoreOpponent), ("$overtime", session.IsOvertime)));

    /// <summary>
    /// Each append is its own gated call on its own connection. The elapsed seconds are copied into
    /// a separate column so LoadAsync can order rows without parsing the JSON.
    /// </summary>
    public Task AppendGameEventAsync(GameEvent item) => AppendAsync("game_events", item.SessionId, item.SessionElapsedSeconds, item);
    public Task AppendHeartRateAsync(HeartRateSample item) => AppendAsync("heart_rate_samples", item.SessionId, item.SessionElapsedSeconds, item);
    public Task AppendControllerBucketAsync(Guid sessionId, ControllerSecondBucket bucket) => AppendAsync("controller_buckets", sessionId, bucket.SessionElapsedSeconds, bucket);

    public Task FinalizeAsync(SessionData session, SessionSummary summary) => RunAsync(connection => FinalizeAsync(connection, session, summary));

    /// <summary>The newest finalized sessions' summaries, newest first.</summary>
    public Task<IReadOnlyList<SessionSummary>> GetRecentAsync(int count) => RunAsync(async connection =>
    {
        // Both null checks are needed because QueryAsync reads column 0 as a string, and a null
        // summary would fail there. ended_at is text written by Time, so ordering by it gives time
        // order. A count of zero returns an empty list.
        var rows = await QueryAsync(connection, "SELECT summary_json FROM sessions WHERE ended_at IS NOT NULL AND summary_json IS NOT NULL ORDER BY ended_at DESC LIMIT $count", ("$count", count));
        return (IReadOnlyList<SessionSummary>)rows.Select(x => JsonSerializer.Deserialize<SessionSummary>(x)!).ToArray();
    });

    /// <summary>The stored session with its events and heart-rate samples in time order, or null for an unknown id.</summary>
    public Task<SessionData?> LoadAsync(Guid sessionId) => RunAsync(connection => LoadAsync(connection, sessionId));

    /// <summary>
    /// Closes every session left without an end (the program closed while recording): it ends at its
    /// last stored event or sample, as Aborted, with a summary over what was stored. Returns how many it closed.
    /// </summary>
    public Task<int> RecoverIncompleteAsync() => RunAsync(async connection =>
    {
        var ids = await QueryAsync(connection, "SELECT id FROM sessions WHERE ended_at IS NULL");
        foreach (var id in ids)
        {
            // The id was read from this same table during the same hold of the gate, so the row is
            // there.
            var session = (await LoadAsync(connection, Guid.Parse(id)))!;
            // The end is the largest elapsed time among stored events and heart-rate samples;
            // controller buckets are not read. With nothing stored the end is 0, and the session
            // ends at its start. Example: events up to 12.5 s and samples up to 40 s give an end
            // 40 s after StartedAtUtc.
            var last = session.GameEvents.Select(x => x.SessionElapsedSeconds).Concat(session.HeartRateSamples.Select(x => x.SessionElapsedSeconds)).DefaultIfEmpty(0).Max();
            session.EndedAtUtc = session.StartedAtUtc.AddSeconds(last);
            session.Outcome = MatchOutcome.Aborted;
            session.Summary = new AnalyticsEngine().Calculate(session);
            // Uses the static overload on the current connection, because the public FinalizeAsync
            // would wait on the gate this call already holds.
            await FinalizeAsync(connection, session, session.Summary);
            await _log.WriteAsync("Storage", $"Recovered unfinished session {session.SessionId} as aborted.");
        }
        // Counts the ids found. A session that fails throws out of the loop, so a returned count
        // means every one of them was closed.
        return ids.Count;
    });

    /// <summary>
    /// The whole item is serialized with default JsonSerializer settings, and LoadAsync reads it
    /// back with the same defaults.
    /// </summary>
    private Task AppendAsync<T>(string table, Guid sessionId, double elapsed, T item) => RunAsync(connection => ExecuteAsync(connection,
        $"INSERT INTO {table} (session_id, elapsed, json) VALUES ($session, $elapsed, $json)",
        ("$session", sessionId.ToString()), ("$elapsed", elapsed), ("$json", JsonSerializer.Serialize(item))));

    /// <summary>
    /// Rewrites every mutable column, not only the end, so outcome, scores or match id changed
    /// during play replace what BeginSessionAsync stored. A missing EndedAtUtc is stamped with the
    /// current time. An unknown id updates no row and raises nothing.
    /// </summary>
    private static Task<int> FinalizeAsync(SqliteConnection connection, SessionData session, SessionSummary summary) => ExecuteAsync(connection,
        "UPDATE sessions SET match_guid = $guid, ended_at = $ended, outcome = $outcome, score_local = $local, score_opponent = $opponent, is_overtime = $overtime, summary_json = $summary WHERE id = $id",
        ("$id", session.SessionId.ToString()), ("$guid", session.MatchGuid), ("$ended", Time(session.EndedAtUtc ?? DateTimeOffset.UtcNow)), ("$outcome", session.Outcome.ToString()),
        ("$local", session.FinalScoreLocal), ("$opponent", session.FinalScoreOpponent), ("$overtime", session.IsOvertime), ("$summary", JsonSerializer.Serialize(summary)));

    private static async Task<SessionData?> LoadAsync(SqliteConnection connection, Guid sessionId)
    {
        var id = sessionId.ToString();
        // The column indexes below follow this SELECT's order, not the table's.
        await using (var command = Command(connection, "SELECT match_guid, started_at, ended_at, outcome, score_local, score_opponent, is_overtime, summary_json FROM sessions WHERE id = $id", ("$id", id)))
        await using (var reader = await command.ExecuteReaderAsync())
        {
            // No row for the id yields null. RecoverIncompleteAsync, which knows the row exists,
            // applies the null-forgiving operator.
            if (!await reader.ReadAsync()) return null;
            var session = new SessionData
            {
                SessionId = sessionId,
                StartedAtUtc = DateTimeOffset.Parse(reader.GetString(1), CultureInfo.InvariantCulture),
                MatchGuid = reader.GetString(0),
                EndedAtUtc = reader.IsDBNull(2) ? null : DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture),
                Outcome = Enum.Parse<MatchOutcome>(reader.GetString(3)),
                FinalScoreLocal = reader.GetInt32(4),
                FinalScoreOpponent = reader.GetInt32(5),
                IsOvertime = reader.GetBoolean(6),
                Summary = reader.IsDBNull(7) ? null : JsonSerializer.Deserialize<SessionSummary>(reader.GetString(7)),
            };
            // The sessions reader is still open while these queries run on the same connection.
            // Sorting by elapsed and then rowid keeps rows with equal elapsed in the order they
            // were appended. Controller buckets are not loaded.
            foreach (var json in await QueryAsync(connection, "SELECT json FROM game_events WHERE session_id = $id ORDER BY elapsed, rowid", ("$id", id)))
                session.GameEvents.Add(JsonSerializer.Deserialize<GameEvent>(json)!);
            foreach (var json in await QueryAsync(connection, "SELECT json FROM heart_rate_samples WHERE session_id = $id ORDER BY elapsed, rowid", ("$id", id)))
                session.HeartRateSamples.Add(JsonSerializer.Deserialize<HeartRateSample>(json)!);
            return session;
        }
    }

    /// <summary>
    /// Waits for the gate, opens a connection and runs the work. The connection is disposed before
    /// finally releases the gate, so work that throws still frees the slot.
    /// </summary>
    private async Task<T> RunAsync<T>(Func<SqliteConnection, Task<T>> work)
    {
        await _gate.WaitAsync();
        try
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();
            return await work(connection);
        }
        finally { _gate.Release(); }
    }

    private static async Task<int> ExecuteAsync(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        await using var command = Command(connection, sql, parameters);
        return await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns the first column of each row as text, in row order. An empty result gives an empty
    /// list.
    /// </summary>
    private static async Task<List<string>> QueryAsync(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        await using var command = Command(connection, sql, parameters);
        await using var reader = await command.ExecuteReaderAsync();
        var values = new List<string>();
        while (await reader.ReadAsync()) values.Add(reader.GetString(0));
        return values;
    }

    /// <summary>
    /// Values are added with AddWithValue, so each parameter's SQLite type follows the value's CLR
    /// type. The caller owns the command and disposes it.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        return command;
    }

    /// <summary>Round-trip UTC text, which also sorts in time order.</summary>
    private static string Time(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
}
