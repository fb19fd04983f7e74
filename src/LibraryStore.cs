/*
 * Keeps a per-library record of favourites, playback progress and watched history in a local
 * SQLite file, plus an outbox of changes waiting to be synced and a small key/value meta table.
 * Every public method opens its own connection, does its work and closes it, so no connection
 * state is shared between calls. Local edits (SetFavourite, SaveProgress, SetWatched) write the
 * data table and then queue an outbox row under the same timestamp, and some raise Queued. A sync
 * loop reads Outbox, sends it, and calls RemoveSent. Incoming changes go through ApplyRemote,
 * where the newer timestamp wins and a pending local change beats an equal or older remote one.
 */
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace SyriMex.Core;

/// <summary>
/// Rows are scoped by an account column that holds a library Guid as text; methods taking a Guid
/// touch only that library's rows, while the meta table is shared by all.
/// </summary>
public sealed class LibraryStore
{
    /// <summary>
    /// Pooling is off, so disposing a connection closes it rather than returning it to a pool.
    /// </summary>
    private readonly string connectionString;
    /// <summary>
    /// Source of every stored timestamp, read through Now as Unix milliseconds; the constructor
    /// takes it so callers can fix the time.
    /// </summary>
    private readonly Func<DateTimeOffset> clock;

    /// <summary>
    /// Raised with the library and the kind string ("fav", "progress" or "watched") after a local
    /// edit. SaveProgress raises it even when it queued nothing.
    /// </summary>
    public event Action<Guid, string>? Queued;

    public LibraryStore(string path, Func<DateTimeOffset>? clock = null)
    {
        // Without an injected clock, UTC wall-clock time is used.
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        // Built once here and reused by Open for every call.
        connectionString = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();
        using var db = Open();
        // Every statement is IF NOT EXISTS, so opening an existing file leaves its tables and data
        // as they are.
        Exec(db, """
PRAGMA journal_mode=WAL;
CREATE TABLE IF NOT EXISTS favourites(account TEXT, section TEXT, id INTEGER, name TEXT, image TEXT, ext TEXT,
    added INTEGER, PRIMARY KEY(account, section, id));
CREATE TABLE IF NOT EXISTS progress(account TEXT, key TEXT, position_ms INTEGER, duration_ms INTEGER,
    updated INTEGER, PRIMARY KEY(account, key));
CREATE TABLE IF NOT EXISTS watched(account TEXT, key TEXT, data TEXT, watched_at INTEGER, PRIMARY KEY(account, key));
CREATE TABLE IF NOT EXISTS outbox(account TEXT, kind TEXT, item_key TEXT, data TEXT, updated INTEGER, deleted INTEGER,
    PRIMARY KEY(account, kind, item_key));
CREATE TABLE IF NOT EXISTS meta(key TEXT PRIMARY KEY, value TEXT);
""");
        // Columns added after the first release; ignore if they already exist.
        AddColumn(db, "favourites", "has_archive INTEGER DEFAULT 0");
        // A column that already exists raises "duplicate column", which AddColumn swallows, so
        // these lines can run on every start.
        AddColumn(db, "favourites", "archive_days INTEGER DEFAULT 0");
        AddColumn(db, "progress", "meta TEXT");
    }

    /// <summary>
    /// Uses library.db from AppPaths as the database file.
    /// </summary>
    public static LibraryStore Default() => new(AppPaths.File("library.db"));

    /// <summary>
    /// Returns an opened connection that the caller must dispose.
    /// </summary>
    private SqliteConnection Open()
    {
        var db = new SqliteConnection(connectionString);
        db.Open();
        return db;
    }

    private static void Exec(SqliteConnection db, string sql)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Only the duplicate-column error is ignored; any other SQLite error propagates out of the
    /// constructor.
    /// </summary>
    private static void AddColumn(SqliteConnection db, string table, string column)
    {
        try { Exec(db, $"ALTER TABLE {table} ADD COLUMN {column}"); }
        catch (SqliteException e) when (e.Message.Contains("duplicate column")) { }
    }

