using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace SyriMex.Core;

/// <summary>The queue's other half: writing the list down, and the transfer of one record.</summary>
public sealed partial class DownloadManager
{
    private readonly object saveGate = new();

    /// <summary>The list as it stands, written to a temp file and moved over the list file, so a crash
    ///  mid-write leaves the previous list; one save at a time, so an older copy never lands last.</summary>
    private void Save()
    {
        lock (saveGate)
        {
            string json;
            lock (gate) json = JsonSerializer.Serialize(list);
            var tmp = listFile + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, listFile, overwrite: true);
        }
    }

    /// <summary>One record's bytes into its .part file, resuming from what is already there; ends in
    ///  Finish or Fail, or back in the queue when a Hold or Remove cancels it.</summary>
    private async Task Fetch(DownloadRecord r, CancellationToken ct)
    {
        if (resolve(r) is not { } url) { Fail(r, "no address"); return; }
        lock (gate) r.State = DownloadState.Downloading;
        Save();
        Changed?.Invoke();
        try
        {
            long offset = r.FileName.Length > 0 && File.Exists(PathOf(r) + ".part") ? new FileInfo(PathOf(r) + ".part").Length : 0;
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode) { Fail(r, $"HTTP {(int)response.StatusCode}"); return; }
            // A server that ignores the range answers 200 with the whole file: start over.
            if (response.StatusCode != HttpStatusCode.PartialContent) offset = 0;
            if (r.FileName.Length == 0)
            {
                // Named once, from the container of the address the redirects ended on.
                var ext = ExtOf(response.RequestMessage?.RequestUri?.ToString() ?? url);
                lock (gate) r.FileName = UniqueFileName(r.Title, SafeExt(ext.Length > 0 ? ext : r.Ext));
                Save();
            }
            var part = PathOf(r) + ".part";
            Directory.CreateDirectory(Folder);
            lock (gate)
            {
                r.Bytes = offset;
                r.Total = response.Content.Headers.ContentLength is { } length ? offset + length : 0;
            }
            await using (var input = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = new FileStream(part, offset > 0 ? FileMode.Append : FileMode.Create,
                             FileAccess.Write, FileShare.Read | FileShare.Delete, 65536, useAsync: true))
            {
                var buffer = new byte[65536];
                int n;
                while ((n = await input.ReadAsync(buffer, ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, n), ct);
                    lock (gate) r.Bytes += n;
                    Progress();
                }
            }
            Finish(r, part);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Held or removed: the .part file stays, so the next attempt resumes from it.
            lock (gate) r.State = DownloadState.Queued;
            Save();
            Changed?.Invoke();
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
                                       or OperationCanceledException)
        {
            Fail(r, ex.GetType().Name);
        }
    }
}
