/*
 * Persists per-account catalog sections (categories, items and item-to-category links) in one
 * SQLite file and answers paged, newest-first, language, id-list and substring queries against it.
 * The constructor opens a connection that stays open for the object's lifetime, switches the file
 * to WAL and creates or extends the schema. Every other method opens its own short-lived
 * connection from the same connection string. Replace rewrites a whole section in one transaction
 * and records a load time in meta that LoadedAt reads back. The read methods share Columns and
 * Read, so their column order must stay aligned.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace SyriMex.Core;

/// <summary>
/// The catalog lives in a local SQLite file instead of in memory: raw rows go straight to the
/// database and the UI pulls one category page at a time, with indexed category joins.
/// One file holds every account; rows are keyed by account id and dropped when an account is
/// removed.
/// </summary>
public sealed class CatalogDb : IDisposable
{
	/// <summary>
	/// ByIds queries at most this many distinct ids per call; any ids past the first 500 are not
	/// looked up.
	/// </summary>
	public const int BatchSize = 500;

	/// <summary>
	/// Opened in the constructor and closed only by Dispose; the other methods declare a local also
	/// named db that hides this field and use their own connections.
	/// </summary>
	private readonly SqliteConnection db;
	private readonly string connectionString;

	/// <summary>
	/// Column order must match the ordinals in Read (0 = id … 8 = added), and every query that uses
	/// it must alias items as i.
	/// </summary>
	private const string Columns = "i.id, i.name, i.image, i.ext, i.cats, i.archive, i.rating, i.year, i.added";

	public CatalogDb(string path)
	{
		// With pooling off, each Open creates a fresh physical connection, and disposing it
		// releases the file handle at once.
		connectionString = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();
		db = new SqliteConnection(connectionString);
		db.Open();
		// WAL lets readers on other connections continue while Replace holds its write
		// transaction. The composite keys scope every id by account and section, and pos keeps the
		// source order.
		Exec("""
			PRAGMA journal_mode=WAL;
			PRAGMA synchronous=NORMAL;
			CREATE TABLE IF NOT EXISTS categories(account TEXT, section TEXT, id TEXT, name TEXT, pos INTEGER,
			    PRIMARY KEY(account, section, id));
			CREATE TABLE IF NOT EXISTS items(account TEXT, section TEXT, id INTEGER, name TEXT, search TEXT,
			    image TEXT, ext TEXT, cats TEXT, archive INTEGER, rating TEXT, year TEXT, url TEXT, pos INTEGER,
			    PRIMARY KEY(account, section, id));
			CREATE INDEX IF NOT EXISTS items_pos ON items(account, section, pos);
			CREATE TABLE IF NOT EXISTS item_cats(account TEXT, section TEXT, cat TEXT, id INTEGER, pos INTEGER,
			    PRIMARY KEY(account, section, cat, id));
			CREATE INDEX IF NOT EXISTS item_cats_pos ON item_cats(account, section, cat, pos);
			CREATE TABLE IF NOT EXISTS meta(key TEXT PRIMARY KEY, value TEXT);
			""");
		// Added later; CREATE IF NOT EXISTS would not extend a catalog created by an older build.
		foreach (var column in new[] { "added INTEGER DEFAULT 0", "lang TEXT DEFAULT ''" })
		{
			// An existing column makes ALTER fail with a "duplicate column" error; only that error
			// is swallowed, so any other failure still propagates. This must run before the
			// indexes below, which reference added and lang.
			try { Exec("ALTER TABLE items ADD COLUMN " + column); } catch (SqliteException e) when (e.Message.Contains("duplicate column")) { }
		}
		// These indexes depend on the added and lang columns, which the ALTERs above guarantee.
		Exec("""
			CREATE INDEX IF NOT EXISTS items_added ON items(account, section, added);
			CREATE INDEX IF NOT EXISTS items_lang_added ON items(account, section, lang, added);
			CREATE INDEX IF NOT EXISTS item_cats_id ON item_cats(account, section, id);
			""");
	}

	/// <summary>
	/// Returns a new open connection that the caller owns and must dispose; every caller wraps it
	/// in using.
	/// </summary>
	private SqliteConnection Open()
	{
		var c = new SqliteConnection(connectionString);
		c.Open();
		return c;
	}

	public static CatalogDb Default() => new(AppPaths.File("catalog.db"));

	/// <summary>
	/// The constructor and Clear pass multi-statement scripts here, relying on ExecuteNonQuery to
	/// run each statement in turn.
	/// </summary>
	private void Exec(string sql)
	{
		using var c = Open();
		using var cmd = c.CreateCommand();
		cmd.CommandText = sql;
		cmd.ExecuteNonQuery();
	}

	// ---------- write ----------

	public DateTimeOffset? LoadedAt(Guid account, CatalogSection section)
	{
		using var db = Open();
		using var cmd = db.CreateCommand();
		cmd.CommandText = "SELECT value FROM meta WHERE key=$k";
		cmd.Parameters.AddWithValue("$k", $"loaded.{account}.{section.Key()}");
		// Key format "loaded.{account}.{sectionKey}" must match the key Replace writes. The value
		// is Unix seconds stored as text; a missing row or an unparsable value yields null.
		return cmd.ExecuteScalar() is string v && long.TryParse(v, out var s) ? DateTimeOffset.FromUnixTimeSeconds(s) : null;
	}

	/// <summary>Replaces one section for an account inside a single transaction.
	/// Items stream from the caller, so the original response never has to fit in memory at once.</summary>
	public async Task<int> Replace(Guid account, CatalogSection section, IEnumerable<Category> categories, IAsyncEnumerable<(CatalogItem Item, string Url)> items, CancellationToken ct = default)
	{
		var acc = account.ToString();
		var sec = section.Key();
		using var db = new SqliteConnection(connectionString);
		db.Open();
		// The refresh service and the UI can both load the same account; SQLite only lets one
		// writer in at a time, so wait for the lock instead of failing with "database is locked".
		using (var pragma = db.CreateCommand())
		{
			// busy_timeout applies per connection, so it is set on this connection before the
			// transaction begins.
			pragma.CommandText = "PRAGMA busy_timeout=10000";
			pragma.ExecuteNonQuery();
		}
		// Deletes and inserts share this transaction, so other connections see either the old
		// section or the complete new one. If enumeration or any insert throws before Commit,
		// disposing tx rolls everything back.
		using var tx = db.BeginTransaction();
		foreach (var t in new[] { "categories", "items", "item_cats" })
		{
			using var d = db.CreateCommand();
			// The table name comes from the fixed array above; account and section are bound as
			// parameters.
			d.CommandText = $"DELETE FROM {t} WHERE account=$a AND section=$s";
			d.Parameters.AddWithValue("$a", acc);
			d.Parameters.AddWithValue("$s", sec);
			d.ExecuteNonQuery();
		}
		using (var cat = db.CreateCommand())
		{
			cat.CommandText = "INSERT OR REPLACE INTO categories VALUES($a,$s,$id,$name,$pos)";
			var pId = cat.Parameters.Add("$id", SqliteType.Text); var pName = cat.Parameters.Add("$name", SqliteType.Text); var pPos = cat.Parameters.Add("$pos", SqliteType.Integer);
			cat.Parameters.AddWithValue("$a", acc); cat.Parameters.AddWithValue("$s", sec);
			var i = 0;
			// pos is the 0-based enumeration index, and Categories orders by it.
			foreach (var c in categories) { pId.Value = c.Id; pName.Value = c.Name; pPos.Value = i++; cat.ExecuteNonQuery(); }
		}
		using var item = db.CreateCommand();
		item.CommandText = "INSERT OR REPLACE INTO items(account, section, id, name, search, image, ext, cats, archive, rating, year, url, pos, added, lang)\nVALUES($a,$s,$id,$name,$search,$image,$ext,$cats,$archive,$rating,$year,$url,$pos,$added,$lang)";
		item.Parameters.AddWithValue("$a", acc); item.Parameters.AddWithValue("$s", sec);
		// Every parameter is created up front with a DBNull placeholder, so Prepare sees the full
		// set and the loop below only assigns values.
		foreach (var n in new[] { "$id", "$name", "$search", "$image", "$ext", "$cats", "$archive", "$rating", "$year", "$url", "$pos", "$added", "$lang" })
			item.Parameters.AddWithValue(n, DBNull.Value);
		using var link = db.CreateCommand();
		link.CommandText = "INSERT OR IGNORE INTO item_cats VALUES($a,$s,$cat,$id,$pos)";
		link.Parameters.AddWithValue("$a", acc); link.Parameters.AddWithValue("$s", sec);
		var lCat = link.Parameters.Add("$cat", SqliteType.Text);
		var lId = link.Parameters.Add("$id", SqliteType.Integer);
		var lPos = link.Parameters.Add("$pos", SqliteType.Integer);
		// Both statements are compiled once and reused for every streamed row.
		item.Prepare();
		link.Prepare();

		var count = 0;
		await foreach (var (x, url) in items.WithCancellation(ct))
		{
			item.Parameters["$id"].Value = x.Id;
			item.Parameters["$name"].Value = x.Name;
			// Search matches its normalised query against this column, not against the display
			// name.
			item.Parameters["$search"].Value = Names.SearchKey(Names.Clean(x.Name));
			item.Parameters["$image"].Value = DbValue(x.Image);
			item.Parameters["$ext"].Value = DbValue(x.Ext);
			// Stored raw as a '|'-separated list. For example, "3|7||9" is kept as is, while the
			// split below creates links only for 3, 7 and 9.
			item.Parameters["$cats"].Value = x.CategoryIds;
			item.Parameters["$archive"].Value = x.HasArchive ? 1 : 0;
			item.Parameters["$rating"].Value = DbValue(x.Rating);
			item.Parameters["$year"].Value = DbValue(x.Year);
			item.Parameters["$url"].Value = DbValue(url);
			// Items receive pos 0…n-1 in stream order, and each link row reuses its item's pos, so
			// category pages keep the same relative order as the full section.
			item.Parameters["$pos"].Value = count;
			item.Parameters["$added"].Value = x.Added;
			item.Parameters["$lang"].Value = x.Lang;
			// A repeated id replaces the earlier row (taking the later pos), while its link rows
			// use OR IGNORE and keep the earlier pos. count still increments for each streamed
			// row.
			item.ExecuteNonQuery();
			foreach (var c in x.CategoryIds.Split('|', StringSplitOptions.RemoveEmptyEntries))
			{
				lCat.Value = c; lId.Value = x.Id; lPos.Value = count;
				link.ExecuteNonQuery();
			}
			count++;
		}
		using (var meta = db.CreateCommand())
		{
			meta.CommandText = "INSERT OR REPLACE INTO meta VALUES($k,$v)";
			// Uses the same section key as LoadedAt, so the timestamp is visible only after this
			// transaction commits.
			meta.Parameters.AddWithValue("$k", $"loaded.{account}.{sec}");
			meta.Parameters.AddWithValue("$v", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
			meta.ExecuteNonQuery();
		}
		tx.Commit();
		// The number of items enumerated, including any repeated ids.
		return count;
	}

	// ---------- read ----------

	public List<Category> Categories(Guid account, CatalogSection section)
	{
		using var db = Open();
		using var cmd = db.CreateCommand();
		// Categories come back in the order they were passed to Replace.
		cmd.CommandText = "SELECT id, name FROM categories WHERE account=$a AND section=$s ORDER BY pos";
		cmd.Parameters.AddWithValue("$a", account.ToString());
		cmd.Parameters.AddWithValue("$s", section.Key());
		using var r = cmd.ExecuteReader();
		var list = new List<Category>();
		while (r.Read()) list.Add(new Category(r.GetString(0), r.GetString(1)));
		return list;
	}

	/// <summary>
	/// The cats column is read as a non-null string, archive maps 1 to true, and a NULL added
	/// becomes 0.
	/// </summary>
	private static CatalogItem Read(SqliteDataReader r) => new(
		r.GetInt64(0), r.GetString(1),
		r.IsDBNull(2) ? null : r.GetString(2),
		r.IsDBNull(3) ? null : r.GetString(3),
		r.GetString(4),
		r.GetInt64(5) == 1,
		r.IsDBNull(6) ? null : r.GetString(6),
		r.IsDBNull(7) ? null : r.GetString(7),
		r.IsDBNull(8) ? 0 : r.GetInt64(8));

	/// <summary>
	/// Parameters are bound by name, and all rows are materialised before the connection is
	/// disposed.
	/// </summary>
	private List<CatalogItem> Query(string sql, params (string, object)[] args)
	{
		using var db = Open();
		using var cmd = db.CreateCommand();
		cmd.CommandText = sql;
		foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v);
		using var r = cmd.ExecuteReader();
		var list = new List<CatalogItem>();
		while (r.Read()) list.Add(Read(r));
		return list;
	}

	/// <summary>Most recently added titles across the whole catalog (or one category), newest first.
	/// Ties keep catalog order, so a feed without its own date simply follows the API's order.</summary>
	public List<CatalogItem> Newest(Guid account, CatalogSection section, int limit) => Query(
		$"SELECT {Columns} FROM items i WHERE i.account=$a AND i.section=$s ORDER BY i.added DESC, i.pos LIMIT $l",
		("$a", account.ToString()), ("$s", section.Key()), ("$l", limit));

	/// <summary>
	/// Each language gets its own parameter: ["en","de"] yields "IN ($g0,$g1)". An empty list
	/// returns an empty result without running a query.
	/// </summary>
	public List<CatalogItem> NewestInLanguages(Guid account, CatalogSection section, IReadOnlyList<string> langs, int limit)
	{
		if (langs.Count == 0) return [];
		var inList = string.Join(",", langs.Select((_, i) => $"$g{i}"));
		var args = new List<(string, object)> { ("$a", account.ToString()), ("$s", section.Key()), ("$l", limit) };
		args.AddRange(langs.Select((g, i) => ($"$g{i}", (object)g)));
		return Query($"SELECT {Columns} FROM items i WHERE i.account=$a AND i.section=$s AND i.lang IN ({inList}) ORDER BY i.added DESC, i.pos LIMIT $l", [.. args]);
	}

	/// <summary>
	/// Ties in added fall back to k.pos, which equals the item's pos in the full section.
	/// </summary>
	public List<CatalogItem> NewestInCategory(Guid account, CatalogSection section, string categoryId, int limit) => Query(
		$"SELECT {Columns} FROM item_cats k JOIN items i ON i.account=k.account AND i.section=k.section AND i.id=k.id\nWHERE k.account=$a AND k.section=$s AND k.cat=$c ORDER BY i.added DESC, k.pos LIMIT $l",
		("$a", account.ToString()), ("$s", section.Key()), ("$c", categoryId), ("$l", limit));

	/// <summary>
	/// Ids are longs, so they are written into the SQL as numeric literals. [5,5,9] becomes "IN
	/// (5,9)". Result order follows SQLite rather than the input order, and ids with no row are
	/// simply absent.
	/// </summary>
	public List<CatalogItem> ByIds(Guid account, CatalogSection section, IEnumerable<long> ids)
	{
		var batch = ids.Distinct().Take(BatchSize).ToList();
		if (batch.Count == 0) return [];
		return Query(
			$"SELECT {Columns} FROM items i WHERE i.account=$a AND i.section=$s AND i.id IN ({string.Join(",", batch)})",
			("$a", account.ToString()), ("$s", section.Key()));
	}

	/// <summary>SQL clause that drops titles in any of the given categories: an item stays visible
	/// unless every one of its own categories is blocked.
	/// Categoryless titles are never hidden — there is nothing to match them against.</summary>
	private const string BlockedFilter = """
		 AND (NOT EXISTS (SELECT 1 FROM item_cats b WHERE b.account=i.account AND b.section=i.section AND b.id=i.id)
		      OR EXISTS (SELECT 1 FROM item_cats b WHERE b.account=i.account AND b.section=i.section AND b.id=i.id
		                 AND b.cat NOT IN (SELECT value FROM json_each($blocked))))
		""";

	/// <summary>
	/// As a side effect, this adds $blocked to the command it is given, so it must be called on the
	/// same command that will run the returned text. For example, with blocked {"3"}, an item in
	/// categories 3 and 7 stays visible, while an item only in 3 is hidden.
	/// </summary>
	private static string Filter(SqliteCommand c, IReadOnlyCollection<string> blocked)
	{
		if (blocked == null || blocked.Count == 0) return "";
		c.Parameters.AddWithValue("$blocked", JsonSerializer.Serialize(blocked));
		return BlockedFilter;
	}

	/// <summary>
	/// With a null categoryId the whole section is counted through the blocked filter. With a
	/// category id, only link rows for that category are counted and blocked is not consulted.
	/// </summary>
	public int Count(Guid account, CatalogSection section, string categoryId, IReadOnlyCollection<string> blocked = null)
	{
		using var db = Open();
		using var cmd = db.CreateCommand();
		// Filter runs while the text is concatenated, so $blocked is added before $a and $s; since
		// parameters are named, the order does not matter.
		cmd.CommandText = categoryId == null
			? "SELECT count(*) FROM items i WHERE i.account=$a AND i.section=$s" + Filter(cmd, blocked)
			: "SELECT count(*) FROM item_cats WHERE account=$a AND section=$s AND cat=$c";
		cmd.Parameters.AddWithValue("$a", account.ToString());
		cmd.Parameters.AddWithValue("$s", section.Key());
		if (categoryId != null) cmd.Parameters.AddWithValue("$c", categoryId);
		return Convert.ToInt32(cmd.ExecuteScalar());
	}

	/// <summary>
	/// Offset paging: the whole section is ordered by i.pos, a category by k.pos, so the same
	/// offset always maps to the same slice until the next Replace.
	/// </summary>
	public List<CatalogItem> Page(Guid account, CatalogSection section, string categoryId, int offset, int limit, IReadOnlyCollection<string> blocked = null)
	{
		using var db = Open();
		using var cmd = db.CreateCommand();
		// Keep the blocked filter in step with Count() above: paging past it would disagree with the
		// count and show titles the API considers blocked.
		cmd.CommandText = categoryId == null
			? $"SELECT {Columns} FROM items i WHERE i.account=$a AND i.section=$s{Filter(cmd, blocked)} ORDER BY i.pos LIMIT $l OFFSET $o"
			: $"SELECT {Columns} FROM item_cats k JOIN items i ON i.account=k.account AND i.section=k.section AND i.id=k.id\nWHERE k.account=$a AND k.section=$s AND k.cat=$c ORDER BY k.pos LIMIT $l OFFSET $o";
		cmd.Parameters.AddWithValue("$a", account.ToString());
		cmd.Parameters.AddWithValue("$s", section.Key());
		if (categoryId != null) cmd.Parameters.AddWithValue("$c", categoryId);
		cmd.Parameters.AddWithValue("$l", limit);
		cmd.Parameters.AddWithValue("$o", offset);
		using var r = cmd.ExecuteReader();
		var list = new List<CatalogItem>();
		while (r.Read()) list.Add(Read(r));
		return list;
	}

	/// <summary>Substring search across the whole catalog on the normalised search key.
	/// Exact matches rank first, then prefix, then word starts, then any other match.
	/// Only LIKE patterns are used, so no FTS module is needed.</summary>
	public List<CatalogItem> Search(Guid account, CatalogSection section, string query, int limit = 200, IReadOnlyCollection<string> blocked = null)
	{
		var key = Names.SearchKey(query.Trim());
		// A query that normalises to an empty key, such as whitespace only, returns no results.
		if (key.Length == 0) return [];
		// Backslash is escaped first so the escapes added for % and _ are not doubled. For
		// example, "50%_off" becomes "50\%\_off".
		var esc = key.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
		using var db = Open();
		using var cmd = db.CreateCommand();
		// For the key "star": "star" ranks 0, "star wars" ranks 1, "the star" ranks 2 (a word
		// start needs a preceding space) and "lodestar" ranks 3. Within a rank, shorter keys come
		// first, then catalog order.
		cmd.CommandText =
			$"SELECT {Columns} FROM items i WHERE i.account=$a AND i.section=$s AND i.search LIKE $any ESCAPE '\\'{Filter(cmd, blocked)}\n" +
			"ORDER BY CASE WHEN i.search=$q THEN 0 WHEN i.search LIKE $start ESCAPE '\\' THEN 1\n" +
			"              WHEN i.search LIKE $word ESCAPE '\\' THEN 2 ELSE 3 END, length(i.search), i.pos\n" +
			"LIMIT $l";
		cmd.Parameters.AddWithValue("$a", account.ToString());
		cmd.Parameters.AddWithValue("$s", section.Key());
		cmd.Parameters.AddWithValue("$q", key);
		cmd.Parameters.AddWithValue("$any", $"%{esc}%");
		cmd.Parameters.AddWithValue("$start", $"{esc}%");
		cmd.Parameters.AddWithValue("$word", $"% {esc}%");
		cmd.Parameters.AddWithValue("$l", limit);
		using var r = cmd.ExecuteReader();
		var list = new List<CatalogItem>();
		while (r.Read()) list.Add(Read(r));
		return list;
	}

	/// <summary>
	/// Returns null when there is no such row or when its url was stored as NULL.
	/// </summary>
	public string StoredUrl(Guid account, CatalogSection section, long id)
	{
		using var db = Open();
		using var cmd = db.CreateCommand();
		cmd.CommandText = "SELECT url FROM items WHERE account=$a AND section=$s AND id=$id";
		cmd.Parameters.AddWithValue("$a", account.ToString());
		cmd.Parameters.AddWithValue("$s", section.Key());
		cmd.Parameters.AddWithValue("$id", id);
		return cmd.ExecuteScalar() as string;
	}

	/// <summary>
	/// Removes the account's rows from the three data tables, each on its own connection, and then
	/// its loaded.* meta keys.
	/// </summary>
	public void DeleteAccount(Guid account)
	{
		foreach (var t in new[] { "categories", "items", "item_cats" })
		{
			using var db = Open();
			using var cmd = db.CreateCommand();
			cmd.CommandText = $"DELETE FROM {t} WHERE account=$a";
			cmd.Parameters.AddWithValue("$a", account.ToString());
			cmd.ExecuteNonQuery();
		}
		using var db2 = Open();
		using var cmd2 = db2.CreateCommand();
		cmd2.CommandText = "DELETE FROM meta WHERE key LIKE $k";
		// A Guid's default string contains only hex digits and hyphens, so the pattern has no
		// stray % or _ wildcards before the trailing %.
		cmd2.Parameters.AddWithValue("$k", $"loaded.{account}.%");
		cmd2.ExecuteNonQuery();
	}

	public long SizeBytes()
	{
		var main = new SqliteConnectionStringBuilder(connectionString).DataSource;
		// Sums the main file and its WAL, skipping either one if absent; the -shm file is not
		// counted.
		return new[] { main, main + "-wal" }.Where(File.Exists).Sum(f => new FileInfo(f).Length);
	}

	public void Clear()
	{
		// Clears every account; meta rows whose keys do not start with "loaded." are kept.
		Exec("DELETE FROM categories; DELETE FROM items; DELETE FROM item_cats; DELETE FROM meta WHERE key LIKE 'loaded.%';");
		// TRUNCATE folds the WAL into the main file and truncates it, then VACUUM rebuilds the
		// file to release freed pages, so SizeBytes shrinks afterwards.
		Exec("PRAGMA wal_checkpoint(TRUNCATE); VACUUM;");
	}

	/// <summary>
	/// Closes only the long-lived connection; every other connection is disposed by the method that
	/// opened it.
	/// </summary>
	public void Dispose() => db.Dispose();

	/// <summary>
	/// ADO.NET parameters need DBNull for SQL NULL; Read converts these back to null.
	/// </summary>
	internal static object DbValue(object v) => v ?? DBNull.Value;
}
