using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace SyriMex.Core;

/// Talks to the site + keeps licence state. One instance per app.
public sealed class LicenceClient
{
	readonly HttpClient http;
	readonly LicenceStorage storage;
	readonly LicenceState state;
	readonly LicenceSecrets secrets;
	readonly Func<DateTimeOffset> clock;
	bool pingFailed;
	readonly SemaphoreSlim playlistLock = new(1, 1);

	public const string Platform = "windows";
	/// The issuer string every signed token carries.
	public static string Issuer => "https://licence-site.example";
	public IPlaylistHost? Host { get; set; }
	/// What the device names itself on the site.
	public string DeviceName { get; init; } = Environment.MachineName;
	public string AppVersion { get; init; } = AppConfig.Version;

	public string DeviceId { get; }
	public LicencePlan Plan { get; private set; }
	public DateTimeOffset? EntitledUntil { get; private set; }
	public DateTimeOffset? TokenExpiresAt { get; private set; }
	public string? Mac => state.Mac;
	public string? DeviceKey => secrets.DeviceKey;
	public string? ManageUrl => state.ManageUrl;
	public DateTimeOffset? LastCheck => state.LastCheck;
	public string? Refusal => state.Refusal;
	/// True after a failed validation — watching continues; the panel says so.
	public bool Offline { get; private set; }
	public bool RestorePending { get; private set; }
	public bool Checking { get; private set; }
	/// Fires on the calling thread after any state change; host marshals.
	public event Action? Changed;

	public LicenceClient(HttpClient http, LicenceStorage storage, string? deviceId = null, Func<DateTimeOffset>? clock = null)
	{
		this.http = http;
		this.storage = storage;
		this.clock = clock ?? (() => DateTimeOffset.UtcNow);
		state = storage.LoadState();
		secrets = storage.LoadSecrets();
		// The device id is derived after the secrets load, because the fallback id lives in those
		// secrets and the save callback writes them back.
		DeviceId = deviceId ?? DeviceIds.ForThisMachine(secrets, () => storage.SaveSecrets(secrets));
		// Start-up applies the stored token with online false, so it must pass the full
		// clock-rollback rule before any plan is granted.
		ApplyToken(state.Token, online: false);
	}

	public static LicenceClient Default() => new(DefaultHttp(), LicenceStorage.Default());

	public static HttpClient DefaultHttp()
	{
		var client = new HttpClient { BaseAddress = AppConfig.SiteUrl, Timeout = TimeSpan.FromSeconds(20) };
		client.DefaultRequestHeaders.UserAgent.ParseAdd($"SyriMex/{AppConfig.Version} (Windows)");
		return client;
	}

	/// Admin-off mode: the app never locks.
	public bool Enforced => AppConfig.LicenceEnforced;
	/// <summary>
	/// A reset_limited refusal locks the app even when the token still grants a plan.
	/// </summary>
	public bool Locked => Plan is LicencePlan.None or LicencePlan.Unknown || state.Refusal == "reset_limited";
	/// Days left on trial, rounded up; null when not on trial.
	public int? TrialDaysLeft => Plan != LicencePlan.Trial || EntitledUntil is not { } until
		? null
		: Math.Max(0, (int)(until - clock.Invoke()).TotalDays) + 1;
	/// True when the token is old enough or near enough to need a refresh, or while locked.
	public bool ValidateDue => !Checking && (clock.Invoke() - (state.LastCheck ?? DateTimeOffset.MinValue) > TimeSpan.FromHours(6)
		|| (TokenExpiresAt ?? DateTimeOffset.MinValue) - clock.Invoke() < TimeSpan.FromDays(2)
		|| Locked);

	// MARK: - Validate / ping