    /// <summary>
    /// Null values become DBNull.Value, so SQL NULL is stored. The caller disposes the returned
    /// command.
    /// </summary>
    private static SqliteCommand Cmd(SqliteConnection db, string sql, params (string, object?)[] args)
    {
        var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// Read afresh on each access, so methods copy it into a local once when several writes must
    /// share one time.
    /// </summary>
    private long Now => clock().ToUnixTimeMilliseconds();

    /// <summary>
    /// Re-homes favourites, progress and watched rows from one library to another. Outbox and meta
    /// rows are not moved.
    /// </summary>
    public void MoveLibrary(Guid from, Guid to)
    {
        if (from == to) return;
        using var db = Open();
        foreach (var table in new[]{"favourites","progress","watched"})
        {
            // OR IGNORE skips any row whose key already exists under the target. That row stays
            // under the source account, and the rest of the update goes on.
            using var cmd = Cmd(db,$"UPDATE OR IGNORE {table} SET account=$to WHERE account=$from",("$to",to.ToString()),("$from",from.ToString()));
            cmd.ExecuteNonQuery();
        }
    }

    public bool IsFavourite(Guid library, CatalogSection section, long id)
    {
        using var db = Open();
        using var cmd = Cmd(db, "SELECT 1 FROM favourites WHERE account=$a AND section=$s AND id=$id",
            ("$a", library.ToString()), ("$s", section.Key()), ("$id", id));
        // The query returns 1 or nothing, so a non-null scalar means the row exists.
        return cmd.ExecuteScalar() is not null;
    }

    public void SetFavourite(Favourite f, bool on)
    {
        // One timestamp is used for both the favourites row and the outbox row, so they carry the
        // same time.
        var now = Now;
        using (var db = Open())
        {
            if (on) PutFavourite(db, f, now);
            else
            {
                using var del = Cmd(db, "DELETE FROM favourites WHERE account=$a AND section=$s AND id=$id",
                    ("$a", f.Library.ToString()), ("$s", f.Section.Key()), ("$id", f.Id));
                del.ExecuteNonQuery();
            }
            // A null payload makes Queue write a deletion marker, so removing a favourite is
            // synced too.
            Queue(db, f.Library, "fav", LibraryWire.FavouriteKey(f.Section, f.Id),
                on ? LibraryWire.Favourite(f) : null, now);
        }
        // Raised after the using block, once the connection has been closed.
        Queued?.Invoke(f.Library, "fav");
    }

    /// <summary>
    /// INSERT OR REPLACE overwrites added, so re-favouriting an item moves it to the top of the
    /// newest-first order.
    /// </summary>
    private static void PutFavourite(SqliteConnection db, Favourite f, long at)
    {
        using var cmd = Cmd(db,
            "INSERT OR REPLACE INTO favourites(account, section, id, name, image, ext, added, has_archive, archive_days)\r\n"
            + "VALUES($a,$s,$id,$n,$i,$e,$t,$h,$d)",
            ("$a", f.Library.ToString()), ("$s", f.Section.Key()), ("$id", f.Id), ("$n", f.Name),
            ("$i", f.Image), ("$e", f.Ext), ("$t", at), ("$h", f.HasArchive ? 1 : 0),
            ("$d", f.ArchiveDays));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Only the favourite's own fields are carried into the CatalogItem; the rest are fixed empty
    /// values.
    /// </summary>
    public List<CatalogItem> Favourites(Guid library, CatalogSection section) =>
        AllFavourites(library, section).Select(f =>
            new CatalogItem(f.Id, f.Name, f.Image, f.Ext, "", f.HasArchive, null, null, 0)).ToList();

    /// <summary>
    /// A null section returns favourites from all sections; ORDER BY added DESC puts the newest
    /// first.
    /// </summary>
    private List<Favourite> AllFavourites(Guid library, CatalogSection? section)
    {
        using var db = Open();
        using var cmd = Cmd(db, "SELECT section, id, name, image, ext, has_archive, archive_days FROM favourites WHERE account=$a"
            + (section is null ? "" : " AND section=$s") + " ORDER BY added DESC",
            ("$a", library.ToString()), ("$s", section?.Key()));
        using var reader = cmd.ExecuteReader();
        var result = new List<Favourite>();
        while (reader.Read())
        {
            // Rows whose section text isn't one of the three known keys are skipped rather than
            // failing the read.
            if (SectionFromKey(reader.GetString(0)) is { } sec)
                result.Add(new Favourite(library, sec, reader.GetInt64(1), reader.GetString(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3), reader.IsDBNull(4) ? null : reader.GetString(4),
                    !reader.IsDBNull(5) && reader.GetInt64(5) != 0,
                    reader.IsDBNull(6) ? 0 : reader.GetInt32(6)));
        }
        return result;
    }

    /// <summary>
    /// Any other string yields null, which AllFavourites treats as a row to skip.
    /// </summary>
    private static CatalogSection? SectionFromKey(string key) => key switch
    {
        "live" => CatalogSection.Live,
        "movies" => CatalogSection.Movies,
        "series" => CatalogSection.Series,
        _ => null,
    };

    // Beyond 95% through, whatever resume point existed is now meaningless,
    // so the entry is removed and nothing put in its place. `info` is what
    // reshapes the entry into watched history when one is given.
    public void SaveProgress(Guid library, PlayTarget target, long positionMs, long durationMs, PlayInfo? info = null)
    {
        // Without a resume key the call does nothing at all and raises no event.
        if (target.ResumeKey is not { } key) return;
        var now = Now;
        // Example: with duration 100000 ms, position 96000 is past 95000 and counts as done, while
        // 95000 does not. A duration of zero or less is never done.
        var done = durationMs > 0 && positionMs > durationMs * 0.95;
        // Meta is built only when info is given; without it, progress is saved locally but never
        // queued.
        var meta = info is null ? null : LibraryWire.ProgressMeta(target, info);
        using var db = Open();
        if (done)
        {
            using var cmd = Cmd(db, "DELETE FROM progress WHERE account=$a AND key=$k", ("$a", library.ToString()), ("$k", key));
            cmd.ExecuteNonQuery();
            // A deletion is queued for syncable keys even when no progress row existed.
            if (LibraryWire.Syncs(key)) Queue(db, library, "progress", key, null, now);
            // The watched record and its outbox row share the same now timestamp.
            if (info is not null && LibraryWire.Watched(target, info) is { } watched)
            {
                PutWatched(db, library, key, watched, now);
                Queue(db, library, "watched", key, watched, now);
            }
        }
        else
        {
            // The row's updated column drives Recent ordering and the timestamp comparisons in
            // ApplyRemote.
            using var cmd = Cmd(db,
                "INSERT OR REPLACE INTO progress(account, key, position_ms, duration_ms, updated, meta) VALUES($a,$k,$p,$d,$u,$m)",
                ("$a", library.ToString()), ("$k", key), ("$p", positionMs), ("$d", durationMs), ("$u", now),
                ("$m", meta?.ToJsonString()));
            cmd.ExecuteNonQuery();
            // Progress without meta stays on this device only.
            if (meta is not null)
                Queue(db, library, "progress", key, LibraryWire.Progress(meta, positionMs, durationMs), now);
        }
        // Still inside the connection's scope here, unlike in SetFavourite and SetWatched.
        Queued?.Invoke(library, "progress");
    }

    public Progress? GetProgress(Guid library, string key)
    {
        using var db = Open();
        using var cmd = Cmd(db, "SELECT position_ms, duration_ms, updated FROM progress WHERE account=$a AND key=$k",
            ("$a", library.ToString()), ("$k", key));
        using var reader = cmd.ExecuteReader();
        // Returns null when there is no row for the key.
        return reader.Read()
            ? new Progress(key, reader.GetInt64(0), reader.GetInt64(1), DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(2)))
            : null;
    }

    public bool IsWatched(Guid library, string key)
    {
        using var db = Open();
        using var cmd = Cmd(db, "SELECT 1 FROM watched WHERE account=$a AND key=$k", ("$a", library.ToString()), ("$k", key));
        return cmd.ExecuteScalar() is not null;
    }

    public void SetWatched(Guid library, PlayTarget target, PlayInfo info, bool on)
    {
        // Nothing is stored, queued or raised when there is no resume key or Watched yields no
        // record.
        if (target.ResumeKey is not { } key || LibraryWire.Watched(target, info) is not { } data) return;
        var now = Now;
        using (var db = Open())
        {
            if (on)
            {
                PutWatched(db, library, key, data, now);
                // Marking watched drops any resume point. A progress deletion is queued only if a
                // row was removed and the key syncs.
                using var del = Cmd(db, "DELETE FROM progress WHERE account=$a AND key=$k", ("$a", library.ToString()), ("$k", key));
                if (del.ExecuteNonQuery() > 0 && LibraryWire.Syncs(key)) Queue(db, library, "progress", key, null, now);
            }
            else
            {
                // Unmarking deletes only the watched row and leaves any progress row as it is.
                using var cmd = Cmd(db, "DELETE FROM watched WHERE account=$a AND key=$k", ("$a", library.ToString()), ("$k", key));
                cmd.ExecuteNonQuery();
            }
            // The watched change is queued both ways; a null payload queues a deletion.
            Queue(db, library, "watched", key, on ? data : null, now);
        }
        Queued?.Invoke(library, "watched");
    }

    private static void PutWatched(SqliteConnection db, Guid library, string key, JsonObject data, long at)
    {
        // The positional VALUES list depends on the table's column order: account, key, data,
        // watched_at.
        using var cmd = Cmd(db, "INSERT OR REPLACE INTO watched VALUES($a,$k,$d,$t)",
            ("$a", library.ToString()), ("$k", key), ("$d", data.ToJsonString()), ("$t", at));
        cmd.ExecuteNonQuery();
    }

    // Most recently watched first, for the continue-watching rows. The meta
    // column holds enough to rebuild what to play and what to show for it.
    public List<ContinueItem> Recent(Guid library, int limit = 12)
    {
        using var db = Open();
        // LIMIT is applied before parsing, so rows skipped below can leave fewer than limit items.
        using var cmd = Cmd(db, "SELECT key, position_ms, duration_ms, updated, meta FROM progress WHERE account=$a AND meta IS NOT NULL ORDER BY updated DESC LIMIT $l",
            ("$a", library.ToString()), ("$l", limit));
        using var reader = cmd.ExecuteReader();
        var result = new List<ContinueItem>();
        while (reader.Read())
        {
            // Rows whose meta is not a JSON object, or cannot be turned back into a target, are
            // left out silently.
            if (JsonNode.Parse(reader.GetString(4)) is not JsonObject meta) continue;
            if (FromMeta(meta) is not var (target, info, image)) continue;
            result.Add(new ContinueItem(reader.GetString(0), target, info, image,
                reader.GetInt64(1), reader.GetInt64(2), DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(3))));
        }
        return result;
    }

