/*
 * Runs a batched two-way exchange between the local LibraryStore and a server endpoint, reached
 * through injected delegates for the auth body and the POST. Sync lets only one run proceed at a
 * time. On first use of a library key it queues all local data once. It then loops for up to 20
 * rounds: it sends up to 500 outbox changes with the last stored sequence, applies the returned
 * changes and saves the new sequence. Network, HTTP and JSON failures return null instead of
 * throwing.
 */
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using SyriMex.Core;

namespace SyriMex.Core;

/// <summary>
/// Push/pull sync for the CloudLibrary with the licence server: items we changed while
/// signed in go up, changes made elsewhere come down, keyed by a hash of
/// library id + password.
/// </summary>
public sealed class LibrarySync
{
    private readonly LibraryStore store;
    private readonly Func<JsonObject> auth;
    private readonly Func<string, JsonObject, CancellationToken, Task<JsonObject>> post;
    /// <summary>
    /// A single-slot gate. With WaitAsync(0) a second caller returns null at once instead of
    /// waiting.
    /// </summary>
    private readonly SemaphoreSlim running = new SemaphoreSlim(1, 1);

    public LibrarySync(LibraryStore store, Func<JsonObject> auth,
        Func<string, JsonObject, CancellationToken, Task<JsonObject>> post)
    {
        this.store = store;
        this.auth = auth;
        this.post = post;
    }

    /// <summary>
    /// Built from the lowercased library id and the password, so changing either gives a new key.
    /// The seeded and seq meta names below embed this key, so a new key reseeds and restarts from
    /// sequence 0.
    /// </summary>
    public static string LibraryKey(Account account)
        => Hex.Sha256("syrimex-library-v1|" +
                      account.LibraryId.ToString().ToLowerInvariant() + "|" + account.Password);

    public async Task<Result?> Sync(Account account, CancellationToken ct = default)
    {
        // These early returns come before the gate is taken, so the finally's Release only runs
        // after a successful wait.
        if (account.RemoteId is null || auth() is null)
            return null;
        if (!await running.WaitAsync(0, ct)) return null; // a sync is already running — skip

        try
        {
            var library = account.LibraryId;
            var key = LibraryKey(account);
            var seededKey = "seeded." + key;
            var seqKey = "seq." + key;
            // Seed on first use (or when password/id changed) to upload local data.
            if (store.Meta(seededKey) is null)
            {
                store.QueueEverything(library);
                store.SetMeta(seededKey, "1");
            }
            // A missing or unparsable sequence starts at 0, which asks the server for everything.
            long since = long.TryParse(store.Meta(seqKey), out var storedSeq) ? storedSeq : 0;
            int sent = 0, received = 0, rounds = 0;
            // This caps one call at 20 round trips, so at most 20 × 500 = 10,000 outgoing changes.
            // Anything left over waits for the next Sync.
            while (rounds++ < 20)
            {
                var pending = store.Outbox(library, 500);
                // The auth body is rebuilt every round because the request mutates it. If it is
                // gone mid-run, the earlier rounds' removals and saved sequence still stand.
                if (auth() is not { } body) return null;
                body["libraryKey"] = key;
                body["since"] = since;
                body["changes"] = new JsonArray(pending.Select(LibraryWire.Change).ToArray());
                var r = await post("/api/v1/library/sync", body, ct);
                store.RemoveSent(library, pending); // only acknowledged ones leave the queue
                sent += pending.Count;

                // A missing or non-array changes field counts as empty, and entries that are not
                // objects are skipped.
                foreach (var c in (r["changes"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    var kind = LicenceClient.Str(c, "kind");
                    var itemKey = LicenceClient.Str(c, "itemKey");
                    if (kind is null || itemKey is null) continue;
                    // Entries without a kind, itemKey or numeric updatedAt are dropped and not
                    // counted as received.
                    if (LicenceClient.Num(c["updatedAt"]) is not { } at) continue;
                    var deleted = LicenceClient.Bool(c, "deleted");
                    store.ApplyRemote(library, kind, itemKey,
                        deleted ? null : c["data"] as JsonObject, at, deleted);
                    received++;
                }
                // The previous value is kept when seq is absent. Saving every round lets an
                // interrupted run resume from the last completed round.
                if (LicenceClient.Num(r["seq"]) is { } seq) since = seq;
                store.SetMeta(seqKey, since.ToString());
                // The loop stops only when the server reports nothing more and the local outbox is
                // empty.
                if (!LicenceClient.Bool(r, "more") && store.Outbox(library, 1).Count == 0) break;
            }
            if (sent + received > 0)
                SyriMexLog.I("library", $"sync: sent {sent}, received {received}");
            return new Result(sent, received);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                       or LicenceHttpException or JsonException)
        {
            // 501 (feature off / disabled) and network failures are not errors worth alarming on.
            SyriMexLog.W("library", "sync failed: " + (ex is LicenceHttpException h ? $"HTTP {h.Code}" : ex.GetType().Name));
            // A failed run and a skipped run both give null, so callers only get counts from a
            // completed run.
            return null;
        }
        finally
        {
            running.Release();
        }
    }

    public sealed record Result(int Sent, int Received);
}