	/// Asks the site "am I owed anything?" and applies the answer.
	public async Task<bool> Validate(CancellationToken ct = default)
	{
		Checking = true;
		int? rev = null;
		try
		{
			// The secret is sent only once one is stored. Any secret in the response replaces it,
			// and it is saved before the state.
			var body = new JsonObject
			{
				["deviceId"] = DeviceId,
				["name"] = DeviceName,
				["platform"] = Platform,
				["appVersion"] = AppVersion,
			};
			if (secrets.DeviceSecret is { } secret)
				body["deviceSecret"] = secret;

			var resp = await Post("/api/v1/validate", body, ct);
			if (Str(resp, "deviceSecret") is { } s) secrets.DeviceSecret = s;
			if (Str(resp, "deviceKey") is { } k) secrets.DeviceKey = k;
			storage.SaveSecrets(secrets);

			state.Mac = Str(resp, "mac") ?? state.Mac;
			state.ManageUrl = Str(resp, "manageUrl") ?? state.ManageUrl;
			var status = Str(resp, "status") ?? "ok";
			// A missing status counts as ok. Any other value is kept verbatim as the refusal.
			state.Refusal = status == "ok" ? null : status;
			if (Str(resp, "token") is { Length: > 0 } token)
			{
				state.Token = token;
				ApplyToken(token, online: true);
			}
			state.LastCheck = clock();
			Offline = false;
			// The playlist rev is only read when the device isn't refused, so a refused device
			// never starts a sync from here.
			if (state.Refusal is null) rev = Int(resp, "playlistsRev");
			RestorePending = Bool(resp, "restorePending");
			storage.SaveState(state);
			SyriMexLog.I("licence", $"validate {status} · plan {Plan} · locked {Locked}");
		}
		catch (LicenceHttpException http) when (http.Code == 429 && Str(http.Body, "status") == "reset_limited")
		{
			SyriMexLog.W("licence", "validate: reset_limited");
			state.Refusal = "reset_limited";
			Offline = false;
			storage.SaveState(state);
		}
		catch (Exception e) when (e is HttpRequestException or TaskCanceledException
			or LicenceHttpException
			or System.Text.Json.JsonException)
		{
			SyriMexLog.W("licence", $"validate failed (offline): {(e is LicenceHttpException h ? $"HTTP {h.Code}" : e.GetType().Name)}");
			Offline = true;
			return false;
		}
		finally
		{
			Checking = false;
			// One notify after everything — ApplyToken must not fire mid-flight.
			Changed?.Invoke();
		}
		// The sync runs after the finally block, so Changed has already fired for the validation
		// result. SyncPlaylists swallows its own HTTP failures.
		if (rev is { } r) await SyncIfChanged(r, ct);
		return true;
	}

	/// Verifies the token against hardware + clock and updates derived state.
	void ApplyToken(string? token, bool online = false)
	{
		// A missing token leaves the plan Unknown, which Locked treats as locked, so a fresh
		// install is locked until its first successful Validate.
		if (string.IsNullOrEmpty(token)) { Plan = LicencePlan.Unknown; return; }
		var t = LicenceToken.Verify(token, DeviceId, Issuer);
		if (t is null) { Plan = LicencePlan.Unknown; return; }
		EntitledUntil = t.EntitledUntil;
		TokenExpiresAt = t.ExpiresAt;

		// Advance the sealed watermark before judging this token: a rollback
		// then verdicts against the newest time ever stored.
		var now = clock();
		// The watermark is the newest of the stored value, the current clock and the token's issue
		// time. It is saved before the rollback check, so a later rollback is still measured
		// against the highest time ever seen.
		var latest = ClockGuard.Latest(secrets.LatestSeen, now, t.IssuedAt);
		if (latest != secrets.LatestSeen)
		{
			secrets.LatestSeen = latest;
			storage.SaveSecrets(secrets);
		}
		// A token just freshly issued is evidence the clock isn't rolled
		// back; the stored one keeps the full rule.
		if (!online && ClockGuard.RolledBack(now, latest)) { Plan = LicencePlan.Unknown; return; }

		// An unrecognised plan string maps to None rather than Unknown, so it locks the same way
		// an expired token does.
		Plan = !t.IsUsable(now) ? LicencePlan.None
			: t.Plan switch { "full" => LicencePlan.Full, "trial" => LicencePlan.Trial, _ => LicencePlan.None };
	}

	/// Public refresh: re-applies the stored token and fires once.
	/// Caller-triggered refreshes must move the UI, or a "Checking…"
	/// toggle around this would freeze it on.
	public void Recheck()
	{
		ApplyToken(state.Token!);
		Changed?.Invoke();
	}

	// MARK: - Device-key reset