    /// <summary>
    /// Needs a target object with a non-empty id. Kind "movie" also needs a numeric id, "episode"
    /// keeps the id as a string, and any other kind returns null.
    /// </summary>
    public static (PlayTarget, PlayInfo, string?)? FromMeta(JsonObject meta)
    {
        // Str, Num and Int come from LicenceClient and read fields of the JSON object.
        if (meta["target"] is not JsonObject t || LicenceClient.Str(t, "id") is not { Length: > 0 } id) return null;
        var ext = LicenceClient.Str(t, "ext");
        PlayTarget target = LicenceClient.Str(t, "kind") switch
        {
            "movie" when long.TryParse(id, out var n) => new PlayTarget.Movie(n, ext),
            "episode" => new PlayTarget.EpisodeTarget(id, ext),
            _ => null!,
        };
        // Catches the null! arm of the switch: unknown kinds and non-numeric movie ids.
        if (target is null) return null;
        // Any section other than "series", including a missing one, is treated as Movies.
        var series = LicenceClient.Str(meta, "section") == "series";
        // What the catalogue knew, as far as this app can rebuild it, gives
        // the replay its fallback title and its image.
        var item = meta["item"] is JsonObject card && LicenceClient.Num(card["id"]) is { } cid
            ? new CatalogItem(cid, LicenceClient.Str(card, "name") ?? "", LicenceClient.Str(card, "image"), LicenceClient.Str(card, "ext"), "", false, null, null, 0)
            : null;
        // The title falls back from meta's title to the card's DisplayName to an empty string. The
        // card is built only when its id is numeric.
        var info = new PlayInfo(series ? CatalogSection.Series : CatalogSection.Movies,
            LicenceClient.Str(meta, "title") ?? item?.DisplayName ?? "", item,
            LicenceClient.Int(meta, "season"), LicenceClient.Int(meta, "episode"), LicenceClient.Str(meta, "tmdbId"));
        return (target, info, item?.Image);
    }