	/// Throttled + entitled-only on the site. false = offline or refused.
	public async Task<bool> ResetKey(CancellationToken ct = default)
	{
		if (Auth() is not { } body) return false;
		try
		{
			var resp = await Post("/api/v1/device-key/reset", body, ct);
			if (Str(resp, "deviceKey") is not { } newKey)
				return false;
			// No key in a 2xx response counts as refused, and the stored key stays unchanged.
			secrets.DeviceKey = newKey; storage.SaveSecrets(secrets); Changed?.Invoke(); return true;
		}
		catch (Exception e) when (e is HttpRequestException or TaskCanceledException
			or LicenceHttpException
			or System.Text.Json.JsonException) { return false; }
	}

	// MARK: - Playlists

	public enum RestoreResult { Restored, WrongKey, Locked, Failed }

	/// Unlocks the held playlists under the old key, then pulls them.
	public async Task<RestoreResult> RestorePlaylists(string oldKey, CancellationToken ct = default)
	{
		if (Auth() is not { } body) return RestoreResult.Failed;
		body["key"] = oldKey;
		try
		{
			await Post("/api/v1/playlists/restore", body, ct);
			// The held copies are gone once restore succeeds, so the flag clears before the pull.
			// That way a failed sync cannot re-show the prompt.
			RestorePending = false;
			await SyncPlaylists(ct);
			return RestoreResult.Restored;
		}
		catch (LicenceHttpException http)
			{ return http.Code is 401 ? RestoreResult.WrongKey : http.Code is 429 ? RestoreResult.Locked : RestoreResult.Failed; }
		catch (Exception e) when (e is HttpRequestException or TaskCanceledException
			or System.Text.Json.JsonException) { return RestoreResult.Failed; }
		finally { Changed?.Invoke(); }
	}

	/// "No, these are mine now": drop the held copies.
	public async Task DiscardHeldPlaylists(CancellationToken ct = default)
	{
		if (Auth() is not { } body) return;
		try
		{
			await Post("/api/v1/playlists/discard", body, ct);
			RestorePending = false;
			Changed?.Invoke();
		}
		catch (Exception e) when (e is HttpRequestException or TaskCanceledException
			or LicenceHttpException
			or System.Text.Json.JsonException) { }
	}

	/// Cheap "anything changed?" poll.
	public async Task Ping(CancellationToken ct = default)
	{
		if (Auth() is not { } body) return;
		try
		{
			var resp = await Post("/api/v1/ping", body, ct);
			pingFailed = false;
			RestorePending = Bool(resp, "restorePending");
			// A missing rev reads as 0, which still differs from any stored non-zero rev and
			// triggers a sync.
			await SyncIfChanged(Int(resp, "playlistsRev") ?? 0, ct);
		}
		catch (Exception e) when (e is HttpRequestException or TaskCanceledException
			or LicenceHttpException
			or System.Text.Json.JsonException) { pingFailed = true; }
	}

	/// Last Ping couldn't reach the site.
	public bool PingFailed => pingFailed;

	async Task SyncIfChanged(int rev, CancellationToken ct)
	{
		// Accounts that were never pushed, or deletes still queued, force a pass even when the rev
		// is unchanged.
		bool unlinked = Host?.Accounts.Any(a => a.RemoteId is null) ?? false;
		if (rev != state.PlaylistsRev || unlinked || state.PendingDeletes.Count > 0)
			await SyncPlaylists(ct);
	}

	public void AccountRemoved(string? remoteId)
	{
		// A null remote id means the account never reached the site, so there is nothing to
		// delete. Duplicate ids are queued once.
		if (remoteId is null || state.PendingDeletes.Contains(remoteId)) return;
		state.PendingDeletes.Add(remoteId);
		storage.SaveState(state);
	}