    // Movies the user has touched with this app — favourites weigh most, then
    // finished, then started films — plus the ids of films watched or started.
    public (List<TasteItem> Taste, HashSet<long> Resolved) FilmTaste(Guid library)
    {
        using var db = Open();
        var account = library.ToString();
        var taste = new List<TasteItem>();
        // Favourites come first: up to 50 movie favourites, newest first, timed by added, or 0
        // when that is NULL.
        using (var cmd = Cmd(db, "SELECT id, added FROM favourites WHERE account=$a AND section='movies' ORDER BY added DESC LIMIT 50",
            ("$a", account)))
        using (var reader = cmd.ExecuteReader())
            while (reader.Read()) taste.Add(new TasteItem(reader.GetInt64(0), HomeRanking.Favourite, reader.IsDBNull(1) ? 0 : reader.GetInt64(1)));
        var watched = new List<(long Id, long At)>();
        // Watched movies take their id from the stored data's parentId, not from the key. Missing
        // or non-positive ids are dropped; up to 5000 rows are read.
        using (var cmd = Cmd(db, "SELECT data, watched_at FROM watched WHERE account=$a AND key LIKE 'movie/%' ORDER BY watched_at DESC LIMIT 5000",
            ("$a", account)))
        using (var reader = cmd.ExecuteReader())
            while (reader.Read())
                if (JsonNode.Parse(reader.GetString(0)) is JsonObject d
                    && LicenceClient.Num(d["parentId"]) is { } p && p > 0)
                    watched.Add((p, reader.GetInt64(1)));
        var started = new List<(long Id, long At)>();
        // Started movies take their id from the text after "movie/" in the progress key. For
        // example, "movie/42" gives 42.
        using (var cmd = Cmd(db, "SELECT key, updated FROM progress WHERE account=$a AND key LIKE 'movie/%' ORDER BY updated DESC LIMIT 50",
            ("$a", account)))
        using (var reader = cmd.ExecuteReader())
            while (reader.Read())
                if (long.TryParse(reader.GetString(0)["movie/".Length..], out var p) && p > 0)
                    started.Add((p, reader.GetInt64(1)));
        // Only the 50 most recent watched films add to taste, but every watched id read still goes
        // into Resolved.
        taste.AddRange(watched.Take(50).Select(w => new TasteItem(w.Id, HomeRanking.Watched, w.At)));
        taste.AddRange(started.Select(p => new TasteItem(p.Id, HomeRanking.InProgress, p.At)));
        // An id may appear more than once in taste across categories. The HashSet removes repeats
        // only from Resolved.
        return (taste, watched.Select(w => w.Id).Concat(started.Select(p => p.Id)).ToHashSet());
    }

    /// <summary>
    /// Takes ids from watched keys of the form movie/&lt;number&gt;; keys whose suffix doesn't
    /// parse are skipped.
    /// </summary>
    public HashSet<long> WatchedMovieIds(Guid library)
    {
        using var db = Open();
        using var cmd = Cmd(db, "SELECT key FROM watched WHERE account=$a AND key LIKE 'movie/%'", ("$a", library.ToString()));
        using var reader = cmd.ExecuteReader();
        var ids = new HashSet<long>();
        while (reader.Read())
            if (long.TryParse(reader.GetString(0)["movie/".Length..], out var id)) ids.Add(id);
        return ids;
    }

    /// <summary>
    /// The outbox key is (account, kind, item_key), so a later change replaces any unsent one and
    /// only the latest state per item is sent. deleted is 1 exactly when data is null.
    /// </summary>
    private static void Queue(SqliteConnection db, Guid library, string kind, string itemKey, JsonObject? data, long at)
    {
        using var cmd = Cmd(db, "INSERT OR REPLACE INTO outbox VALUES($a,$k,$i,$d,$t,$x)",
            ("$a", library.ToString()), ("$k", kind), ("$i", itemKey),
            ("$d", data?.ToJsonString()), ("$t", at), ("$x", data == null ? 1 : 0));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Oldest first, capped at limit. Data is null for deletions or when the stored text isn't a
    /// JSON object.
    /// </summary>
    public List<OutboxChange> Outbox(Guid library, int limit = 500)
    {
        using var db = Open();
        using var cmd = Cmd(db, "SELECT kind, item_key, data, updated, deleted FROM outbox WHERE account=$a ORDER BY updated LIMIT $l", ("$a", library.ToString()), ("$l", limit));
        using var reader = cmd.ExecuteReader();
        var result = new List<OutboxChange>();
        while (reader.Read())
            result.Add(new OutboxChange(reader.GetString(0), reader.GetString(1),
                reader.IsDBNull(2) ? null : JsonNode.Parse(reader.GetString(2)) as JsonObject,
                reader.GetInt64(3), reader.GetInt64(4) != 0));
        return result;
    }

    /// <summary>
    /// All deletes run in one transaction, so either all of them commit or none do.
    /// </summary>
    public void RemoveSent(Guid library, IEnumerable<OutboxChange> sent)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        foreach (var c in sent)
        {
            // updated<=$t keeps a change that was re-queued with a newer time after Outbox read
            // it, so it is still sent next round.
            using var cmd = Cmd(db, "DELETE FROM outbox WHERE account=$a AND kind=$k AND item_key=$i AND updated<=$t",
                ("$a", library.ToString()), ("$k", c.Kind), ("$i", c.ItemKey), ("$t", c.UpdatedAt));
            cmd.Transaction = tx;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Only the pending timestamp matters to ApplyRemote, so the payload is left null.
    /// </summary>
    private OutboxChange? Pending(SqliteConnection db, Guid library, string kind, string itemKey)
    {
        using var cmd = Cmd(db, "SELECT updated FROM outbox WHERE account=$a AND kind=$k AND item_key=$i",
            ("$a", library.ToString()), ("$k", kind), ("$i", itemKey));
        return cmd.ExecuteScalar() is long t ? new OutboxChange(kind, itemKey, null, t, false) : null;
    }

    /// <summary>
    /// Re-queues all local state for the library at its original timestamps, replacing any pending
    /// rows for the same items.
    /// </summary>
    public void QueueEverything(Guid library)
    {
        using var db = Open();
        foreach (var f in AllFavourites(library, null))
            Queue(db, library, "fav", LibraryWire.FavouriteKey(f.Section, f.Id), LibraryWire.Favourite(f), AddedAt(db, library, f));
        using (var cmd = Cmd(db, "SELECT key, position_ms, duration_ms, updated, meta FROM progress WHERE account=$a AND meta IS NOT NULL", ("$a", library.ToString())))
        using (var reader = cmd.ExecuteReader())
        {
            // Rows are collected first and the reader is closed before any outbox write runs on
            // this connection.
            var rows = new List<(string Key, JsonObject Data, long At)>();
            while (reader.Read())
            {
                // Progress with non-syncing keys or non-object meta is not queued; watched rows
                // below are not filtered by Syncs.
                if (!LibraryWire.Syncs(reader.GetString(0))) continue;
                if (JsonNode.Parse(reader.GetString(4)) is JsonObject meta)
                    rows.Add((reader.GetString(0),
                        LibraryWire.Progress(meta, reader.GetInt64(1), reader.GetInt64(2)), reader.GetInt64(3)));
            }
            reader.Close();
            foreach (var (key, data, at) in rows)
                Queue(db, library, "progress", key, data, at);
        }
        using var watch = Cmd(db, "SELECT key, data, watched_at FROM watched WHERE account=$a", ("$a", library.ToString()));
        using var wreader = watch.ExecuteReader();
        var marks = new List<(string Key, JsonObject Data, long At)>();
        while (wreader.Read())
            if (JsonNode.Parse(wreader.GetString(1)) is JsonObject data)
                marks.Add((wreader.GetString(0), data, wreader.GetInt64(2)));
        // Closed before queueing, as with the progress reader above.
        wreader.Close();
        foreach (var (key, data, at) in marks)
            Queue(db, library, "watched", key, data, at);
    }

    private static long AddedAt(SqliteConnection db, Guid library, Favourite f)
    {
        using var cmd = Cmd(db, "SELECT added FROM favourites WHERE account=$a AND section=$s AND id=$id",
            ("$a", library.ToString()), ("$s", f.Section.Key()), ("$id", f.Id));
        // An absent row or a NULL added both give 0.
        return cmd.ExecuteScalar() as long? ?? 0;
    }

    public string? Meta(string key)
    {
        using var db = Open();
        using var cmd = Cmd(db, "SELECT value FROM meta WHERE key=$k", ("$k", key));
        // Returns null when the key is absent.
        return cmd.ExecuteScalar() as string;
    }

    public void SetMeta(string key, string value)
    {
        using var db = Open();
        // Replaces any existing value for the key.
        using var cmd = Cmd(db, "INSERT OR REPLACE INTO meta VALUES($k,$v)", ("$k", key), ("$v", value));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns true only when local data changed. Applied changes are neither queued in the outbox
    /// nor reported through Queued.
    /// </summary>
    public bool ApplyRemote(Guid library, string kind, string itemKey, JsonObject? data, long updatedAt, bool deleted)
    {
        using var db = Open();
        // A pending local change at the same or a later time wins, and the remote one is dropped,
        // because the local change will be sent itself.
        if (Pending(db, library, kind, itemKey) is { } p && p.UpdatedAt >= updatedAt) return false;
        var account = library.ToString();
        switch (kind)
        {
            case "fav":
                // A key that ParseFavouriteKey cannot split into section and id is rejected.
                if (LibraryWire.ParseFavouriteKey(itemKey) is var (section, id))
                {
                    using var cur = Cmd(db, "SELECT added FROM favourites WHERE account=$a AND section=$s AND id=$id",
                        ("$a", account), ("$s", section.Key()), ("$id", id));
                    var added = cur.ExecuteScalar() as long?;
                    // A null local time compares false, so a missing row falls through. Example:
                    // local 2000 against remote 1500 or 2000 returns false; against 2500 it goes
                    // on.
                    if (added >= updatedAt) return false;
                    if (deleted)
                    {
                        // Deleting a favourite that doesn't exist locally changes nothing.
                        if (added == null) return false;
                        using var del = Cmd(db, "DELETE FROM favourites WHERE account=$a AND section=$s AND id=$id",
                            ("$a", account), ("$s", section.Key()), ("$id", id));
                        del.ExecuteNonQuery();
                        return true;
                    }
                    if (data is null || LibraryWire.ParseFavourite(library, section, id, data) is not { } favourite) return false;
                    // The remote time becomes added, so later comparisons and ordering use it.
                    PutFavourite(db, favourite, updatedAt);
                    return true;
                }
                return false;
            case "progress":
                using (var cur = Cmd(db, "SELECT updated FROM progress WHERE account=$a AND key=$k", ("$a", account), ("$k", itemKey)))
                {
                    var at = cur.ExecuteScalar() as long?;
                    // Same rule as for favourites: the local row must be older than the remote
                    // change.
                    if (at >= updatedAt) return false;
                    if (deleted)
                    {
                        if (at == null) return false;
                        using var del = Cmd(db, "DELETE FROM progress WHERE account=$a AND key=$k", ("$a", account), ("$k", itemKey));
                        del.ExecuteNonQuery();
                        return true;
                    }
                    // Payloads that ParseProgress rejects are ignored.
                    if (data is null || LibraryWire.ParseProgress(data) is not { } row) return false;
                    using var cmd = Cmd(db, "INSERT OR REPLACE INTO progress(account, key, position_ms, duration_ms, updated, meta) VALUES($a,$k,$p,$d,$u,$m)",
                        ("$a", account), ("$k", itemKey), ("$p", row.PositionMs), ("$d", row.DurationMs), ("$u", updatedAt), ("$m", row.Meta.ToJsonString()));
                    cmd.ExecuteNonQuery();
                    return true;
                }
            case "watched":
                using (var cur = Cmd(db, "SELECT watched_at FROM watched WHERE account=$a AND key=$k", ("$a", account), ("$k", itemKey)))
                {
                    var at = cur.ExecuteScalar() as long?;
                    // A missing local row compares false here too, so it falls through.
                    if (at >= updatedAt) return false;
                    if (deleted)
                    {
                        if (at == null) return false;
                        using var del = Cmd(db, "DELETE FROM watched WHERE account=$a AND key=$k", ("$a", account), ("$k", itemKey));
                        del.ExecuteNonQuery();
                        return true;
                    }
                    if (data is null) return false;
                    // The data goes through CleanWatched before storing, and watched_at is set to
                    // the remote time.
                    PutWatched(db, library, itemKey, LibraryWire.CleanWatched(data), updatedAt);
                    // One status per item within the library: a newer watched
                    // record supersedes an older play position, whichever
                    // device it came from.
                    using var clear = Cmd(db, "DELETE FROM progress WHERE account=$a AND key=$k AND updated<$t",
                        ("$a", account), ("$k", itemKey), ("$t", updatedAt));
                    // A remote watched deletion never reaches this step, so its progress row is
                    // left in place.
                    clear.ExecuteNonQuery();
                    return true;
                }
            default:
                // Unknown kinds are ignored and reported as not applied.
                return false;
        }
    }
}