	/// Two-way sync: merge the site's list in, push local-only accounts out.
	/// One pass at a time — a second concurrent pass would process the same
	/// snapshot and the LAST response's rev would stick (LicenceState.PlaylistsRev).
	public async Task SyncPlaylists(CancellationToken ct = default)
	{
		if (Auth() is not { } auth || Host is not { } host) return;
		// Lose the race → the running pass covers it; the next rev change
		// lines up another one.
		if (!await playlistLock.WaitAsync(0, ct)) return;
		try
		{
			// This loops over a copy because entries are removed inside it. Each delete is saved
			// as it completes, so a failure partway keeps only the rest queued.
			foreach (var remoteId in state.PendingDeletes.ToList())
			{
				var body = Auth()!; body["id"] = remoteId;
				await Post("/api/v1/playlists/delete", body, ct);
				state.PendingDeletes.Remove(remoteId); storage.SaveState(state);
			}
			// Local-only accounts are pushed before the pull, so the merge sees them with their
			// new remote ids instead of as strangers.
			foreach (var account in host.Accounts!.Where(a => a.RemoteId is null).ToList())
			{
				var body = Auth()!; body["playlist"] = PlaylistWire.ToWire(account);
				if (Str(await Post("/api/v1/playlists/save", body, ct), "id") is { } id)
					host.SetRemoteId(account.Id, id);
			}
			var resp = await Post("/api/v1/playlists", auth, ct);
			var remote = ((resp["playlists"] as JsonArray) ?? new JsonArray())
				.OfType<JsonObject>().Select(PlaylistWire.FromWire).OfType<Account>().ToList();
			host.MergeRemote(remote);
			// A missing rev is stored as 0.
			state.PlaylistsRev = Int(resp, "rev") ?? 0;
			storage.SaveState(state);
		}
		// The 402 boundary: "no longer entitled to cloud saving" is a race
		// with the cancel webhook, not a fault.
		catch (LicenceHttpException gone) when (gone.Code == 402) { }
		catch (Exception e) when (e is HttpRequestException or TaskCanceledException
			or LicenceHttpException
			or System.Text.Json.JsonException) { } // cloud saving waits
		finally { playlistLock.Release(); }
	}

	// MARK: - HTTP

	public JsonObject? Auth()
	{
		if (secrets.DeviceSecret is not { } s) return null;
		return new JsonObject { ["deviceId"] = DeviceId, ["deviceSecret"] = s };
	}

	/// POST relative to the site base, JSON in, JSON out.
	/// Non-2xx throws LicenceHttpException with the parsed body—that's how the
	/// caller learns deviceRefused / resetLimited.
	public async Task<JsonObject> Post(string path, JsonObject body, CancellationToken ct = default)
	{
		using var content = JsonContent.Create(body);
		// The path starts with a slash, so it resolves against the host root of the base address.
		using var response = await http.PostAsync(new Uri(http.BaseAddress ?? AppConfig.SiteUrl, path), content, ct);
		var text = await response.Content.ReadAsStringAsync(ct);
		JsonObject parsed;
		// A body that isn't a JSON object becomes an empty object, so error statuses still throw,
		// just with an empty body.
		try { parsed = (JsonNode.Parse(text) as JsonObject) ?? []; }
		catch (System.Text.Json.JsonException) { parsed = []; }
		if (!response.IsSuccessStatusCode)
			throw new LicenceHttpException((int)response.StatusCode, parsed);
		return parsed;
	}

	// Tolerant readers — host strings round-trip through different runtimes.

	internal static string? Str(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

	internal static int? Int(JsonObject o, string k) => Num(o[k]) is { } n ? (int)n : null;

	/// A JSON number parses to long when integral and to double otherwise —
	/// accept both, or readers drop the value without a word.
	internal static long? Num(JsonNode? n)
	{
		if (n is not JsonValue v) return null;
		if (v.TryGetValue<long>(out var l)) return l;
		if (v.TryGetValue<int>(out var i)) return i;
		// Fractional numbers are truncated, so 3.7 gives 3. NaN and infinities give null.
		return v.TryGetValue<double>(out var d) && double.IsFinite(d) ? (long)d : null;
	}
	internal static bool Bool(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
}

/// Converts between device accounts and the site's playlist wire format.
public static class PlaylistWire
{
	/// Device's account → the site's playlist element.
	public static JsonObject ToWire(Account a)
	{
		var name = string.IsNullOrEmpty(a.Name) ? "Playlist" : a.Name;
		// Names are cut to 60 characters. An empty name is sent as "Playlist".
		if (name.Length > 60) name = name[..60];
		return a.Kind == AccountKind.Xtream
			? new() { ["name"] = name, ["kind"] = "xtream", ["server"] = a.Server, ["username"] = a.Username, ["password"] = a.Password! }
			: new() { ["name"] = name, ["kind"] = "m3u", ["url"] = a.Server };
	}

	/// The site's `{id, kind, name, …}` → device's account.
	public static Account? FromWire(JsonObject p)
	{
		// Entries without an id, or of an unknown kind, return null and are filtered out by the
		// caller.
		if (LicenceClient.Str(p, "id") is not { Length: > 0 } remoteId) return null;
		var name = LicenceClient.Str(p, "name") is { Length: > 0 } n ? n : "Playlist";
		Account Xtream(string server, string user, string pass) => new()
		{
			Name = name, Kind = AccountKind.Xtream, Server = XtreamClient.Normalize(server),
			Username = user.Trim(), Password = pass, RemoteId = remoteId,
		};
		switch (LicenceClient.Str(p, "kind"))
		{
			case "xtream":
				return Xtream(LicenceClient.Str(p, "server") ?? "",
					LicenceClient.Str(p, "username") ?? "", LicenceClient.Str(p, "password") ?? "");
			case "m3u":
				var url = (LicenceClient.Str(p, "url") ?? "").Trim();
				// An m3u URL that carries Xtream credentials is adopted as an Xtream account.
				if (XtreamClient.CredentialsFromM3U(url) is { } c)
					return Xtream(c.Server, c.Username, c.Password);
				return new Account { Name = name, Kind = AccountKind.M3U, Server = url, RemoteId = remoteId };
		}
		return null;
	}

	/// Keeps local-only entries and those the site still lists; adopts or
	/// updates each remote one by remote id, then by login, so a playlist
	/// the device already has doesn't show twice.
	public static List<Account> Merge(IReadOnlyList<Account> local, IReadOnlyList<Account> remote)
	{
		var remoteIds = remote.Select(r => r.RemoteId).OfType<string>().ToHashSet();
		// A local entry with a remote id the site no longer lists is dropped, because the site has
		// deleted it.
		var result = local.Where(a => a.RemoteId is null || remoteIds.Contains(a.RemoteId)).ToList();
		foreach (var r in remote)
		{
			int i = result.FindIndex(a => a.RemoteId == r.RemoteId);
			// An unlinked local entry with the same login is adopted, so a playlist already on the
			// device isn't added twice.
			if (i < 0) i = result.FindIndex(a => a.RemoteId is null && a.SameLogin(r));
			// The remote entry takes over the local Id, so the app keeps the same identity for it.
			if (i >= 0) { r.Id = result[i].Id; result[i] = r; }
			else result.Add(r);
		}
		return result;
	}
}

/// IPlaylistHost over the app's AccountStore.
/// Every read-modify-write holds the lock _and_ reloads disk.
public sealed class AccountListHost(AccountStore store) : IPlaylistHost
{
	readonly object gate = new();

	public IReadOnlyList<Account>? Accounts { get { lock (gate) return store.Load(); } }
	public event Action? Merged;

	public void SetRemoteId(Guid id, string remoteId)
	{
		lock (gate)
		{
			var list = store.Load();
			var hit = list.FirstOrDefault(a => a.Id == id);
			if (hit is null) return;
			hit.RemoteId = remoteId;
			store.Save(list);
		}
	}

	public void MergeRemote(IReadOnlyList<Account> remote)
	{
		lock (gate)
		{
			var current = store.Load();
			var merged = PlaylistWire.Merge(current, remote);
			// No-op merges write nothing.
			if (merged.Count == current.Count &&
				merged.Zip(current).All(p => p.First.Id == p.Second.Id && p.First.SameDetails(p.Second)))
				return;
			store.Save(merged);
		}
		// Merged fires outside the lock, so handlers can read Accounts without deadlocking.
		Merged?.Invoke();
	}
}

public static class DeviceIds
{
	/// The OS's own machine identifier; a stored random ID only as a fallback.
	public static string ForThisMachine(LicenceSecrets secrets, Action save)
	{
		// Off Windows, or when the registry read fails, the random install id stored in the
		// secrets is used instead.
		var id = OperatingSystem.IsWindows() ? MachineGuid() : null;
		if (id is null)
		{
			if (secrets.InstallId is null)
			{
				secrets.InstallId = Guid.NewGuid().ToString();
				save();
			}
			id = secrets.InstallId;
		}
		return From(id);
	}

	public static string From(string machineId) =>
		"windows-" + Hex.Sha256($"syrimex-windows|{machineId}")[..40];

	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	static string? MachineGuid()
	{
		try
		{
			using var key = Microsoft.Win32.RegistryKey
				.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
				.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
			return key?.GetValue("MachineGuid") is string s && s.Length > 0 ? s : null;
		}
		catch (Exception) { return null; }
	}
}
